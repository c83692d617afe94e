// Stand-in for the host's GUI toolkit: the widget base class. It keeps the widget tree, the layout
// values as plain stored values and the events; it renders nothing.
using System;
using System.Collections.Generic;
using ZenbeLio.Agg.UI;

namespace ZenbeLio.Agg
{
	public class GuiWidget
	{
		private readonly List<GuiWidget> children = new List<GuiWidget>();
		private string text = "";

		public event EventHandler Closed;
		public event EventHandler<MouseEventArgs> MouseUp;

		public GuiWidget()
		{
		}

		public GuiWidget(HAnchor hAnchor, VAnchor vAnchor = VAnchor.None)
		{
			HAnchor = hAnchor;
			VAnchor = vAnchor;
		}

		/// <summary>
		/// The sizeLimits argument is ignored in this stub. In the toolkit, Minimum also makes this
		/// size the widget's minimum size.
		/// </summary>
		public GuiWidget(double width, double height, SizeLimitsToSet sizeLimits = SizeLimitsToSet.Minimum)
		{
			Width = width;
			Height = height;
		}

		public GuiWidget(int width, int height)
			: this((double)width, height)
		{
		}

		public string Name { get; set; }

		public virtual string Text
		{
			get
			{
				return text;
			}
			set
			{
				text = value ?? "";
			}
		}

		public bool Visible { get; set; } = true;
		public bool Enabled { get; set; } = true;
		public double Width { get; set; }
		public double Height { get; set; }
		public BorderDouble Margin { get; set; }
		public BorderDouble Padding { get; set; }
		public HAnchor HAnchor { get; set; }
		public VAnchor VAnchor { get; set; }
		public RGBA_Bytes BackgroundColor { get; set; }
		public string ToolTipText { get; set; }
		public Cursors Cursor { get; set; }
		public bool DebugShowBounds { get; set; }
		public bool HasBeenClosed { get; private set; }

		public GuiWidget Parent { get; private set; }

		public IReadOnlyList<GuiWidget> Children
		{
			get
			{
				return children;
			}
		}

		public virtual void AddChild(GuiWidget child, int indexInChildrenList = -1)
		{
			if (child.Parent != null)
			{
				throw new InvalidOperationException("The widget already has a parent.");
			}
			if (indexInChildrenList < 0 || indexInChildrenList > children.Count)
			{
				children.Add(child);
			}
			else
			{
				children.Insert(indexInChildrenList, child);
			}
			child.Parent = this;
		}

		public void RemoveChild(GuiWidget child)
		{
			if (children.Remove(child))
			{
				child.Parent = null;
			}
		}

		/// <summary>Detaches every child; the children are not closed.</summary>
		public void RemoveAllChildren()
		{
			foreach (GuiWidget child in children)
			{
				child.Parent = null;
			}
			children.Clear();
		}

		public static GuiWidget FindNamedWidgetRecursive(GuiWidget root, string name)
		{
			if (root == null)
			{
				return null;
			}
			if (root.Name == name)
			{
				return root;
			}
			foreach (GuiWidget child in root.children)
			{
				GuiWidget found = FindNamedWidgetRecursive(child, name);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public void AnchorAll()
		{
			HAnchor = HAnchor.ParentLeftRight;
			VAnchor = VAnchor.ParentBottomTop;
		}

		/// <summary>
		/// Does nothing in this stub. In the toolkit it marks the widget for redrawing.
		/// </summary>
		public void Invalidate()
		{
		}

		/// <summary>
		/// Focus never moves in this stub. In the toolkit this gives the widget keyboard focus.
		/// </summary>
		public void Focus()
		{
		}

		public virtual void OnDraw(Graphics2D graphics2D)
		{
			foreach (GuiWidget child in children.ToArray())
			{
				if (child.Visible)
				{
					child.OnDraw(graphics2D);
				}
			}
		}

		/// <summary>A mouse button released over the widget: the way to click any widget.</summary>
		public virtual void OnMouseUp(MouseEventArgs mouseEvent)
		{
			MouseUp?.Invoke(this, mouseEvent);
		}

		/// <summary>
		/// Closes the widget and its children and runs the Closed handlers. The content of a
		/// window closing itself dismisses its window.
		/// </summary>
		public void Close()
		{
			if (HasBeenClosed)
			{
				return;
			}
			if (Parent is SystemWindow window && !window.HasBeenClosed)
			{
				window.Close();
				return;
			}

			HasBeenClosed = true;
			(this as SystemWindow)?.RemoveFromOpenWindows();
			foreach (GuiWidget child in children.ToArray())
			{
				child.Close();
			}
			if (Parent != null && !Parent.HasBeenClosed)
			{
				Parent.RemoveChild(this);
			}
			OnClosed(EventArgs.Empty);
		}

		public void CloseOnIdle()
		{
			UiThread.RunOnIdle(Close);
		}

		public void CloseOnIdle(object sender, EventArgs e)
		{
			CloseOnIdle();
		}

		public virtual void OnClosed(EventArgs e)
		{
			Closed?.Invoke(this, e);
		}
	}
}

namespace ZenbeLio.Agg.UI
{
	[Flags]
	public enum HAnchor
	{
		None = 0,
		ParentLeft = 1,
		ParentCenter = 2,
		ParentRight = 4,
		FitToChildren = 8,
		ParentLeftRight = ParentLeft | ParentRight,
	}

	[Flags]
	public enum VAnchor
	{
		None = 0,
		ParentBottom = 1,
		ParentCenter = 2,
		ParentTop = 4,
		FitToChildren = 8,
		ParentBottomTop = ParentBottom | ParentTop,
	}

	public enum SizeLimitsToSet
	{
		None,
		Minimum,
	}

	public enum Cursors
	{
		Default,
		Hand,
	}

	public class MouseEventArgs : EventArgs
	{
	}

	public class KeyEventArgs : EventArgs
	{
	}

	public delegate void KeyEventHandler(object sender, KeyEventArgs keyEvent);
}
