/*
 * Provides a lazily created single instance that owns the firmware update controller and a
 * dictionary of the latest firmware details: key, URL, reference and release date. At construction
 * with an active printer, and whenever the printer connection reports a firmware version read, the
 * dictionary is emptied and a new latest-version request is sent. SetAll stores whichever of the
 * four known keys a reply carries and then raises FirmwareValuesChanged for listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrinterCommunication;


namespace ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin
{
	public class FirmwareUpdateInfo
	{
		static string applicationDataPath = ApplicationDataStorage.ApplicationUserDataPath;
		static string updateFirmwareLocation = Path.Combine (applicationDataPath, "firmware");
		static FirmwareUpdateInfo globalInstance;
		FirmwareUpdateController firmwareUpdateController;

		private FirmwareUpdateInfo ()
		{
			this.firmwareUpdateController = new FirmwareUpdateController ();
			this.RemoteRequestCompleted = false;
			RegisterHandlers ();
			if (ActivePrinterProfile.Instance.ActivePrinter != null)
			{
				GetActiveFirmwareVersion (null, null);
			}
		}

		public FirmwareUpdateController FirmwareUpdater
		{
			get
			{
				return this.firmwareUpdateController;
			}
		}

		public bool RemoteRequestCompleted {
			get ;
			set;
		}

		public static FirmwareUpdateInfo Instance {
			get {
				if (globalInstance == null) {
					globalInstance = new FirmwareUpdateInfo ();
				}
				return globalInstance;
			}
		}

		public RootedObjectEventHandler FirmwareValuesChanged = new RootedObjectEventHandler ();

		Dictionary<string, string> firmwareValues = new Dictionary<string, string>();
		/// <summary>
		/// Returns null for a missing key, including in the gap between a reset and the next stored
		/// values.
		/// </summary>
		public string Get(string key)
		{
			if (firmwareValues.ContainsKey(key))
			{
				return firmwareValues[key];
			}
			return null;
		}

		public void SetAll(Dictionary<string, string> valueDict)
		{
			List<string> KeyList = new List<string>();
			KeyList.Add("CurrentFirmwareKey");
			KeyList.Add("CurrentFirmwareUrl");
			KeyList.Add("CurrentFirmwareReference");
			KeyList.Add("CurrentFirmwareReleaseDate");

			// Keys outside this list are ignored. A listed key that is missing from valueDict or
			// holds null keeps its earlier value, because TryGetValue leaves val null.
			foreach (string key in KeyList)
			{
				string val;
				valueDict.TryGetValue(key, out val);
				if (val != null)
				{
					Instance.Set(key, val);
				}
			}
			FirmwareValuesChanged.CallEvents(null, null);
		}

		public void Set(string key, string value)
		{
			firmwareValues[key] = value;
		}

		event EventHandler unregisterEvents;
		private void GetActiveFirmwareVersion(object sender, EventArgs e)
		{
			// Replaces the dictionary, so Get returns null for every key until new values are set.
			firmwareValues = new Dictionary<string, string>();

			if (ActivePrinterProfile.Instance.ActivePrinter != null)
			{
				// Go request the latest firmware version.
				new RequestLatestFirmwareVersion ().Request ();
			}
		}

		public void RegisterHandlers()
		{
			PrinterConnectionAndCommunication.Instance.FirmwareVersionRead.RegisterEvent(GetActiveFirmwareVersion, ref unregisterEvents);
		}
	}
}
