// Stand-in for the host application's screen: the open windows shown as text, and typed commands
// (one a line, from standard input or a pipe) that act on them as a person would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.CustomWidgets;

namespace ZenbeLio.MatterControl
{
	public class Screen
	{
		public const string Help = "commands: show | click TEXT | type FIELD = TEXT | enter FIELD | choose DROPDOWN = ITEM | wait TEXT [SECONDS] | quit";

		/// <summary>Reads commands until quit or the end of the input, running the UI loop between them.</summary>
		public static void Run(HostStart start, TextReader input, TextWriter output)
		{
			var lines = new BlockingCollection<string>();
			new Thread(() =>
			{
				string line;
				while ((line = input.ReadLine()) != null)
				{
					lines.Add(line);
				}
				lines.CompleteAdding();
			}) { IsBackground = true }.Start();

			output.WriteLine(Help);
			while (!lines.IsCompleted)
			{
				string line;
				if (lines.TryTake(out line, 20))
				{
					if (line.Trim() == "quit")
					{
						break;
					}
					output.WriteLine("> " + line);
					output.WriteLine(Execute(line));
				}
				UiThread.InvokePendingActions();
			}
			start.Quit();
		}

		/// <summary>Carries out one command and says what came of it.</summary>
		public static string Execute(string line)
		{
			string command = line.Trim().Split(' ')[0];
			string argument = line.Trim().Substring(command.Length).Trim();
			string[] pair = argument.StartsWith("= ") ? new[] { "", argument.Substring(2) } : argument.Split(new[] { " = " }, 2, StringSplitOptions.None);
			switch (command)
			{
				case "show":
					HostStart.Pump(() => false, 0.2);
					return Show();
				case "click":
					GuiWidget target = Find(argument, w => w is Button || w is CheckBox || w is RadioButton);
					if (target == null)
					{
						return "nothing to click named " + argument;
					}
					// A click here is a bare mouse-up with default event arguments sent straight
					// to the found widget. A person's click would be a press and release at a
					// point on the screen, so no mouse-down or hover ever reaches the widget.
					target.OnMouseUp(new MouseEventArgs());
					HostStart.Pump(() => false, 0.5);
					return "clicked " + argument;
				case "type":
					var field = Find(pair[0], w => w is TextEditWidget) as TextEditWidget;
					if (field == null || pair.Length < 2)
					{
						return "no field named " + pair[0];
					}
					field.Text = pair[1];
					return "typed into " + pair[0];
				case "enter":
					var enterField = Find(argument, w => w is TextEditWidget) as TextEditWidget;
					if (enterField == null)
					{
						return "no field named " + argument;
					}
					enterField.PressEnter();
					HostStart.Pump(() => false, 0.5);
					return "pressed Enter in " + argument;
				case "choose":
					var dropDown = Find(pair[0], w => w is DropDownList) as DropDownList;
					int index = dropDown == null || pair.Length < 2 ? -1 : dropDown.MenuItems.ToList().FindIndex(item => item.Text == pair[1]);
					if (index < 0)
					{
						return "nothing to choose named " + argument;
					}
					dropDown.SelectedIndex = index;
					HostStart.Pump(() => false, 0.5);
					return "chose " + pair[1];
				case "wait":
					double seconds = 10;
					string[] words = argument.Split(' ');
					if (words.Length > 1 && double.TryParse(words.Last(), out seconds))
					{
						argument = string.Join(" ", words.Take(words.Length - 1));
					}
					else
					{
						seconds = 10;
					}
					return HostStart.Pump(() => Show().Contains(argument), seconds) ? "saw " + argument : "did not see " + argument;
				default:
					return Help;
			}
		}

		/// <summary>The open windows as an indented tree of what is visible.</summary>
		public static string Show()
		{
			var text = new StringBuilder();
			foreach (SystemWindow window in SystemWindow.OpenWindows)
			{
				text.AppendLine("=== " + window.Title + " ===");
				Write(window, 1, true, text);
			}
			return text.ToString();
		}

		private static void Write(GuiWidget widget, int depth, bool enabled, StringBuilder text)
		{
			enabled = enabled && widget.Enabled;
			string line = Describe(widget);
			if (line != null)
			{
				text.Append(' ', depth * 2).Append(line).AppendLine(enabled ? "" : " (disabled)");
				depth++;
			}
			if (widget is TextEditWidget || widget is DropDownList)
			{
				return;
			}
			foreach (GuiWidget child in widget.Children.Where(c => c.Visible))
			{
				Write(child, depth, enabled, text);
			}
		}

		private static string Describe(GuiWidget widget)
		{
			if (widget is SystemWindow)
			{
				return null;
			}
			if (widget is Button)
			{
				return "[" + widget.Text + "]";
			}
			if (widget is CheckBox)
			{
				return (((CheckBox)widget).Checked ? "[x] " : "[ ] ") + widget.Text;
			}
			if (widget is RadioButton)
			{
				return (((RadioButton)widget).Checked ? "(*) " : "( ) ") + widget.Text;
			}
			if (widget is TextEditWidget)
			{
				return "{" + Label(widget) + ": " + widget.Text + "}";
			}
			if (widget is DropDownList)
			{
				return "<" + Label(widget) + ": " + widget.Text + ">";
			}
			if (widget is TextWidget)
			{
				if (string.IsNullOrEmpty(widget.Text))
				{
					return null;
				}
				return (((TextWidget)widget).TextColor.Equals(RGBA_Bytes.Red) ? "! " : "") + widget.Text;
			}
			return string.IsNullOrEmpty(widget.Text) || widget is MHTextEditWidget ? null : widget.Text;
		}

		/// <summary>A field's or drop-down's name, else the text of the label just before it, as a person reads the form.</summary>
		private static string Label(GuiWidget widget)
		{
			GuiWidget box = widget.Parent is MHTextEditWidget ? widget.Parent : widget;
			if (!string.IsNullOrEmpty(widget.Name) || box.Parent == null)
			{
				return widget.Name;
			}
			GuiWidget before = box.Parent.Children.TakeWhile(c => c != box).LastOrDefault(c => c.Visible);
			TextWidget label = before as TextWidget ?? before?.Children.OfType<TextWidget>().FirstOrDefault();
			return label == null ? widget.Name : label.Text.Trim(' ', ':');
		}

		/// <summary>The visible widget whose text or name is the one given, in the newest window first.</summary>
		private static GuiWidget Find(string textOrName, Func<GuiWidget, bool> kind)
		{
			foreach (SystemWindow window in SystemWindow.OpenWindows.Reverse())
			{
				GuiWidget found = Find(window, textOrName, kind);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		private static GuiWidget Find(GuiWidget widget, string textOrName, Func<GuiWidget, bool> kind)
		{
			if (!widget.Visible)
			{
				return null;
			}
			if (kind(widget) && (widget.Text == textOrName || widget.Name == textOrName || (widget.Parent is MHTextEditWidget && widget.Parent.Name == textOrName) || ((widget is TextEditWidget || widget is DropDownList) && Label(widget) == textOrName)))
			{
				return widget;
			}
			foreach (GuiWidget child in widget.Children)
			{
				GuiWidget found = Find(child, textOrName, kind);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}
	}
}
