// Stand-in for the host's GUI toolkit: top-level windows. Showing a window puts it on the list of
// open windows that the host's screen reads; closing it takes it off.
using System.Collections.Generic;
using ZenbeLio.VectorMath;

namespace ZenbeLio.Agg.UI
{
	public class SystemWindow : GuiWidget
	{
		private static readonly List<SystemWindow> openWindows = new List<SystemWindow>();

		public SystemWindow(double width, double height)
			: base(width, height)
		{
		}

		/// <summary>The open windows in the order they were opened (a copy).</summary>
		public static IReadOnlyList<SystemWindow> OpenWindows
		{
			get
			{
				lock (openWindows)
				{
					return openWindows.ToArray();
				}
			}
		}

		public string Title { get; set; }
		public Vector2 MinimumSize { get; set; }

		public void ShowAsSystemWindow()
		{
			lock (openWindows)
			{
				if (!HasBeenClosed && !openWindows.Contains(this))
				{
					openWindows.Add(this);
				}
			}
		}

		public void BringToFront()
		{
		}

		internal void RemoveFromOpenWindows()
		{
			lock (openWindows)
			{
				openWindows.Remove(this);
			}
		}
	}
}
