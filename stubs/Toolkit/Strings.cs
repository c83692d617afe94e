// Stand-in for the host's GUI toolkit: string helpers. Localisation returns the English text.
namespace ZenbeLio.Agg
{
	public static class StringHelper
	{
		public static string FormatWith(this string format, params object[] args)
		{
			return string.Format(format, args);
		}
	}
}

namespace ZenbeLio.Localizations
{
	public static class LocalizedString
	{
		public static string Localize(this string englishText)
		{
			return englishText;
		}
	}
}
