// Stand-in for the host's GUI toolkit: the drop-down list. It keeps its items and the choice and
// raises SelectionChanged; it renders nothing.
using System;
using System.Collections.Generic;

namespace ZenbeLio.Agg.UI
{
	public enum Direction
	{
		Up,
		Down,
	}

	public class DropDownItem
	{
		public DropDownItem(string text, string value)
		{
			Text = text;
			Value = value;
		}

		public string Text { get; private set; }
		public string Value { get; private set; }
	}

	public class DropDownList : GuiWidget
	{
		private readonly List<DropDownItem> menuItems = new List<DropDownItem>();
		private readonly string noSelectionString;
		private int selectedIndex = -1;

		public event EventHandler SelectionChanged;

		/// <summary>
		/// In this stub the direction and maxHeight arguments are ignored and nothing opens, unlike
		/// the toolkit, where they set which way the menu opens and how tall it may grow.
		/// </summary>
		public DropDownList(string noSelectionString, RGBA_Bytes normalColor, RGBA_Bytes hoverColor, Direction direction = Direction.Down, double maxHeight = 0)
		{
			this.noSelectionString = noSelectionString;
			NormalColor = normalColor;
			HoverColor = hoverColor;
			Text = noSelectionString;
		}

		public RGBA_Bytes NormalColor { get; set; }
		public RGBA_Bytes HoverColor { get; set; }
		public RGBA_Bytes TextColor { get; set; }
		public int BorderWidth { get; set; }
		public RGBA_Bytes BorderColor { get; set; }
		public int MenuItemsBorderWidth { get; set; }
		public RGBA_Bytes MenuItemsBorderColor { get; set; }
		public RGBA_Bytes MenuItemsBackgroundColor { get; set; }
		public RGBA_Bytes MenuItemsBackgroundHoverColor { get; set; }
		public RGBA_Bytes MenuItemsTextHoverColor { get; set; }
		public BorderDouble MenuItemsPadding { get; set; }

		public IReadOnlyList<DropDownItem> MenuItems
		{
			get
			{
				return menuItems;
			}
		}

		public DropDownItem AddItem(string text, string value = null)
		{
			DropDownItem item = new DropDownItem(text, value ?? text);
			menuItems.Add(item);
			return item;
		}

		/// <summary>-1 when nothing is chosen.</summary>
		public int SelectedIndex
		{
			get
			{
				return selectedIndex;
			}
			set
			{
				int newIndex = value >= 0 && value < menuItems.Count ? value : -1;
				if (newIndex != selectedIndex)
				{
					selectedIndex = newIndex;
					Text = newIndex == -1 ? noSelectionString : menuItems[newIndex].Text;
					SelectionChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>The chosen item's value, "" when nothing is chosen.</summary>
		public string SelectedValue
		{
			get
			{
				return selectedIndex == -1 ? "" : menuItems[selectedIndex].Value;
			}
			set
			{
				SelectedIndex = menuItems.FindIndex(item => item.Value == value);
			}
		}
	}
}
