// Stand-in for the host's GUI toolkit: reading and writing image files (PNG, JPEG, BMP in; PNG,
// JPEG out) through the image packages the project file names.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace ZenbeLio.Agg.Image
{
	public static class ImageIO
	{
		public static bool LoadImageData(string fileName, ImageBuffer destImage)
		{
			if (!File.Exists(fileName))
			{
				return false;
			}
			using (FileStream stream = File.OpenRead(fileName))
			{
				return LoadImageData(stream, destImage);
			}
		}

		public static bool LoadImageData(Stream stream, ImageBuffer destImage)
		{
			ImageResult result;
			try
			{
				MemoryStream memory = new MemoryStream();
				stream.CopyTo(memory);
				result = ImageResult.FromMemory(memory.ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			}
			catch (Exception)
			{
				return false;
			}

			destImage.Allocate(result.Width, result.Height);
			byte[] buffer = destImage.GetBuffer();
			for (int row = 0; row < result.Height; row++)
			{
				// Files list the top row first; the buffer keeps the bottom row first.
				int y = result.Height - 1 - row;
				for (int x = 0; x < result.Width; x++)
				{
					int from = (row * result.Width + x) * 4;
					int to = destImage.GetBufferOffsetXY(x, y);
					buffer[to] = result.Data[from + 2];
					buffer[to + 1] = result.Data[from + 1];
					buffer[to + 2] = result.Data[from];
					buffer[to + 3] = result.Data[from + 3];
				}
			}
			return true;
		}

		/// <summary>Writes a .png, or a .jpg/.jpeg file; other extensions are refused.</summary>
		public static bool SaveImageData(string fileName, ImageBuffer sourceImage)
		{
			string extension = Path.GetExtension(fileName).ToLowerInvariant();
			if (extension != ".png" && extension != ".jpg" && extension != ".jpeg")
			{
				return false;
			}

			int width = sourceImage.Width;
			int height = sourceImage.Height;
			byte[] buffer = sourceImage.GetBuffer();
			byte[] rgba = new byte[width * height * 4];
			for (int row = 0; row < height; row++)
			{
				int y = height - 1 - row;
				for (int x = 0; x < width; x++)
				{
					int from = sourceImage.GetBufferOffsetXY(x, y);
					int to = (row * width + x) * 4;
					rgba[to] = buffer[from + 2];
					rgba[to + 1] = buffer[from + 1];
					rgba[to + 2] = buffer[from];
					rgba[to + 3] = buffer[from + 3];
				}
			}

			using (FileStream stream = File.Create(fileName))
			{
				ImageWriter writer = new ImageWriter();
				if (extension == ".png")
				{
					writer.WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
				}
				else
				{
					writer.WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, 90);
				}
			}
			return true;
		}
	}
}
