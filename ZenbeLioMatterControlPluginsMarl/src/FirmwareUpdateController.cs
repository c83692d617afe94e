/*
 * Backs up, updates and restores the board's firmware by running avrdude as a child process on
 * BackgroundWorker threads, and reports progress through StatusMessage. An update runs as a chain
 * of steps: disconnect the printer, DTR-reset the board, and read the current flash into a
 * per-printer backup file. It then either uses a hex file the caller supplied or waits for a
 * download, resets again and writes the image. Restore disconnects, resets and writes the backup
 * file back. Each run first clears the in-progress, error and complete flags that callers poll,
 * and the reset step, the download check, avrdude's stderr and the thread-complete handlers set
 * them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ZenbeLio.Agg;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrinterCommunication;

namespace ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin
{
	public class FirmwareUpdateController
	{
		#region member variables
		/// <summary>
		/// Holds the text of the latest failure. Reset failures, download failures and avrdude
		/// stderr lines overwrite it.
		/// </summary>
		public  string modificationErrorMessage = LocalizedString.Localize ("Oops! Could not complete update.");
		private string statusMessage;

		private bool modificationInProgress;
		private bool modificationErrorFlag;
		private bool modificationCompleteFlag;
		#endregion member variables

		#region properties
		public string ModificationErrorMessage
		{
			get { return this.modificationErrorMessage; }
		}

		public bool ModificationErrorFlag
		{
			get { return this.modificationErrorFlag; }
		}

		public bool ModificationCompleteFlag
		{
			get { return this.modificationCompleteFlag; }
		}

		/// <summary>
		/// Setting this raises StatusMessageChanged. Restore and the update entry points clear the
		/// backing field directly, which does not raise the event.
		/// </summary>
		public string StatusMessage {
			get {
				return statusMessage;
			}
			set {
				statusMessage = value;
				this.OnStatusMessageChanged ();
			}
		}

		public RootedObjectEventHandler StatusMessageChanged = new RootedObjectEventHandler ();

		public bool ModificationInProgress
		{
			get { return this.modificationInProgress; }
		}
		#endregion properties

		public FirmwareUpdateController ()
		{
		}

		void OnStatusMessageChanged()
		{
			StatusMessageChanged.CallEvents (null, null);
		} 

		/// <summary>
		/// Static, so it refers to the latest avrdude run across all controller instances.
		/// </summary>
		static Process firmwareModificationProcess = null;
		BackgroundWorker firmwareThread;

		/// <summary>
		/// Holds both the per-printer backups and the downloaded hex images, and UpdateFilePath
		/// looks up files here too.
		/// </summary>
		static string firmwareFolder = Path.Combine (ApplicationDataStorage.ApplicationUserDataPath, "firmware");

		string backupFirmwareLocation;
		string overrideFilePath;

		/// <summary>
		/// The file is named by the active printer's Id: Id 3 gives firmware/backup_3.hex. With no
		/// active printer, the previous value stays.
		/// </summary>
		void SetBackupFirmwareLocation()
		{
			if (ActivePrinterProfile.Instance.ActivePrinter != null)
			{
				backupFirmwareLocation = Path.Combine(firmwareFolder, string.Format("backup_{0}.hex", ActivePrinterProfile.Instance.ActivePrinter.Id));
			}
		}

		#region Restoration

		/// <summary>
		/// Writes the active printer's backup image back to the board. If the reset fails, nothing
		/// runs, and resetBoard has already set the error flag and cleared the in-progress flag.
		/// </summary>
		public void Restore()
		{
			modificationInProgress = true;
			modificationErrorFlag = false;
			modificationCompleteFlag = false;
			statusMessage = "";

			SetBackupFirmwareLocation();

			// The printer connection is disabled before the board is reset and avrdude is pointed
			// at the same port.
			if (PrinterConnectionAndCommunication.Instance.PrinterIsConnected)
			{
				AddOutputMessage(LocalizedString.Localize("Disconnecting from printer..."));
				PrinterConnectionAndCommunication.Instance.Disable();
			}

			if(this.resetBoard())
			{
				AddOutputMessage(LocalizedString.Localize("Reverting firmware to previous version..."));
				firmwareThread = new BackgroundWorker();
				firmwareThread.DoWork += new DoWorkEventHandler(RunFirmwareRestore);
				firmwareThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnRestoreThreadComplete);
				firmwareThread.RunWorkerAsync(this);
			}
		}
		#endregion

		#region Update
		/// <summary>
		/// Sets overrideFilePath, which makes step two skip the download and makes UpdateFilePath
		/// return this file.
		/// </summary>
		public void UpdateToCustomFirmware(string fileLocation)
		{
			modificationInProgress = true;
			modificationErrorFlag = false;
			modificationCompleteFlag = false;
			statusMessage = "";

			AddOutputMessage(LocalizedString.Localize("Starting firmware update..."));
			SetBackupFirmwareLocation();
			overrideFilePath = fileLocation;

			// Update repeats the flag reset and the backup-location step, then runs the normal
			// chain.
			this.Update();
		}

		/// <summary>
		/// Step one, the backup read, runs on a worker thread, and the worker's completion starts
		/// step two.
		/// </summary>
		public void Update()
		{
			Console.WriteLine("Update");
			this.modificationInProgress = true;
			this.modificationErrorFlag = false;
			this.modificationCompleteFlag = false;
			this.statusMessage = "";

			AddOutputMessage(LocalizedString.Localize("Starting firmware update..."));

			this.SetBackupFirmwareLocation();

			if (PrinterConnectionAndCommunication.Instance.PrinterIsConnected)
			{
				AddOutputMessage(LocalizedString.Localize("Disconnecting from printer..."));
				PrinterConnectionAndCommunication.Instance.Disable();
			}

			// If the reset throws, the backup is skipped and step two is called directly with null
			// arguments.
			if (resetBoard()){				
				AddOutputMessage(LocalizedString.Localize("Creating firmware backup..."));
				firmwareThread = new BackgroundWorker();
				firmwareThread.DoWork += new DoWorkEventHandler(this.UpdateStepOneBackupFirmware);
				// Because step two is the completion handler, it starts only after the avrdude
				// read has exited.
				firmwareThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateStepTwoDownloadFirmware);
				firmwareThread.RunWorkerAsync(this);
			}
			else {
				UpdateStepTwoDownloadFirmware(null, null);
			}
		}

		event EventHandler unregisterDownloadEvents;
		/// <summary>
		/// With an override path set, step three is called at once. Otherwise step three waits for
		/// the downloader's DownloadIsComplete event.
		/// </summary>
		private void UpdateStepTwoDownloadFirmware(object sender, EventArgs e)
		{
			if (!string.IsNullOrEmpty(overrideFilePath))
			{
				UpdateStepThreeStartUpdate(null, null);
			}
			else
			{
				AddOutputMessage(LocalizedString.Localize("Downloading firmware update..."));               

				FirmwareDownloader downloader = new FirmwareDownloader();
				// Step three undoes this registration as its first action.
				downloader.DownloadIsComplete.RegisterEvent(UpdateStepThreeStartUpdate, ref unregisterDownloadEvents);
				downloader.DownloadUpdateIfNeeded();               
			}           
		}

		event EventHandler unregisterConnectEvents;
		/// <summary>
		/// Receives either null arguments from the override path or the downloader's completion
		/// arguments. Only an AsyncCompletedEventArgs that carries an error or a cancellation
		/// counts as a download failure, which sets the error flag and ends the run.
		/// </summary>
		private void UpdateStepThreeStartUpdate(object sender, EventArgs e)
		{
			Console.WriteLine("UpdateStepThreeStartUpdate");
			if(unregisterDownloadEvents != null)
			{
				unregisterDownloadEvents(this, null);
			}

			AsyncCompletedEventArgs download = e as AsyncCompletedEventArgs;
			if (download != null && (download.Error != null || download.Cancelled))
			{
				modificationErrorFlag = true;
				modificationErrorMessage = LocalizedString.Localize("Oops! Unable to download firmware update.");
				AddOutputMessage(modificationErrorMessage);
				modificationInProgress = false;
				return;
			}

			// The board is reset again before the write. If that reset fails, the override path is
			// cleared so the next plain Update does not reuse it.
			if (resetBoard()){
				Console.WriteLine("UpdateStepThreeStartUpdate: Reset board");
				AddOutputMessage(LocalizedString.Localize("Updating firmware..."));
				firmwareThread = new BackgroundWorker();
				firmwareThread.DoWork += new DoWorkEventHandler(RunFirmwareUpdate);
				firmwareThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnUpdateThreadComplete);
				firmwareThread.RunWorkerAsync(this);
			}
			else
			{
				overrideFilePath = null;
			}
		}

		#endregion

		#region Housekeeping
		/// <summary>
		/// Resets the board through the connection's DTR line. Any exception ends the run: the
		/// error flag is set, the message is stored and shown, the in-progress flag is cleared, and
		/// the method returns false.
		/// </summary>
		bool resetBoard()
		{
			AddOutputMessage(LocalizedString.Localize("Initializing hardware..."));
			try
			{
				PrinterConnectionAndCommunication.Instance.ArduinoDtrReset();
				return true;
			}
			catch
			{
				modificationErrorFlag = true;
				modificationErrorMessage = LocalizedString.Localize("Oops! Unable to initialize device.");
				AddOutputMessage(LocalizedString.Localize("Oops! Unable to initialize device."));
				modificationInProgress = false;
				return false;
			}
		}

		/// <summary>
		/// Marks completion once the write worker ends. Errors seen on avrdude's stderr stay
		/// visible through ModificationErrorFlag, which this handler does not clear.
		/// </summary>
		void OnUpdateThreadComplete(object sender, EventArgs e)
		{
			Console.WriteLine("OnUpdateThreadComplete");
			AddOutputMessage(LocalizedString.Localize("Firmware updated successfully. Please reconnect."));
			modificationInProgress = false;
			modificationCompleteFlag = true;
		}

		void OnRestoreThreadComplete(object sender, EventArgs e)
		{
			AddOutputMessage(LocalizedString.Localize("Firmware restored successfully. Please reconnect."));
			modificationInProgress = false;
			modificationCompleteFlag = true;
		}

		/// <summary>
		/// Runs on the UI thread for each stderr line from avrdude. Any non-blank line counts as an
		/// error: it sets the flag and replaces both the error message and the status message.
		/// </summary>
		public void OnErrorMessage(EventArgs e)
		{
			StringEventArgs stringEvent = e as StringEventArgs;
			if (stringEvent.Data != null && stringEvent.Data.Trim() != "")
			{
				modificationErrorFlag = true;
				modificationErrorMessage = stringEvent.Data;
				AddOutputMessage(stringEvent.Data);
			}
		}

		public void OnOutputMessage(EventArgs e)
		{
			StringEventArgs stringEvent = e as StringEventArgs;
			if (stringEvent.Data != null)
			{
				if (stringEvent.Data.Trim() != "") { }
			}
		}

		public void AddOutputMessage(string message)
		{
			this.StatusMessage = message;
		}

		/// <summary>
		/// Drops what comes before the first backslash. "C:\fw\a.hex" becomes "\fw\a.hex",
		/// "\\srv\a.hex" becomes "srv\a.hex", and paths that use only forward slashes come back
		/// unchanged.
		/// </summary>
		string GetAvrFriendlyFilePath(string filePath)
		{
			if (filePath.IndexOf(":") == 1 || filePath.IndexOf("\\\\") == 0)
			{
				return filePath.Substring(2);
			}
			else if(filePath.IndexOf("\\") > 0)
			{
				return filePath.Substring(filePath.IndexOf("\\"));
			}
			return filePath;
		}

		/// <summary>
		/// On Windows, adds the device namespace prefix, so COM3 becomes \\.\COM3. Other systems
		/// use the port name as given.
		/// </summary>
		string GetAvrFriendlyComPort(string comPort)
		{
            
            if (OsInformation.OperatingSystem == OSType.Windows)
			{
				return string.Format("\\\\.\\{0}", comPort);
			}
			return comPort;
		}
		#endregion 		

		#region Backup
		/// <summary>
		/// Worker body for step one. It creates the firmware folder if it is missing, then has
		/// avrdude read flash (flash:r) in raw format into the backup path, targeting an m2560 part
		/// through the avrispmkII programmer type.
		/// </summary>
		private void UpdateStepOneBackupFirmware(object sender, DoWorkEventArgs e)
		{
			Console.WriteLine("UpdateStepOneBackupFirmware");
			if(!Directory.Exists(firmwareFolder))
			{
				Directory.CreateDirectory(firmwareFolder);
			}

			string correctedFilePath = GetAvrFriendlyFilePath(backupFirmwareLocation);
			string avrConfigFile = GetAvrConfigPath();
			string comPort = GetAvrFriendlyComPort(PrinterConnectionAndCommunication.Instance.ComPort);
			// Placeholders: {0} is the config file, {1} the target file and {2} the port.
			string avrCommandString = "-p m2560 -P {2} -C {0} -c avrispmkII -U flash:r:\"{1}\":r";
			string confCommand = string.Format(avrCommandString, avrConfigFile, correctedFilePath, comPort);

			FirmwareUpdateController.RunAvrDude(this, confCommand);
		}
		#endregion

		#region Restore
		/// <summary>
		/// Worker body for a restore: writes the file at the backup path to flash with the same
		/// part, programmer and port settings as the backup read.
		/// </summary>
		private void RunFirmwareRestore(object sender, DoWorkEventArgs e)
		{
			string correctedFilePath = GetAvrFriendlyFilePath(backupFirmwareLocation);

			string avrConfigFile = GetAvrConfigPath();
			string comPort = GetAvrFriendlyComPort(PrinterConnectionAndCommunication.Instance.ComPort);
			string avrCommandString = "-p m2560 -P {2} -C {0} -c avrispmkII -U flash:w:\"{1}\"";
			string confCommand = string.Format(avrCommandString, avrConfigFile, correctedFilePath, comPort);

			FirmwareUpdateController.RunAvrDude(this, confCommand);
		}
		#endregion

		#region Update
		
		/// <summary>
		/// Uses the override path when one is set. Otherwise it builds the name from the
		/// CurrentFirmwareKey stored in FirmwareUpdateInfo: key abc gives firmware/abc.hex.
		/// </summary>
		string UpdateFilePath
		{
			get
			{
				if (overrideFilePath == null)
				{
					string firmwareKey = FirmwareUpdateInfo.Instance.Get ("CurrentFirmwareKey");
					return Path.Combine (firmwareFolder, string.Format ("{0}.hex", firmwareKey));
				}

				return overrideFilePath;
			}
		}

		

		private void RunFirmwareUpdate(object sender, DoWorkEventArgs e)
		{
			Console.WriteLine("RunFirmwareUpdate");
			string correctedFilePath = GetAvrFriendlyFilePath(UpdateFilePath);

			string avrConfigFile = GetAvrConfigPath();
			string comPort = GetAvrFriendlyComPort(PrinterConnectionAndCommunication.Instance.ComPort);
			string avrCommandString = "-p m2560 -P {2} -C {0} -c avrispmkII -U flash:w:\"{1}\"";
			string confCommand = string.Format(avrCommandString, avrConfigFile, correctedFilePath, comPort);

			FirmwareUpdateController.RunAvrDude(this, confCommand);

			// Clears the override after the write, so the next Update goes back to downloading.
			overrideFilePath = null;
		}

		/// <summary>
		/// On Windows, looks for avrdude.conf in avrdude_files under the parent directory, then
		/// under the current directory; both paths are relative to the working directory. Other
		/// systems use avrdude-mac.conf in the application path.
		/// </summary>
		private string GetAvrConfigPath()
		{
			string configPath;
			if (OsInformation.OperatingSystem == OSType.Windows)
			{
				configPath = Path.Combine("..", "avrdude_files", "avrdude.conf");
				if(!File.Exists(configPath))
				{
					configPath = Path.Combine(".", "avrdude_files", "avrdude.conf");
				}
			}
			else
			{
				configPath = Path.Combine (ApplicationDataStorage.Instance.ApplicationPath, "avrdude-mac.conf");
			}

			return configPath;
		}

		/// <summary>
		/// Blocks the calling worker thread until avrdude exits. Output and error lines arrive on
		/// reader threads, and RunOnIdle passes them to the controller on the UI thread.
		/// </summary>
		private static void RunAvrDude(FirmwareUpdateController instance, string commandString)
		{
			string appPath;

			if (OsInformation.OperatingSystem == OSType.Windows)
			{
				appPath = Path.Combine("..", "avrdude_files", "avrdude.exe");
				if(!File.Exists(appPath))
				{
					appPath = Path.Combine(".", "avrdude_files", "avrdude.exe");
				}
			}
			else
			{
				appPath = Path.Combine (ApplicationDataStorage.Instance.ApplicationPath, "avrdude");
			}

			firmwareModificationProcess = new Process();
			firmwareModificationProcess.StartInfo.Arguments = commandString;
			firmwareModificationProcess.StartInfo.CreateNoWindow = true;

			firmwareModificationProcess.StartInfo.RedirectStandardError = true;
			firmwareModificationProcess.StartInfo.RedirectStandardOutput = true;

			firmwareModificationProcess.StartInfo.FileName = appPath;
			firmwareModificationProcess.StartInfo.UseShellExecute = false;
			firmwareModificationProcess.ErrorDataReceived += (sender, args) =>
			{                   
				string message = args.Data;
				UiThread.RunOnIdle(delegate
				{
					instance.OnErrorMessage(new StringEventArgs(message));

				});
			};

			firmwareModificationProcess.OutputDataReceived += (sender, args) =>
			{                   
				string message = args.Data;
				UiThread.RunOnIdle(delegate
				{
					instance.OnOutputMessage(new StringEventArgs(message));

				});
			};

			firmwareModificationProcess.Start();
			// Asynchronous reads start after Start and before WaitForExit, so both redirected
			// pipes are drained while avrdude runs.
			firmwareModificationProcess.BeginOutputReadLine();
			firmwareModificationProcess.BeginErrorReadLine();
			firmwareModificationProcess.WaitForExit();
			firmwareModificationProcess.Dispose();
		}
		#endregion
	}
}
