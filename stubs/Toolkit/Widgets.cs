// Stand-in for the host's GUI toolkit: the common widgets. They keep their values and raise their
// events; they render nothing.
using System;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.Image;

namespace ZenbeLio.Agg.UI
{
	public enum FlowDirection
	{
		LeftToRight,
		TopToBottom,
	}

	public class FlowLayoutWidget : GuiWidget
	{
		public FlowLayoutWidget(FlowDirection flowDirection = FlowDirection.LeftToRight, HAnchor hAnchor = HAnchor.FitToChildren, VAnchor vAnchor = VAnchor.FitToChildren)
			: base(hAnchor, vAnchor)
		{
			FlowDirection = flowDirection;
		}

		public FlowDirection FlowDirection { get; set; }
	}

	public class TextWidget : GuiWidget
	{
		public static double GlobalPointSizeScaleRatio = 1;

		/// <summary>
		/// x and y are ignored in this stub. In the toolkit they set where the text widget sits in
		/// its parent.
		/// </summary>
		public TextWidget(string text, double x = 0, double y = 0, double pointSize = 12, Justification justification = Justification.Left, RGBA_Bytes textColor = new RGBA_Bytes())
		{
			Text = text;
			PointSize = pointSize;
			Justification = justification;
			TextColor = textColor.Equals(new RGBA_Bytes()) ? RGBA_Bytes.Black : textColor;
		}

		public double PointSize { get; set; }
		public Justification Justification { get; set; }
		public RGBA_Bytes TextColor { get; set; }
		public bool AutoExpandBoundsToText { get; set; }
	}

	public class Button : GuiWidget
	{
		public event EventHandler Click;

		public Button()
		{
		}

		/// <summary>
		/// x and y are ignored in this stub. In the toolkit the button is placed at that position
		/// in its parent.
		/// </summary>
		public Button(double x, double y)
		{
		}

		/// <summary>Releasing the mouse over an enabled button clicks it.</summary>
		public override void OnMouseUp(MouseEventArgs mouseEvent)
		{
			base.OnMouseUp(mouseEvent);
			if (Enabled)
			{
				Click?.Invoke(this, mouseEvent);
			}
		}
	}

	public class CheckBox : GuiWidget
	{
		private bool isChecked;

		public event EventHandler CheckedStateChanged;

		public CheckBox(string label)
		{
			Text = label;
		}

		public RGBA_Bytes TextColor { get; set; } = RGBA_Bytes.Black;

		public bool Checked
		{
			get
			{
				return isChecked;
			}
			set
			{
				if (isChecked != value)
				{
					isChecked = value;
					CheckedStateChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public override void OnMouseUp(MouseEventArgs mouseEvent)
		{
			base.OnMouseUp(mouseEvent);
			if (Enabled)
			{
				Checked = !Checked;
			}
		}
	}

	/// <summary>Checking a radio button unchecks the radio buttons that share its parent.</summary>
	public class RadioButton : GuiWidget
	{
		private bool isChecked;

		public event EventHandler CheckedStateChanged;

		/// <summary>
		/// fontSize is ignored in this stub. In the toolkit it sets the size of the label text.
		/// </summary>
		public RadioButton(string label, int fontSize = 12)
		{
			Text = label;
		}

		public RGBA_Bytes TextColor { get; set; } = RGBA_Bytes.Black;

		public bool Checked
		{
			get
			{
				return isChecked;
			}
			set
			{
				if (isChecked == value)
				{
					return;
				}
				isChecked = value;
				if (value && Parent != null)
				{
					foreach (GuiWidget sibling in Parent.Children)
					{
						if (sibling != this && sibling is RadioButton radio)
						{
							radio.Checked = false;
						}
					}
				}
				CheckedStateChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override void OnMouseUp(MouseEventArgs mouseEvent)
		{
			base.OnMouseUp(mouseEvent);
			if (Enabled)
			{
				Checked = true;
			}
		}
	}

	/// <summary>A one-line text field; PressEnter is what the Enter key does.</summary>
	public class TextEditWidget : GuiWidget
	{
		public event KeyEventHandler EnterPressed;

		public TextEditWidget(string text = "")
		{
			Text = text;
		}

		public void PressEnter()
		{
			EnterPressed?.Invoke(this, new KeyEventArgs());
		}
	}

	public class ImageWidget : GuiWidget
	{
		public ImageWidget(ImageBuffer image)
		{
			Image = image;
			Width = image.Width;
			Height = image.Height;
		}

		public ImageBuffer Image { get; set; }
	}

	/// <summary>
	/// This stub only holds the frames and never shows them. The toolkit's widget plays them as an
	/// animation.
	/// </summary>
	public class ImageSequenceWidget : GuiWidget
	{
		public ImageSequenceWidget(ImageSequence imageSequence)
		{
			ImageSequence = imageSequence;
		}

		public ImageSequence ImageSequence { get; set; }
	}

	public class ScrollableWidget : GuiWidget
	{
		public ScrollableWidget(bool autoScroll = false)
		{
			AutoScroll = autoScroll;
		}

		public bool AutoScroll { get; set; }
	}

	/// <summary>A titled box; children added after construction go into ClientArea.</summary>
	public class AltGroupBox : FlowLayoutWidget
	{
		public AltGroupBox(GuiWidget title)
			: base(FlowDirection.TopToBottom)
		{
			ClientArea = new FlowLayoutWidget(FlowDirection.TopToBottom);
			base.AddChild(title);
			base.AddChild(ClientArea);
		}

		public GuiWidget ClientArea { get; private set; }

		public override void AddChild(GuiWidget child, int indexInChildrenList = -1)
		{
			ClientArea.AddChild(child, indexInChildrenList);
		}
	}
}

namespace ZenbeLio.Agg.Font
{
	public enum Justification
	{
		Left,
		Center,
		Right,
	}
}
