// Stand-in for the host's GUI toolkit: the program's static data (art and drivers) under one root
// folder. Art that is missing gives a blank image.
using System;
using System.IO;
using System.Linq;
using ZenbeLio.Agg.Image;

namespace ZenbeLio.Agg.PlatformAbstract
{
	public class StaticData
	{
		private const int BlankSize = 16;

		public static StaticData Instance { get; } = new StaticData();

		/// <summary>The root folder; by default StaticData under the current directory.</summary>
		public string RootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "StaticData");

		public string MapPath(string path)
		{
			return Path.Combine(RootPath, path);
		}

		/// <summary>An image from the Icons folder.</summary>
		public ImageBuffer LoadIcon(string path)
		{
			ImageBuffer icon = new ImageBuffer();
			LoadImage(Path.Combine("Icons", path), icon);
			return icon;
		}

		public void LoadImage(string path, ImageBuffer destImage)
		{
			if (!ImageIO.LoadImageData(MapPath(path), destImage))
			{
				destImage.Allocate(BlankSize, BlankSize);
			}
		}

		/// <summary>The images of a folder, in name order, as frames; one blank frame if none.</summary>
		public void LoadSequence(string pathToImages, ImageSequence sequence)
		{
			string folder = MapPath(pathToImages);
			if (Directory.Exists(folder))
			{
				foreach (string file in Directory.GetFiles(folder).OrderBy(name => name, StringComparer.Ordinal))
				{
					ImageBuffer frame = new ImageBuffer();
					if (ImageIO.LoadImageData(file, frame))
					{
						sequence.Frames.Add(frame);
					}
				}
			}
			if (sequence.Frames.Count == 0)
			{
				sequence.Frames.Add(new ImageBuffer(BlankSize, BlankSize, 32, new BlenderBGRA()));
			}
		}
	}
}
