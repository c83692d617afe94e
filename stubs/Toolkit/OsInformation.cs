// Stand-in for the host's GUI toolkit: which kind of system the program runs on.
using System;

namespace ZenbeLio.Agg.PlatformAbstract
{
	public enum OSType { Unknown, Windows, Mac, X11 }

	public static class OsInformation
	{
		public static OSType OperatingSystem
		{
			get
			{
				return System.OperatingSystem.IsWindows() ? OSType.Windows : System.OperatingSystem.IsMacOS() ? OSType.Mac : OSType.X11;
			}
		}
	}
}
