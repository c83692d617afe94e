/*
 * Connects the application to a cloud monitoring service. Once a session key exists, it obtains a
 * device token for the active printer, keeps a socket client matched to that token and session,
 * and posts printer status updates. Initialize subscribes to connection, printing, active-printer,
 * listener-port and sync-status events, and starts a self-rescheduling loop on the UI thread. Each
 * loop pass may upload a bed image first, in two steps: request an upload URL, then upload. The
 * resulting image token is stored so the following status update can reference it. The share and
 * send actions open their windows only when a session key is present.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;

using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;

using ZenbeLio.MatterControl.PluginSystem;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.PrinterCommunication;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.Plugins.CloudServices;


namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudServicesPlugin : MatterControlPlugin
	{
		/// <summary>
		/// Delay passed to RunOnIdle each time CheckPrinterStatus reschedules itself, so status is
		/// re-published on this interval even when no event fires.
		/// </summary>
		private readonly int secondsBetweenUpdateEvent = 120;
		/// <summary>
		/// Resolved inside the application temp data path; whether this file exists decides if an
		/// upload follows a successful URL request.
		/// </summary>
		private readonly String imageFileName = "last_print.jpg";

		private bool captureBedImage = true; // send the bed image

		/// <summary>
		/// Kept in fields because the success handlers read UploadUrl and ImageToken from them and
		/// detach themselves from them; each publish pass replaces uploadUrlRequest.
		/// </summary>
		RequestImageUploadUrl uploadUrlRequest;
		RequestImageUpload uploadRequest;

		/// <summary>
		/// Passed with every status update; it is cleared at the start of each publish pass, so an
		/// update sent without a fresh upload carries null.
		/// </summary>
		private String lastImageToken = null;

		/// <summary>
		/// Collects the unregister delegates from every RegisterEvent call in Initialize, which
		/// receive it by ref.
		/// </summary>
		private event EventHandler unregisterEvents;

		public CloudServicesPlugin()
		{
		}

		GuiWidget mainApplication;

		public override void Initialize(GuiWidget application)
		{
			mainApplication = application;

			// Connection and printing state changes push a status update immediately, outside the
			// timed loop.
			PrinterConnectionAndCommunication.Instance.CommunicationStateChanged.RegisterEvent(SendPrintEvent, ref unregisterEvents);
			PrinterConnectionAndCommunication.Instance.PrintingStateChanged.RegisterEvent(SendPrintEvent, ref unregisterEvents);

			// Switching printers re-runs StatusChanged, so the socket and device token follow the
			// new printer.
			ActivePrinterProfile.Instance.ActivePrinterChanged.RegisterEvent(StatusChanged, ref unregisterEvents);

			CloudServicesListener.Instance.PublicPortOpenedEvent.RegisterEvent(PortOpened, ref unregisterEvents);
			ApplicationController.Instance.ApplicationClosed += OnApplicationClosed;

			// On sign-out the listener stops and the socket is closed and set to null, so
			// ResetSocketIfNeeded builds a new one after the next sign-in; on sign-in
			// StatusChanged does the full setup.
			ApplicationController.Instance.CloudSyncStatusChanged.RegisterEvent((s, e) =>
			{
				if (e is ApplicationController.CloudSyncEventArgs eventArgs)
				{
					if (eventArgs.IsAuthenticated)
					{
						StatusChanged(null, null);
					}
					else
					{
						CloudServicesListener.Instance.Stop();
						// Close existing connecton and reset
						if (socketeer != null)
						{
							socketeer.Close();
							socketeer = null;
						}
					}
				}
			}, ref unregisterEvents);

			// Starts the repeating publish loop; CheckPrinterStatus queues itself again after each
			// pass.
			UiThread.RunOnIdle(CheckPrinterStatus);

			QueueDataWidget.sendButtonFunction += new QueueDataWidget.SendButtonAction(OnSendButtonClick);
			ApplicationMenuRow.AddRightElement += AddShareAction;

			// Initial pass, so a session that is already signed in connects without waiting for an
			// event.
			StatusChanged(null, null);
		}

		/// <summary>
		/// Runs on every AddRightElement event and sets the share-code handler on whichever menu
		/// option file is current at that moment.
		/// </summary>
		private void AddShareAction(GuiWidget someWidget)
		{
			MenuOptionFile.CurrentMenuOptionFile.EnterShareCode = OnShareMenuClick;
		}

		private void OnRedemptionMenue_Click(object sender, EventArgs e)
		{
			if (AuthenticationData.Instance.Get("ActiveSessionKey") != null)
			{
				UiThread.RunOnIdle(RedemptionFormWindow.Open);
			}
			else
			{
				UiThread.RunOnIdle(ShowSignInMessage);
			}
		}

		private static void ShowSignInMessage()
		{
			StyledMessageBox.ShowMessageBox(null, "Oops! Please sign in to continue.".Localize(), "Login Required".Localize());
		}

		/// <summary>
		/// Stops the listener before cleaning it up.
		/// </summary>
		public void OnApplicationClosed(object sender, EventArgs e)
		{
			CloudServicesListener.Instance.Stop();
			CloudServicesListener.Instance.Cleanup();
		}

		/// <summary>
		/// A status update is sent as soon as the listener reports its public port open.
		/// </summary>
		public void PortOpened(object sender, EventArgs e)
		{
			SendPrintEvent(null, null);
		}

		private void OnShareMenuClick(object sender, EventArgs e)
		{
			if (AuthenticationData.Instance.Get("ActiveSessionKey") != null)
			{
				CloudShareRedeemWindow.Open();
			}
			else
			{
				StyledMessageBox.ShowMessageBox(null, "Oops! Please sign in to enable this feature.".Localize(), "Login Required".Localize());
			}
		}

		private void OnSendButtonClick(object state, List<PrintItemWrapper> sendItems)
		{
			if (AuthenticationData.Instance.Get("ActiveSessionKey") != null)
			{
				CloudSenderWindow.Open(sendItems);
			}
			else
			{
				StyledMessageBox.ShowMessageBox(null, "Oops! Please sign in to enable this feature.".Localize(), "Login Required".Localize());
			}
		}

		/// <summary>
		/// Null when signed out; ClientAuthenticatedAndConnected also treats an empty key as signed
		/// out, while the click handlers test only for null.
		/// </summary>
		private String ActiveSessionKey
		{
			get { return AuthenticationData.Instance.Get("ActiveSessionKey"); }
		}

		public bool ClientAuthenticatedAndConnected
		{
			get
			{
				return !String.IsNullOrEmpty(ActiveSessionKey);
			}
		}

		private void RemoveDevicePermission(Printer printer)
		{
			CloudMonitorRemoveDevicePermission removeRequest = new CloudMonitorRemoveDevicePermission(printer.DeviceToken);
			removeRequest.Request();
		}

		private Boolean deviceTokenRequested = false;

		/// <summary>
		/// Each pass clears the image token and either uploads the bed image or sends status
		/// directly, then queues the next pass.
		/// </summary>
		private void CheckPrinterStatus()
		{
			PublishImageAndSendPrintEvent();
			// get it to do this again after the update interval
			UiThread.RunOnIdle(CheckPrinterStatus, secondsBetweenUpdateEvent);
		}

		private void onImageUploadUrlReceived(object sender, EventArgs e)
		{
			// Detaches first, so this handler runs once for this request object. If the temp image
			// is missing, status is sent with no image token.
			uploadUrlRequest.RequestSucceeded -= onImageUploadUrlReceived;
			if (System.IO.File.Exists(System.IO.Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, imageFileName)))
			{
				uploadImage(sender, e);
			}
			else
			{
				SendPrintEvent(null, null);
			}
		}

		private void uploadImage(object sender, EventArgs e)
		{
			uploadRequest = new RequestImageUpload(uploadUrlRequest.UploadUrl, System.IO.Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, imageFileName));
			uploadRequest.RequestSucceeded += onImageUploadComplete;
			uploadRequest.Request();
		}



		private void onImageUploadComplete(object sender, EventArgs e)
		{
			// The token comes from the URL request rather than the upload; it is stored before
			// SendPrintEvent so the update includes it.
			lastImageToken = uploadUrlRequest.ImageToken;
			uploadRequest.RequestSucceeded -= onImageUploadComplete;
			SendPrintEvent(null, null);
		}

		private void PublishImageAndSendPrintEvent()
		{
			lastImageToken = null;
			// Publishes the image only when the setting equals the string "true" and camera
			// preview is inactive; otherwise status goes out at once with a null token.
			if (PrinterSettings.Instance.Get("PublishBedImage") == "true" && !MatterControlApplication.CameraPreviewActive)
			{
				uploadUrlRequest = new RequestImageUploadUrl();
				uploadUrlRequest.RequestSucceeded += onImageUploadUrlReceived;
				uploadUrlRequest.Request();
			}
			else
			{
				SendPrintEvent(null, null);
			}
		}

		CloudMonitorSendUpdateRequest updateRequest;
		public void SendPrintEvent(object sender, EventArgs e)
		{
			// Nothing is sent unless the session key is non-empty and a printer is active.
			if (ClientAuthenticatedAndConnected
				&& ActivePrinterProfile.Instance.ActivePrinter != null)
			{
				string statusDetail;
				bool IsPrinting = false;

				{
                    PrinterConnectionAndCommunication.CommunicationStates communicationState = PrinterConnectionAndCommunication.Instance.CommunicationState;

                    // Status is the enum name; IsPrinting and the detail text are derived from it
                    // below.
                    string currentStatus = communicationState.ToString();
                    statusDetail = "";

                    List<string> actionSubset = new List<string>()
						{
							"PreparingToPrint",
							"Printing",
							"PrintingFromSd",
							"Paused",
							"FinishedPrint"
						};

                    // Example: state Printing yields "Printing", which matches, so IsPrinting
                    // becomes true. A name containing none of the five substrings leaves
                    // IsPrinting false and statusDetail empty.
                    if (actionSubset.Any(s => currentStatus.Contains(s)))
					{
						IsPrinting = true;
						//If Available, get more detailed status info
						switch (PrinterConnectionAndCommunication.Instance.CommunicationState)
						{
							case PrinterConnectionAndCommunication.CommunicationStates.Printing:
							case PrinterConnectionAndCommunication.CommunicationStates.PreparingToPrint:
							case PrinterConnectionAndCommunication.CommunicationStates.Paused:
							{
								// While the detailed state is Printing, the detail names the
								// active item; in other states such as heating, it uses the
								// printing state text.
								if (PrinterConnectionAndCommunication.Instance.PrintingState == PrinterConnectionAndCommunication.DetailedPrintingState.Printing)
								{
									statusDetail = string.Format("Printing: {0}".Localize(), PrinterConnectionAndCommunication.Instance.ActivePrintItem.Name);
								}
								else
								{
									statusDetail = PrinterConnectionAndCommunication.Instance.PrintingStateString;
								}
							}
							break;

							case PrinterConnectionAndCommunication.CommunicationStates.FinishedPrint:
								statusDetail = string.Format("Finished Print: {0}".Localize(), PrinterConnectionAndCommunication.Instance.ActivePrintItem.Name);
								break;

							// Reached by matching states without their own case, such as
							// PrintingFromSd, which report the verbose connection status.
							default:
								statusDetail = PrinterConnectionAndCommunication.Instance.PrinterConnectionStatusVerbose;
								break;
						}
					}

					// Replaced on every call; the field holds only the most recent update.
					updateRequest = new CloudMonitorSendUpdateRequest(ActivePrinterProfile.Instance.ActivePrinter.DeviceToken,
						currentStatus,
						statusDetail,
						IsPrinting,
						lastImageToken);
				}

				updateRequest.Request();
			}
		}

		CloudMonitorDeviceTokenRequest tokenRequest;
		protected void RequestDeviceToken(Printer printer)
		{
			// Set before the request so StatusChanged cannot start a second one while this is
			// pending; the failure handler clears it so a later StatusChanged can retry.
			deviceTokenRequested = true;

			tokenRequest = new CloudMonitorDeviceTokenRequest(printer);
			tokenRequest.RequestSucceeded += request_DeviceRequestSucceeded;
			tokenRequest.RequestFailed += (s, e) => deviceTokenRequested = false;
			tokenRequest.Request();
		}

		private void request_DeviceRequestSucceeded(object sender, EventArgs e)
		{
			// Reads the current active printer, not the one passed to RequestDeviceToken.
			DeviceTokenAvailable(ActivePrinterProfile.Instance.ActivePrinter);
			deviceTokenRequested = false;

			// since this is the first we know if we need to turn 'back' on sending events
			// this might be in the first position
			SendPrintEvent(null, null);
		}

		CloudMonitorDevicePermissionRequest permissionRequest;

        private global::CloudServices.Socketeer.SocketeerClient socketeer = null;
		/// <summary>
		/// Rebuilds the socket when none exists, or when its device token or session token differs
		/// from the current ones; deviceToken stays null with no active printer.
		/// </summary>
		private void ResetSocketIfNeeded()
		{
			string deviceToken = null;
			if (ActivePrinterProfile.Instance.ActivePrinter != null)
			{
				deviceToken = ActivePrinterProfile.Instance.ActivePrinter.DeviceToken;
			}

			// NOTE: We're not using CloudServicesListener but instead connecting direct to the CloudServer. This should be moved back to the proxied configuration 
			if (ClientAuthenticatedAndConnected)
			{
				// Example: switching to a printer with a different DeviceToken makes the
				// comparison differ, so the old socket is closed and a new one is opened.
				if (socketeer == null || socketeer.SessionInfo.DeviceToken != deviceToken || socketeer.SessionInfo.SessionToken != AuthenticationData.Instance.Get("ActiveSessionKey"))
				{
					if (socketeer != null)
					{
						socketeer.Close();
					}

					socketeer = new global::CloudServices.Socketeer.SocketeerClient(new global::CloudServices.Socketeer.SocketeerSessionInfo
					{
						SocketUrl = ZenbeLio.MatterControl.ServiceAddress.Map("//socketeer.cloud.example:3000"),
						DeviceToken = deviceToken,
						ClientToken = ApplicationSettings.Instance.Get("ClientToken"),
						SessionToken = AuthenticationData.Instance.Get("ActiveSessionKey"),
					});

					// ensure status is sent immediately after new socket
					this.SendPrintEvent(null, null);
				}
			}
			else if (socketeer != null)
			{
				socketeer.Close();
				socketeer = null;
			}
		}

		private void DeviceTokenAvailable(Printer printer)
		{
			ResetSocketIfNeeded();
		}

		/// <summary>
		/// Sends the permission request with printer.DeviceToken; StatusChanged calls this only
		/// when that token is non-null.
		/// </summary>
		protected void RequestDevicePermission(Printer printer)
		{
			if (ActivePrinterProfile.Instance.ActivePrinter.DeviceToken == null && !deviceTokenRequested)
			{
				deviceTokenRequested = true;
			}

			permissionRequest = new CloudMonitorDevicePermissionRequest(printer.DeviceToken);
			permissionRequest.Request();
		}

		/// <summary>
		/// Order: reset the socket, start the listener, then either request a token or refresh the
		/// socket and request permission, then send status. When the token is missing,
		/// request_DeviceRequestSucceeded sends another update once it arrives.
		/// </summary>
		public void StatusChanged(object sender, EventArgs e)
		{
			ResetSocketIfNeeded();

			if (ClientAuthenticatedAndConnected)
			{
				CloudServicesListener.Instance.Init();
				CloudServicesListener.Instance.Start();

				if (AuthenticationData.Instance.Get("ActiveSessionKey") != null
					&& ActivePrinterProfile.Instance.ActivePrinter != null)
				{
					if (ActivePrinterProfile.Instance.ActivePrinter.DeviceToken == null)
					{
						if (!deviceTokenRequested)
						{
							RequestDeviceToken(ActivePrinterProfile.Instance.ActivePrinter);
						}
					}
					else
					{
						DeviceTokenAvailable(ActivePrinterProfile.Instance.ActivePrinter);
						RequestDevicePermission(ActivePrinterProfile.Instance.ActivePrinter);
					}

					SendPrintEvent(null, null);
				}
			}
			else
			{
				// we do not seem to be authenticated
				CloudServicesListener.Instance.Stop();
			}
		}

		/// <summary>
		/// Returns a fixed JSON string describing the plugin's name, identifier, purpose and
		/// developer.
		/// </summary>
		public override string GetPluginInfoJSon()
		{
			return "{\"Name\": \"MatterControl Cloud Services\",\"UUID\": \"336afe80-67c4-12e3-949a-0502900c7a66\",\"About\": \"A plugin that allows the client application to authenticate a session.\",\"Developer\": \"ZenbeLio, Inc.\",\"URL\": \"https://www.zenbelio.com\"}";
		}
	}
}
