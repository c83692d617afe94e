// Stand-in for the host application's renderer pieces and slicer engine: they render nothing and
// slice nothing; on the screen they say what they would show.
using System;
using System.Collections.Generic;
using System.IO;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrintQueue;

namespace ZenbeLio.MatterControl
{
	public class StringEventArgs : EventArgs
	{
		public StringEventArgs(string data)
		{
			Data = data;
		}

		public string Data { get; private set; }
	}

	/// <summary>Would draw the part; here it writes a blank thumbnail image for it and names the file.</summary>
	public class PartThumbnailWidget : GuiWidget
	{
		public enum ImageSizes { Size50x50, Size115x115 }

		public event EventHandler<StringEventArgs> DoneRendering;

		public PartThumbnailWidget(PrintItemWrapper printItem, string noThumbnailFileName, string buildingThumbnailFileName, ImageSizes size)
			: base(50, 50)
		{
			Text = "thumbnail of " + Path.GetFileName(printItem.FileLocation);
			UiThread.RunOnIdle(() =>
			{
				string imageFileName = GetImageFileName(printItem);
				Directory.CreateDirectory(Path.GetDirectoryName(imageFileName));
				ImageIO.SaveImageData(imageFileName, new ImageBuffer(50, 50, 32, new BlenderBGRA()));
				DoneRendering?.Invoke(this, new StringEventArgs(imageFileName));
			});
		}

		public static string GetImageFileName(PrintItemWrapper item)
		{
			string name = Path.GetFileNameWithoutExtension(item.FileLocation);
			return Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "data", "temp", "thumbnails", name + "_50x50.png");
		}
	}

	/// <summary>The slicer is an engine: this writes one .gcode per part, naming its source, with the same events.</summary>
	public class ExportToFolderProcess
	{
		private readonly List<PrintItem> parts;
		private readonly string exportPath;

		public event EventHandler StartingNextPart;
		public event EventHandler DoneSaving;

		public ExportToFolderProcess(List<PrintItem> parts, string exportPath)
		{
			this.parts = parts;
			this.exportPath = exportPath;
		}

		public int CountOfParts
		{
			get { return parts.Count; }
		}

		public int ItemCountBeingWorkedOn { get; private set; }

		public void Start()
		{
			UiThread.RunOnIdle(() =>
			{
				for (ItemCountBeingWorkedOn = 0; ItemCountBeingWorkedOn < parts.Count; ItemCountBeingWorkedOn++)
				{
					PrintItem part = parts[ItemCountBeingWorkedOn];
					StartingNextPart?.Invoke(this, new StringEventArgs(part.Name));
					string gcodePath = Path.Combine(exportPath, Path.GetFileNameWithoutExtension(part.FileLocation) + ".gcode");
					File.WriteAllText(gcodePath, "; sliced by the slicer stand-in from " + Path.GetFileName(part.FileLocation) + "\nG28\n");
				}
				DoneSaving?.Invoke(this, null);
			});
		}
	}
}

namespace ZenbeLio.MatterControl.PartPreviewWindow
{
	public class PartPreviewMainWindow : SystemWindow
	{
		public PartPreviewMainWindow(double width, double height)
			: base(width, height)
		{
		}
	}
}
