// Stand-in for the host's GUI toolkit: images. An ImageBuffer holds real 32-bit BGRA pixels, row
// y = 0 at the bottom (y grows upwards), Width * 4 bytes a row.
using System;
using System.Collections.Generic;

namespace ZenbeLio.Agg.Image
{
	public interface IBlender
	{
	}

	public class BlenderBGRA : IBlender
	{
	}

	public class BlenderPreMultBGRA : IBlender
	{
	}

	public class ImageBuffer
	{
		private byte[] buffer = new byte[0];

		public ImageBuffer()
		{
		}

		public ImageBuffer(IBlender blender)
		{
		}

		public ImageBuffer(int width, int height, int bitsPerPixel, IBlender blender)
		{
			if (bitsPerPixel != 32)
			{
				throw new NotSupportedException("Only 32 bits per pixel (BGRA) images are supported.");
			}
			Allocate(width, height);
		}

		public int Width { get; private set; }
		public int Height { get; private set; }

		public int BitDepth
		{
			get
			{
				return 32;
			}
		}

		/// <summary>Makes the image width x height, all pixels transparent black.</summary>
		internal void Allocate(int width, int height)
		{
			Width = Math.Max(0, width);
			Height = Math.Max(0, height);
			buffer = new byte[Width * Height * 4];
		}

		public byte[] GetBuffer()
		{
			return buffer;
		}

		public int GetBufferOffsetXY(int x, int y)
		{
			return (y * Width + x) * 4;
		}

		public RGBA_Bytes GetPixel(int x, int y)
		{
			int offset = GetBufferOffsetXY(x, y);
			return new RGBA_Bytes(buffer[offset + 2], buffer[offset + 1], buffer[offset], buffer[offset + 3]);
		}

		public Graphics2D NewGraphics2D()
		{
			return new Graphics2D(this);
		}

		/// <summary>A copy of the source at the new size (nearest pixel).</summary>
		public static ImageBuffer CreateScaledImage(ImageBuffer source, int width, int height)
		{
			ImageBuffer scaled = new ImageBuffer(width, height, 32, new BlenderBGRA());
			if (source.Width == 0 || source.Height == 0)
			{
				return scaled;
			}
			for (int y = 0; y < height; y++)
			{
				int sourceY = y * source.Height / height;
				for (int x = 0; x < width; x++)
				{
					int sourceX = x * source.Width / width;
					Array.Copy(source.buffer, source.GetBufferOffsetXY(sourceX, sourceY), scaled.buffer, scaled.GetBufferOffsetXY(x, y), 4);
				}
			}
			return scaled;
		}
	}

	/// <summary>The frames of an animation, in order.</summary>
	public class ImageSequence
	{
		public List<ImageBuffer> Frames { get; } = new List<ImageBuffer>();
	}
}
