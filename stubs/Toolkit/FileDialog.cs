// Stand-in for the host's GUI toolkit: file dialogs. The toolkit shows none itself; the host sets
// OpenFileDialogHandler to show its own and call back with the chosen files.
using System;

namespace ZenbeLio.Agg.UI
{
	public class OpenFileDialogParams
	{
		public OpenFileDialogParams(string fileTypeFilter)
		{
			Filter = fileTypeFilter;
		}

		public string Filter { get; set; }
		public string Title { get; set; }
		public string ActionButtonLabel { get; set; }
		public bool MultiSelect { get; set; }
		public string[] FileNames { get; set; }

		public string FileName
		{
			get
			{
				return FileNames != null && FileNames.Length > 0 ? FileNames[0] : null;
			}
			set
			{
				FileNames = value == null ? null : new[] { value };
			}
		}
	}

	public static class FileDialog
	{
		/// <summary>Set by the host; returns whether a dialog was shown.</summary>
		public static Func<OpenFileDialogParams, Action<OpenFileDialogParams>, bool> OpenFileDialogHandler;

		public static bool OpenFileDialog(OpenFileDialogParams openParams, Action<OpenFileDialogParams> callback)
		{
			Func<OpenFileDialogParams, Action<OpenFileDialogParams>, bool> handler = OpenFileDialogHandler;
			return handler != null && handler(openParams, callback);
		}
	}
}
