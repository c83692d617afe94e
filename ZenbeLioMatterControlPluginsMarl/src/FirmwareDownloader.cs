/*
 * Downloads the firmware file named by FirmwareUpdateInfo's "CurrentFirmwareKey" from its
 * "CurrentFirmwareUrl" into the user-data "firmware" folder. DownloadUpdateIfNeeded checks the
 * target path, asks for the file size with a HEAD request, then starts an asynchronous WebClient
 * download. Progress becomes a fraction of that size, and completion clears the in-progress flag
 * and raises DownloadIsComplete.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.DataStorage;
using System;
using System.IO;
using System.Net;

namespace ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin
{

	public class FirmwareDownloader
	{
		private static string updateFirmwareLocation = Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "firmware");

		bool updateInitiated = false;
		double downloadPercent;
		int downloadSize;

		public RootedObjectEventHandler DownloadIsComplete = new RootedObjectEventHandler();

		public FirmwareDownloader()
		{
		}

		public void DownloadUpdateIfNeeded()
		{
			string firmwareFileKey = FirmwareUpdateInfo.Instance.Get("CurrentFirmwareKey");
			string targetFileLocation = Path.Combine(updateFirmwareLocation, string.Format("{0}.hex", firmwareFileKey));

			// Stops without downloading if the key makes the resolved path leave the firmware
			// folder, for example a key containing "..\".
			if (!IsInsideFolder(targetFileLocation, updateFirmwareLocation))
			{
				return;
			}

			// Set here and cleared only in DownloadCompleted, so a second call on the same
			// instance does nothing until that download finishes.
			if (!updateInitiated)
			{
				updateInitiated = true;

				string DownloadUrl = FirmwareUpdateInfo.Instance.Get("CurrentFirmwareUrl");

				WebRequest request = WebRequest.Create(DownloadUrl);
				request.Method = "HEAD";
				downloadSize = 0;
				try
				{
					WebResponse response = request.GetResponse();
					// A failed HEAD request leaves downloadSize at 0, and an unknown length gives
					// -1; in either case no percentage is computed.
					downloadSize = (int)response.ContentLength;
					response.Close();
				}
				catch (Exception)
				{
					// we probably just can't find it
				}

				//Create firmware directory if needed
				if (!Directory.Exists(updateFirmwareLocation))
				{
					Directory.CreateDirectory(updateFirmwareLocation);
				}

				WebClient webClient = new WebClient();
				webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadCompleted);
				webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChanged);
				Uri downloadUri = new Uri(DownloadUrl);
				webClient.DownloadFileAsync(downloadUri, targetFileLocation);
			}
		}

		private static bool IsInsideFolder(string path, string folder)
		{
			// Appending exactly one separator after trimming means "C:\data\firmware-old\x.hex"
			// does not match the folder "C:\data\firmware", while "C:\data\firmware\x.hex" does.
			string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
		}

		private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			if (downloadSize > 0)
			{
				downloadPercent = (double)e.BytesReceived / downloadSize;
			}
		}

		private void DownloadCompleted(object sender, EventArgs e)
		{
			updateInitiated = false;
			((WebClient)sender).Dispose();
			if (DownloadIsComplete != null)
			{
				DownloadIsComplete.CallEvents(null, e);
			}
		}
	}
}
