// Stand-in for the host's GUI toolkit: drawing into an image. Clear and Render copy real pixels.
using System;
using ZenbeLio.Agg.Image;

namespace ZenbeLio.Agg
{
	public class Graphics2D
	{
		public Graphics2D(ImageBuffer destImage)
		{
			DestImage = destImage;
		}

		public ImageBuffer DestImage { get; private set; }

		public void Clear(RGBA_Bytes color)
		{
			if (DestImage == null)
			{
				return;
			}
			byte[] buffer = DestImage.GetBuffer();
			for (int offset = 0; offset < buffer.Length; offset += 4)
			{
				buffer[offset] = color.blue;
				buffer[offset + 1] = color.green;
				buffer[offset + 2] = color.red;
				buffer[offset + 3] = color.alpha;
			}
		}

		/// <summary>Copies the source's pixels with its bottom left corner at (x, y), clipped.</summary>
		public void Render(ImageBuffer source, double x, double y)
		{
			if (DestImage == null)
			{
				return;
			}
			int left = (int)Math.Round(x);
			int bottom = (int)Math.Round(y);
			int startX = Math.Max(0, -left);
			int endX = Math.Min(source.Width, DestImage.Width - left);
			if (endX <= startX)
			{
				return;
			}
			for (int sourceY = 0; sourceY < source.Height; sourceY++)
			{
				int destY = bottom + sourceY;
				if (destY < 0 || destY >= DestImage.Height)
				{
					continue;
				}
				Array.Copy(source.GetBuffer(), source.GetBufferOffsetXY(startX, sourceY),
					DestImage.GetBuffer(), DestImage.GetBufferOffsetXY(left + startX, destY), (endX - startX) * 4);
			}
		}
	}
}
