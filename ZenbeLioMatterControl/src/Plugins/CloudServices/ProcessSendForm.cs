/*
 * Drives the send-to-printer dialog. It first requests a package token for the selected device,
 * then optionally slices the chosen items to G-code in a working folder, and finally hands the
 * files to CloudServicesSender. Each step reports back through event handlers, which move the
 * progress bar (5, 8, 12, then 100) and switch the Done, Retry and Cancel buttons, with UI changes
 * queued through UiThread.RunOnIdle. Retry restarts from the token request, and closing the form
 * runs the collected unregister callbacks for the sender events.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrintLibrary;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.VersionManagement;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class ProcessSendForm : CloudSenderFormBase
	{
		private Button doneButton;
		private Button cancelButton;
		private Button retryButton;
		private TextWidget processingMessage;
		private SolidProgressControl progressBar;
		private PackageTokenRequest tokenRequest;
		private FlowLayoutWidget progressBarContainer;
		private CloudServicesSender cloudSender;
		/// <summary>
		/// Chooses what happens after the token arrives: NONE sends the window's items as they are,
		/// while CONVERT_MESH_TO_GCODE slices them first.
		/// </summary>
		public enum Preprocess { NONE, CONVERT_MESH_TO_GCODE }

		private static string applicationDataPath = ApplicationDataStorage.ApplicationUserDataPath;
		/// <summary>
		/// Shared by every form instance; its contents are deleted before each slicing run.
		/// </summary>
		private static string gcodeOutputWorkingDirectory = Path.Combine(applicationDataPath, "data", "temp", "gcode-conversion-working");
		private static string TolkenRequestFailedString = LocalizedString.Localize("Token request failed...");
		private static string SessionExpiredSignInAgainString = LocalizedString.Localize("Oops! Your session has expired.  Please sign-in again to continue.");
		private static string UnableToConnectTryAgainString = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
		private static string UnableToConnectToServerString = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
		private static string FilesHaveBeenSentString = LocalizedString.Localize("All done! Files have been sent.");
		public static string SendingMessage = LocalizedString.Localize("Sending File(s)...");
		public static string SlicingMessage = LocalizedString.Localize("Slicing File(s)...");

		private Preprocess preprocessType;

		public ProcessSendForm(CloudSenderWindow parentWindow, string startingMessage, Preprocess preprocessType)
			: base(startingMessage, parentWindow)
		{
			this.preprocessType = preprocessType;
		}

		/// <summary>
		/// Relies on the buttons created in AddFormElements already existing, and starts the first
		/// token request as soon as the UI is idle.
		/// </summary>
		protected override void AddHandlers()
		{
			doneButton.Click += (sender, e) =>
			{
				UiThread.RunOnIdle(() =>
				{
					parentWindow.Close();
				});
			};

			cancelButton.Click += (sender, e) =>
			{
				UiThread.RunOnIdle(() =>
				{
					parentWindow.Close();
				});
			};

			retryButton.Click += (sender, e) =>
			{
				// Retry repeats the whole flow from a new token request, not just the step that
				// failed.
				UiThread.RunOnIdle(RequestPackageToken);
			};

			UiThread.RunOnIdle(RequestPackageToken);
		}

		protected void RequestPackageToken()
		{
			processingMessage.Text = LocalizedString.Localize("Please wait. Preparing to send...");
			processingMessage.Visible = true;

			string deviceToken = parentWindow.SelectedDeviceToken;

			// A new request object is made on every attempt, so handlers from an earlier attempt
			// stay attached to the old one.
			tokenRequest = new PackageTokenRequest(deviceToken);
			tokenRequest.RequestSucceeded += request_TokenRequestSucceeded;
			tokenRequest.RequestFailed += request_TokenRequestFailed;
			tokenRequest.Request();
		}

		protected override void AddFormElements()
		{
			doneButton = textImageButtonFactory.Generate(LocalizedString.Localize("Done"));
			doneButton.Visible = false;

			cancelButton = textImageButtonFactory.Generate(LocalizedString.Localize("Cancel"));

			retryButton = textImageButtonFactory.Generate(LocalizedString.Localize("Retry"));
			retryButton.Visible = false;

			progressBarContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, Agg.UI.HAnchor.FitToChildren, Agg.UI.VAnchor.FitToChildren);
			progressBarContainer.HAnchor = Agg.UI.HAnchor.ParentLeftRight;
			progressBarContainer.Margin = new Agg.BorderDouble(0, 0, 0, 6);
			progressBar = new SolidProgressControl(80,20);
			// Starts at 5 percent; later stages raise it to 8 when the token arrives and to 12
			// when sending begins.
			progressBar.PercentComplete = 5;
			progressBar.HAnchor = Agg.UI.HAnchor.ParentLeftRight;
			progressBarContainer.AddChild(progressBar);
			formContainer.AddChild(progressBarContainer);

			FlowLayoutWidget textAreaContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, Agg.UI.HAnchor.FitToChildren, Agg.UI.VAnchor.FitToChildren);
			textAreaContainer.HAnchor = Agg.UI.HAnchor.ParentLeftRight;
			textAreaContainer.Margin = new Agg.BorderDouble(0, 0, 0, 6);
			processingMessage = new TextWidget("", pointSize: 12);
			processingMessage.AutoExpandBoundsToText = true;
			processingMessage.TextColor = ActiveTheme.Instance.PrimaryAccentColor;
			textAreaContainer.AddChild(processingMessage);
			formContainer.AddChild(textAreaContainer);

			formContainer.AddChild(new VerticalSpacer());

			buttonBottomPanel.AddChild(retryButton);
			buttonBottomPanel.AddChild(doneButton);
			buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		/// <summary>
		/// Collects the unregister callbacks from the sender event registrations so that OnClosed
		/// can detach them.
		/// </summary>
		private event EventHandler unregisterEvents;

		private void request_TokenRequestSucceeded(object sender, EventArgs e)
		{
			// A success event may still carry an error code, for instance "99" from a reply that
			// ProcessSuccessResponse could not parse, so the code is checked before going on.
			if (tokenRequest.ErrorCode == null)
			{
				Console.WriteLine(LocalizedString.Localize("Token received..."));

				UiThread.RunOnIdle(() =>
				{
					doneButton.Visible = false;
					retryButton.Visible = false;
					cancelButton.Visible = true;
					progressBarContainer.Visible = true;
					progressBar.PercentComplete = 8;
				});

				if (preprocessType == Preprocess.CONVERT_MESH_TO_GCODE)
				{
					List<PrintItem> sendItems = new List<PrintItem>();
					foreach (PrintItemWrapper printItemWrapper in this.parentWindow.SendItems)
					{
						sendItems.Add(printItemWrapper.PrintItem);
					}

					// The folder is emptied before exporting because DoneSaving sends every file
					// it finds there, so leftovers from an earlier run would be sent too.
					if (!Directory.Exists(gcodeOutputWorkingDirectory))
					{
						Directory.CreateDirectory(gcodeOutputWorkingDirectory);
					}
					else
					{
						foreach (string file in Directory.EnumerateFiles(gcodeOutputWorkingDirectory))
						{
							File.Delete(file);
						}
					}

					ExportToFolderProcess exportProcess = new ExportToFolderProcess(sendItems, gcodeOutputWorkingDirectory);
					exportProcess.StartingNextPart += StartingNextPart;
					exportProcess.DoneSaving += DoneSaving;
					exportProcess.Start();

					// Sets the first message; StartingNextPart updates it for each part after
					// that.
					processingMessage.Text = LocalizedString.Localize("Please wait. Slicing files {0} of {1}").FormatWith(1, exportProcess.CountOfParts) + "...";
				}
				else
				{
					List<PrintItemWrapper> sendItems = this.parentWindow.SendItems;
					DoSendItems(sendItems);
				}
			}
			else
			{
				Console.WriteLine(LocalizedString.Localize("Token NOT received..."));

				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
					progressBarContainer.Visible = false;
					doneButton.Visible = false;
					retryButton.Visible = true;
					cancelButton.Visible = true;
				});
			}

			// Both handlers are detached after either outcome, so the finished request no longer
			// calls into this form.
			tokenRequest.RequestSucceeded -= request_TokenRequestSucceeded;
			tokenRequest.RequestFailed -= request_TokenRequestFailed;
		}

		public void StartingNextPart(object sender, EventArgs e)
		{
			ExportToFolderProcess bundle = sender as ExportToFolderProcess;
			if (bundle.CountOfParts > 0)
			{
				// Integer percent of parts begun: with 1 of 3 parts done, 1*100/3 gives 33. Zero
				// parts would divide by zero, so that case shows 100.
				progressBar.PercentComplete = bundle.ItemCountBeingWorkedOn * 100 / bundle.CountOfParts;
			}
			else
			{
				progressBar.PercentComplete = 100;
			}
			StringEventArgs saveEvent = e as StringEventArgs;
			string message = LocalizedString.Localize("Please wait. Slicing files {0} of {1}");
			if (saveEvent != null)
			{
				// The shown index is one-based, so ItemCountBeingWorkedOn 0 of 4 reads "1 of 4";
				// when the event carries a string, it is added in parentheses.
				processingMessage.Text = (message + " ({2})...").FormatWith(bundle.ItemCountBeingWorkedOn + 1, bundle.CountOfParts, saveEvent.Data);
			}
			else
			{
				processingMessage.Text = message.FormatWith(bundle.ItemCountBeingWorkedOn + 1, bundle.CountOfParts) + "...";
			}
		}

		public void DoneSaving(object sender, EventArgs e)
		{
			progressBar.PercentComplete = 100;
			List<PrintItemWrapper> itemFilesToSend = new List<PrintItemWrapper>();
			// Every file in the working folder is sent, named by its file name without the
			// extension.
			foreach (string file in Directory.EnumerateFiles(gcodeOutputWorkingDirectory))
			{
				itemFilesToSend.Add(new PrintItemWrapper(new PrintItem(Path.GetFileNameWithoutExtension(file), Path.Combine(gcodeOutputWorkingDirectory, file)), null));
			}
			DoSendItems(itemFilesToSend);
		}

		private void DoSendItems(List<PrintItemWrapper> itemFilesToSend)
		{
			// Uses the connection details from the token reply, so this can only run after a
			// successful token request.
			cloudSender = new CloudServicesSender(tokenRequest.packageTokenResponse, itemFilesToSend);
			cloudSender.SendPackageFinished.RegisterEvent(onSendPackageSucceeded, ref unregisterEvents);
			cloudSender.SendPackageFailed.RegisterEvent(onSendPackageFailed, ref unregisterEvents);
			progressBar.PercentComplete = 12;
			processingMessage.Text = LocalizedString.Localize("Please wait. Sending files...");
			cloudSender.Send();
		}

		private void request_TokenRequestFailed(object sender, EventArgs e)
		{
			Console.WriteLine(TolkenRequestFailedString);

			UiThread.RunOnIdle(() =>
			{
				doneButton.Visible = false;
				retryButton.Visible = true;
				cancelButton.Visible = true;
				progressBarContainer.Visible = false;
				processingMessage.Text = "";

				// Maps the error code to a message: "00" and unknown codes show the
				// try-again-later text, and "32" asks the user to sign in again.
				switch (tokenRequest.ErrorCode)
				{
					case "00":
						processingMessage.Text = UnableToConnectTryAgainString;
						break;
					case "32":
						processingMessage.Text = SessionExpiredSignInAgainString;
						break;
					default:
						processingMessage.Text = UnableToConnectToServerString;
						break;
				}

				processingMessage.Visible = true;
				doneButton.Visible = false;
			});

			tokenRequest.RequestSucceeded -= request_TokenRequestSucceeded;
			tokenRequest.RequestFailed -= request_TokenRequestFailed;
		}

		private void onSendPackageSucceeded(object sender, EventArgs e)
		{
			Console.WriteLine("FFF");
			UiThread.RunOnIdle(() =>
			{
				Console.WriteLine("GGG");
				doneButton.Visible = true;
				retryButton.Visible = false;
				cancelButton.Visible = false;
				progressBar.PercentComplete = 100;
				processingMessage.Text = FilesHaveBeenSentString;
			});
		}

		private void onSendPackageFailed(object sender, EventArgs e)
		{
			Console.WriteLine(LocalizedString.Localize("Send package failed"));

			UiThread.RunOnIdle(() =>
			{
				doneButton.Visible = false;
				retryButton.Visible = true;
				cancelButton.Visible = true;
				// On a send failure the bar resets to 0 and is hidden; Retry then starts over from
				// a fresh token.
				progressBar.PercentComplete = 0;
				progressBarContainer.Visible = false;
				processingMessage.Text = LocalizedString.Localize("Oops! Unable to send to printer. Please try again later.");
			});
		}

		protected override void DoSubmitForm()
		{
			parentWindow.Close();
		}

		/// <summary>
		/// Runs the unregister callbacks gathered by the RegisterEvent calls in DoSendItems, if any
		/// send was started, before the base close logic.
		/// </summary>
		public override void OnClosed(EventArgs e)
		{
			if (unregisterEvents != null)
			{
				unregisterEvents(this, null);
			}
			base.OnClosed(e);
		}
	}
}
