// Stand-in for the host's GUI toolkit: the active colour theme (one fixed light theme).
namespace ZenbeLio.Agg.UI
{
	public class ActiveTheme
	{
		public static ActiveTheme Instance { get; } = new ActiveTheme();

		public RootedObjectEventHandler ThemeChanged = new RootedObjectEventHandler();

		public RGBA_Bytes PrimaryTextColor { get; } = RGBA_Bytes.Black;
		public RGBA_Bytes SecondaryTextColor { get; } = new RGBA_Bytes(90, 90, 90);
		public RGBA_Bytes PrimaryBackgroundColor { get; } = new RGBA_Bytes(245, 245, 245);
		public RGBA_Bytes SecondaryBackgroundColor { get; } = RGBA_Bytes.White;
		public RGBA_Bytes PrimaryAccentColor { get; } = new RGBA_Bytes(40, 100, 180);
		public RGBA_Bytes SecondaryAccentColor { get; } = new RGBA_Bytes(60, 130, 210);
	}
}
