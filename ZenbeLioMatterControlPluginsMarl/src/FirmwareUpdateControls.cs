/*
 * Builds the "Firmware Updates" panel: a status line and three buttons (CHANGE, REVERT, UPDATE)
 * that hand work to FirmwareUpdateInfo's FirmwareUpdater. The constructor styles the button
 * factory, builds the widgets and wires the buttons. It then subscribes to firmware, connection,
 * active-printer and updater events, each of which ends in SetDisplayStatus. That method queues a
 * text refresh followed by a button refresh on the UI thread's idle pass; the text step stores the
 * server's target firmware version, which the button step compares against. Subscriptions are
 * collected in unregisterEvents and released when the widget closes.
 */
using System;
using System.IO;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrinterCommunication;

namespace ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin
{
	public class FirmwareUpdateControls : FlowLayoutWidget
	{

		/// <summary>
		/// Same folder FirmwareDownloader writes into; backups are looked up here as
		/// "backup_&lt;printer id&gt;.hex".
		/// </summary>
		private static string updateFirmwareLocation = Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "firmware");

		protected TextImageButtonFactory textImageButtonFactory = new TextImageButtonFactory();

		protected FlowLayoutWidget presetButtonsContainer;

		protected bool updateInProgress = false;
		protected string label;
		protected string editWindowLabel;
		private TextWidget firmwareMessage;
		private TextWidget firmwareName;

		private Button restoreButton;
		private Button updateButton;
		private Button uploadButton;

		/// <summary>
		/// Assigned only by SetTextDisplayStatus once the printer's firmware version is known, and
		/// it keeps its last value otherwise; null means no target has come from the server.
		/// </summary>
		protected string targetFirmwareVersion = null;

		private string backupFirmwareLocation;

		/// <summary>
		/// Multicast delegate to which each RegisterEvent call adds its unregister action; OnClosed
		/// invokes it once.
		/// </summary>
		private event EventHandler unregisterEvents;

		public FirmwareUpdateControls() : base(FlowDirection.TopToBottom)
		{
			// Styling must come first because AddChildElements generates the buttons from the
			// factory, and AddButtonHandlers needs those buttons to exist already.
			SetDisplayAttributes();
			AddChildElements();
			AddButtonHandlers();
			AddHandlers();
		}

		/// <summary>
		/// Recomputes the backup path for the current active printer. With no printer it reuses the
		/// last path computed, or null, for which File.Exists returns false.
		/// </summary>
		private bool BackupExists
		{
			get
			{
				if (ActivePrinterProfile.Instance.ActivePrinter != null)
				{
					backupFirmwareLocation = Path.Combine(
						updateFirmwareLocation,
						string.Format("backup_{0}.hex", ActivePrinterProfile.Instance.ActivePrinter.Id)
					);
				}
				return File.Exists(backupFirmwareLocation);
			}
		}

		private void AddHandlers()
		{
			// Each registration appends to unregisterEvents through the ref argument, so OnClosed
			// can detach all five handlers at once.
			PrinterConnectionAndCommunication.Instance.FirmwareVersionRead.RegisterEvent(SetDisplayStatus, ref unregisterEvents);
			PrinterConnectionAndCommunication.Instance.CommunicationStateChanged.RegisterEvent(SetDisplayStatus, ref unregisterEvents);
			ActivePrinterProfile.Instance.ActivePrinterChanged.RegisterEvent(SetDisplayStatus, ref unregisterEvents);
			FirmwareUpdateInfo.Instance.FirmwareUpdater.StatusMessageChanged.RegisterEvent(OnStatusMessageChanged, ref unregisterEvents);
			FirmwareUpdateInfo.Instance.FirmwareValuesChanged.RegisterEvent(OnStatusMessageChanged, ref unregisterEvents);
		}

		/// <summary>
		/// Turns updater status and firmware-value events into a full status refresh.
		/// </summary>
		void OnStatusMessageChanged(object sender, EventArgs e)
		{
			SetDisplayStatus(null, null);
		}

		public override void OnClosed(EventArgs e)
		{
			// Detaches from the shared Instance objects before closing, so a closed panel no
			// longer receives refreshes.
			if (unregisterEvents != null)
			{
				unregisterEvents(this, null);
			}
			base.OnClosed(e);
		}

		private void SetDisplayAttributes()
		{
			textImageButtonFactory.normalFillColor = RGBA_Bytes.White;
			// Button height follows the global text scale; for example, a ratio of 1.5 gives 36.
			textImageButtonFactory.FixedHeight = 24 * TextWidget.GlobalPointSizeScaleRatio;
			textImageButtonFactory.fontSize = 12;
			textImageButtonFactory.borderWidth = 1;
			textImageButtonFactory.normalBorderColor = new RGBA_Bytes(ActiveTheme.Instance.PrimaryTextColor, 200);
			textImageButtonFactory.hoverBorderColor = new RGBA_Bytes(ActiveTheme.Instance.PrimaryTextColor, 200);

			textImageButtonFactory.disabledTextColor = RGBA_Bytes.Gray;
			textImageButtonFactory.hoverTextColor = ActiveTheme.Instance.PrimaryTextColor;
			textImageButtonFactory.normalTextColor = RGBA_Bytes.Black;
			textImageButtonFactory.pressedTextColor = ActiveTheme.Instance.PrimaryTextColor;
			HAnchor = Agg.UI.HAnchor.ParentLeftRight;
		}

		private void AddChildElements()
		{
			var titleText = new TextWidget("Firmware Updates", 0, 0, 18, Justification.Left, ActiveTheme.Instance.SecondaryAccentColor);

			var styleButtonTable = new AltGroupBox(titleText);
			styleButtonTable.HAnchor |= HAnchor.ParentLeftRight;

			styleButtonTable.ClientArea.VAnchor = VAnchor.FitToChildren;

			var containerWidget = new FlowLayoutWidget(FlowDirection.TopToBottom)
			{
				Margin = new BorderDouble(0, 0, 0, 5)
			};
			containerWidget.HAnchor |= HAnchor.ParentLeftRight;

			presetButtonsContainer = GetFirmwareButtonContainer();
			containerWidget.AddChild(presetButtonsContainer);
			styleButtonTable.AddChild(containerWidget);
			AddChild(styleButtonTable);

			// Sets the initial text and button state, although the refresh itself runs later on
			// the idle pass.
			SetDisplayStatus(null, null);
		}

		private FlowLayoutWidget GetFirmwareButtonContainer()
		{
			FlowLayoutWidget firmwareContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
			firmwareContainer.HAnchor |= HAnchor.ParentLeftRight;
			firmwareContainer.VAnchor |= VAnchor.ParentBottomTop;
			firmwareContainer.Margin = new BorderDouble(0, 0, 2, 0);

			firmwareMessage = new TextWidget("", 0, 0, 12);
			firmwareMessage.TextColor = ActiveTheme.Instance.PrimaryTextColor;
			firmwareMessage.AutoExpandBoundsToText = true;

			firmwareMessage.Margin = new BorderDouble(0, 4, 0, 4);
			firmwareMessage.HAnchor |= HAnchor.ParentLeft;

			// Same path computation as BackupExists, done here so the path is set before the first
			// refresh.
			if (ActivePrinterProfile.Instance.ActivePrinter != null)
			{
				backupFirmwareLocation = Path.Combine(
					updateFirmwareLocation,
					string.Format("backup_{0}.hex", ActivePrinterProfile.Instance.ActivePrinter.Id)
				);
			}

			FlowLayoutWidget buttonContainer = new FlowLayoutWidget(FlowDirection.LeftToRight);

			var vSpacer = new VerticalSpacer();

			uploadButton = textImageButtonFactory.Generate("CHANGE".Localize());
			uploadButton.Margin = new BorderDouble(0, 0, 0, 3);

			restoreButton = textImageButtonFactory.Generate("REVERT".Localize());
			restoreButton.Margin = new BorderDouble(6, 0, 0, 3);

			updateButton = textImageButtonFactory.Generate("UPDATE".Localize());
			updateButton.Margin = new BorderDouble(6, 0, 0, 3);

			buttonContainer.AddChild(uploadButton);
			buttonContainer.AddChild(restoreButton);
			buttonContainer.AddChild(updateButton);

			firmwareContainer.AddChild(firmwareMessage);
			firmwareContainer.AddChild(vSpacer);
			firmwareContainer.AddChild(buttonContainer);

			return firmwareContainer;
		}

		private void AddButtonHandlers()
		{
			restoreButton.Click += new EventHandler(restoreButton_Click);
			updateButton.Click += new EventHandler(updateButton_Click);
			uploadButton.Click += new EventHandler(uploadButton_Click);
		}

		void uploadButton_Click(object sender, EventArgs e)
		{
			UiThread.RunOnIdle(() =>
			{
				OpenFileDialogParams dialogParams = new OpenFileDialogParams(ApplicationSettings.OpenPrintableFileParams)
				{
					MultiSelect = false,
					ActionButtonLabel = "Upload".Localize(),
					Title = "MatterControl: Select Firmware File".Localize(),
					Filter = "Load Firmware File|*.hex;"
				};


				FileDialog.OpenFileDialog(
					dialogParams,
					(openParams) =>
					{
						// Only a dialog that returned file names starts the custom-firmware write;
						// because MultiSelect is false, FileName is that single file.
						if (openParams.FileNames != null)
						{
							FirmwareUpdateInfo.Instance.FirmwareUpdater.UpdateToCustomFirmware(openParams.FileName);
						}
					});
			});
		}

		private void restoreButton_Click(object sender, EventArgs e)
		{
			// Restore is called straight from the click handler, while Update is queued on the
			// idle pass.
			FirmwareUpdateInfo.Instance.FirmwareUpdater.Restore();
		}

		private void updateButton_Click(object sender, EventArgs e)
		{
			// Runs the updater's Update on the UI thread's idle pass instead of inside the click
			// handler.
			UiThread.RunOnIdle(FirmwareUpdateInfo.Instance.FirmwareUpdater.Update);
		}

		private void FirmwareRequestComplete(object sender, EventArgs e)
		{
			SetDisplayStatus(null, null);
		}

		private void DownloadFirmwareUpdate()
		{
			// Each call makes a new FirmwareDownloader, so its in-progress flag guards only this
			// one download.
			FirmwareDownloader firmwareDownloader = new FirmwareDownloader();
			firmwareDownloader.DownloadUpdateIfNeeded();
		}

		/// <summary>
		/// Sets button visibility in priority order. An active modification hides all three
		/// buttons. With no active printer, only REVERT can show, and only if a backup exists.
		/// Otherwise REVERT follows the backup, CHANGE is shown, and UPDATE shows only when both
		/// versions are known and differ.
		/// </summary>
		private void SetButtonDisplayStatus()
		{
			var firmwareType = PrinterConnectionAndCommunication.Instance.FirmwareType.ToString();
			var firmwareVersion = PrinterConnectionAndCommunication.Instance.FirmwareVersion;

			//Shouldn't show actual buttons after firmware update initiated
			if (FirmwareUpdateInfo.Instance.FirmwareUpdater.ModificationInProgress)
			{
				restoreButton.Visible = false;
				updateButton.Visible = false;
				uploadButton.Visible = false;
				return;
			}

			//Only the restore button can show until a printer is selected
			if (ActivePrinterProfile.Instance.ActivePrinter == null)
			{
				restoreButton.Visible = BackupExists;
				updateButton.Visible = false;
				uploadButton.Visible = false;
				return;
			}

			//By here, we've gotten past all the front-end checks, should be printer and firmware type and we can test for floor and ceiling button states (restore, revert, change)
			restoreButton.Visible = BackupExists;
			uploadButton.Visible = true;

			//Can't let a user overwrite firmware without a known status -- this can be caused by one bad firmware write and results in no floor
			if (firmwareVersion == null)
			{
				updateButton.Visible = false;
			}
			else if (firmwareVersion != targetFirmwareVersion && targetFirmwareVersion != null)
			{
				// Example: a printer on "1.0.2" with a target of "1.0.3" shows UPDATE; matching
				// versions or a null target hide it.
				updateButton.Visible = true;
			}
			else
			{
				updateButton.Visible = false;
			}
		}

		/// <summary>
		/// Encapsulates the logic required to display the current firmware status as text to the user
		/// </summary>
		private void SetTextDisplayStatus()
		{
			//Display the standard firmware modification cycle if it's in progress, overriding all printer connection assessments
			if (FirmwareUpdateInfo.Instance.FirmwareUpdater.ModificationInProgress)
			{
				// The branches are tested in order, so an in-progress modification takes
				// precedence over every connection state.
				firmwareMessage.Text = String.Format("Update In Progress: {0}".Localize(), FirmwareUpdateInfo.Instance.FirmwareUpdater.StatusMessage);
			}
			//If there's been some glitch in firmware modification, anywhere along the way, display the problem until the printer is connected again
			else if (FirmwareUpdateInfo.Instance.FirmwareUpdater.ModificationErrorFlag && !PrinterConnectionAndCommunication.Instance.PrinterIsConnected)
			{
				firmwareMessage.Text = FirmwareUpdateInfo.Instance.FirmwareUpdater.ModificationErrorMessage;
			}
			//A finished modification asks for a reconnect until the printer is connected again
			else if (FirmwareUpdateInfo.Instance.FirmwareUpdater.ModificationCompleteFlag && !PrinterConnectionAndCommunication.Instance.PrinterIsConnected)
			{
				firmwareMessage.Text = FirmwareUpdateInfo.Instance.FirmwareUpdater.StatusMessage;
			}
			//If there's no printer selected or the selected printer isn't connected
			else if (ActivePrinterProfile.Instance.ActivePrinter == null || !PrinterConnectionAndCommunication.Instance.PrinterIsConnected)
			{
				if (PrinterConnectionAndCommunication.Instance.CommunicationState == PrinterConnectionAndCommunication.CommunicationStates.AttemptingToConnect)
				{
					firmwareMessage.Text = String.Format("Waiting for device to connect...".Localize());
				}
				else
				{
					firmwareMessage.Text = String.Format("Connect your printer to check for firmware updates.".Localize());
				}
			}
			//if the selected printer is connected but we don't have firmware information about it yet
			else if (PrinterConnectionAndCommunication.Instance.FirmwareVersion == null)
			{
				firmwareMessage.Text = String.Format("Detecting device firmware...".Localize());
			}
			//the selected printer is connected and its firmware version is known
			else
			{
				// This is the only assignment of targetFirmwareVersion; SetButtonDisplayStatus
				// runs after this method and reads the new value.
				targetFirmwareVersion = FirmwareUpdateInfo.Instance.Get("CurrentFirmwareReference");
				if (targetFirmwareVersion == null)
				{
					//we know the version but don't have a target version from the server yet
					if (FirmwareUpdateInfo.Instance.RemoteRequestCompleted)
					{
						// RemoteRequestCompleted is set whether the server succeeded or failed, so
						// a finished request with no target falls back to showing only the current
						// version.
						firmwareMessage.Text = String.Format("Firmware Version: {0}".Localize(), PrinterConnectionAndCommunication.Instance.FirmwareVersion);
					}
					else
					{
						firmwareMessage.Text = String.Format("Detecting target firmware...".Localize());
					}
				}
				else if (targetFirmwareVersion != PrinterConnectionAndCommunication.Instance.FirmwareVersion)
				{
					// Any string difference counts as an update; the versions are not ordered, so
					// an older target also shows "Update Available".
					firmwareMessage.Text = String.Format("{0} (Update Available)".Localize(), PrinterConnectionAndCommunication.Instance.FirmwareVersion);
				}
				else
				{
					firmwareMessage.Text = String.Format("Firmware Version: {0}".Localize(), PrinterConnectionAndCommunication.Instance.FirmwareVersion);
				}
			}
		}

		/// <summary>
		/// Reads current firmware state and sets display accordingly, hooked onto and executed whenever the remote values are returned and a printer is selected, for first time setup.
		/// </summary>
		private void SetDisplayStatus(object sender, EventArgs e)
		{
			// Text must run before buttons because SetTextDisplayStatus sets
			// targetFirmwareVersion, which SetButtonDisplayStatus compares. Queuing on idle lets
			// any event source call this method, including with null arguments.
			UiThread.RunOnIdle(() =>
			{
				SetTextDisplayStatus();
				SetButtonDisplayStatus();
			});
		}
	}
}
