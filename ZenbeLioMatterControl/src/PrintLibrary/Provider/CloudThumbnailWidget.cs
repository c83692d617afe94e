/*
 * Builds a square clickable library thumbnail, 50 units a side scaled by the global point-size
 * ratio. With no URL it shows a plain accent-coloured box; otherwise it shows an image that loads
 * when first drawn. The button's Click event is exposed again as IClickable.Click.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.PartPreviewWindow;
using ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary;
using ZenbeLio.MatterControl.PrintLibrary;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.PolygonMesh;
using System;

namespace ZenbeLio.MatterControl.PrintLibrary.Provider
{
	class CloudThumbnailWidget : Button, IClickable
	{
		private PartPreviewMainWindow partPreviewWindow;

		internal CloudThumbnailWidget(string thumbnailUrl, LibraryProviderCloud libraryProviderCloud, int itemIndex)
			: base(0, 0)
		{
			Width = 50 * TextWidget.GlobalPointSizeScaleRatio;
			Height = 50 * TextWidget.GlobalPointSizeScaleRatio;
			Margin = new BorderDouble(0);

			GuiWidget thumbnailWidget;
			if (thumbnailUrl == null)
			{
				thumbnailWidget = new GuiWidget(HAnchor.None, VAnchor.None)
				{
					BackgroundColor = ActiveTheme.Instance.PrimaryAccentColor,
					Width = 50 * TextWidget.GlobalPointSizeScaleRatio,
					Height = 50 * TextWidget.GlobalPointSizeScaleRatio,
				};
			}
			else
			{
				// The buffer is sized from the truncated Width and Height, so a scale ratio of
				// 1.25 gives 62.5, which becomes a 62×62, 32-bit buffer.
				var image = new ImageWidget_AsyncLoadOnDraw(new ImageBuffer((int)Width, (int)Height, 32, new BlenderBGRA()), thumbnailUrl)
				{
					BackgroundColor = ActiveTheme.Instance.PrimaryAccentColor,
					Cursor = Cursors.Hand,
				};
				image.SetScalingBlender(new BlenderPreMultBGRA());
				thumbnailWidget = image;
			}
			thumbnailWidget.ToolTipText = "Click to show in 3D View".Localize();
			AddChild(thumbnailWidget);
		}

		/// <summary>
		/// The explicit interface event forwards to the base Click, so code that subscribes through
		/// IClickable gets the button's clicks.
		/// </summary>
		event EventHandler IClickable.Click
		{
			add
			{
				base.Click += value;
			}
			remove
			{
				base.Click -= value;
			}
		}
	}
}
