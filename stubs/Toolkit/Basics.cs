// Stand-in for the host's GUI toolkit: colours, borders and rooted events (no drawing).
using System;
using System.Collections.Generic;

namespace ZenbeLio.Agg
{
	public struct RGBA_Bytes
	{
		public byte red;
		public byte green;
		public byte blue;
		public byte alpha;

		public static readonly RGBA_Bytes White = new RGBA_Bytes(255, 255, 255);
		public static readonly RGBA_Bytes Black = new RGBA_Bytes(0, 0, 0);
		public static readonly RGBA_Bytes Red = new RGBA_Bytes(255, 0, 0);
		public static readonly RGBA_Bytes Gray = new RGBA_Bytes(128, 128, 128);

		public RGBA_Bytes(int red, int green, int blue, int alpha = 255)
		{
			this.red = (byte)red;
			this.green = (byte)green;
			this.blue = (byte)blue;
			this.alpha = (byte)alpha;
		}

		public RGBA_Bytes(RGBA_Bytes color, int alpha)
			: this(color.red, color.green, color.blue, alpha)
		{
		}

		public override string ToString()
		{
			return string.Format("RGBA({0}, {1}, {2}, {3})", red, green, blue, alpha);
		}
	}

	public struct BorderDouble
	{
		public double Left;
		public double Bottom;
		public double Right;
		public double Top;

		public BorderDouble(double valueForAll)
			: this(valueForAll, valueForAll, valueForAll, valueForAll)
		{
		}

		public BorderDouble(double leftRight, double bottomTop)
			: this(leftRight, bottomTop, leftRight, bottomTop)
		{
		}

		public BorderDouble(double left = 0, double bottom = 0, double right = 0, double top = 0)
		{
			Left = left;
			Bottom = bottom;
			Right = right;
			Top = top;
		}
	}

	/// <summary>
	/// A list of handlers that callers join with RegisterEvent. Invoking the event passed by ref
	/// takes the handler off the list again.
	/// </summary>
	public class RootedObjectEventHandler
	{
		private readonly List<EventHandler> handlers = new List<EventHandler>();

		public void RegisterEvent(EventHandler functionToCallOnEvent, ref EventHandler functionThatWillBeCalledToUnregisterEvent)
		{
			lock (handlers)
			{
				handlers.Add(functionToCallOnEvent);
			}
			functionThatWillBeCalledToUnregisterEvent += (sender, e) =>
			{
				lock (handlers)
				{
					handlers.Remove(functionToCallOnEvent);
				}
			};
		}

		public void CallEvents(object sender, EventArgs e)
		{
			EventHandler[] toCall;
			lock (handlers)
			{
				toCall = handlers.ToArray();
			}
			foreach (EventHandler handler in toCall)
			{
				handler(sender, e);
			}
		}
	}
}
