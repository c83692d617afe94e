/*
 * Builds the forms shown in the cloud-send window. The base class builds a header, a themed form
 * area and a bottom button panel, then calls virtual hooks in a fixed order: AddFormElements and
 * SetVisibleStates during layout, SetFormValidation after the validation handler arrays exist, and
 * AddHandlers last. Subclasses share the protected containers, button factories and the formFields
 * list with the base class. SelectDeviceForm fetches the account's devices with a
 * DeviceListRequest and lists them as radio buttons. On Continue it writes the chosen device
 * token, name and presliced flag into the parent window and calls ChangeToSendProcess.
 */
using System;
using System.Collections.Generic;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.FieldValidation;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	/// <summary>
	/// Base for cloud-send forms. Because the constructor calls virtual hooks, a subclass override
	/// runs before the subclass constructor body does, though C# has already run the subclass field
	/// initializers.
	/// </summary>
	public class CloudSenderFormBase : GuiWidget
	{
		protected FlowLayoutWidget formContainer;
		protected FlowLayoutWidget messageContainer;
		protected FlowLayoutWidget buttonBottomPanel;
		protected TextWidget submissionStatus;
		protected GuiWidget centerContainer;
		/// <summary>
		/// Its text colors are set in SetButtonAttributes, which the constructor calls before
		/// AddFormElements generates any buttons.
		/// </summary>
		protected TextImageButtonFactory textImageButtonFactory = new TextImageButtonFactory();
		protected LinkButtonFactory linkButtonFactory = new LinkButtonFactory();
		protected ValidationMethods validationMethods;
		/// <summary>
		/// Created only in InitializeValidation, which runs after InitializeLayout. Fields must
		/// therefore be registered in SetFormValidation, because the list is still null during
		/// AddFormElements.
		/// </summary>
		protected List<FormField> formFields;
		protected CloudSenderWindow parentWindow;

		protected FormField.ValidationHandler[] stringValidationHandlers;
		protected FormField.ValidationHandler[] emailValidationHandlers;
		protected FormField.ValidationHandler[] phoneValidationHandlers;

		protected virtual void SetVisibleStates() { }

		protected virtual void SetFormValidation() { }

		protected virtual void AddFormElements() { }

		protected virtual void DoSubmitForm() { }

		protected virtual void AddHandlers() { }

		/// <summary>
		/// Order matters: themed button colors first, then the widget tree with subclass elements,
		/// then validation, then handlers. AddHandlers comes last so it can attach to widgets that
		/// AddFormElements created.
		/// </summary>
		public CloudSenderFormBase(string formLabel, CloudSenderWindow parentWindow): base()
		{
			this.parentWindow = parentWindow;

			SetButtonAttributes();
			AnchorAll();
			InitializeLayout(formLabel);
			InitializeValidation();
			AddHandlers();
		}

		/// <summary>
		/// Builds the shared handler arrays before calling SetFormValidation, so overrides can pass
		/// them to FormField. Email and phone checks also require a non-empty string.
		/// </summary>
		protected void InitializeValidation()
		{
			formFields = new List<FormField>();
			validationMethods = new ValidationMethods();

			stringValidationHandlers = new FormField.ValidationHandler[]{
				new FormField.ValidationHandler(validationMethods.StringIsNotEmpty)
			};

			emailValidationHandlers = new FormField.ValidationHandler[]{
				new FormField.ValidationHandler(validationMethods.StringIsNotEmpty),
				new FormField.ValidationHandler(validationMethods.StringLooksLikeEmail)
			};

			phoneValidationHandlers = new FormField.ValidationHandler[]{
				new FormField.ValidationHandler(validationMethods.StringIsNotEmpty),
				new FormField.ValidationHandler(validationMethods.StringLooksLikePhoneNumber)
			};

			SetFormValidation();
		}

		/// <summary>
		/// The label is anchored to the bottom of a full-width row of fixed height. With the
		/// defaults, 12-point text sits at the bottom of a 28-unit row, just above the input that
		/// follows.
		/// </summary>
		protected GuiWidget LabelGenerator(string labelText, int fontSize = 12, int height = 28)
		{
			GuiWidget labelContainer = new GuiWidget() {
				HAnchor = HAnchor.ParentLeftRight,
				Height = height
			};

			TextWidget label = new TextWidget(labelText, pointSize: fontSize) {
				TextColor = ActiveTheme.Instance.PrimaryTextColor,
				VAnchor = VAnchor.ParentBottom,
				HAnchor = HAnchor.ParentLeft,
				Margin = new BorderDouble(0, 2, 0, 0)
			};

			labelContainer.AddChild(label);
			return labelContainer;
		}

		/// <summary>
		/// Starts empty and hidden. ValidateForm hides it again before each field is checked.
		/// </summary>
		protected TextWidget ErrorMessageGenerator()
		{
			return new TextWidget("", pointSize: 11) {
				AutoExpandBoundsToText = true,
				Margin = new BorderDouble(0, 5),
				TextColor = RGBA_Bytes.Red,
				HAnchor = HAnchor.ParentLeft,
				Visible = false
			};
		}

		/// <summary>
		/// Stacks the header, the padded center container holding formContainer, and the button
		/// panel top to bottom. AddFormElements runs once formContainer and buttonBottomPanel
		/// exist, and SetVisibleStates runs after the tree is attached to this widget.
		/// </summary>
		protected void InitializeLayout(string formLabel)
		{
			this.BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor;
			linkButtonFactory.textColor = ActiveTheme.Instance.SecondaryAccentColor;

			FlowLayoutWidget mainContainerTopToBottom = new FlowLayoutWidget (FlowDirection.TopToBottom);
			mainContainerTopToBottom.AnchorAll ();

			//Header
			FlowLayoutWidget headerRow = new FlowLayoutWidget (FlowDirection.LeftToRight);
			headerRow.HAnchor = HAnchor.ParentLeftRight;
			TextWidget mainLabel = new TextWidget(formLabel, pointSize:16) {
				TextColor = ActiveTheme.Instance.PrimaryTextColor,
				VAnchor = VAnchor.ParentCenter,
				Margin = new BorderDouble(10, 0, 10, 12) 
			};
			headerRow.AddChild(mainLabel);

			//Center container with form
			centerContainer = new GuiWidget ();
			centerContainer.AnchorAll ();
			centerContainer.Padding = new BorderDouble(10, 3);
			formContainer = new FlowLayoutWidget (FlowDirection.TopToBottom);
			formContainer.AnchorAll ();
			formContainer.BackgroundColor = ActiveTheme.Instance.SecondaryBackgroundColor;
			formContainer.Padding = new BorderDouble(10); 
			centerContainer.AddChild(formContainer);

			//Buttons at window Bottom
			buttonBottomPanel = GetButtonButtonPanel ();

			mainContainerTopToBottom.AddChild (headerRow);
			mainContainerTopToBottom.AddChild (centerContainer);
			mainContainerTopToBottom.AddChild (buttonBottomPanel);

			AddFormElements ();

			AddChild (mainContainerTopToBottom);

			SetVisibleStates ();
		}

		/// <summary>
		/// Runs every eligible field rather than stopping at the first failure, so each invalid
		/// field can show its own error. An empty formFields list returns true.
		/// </summary>
		protected bool ValidateForm()
		{
			bool isValid = true;
			foreach (FormField field in formFields)
			{
				// Only the edit widget's parent is tested, so a field inside a hidden row is
				// skipped and cannot block submission.
				if (field.FieldEditWidget.Parent.Visible)
				{
					field.FieldErrorMessageWidget.Visible = false;
					if(!field.Validate())
					{
						isValid = false;
					}
				}
			}
			return isValid;
		}

		protected void SubmitForm(object sender, EventArgs mouseEvent)
		{
			if (ValidateForm())
			{
				// Deferred to idle so the submit work runs after the current click event finishes.
				UiThread.RunOnIdle(DoSubmitForm); 
			}
		}

		/// <summary>
		/// Same flow as SubmitForm for the Enter key; the key data is not examined.
		/// </summary>
		protected void SubmitFormEnterKey(object sender, KeyEventArgs keyEvent)
		{
			if (ValidateForm())
			{
				UiThread.RunOnIdle(DoSubmitForm); 
			}
		}

		protected FlowLayoutWidget GetButtonButtonPanel()
		{
			return new FlowLayoutWidget (FlowDirection.LeftToRight) {
				HAnchor = HAnchor.ParentLeftRight,
				Padding = new BorderDouble (10, 3, 10, 0),
				BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor
			};
		}

		protected void SetButtonAttributes ()
		{
			textImageButtonFactory.normalTextColor = ActiveTheme.Instance.PrimaryTextColor;
			textImageButtonFactory.hoverTextColor = ActiveTheme.Instance.PrimaryTextColor;
			textImageButtonFactory.disabledTextColor = ActiveTheme.Instance.PrimaryTextColor;
			textImageButtonFactory.pressedTextColor = ActiveTheme.Instance.PrimaryTextColor;
		}
	}

	/// <summary>
	/// Radio button that carries a hidden Key beside its visible text; here the Key holds the
	/// device token.
	/// </summary>
	public class KeyedRadioButton : RadioButton
	{
		public string Key;
		public KeyedRadioButton(string label, string key, int fontSize = 12) : base(label, fontSize) {

			this.Key = key;

		}
	}

	/// <summary>
	/// Device picker; the list is filled asynchronously after construction.
	/// </summary>
	public class SelectDeviceForm : CloudSenderFormBase
	{
		private Button cancelButton;
		private Button continueButton;
		private TextWidget processingMessage;
		private CheckBox sendPreslicedCheckbox;
		private CheckBox showUnavailablePrinters;
		FlowLayoutWidget deviceListContainer;
		/// <summary>
		/// Initialized before the base constructor runs, so the hooks it calls can use the list.
		/// Entries are appended in server order and never removed.
		/// </summary>
		List<KeyedRadioButton> DeviceButtonList = new List<KeyedRadioButton>();
		/// <summary>
		/// Kept so the completion handlers can read ErrorCode and deviceData from the same request.
		/// </summary>
		private DeviceListRequest request;

		public SelectDeviceForm(CloudSenderWindow parentWindow) : base("Select A Device", parentWindow) { }

		protected override void AddHandlers()
		{
			cancelButton.Click += (sender, e) => this.CloseOnIdle();

			continueButton.Click += (sender, e) =>
			{
				// Both lookups return the first checked button, so the token and name come from
				// the same radio button.
				string selectedDeviceToken = GetSelectedDeviceToken();
				string displayName = GetSelectedDeviceName();

				// Null means no button is checked, including when the list is still empty or
				// failed to load.
				if (selectedDeviceToken != null)
				{
					//send print format (sliced or unsliced)
					parentWindow.SendFilesPresliced = sendPreslicedCheckbox.Checked;

					parentWindow.SelectedDeviceToken = selectedDeviceToken;
					parentWindow.SelectedDeviceName = displayName;
					parentWindow.ChangeToSendProcess();
				}
				else
				{
					processingMessage.Text = LocalizedString.Localize("Oops! Please select a device to continue.");
					processingMessage.Visible = true;
				}
			};

			// Loading is queued for idle, after the constructor finishes building the form.
			UiThread.RunOnIdle(LoadAvailableDevices);
		}

		protected override void AddFormElements()
		{
			cancelButton = textImageButtonFactory.Generate(LocalizedString.Localize("Cancel"));
			continueButton = textImageButtonFactory.Generate(LocalizedString.Localize("Continue"));

			FlowLayoutWidget processingMessageContainer = new FlowLayoutWidget (FlowDirection.LeftToRight);
			processingMessageContainer.HAnchor = HAnchor.ParentLeftRight;
			processingMessageContainer.Margin = new BorderDouble(0, 0, 0, 6); 

			processingMessage = new TextWidget("", pointSize: 12) {
				AutoExpandBoundsToText = true,
				TextColor = ActiveTheme.Instance.PrimaryAccentColor
			};

			processingMessageContainer.AddChild(processingMessage);
			formContainer.AddChild (processingMessageContainer);

			ScrollableWidget scrollableArea = new ScrollableWidget (true) {
				HAnchor = HAnchor.ParentLeftRight,
				VAnchor = VAnchor.ParentBottomTop
			};

			deviceListContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
			scrollableArea.AddChild(deviceListContainer);
			formContainer.AddChild (scrollableArea);

			sendPreslicedCheckbox = new CheckBox(LocalizedString.Localize("Slice files prior to send")) {
				HAnchor = HAnchor.ParentLeft,
				Margin = new BorderDouble(0, 4),
				TextColor = ActiveTheme.Instance.PrimaryTextColor
			};

			showUnavailablePrinters = new CheckBox("Show unavailable printers") {
				HAnchor = HAnchor.ParentLeft,
				Margin = new BorderDouble(0, 4),
				TextColor = ActiveTheme.Instance.PrimaryTextColor
			};

			// Matches on the button text, so "Printer (Offline)" is hidden while the box is
			// unchecked. Every other button is made visible, including ones hidden at load, but
			// those keep Enabled set to false.
			showUnavailablePrinters.CheckedStateChanged += (sender, e) => { 
				foreach (KeyedRadioButton rb in DeviceButtonList) 
				{ 
					if( rb.Text.Contains("Offline") && !showUnavailablePrinters.Checked)
					{
						rb.Visible = false;
					}else
					{
						rb.Visible = true;
					}
				}
			};

			formContainer.AddChild (sendPreslicedCheckbox);
			formContainer.AddChild (showUnavailablePrinters);

			buttonBottomPanel.AddChild (continueButton);
			buttonBottomPanel.AddChild (new HorizontalSpacer());
			buttonBottomPanel.AddChild (cancelButton);
		}

		/// <summary>
		/// Returns the Key of the first checked button, or null.
		/// </summary>
		private string GetSelectedDeviceToken()
		{
			foreach (KeyedRadioButton kbtn in DeviceButtonList )
			{
				if (kbtn.Checked ) { 
					return kbtn.Key; 
				}
			}

			return null;
		}

		private string GetSelectedDeviceName()
		{
			foreach (KeyedRadioButton kbtn in DeviceButtonList )
			{
				if (kbtn.Checked ) { 
					return kbtn.Text; 
				}
			}

			return null;
		}

		/// <summary>
		/// Hides the list and Continue while waiting. Both events are subscribed before Request is
		/// called, so a completion raised during the call is still handled.
		/// </summary>
		protected void LoadAvailableDevices()
		{
			deviceListContainer.Visible = false;
			continueButton.Visible = false;
			processingMessage.Text = LocalizedString.Localize("Please wait. Retrieving available devices...");

			request = new DeviceListRequest();
			request.RequestSucceeded += new EventHandler(request_RequestSucceeded);
			request.RequestFailed += new EventHandler<ResponseErrorEventArgs>(request_RequestFailed);

			request.Request();
		}

		void request_RequestSucceeded(object sender, EventArgs e)
		{
			// Success is reported through the event and also requires a null ErrorCode; otherwise
			// the error branch runs.
			if(request.ErrorCode == null)
			{
				// Widget changes are queued with RunOnIdle because the event may be raised off the
				// UI thread.
				UiThread.RunOnIdle(() => {
					foreach (DeviceData deviceData in request.deviceData)
					{
						// Text is "Name (Status)", for example "Shop (Offline)", which is what the
						// Offline filter checks.
						KeyedRadioButton deviceBtn = new KeyedRadioButton (deviceData.DeviceName + " (" + deviceData.DeviceDisplayStatus + ")", deviceData.DeviceToken);

						// ClientIsAvailable is compared as a string, so only the exact value
						// "False" hides, disables and grays a device.
						if (deviceData.ClientIsAvailable == "False")
						{
							deviceBtn.Visible = false;
							deviceBtn.Enabled = false;

							deviceBtn.TextColor = RGBA_Bytes.Gray;
						}
						else
						{
							deviceBtn.TextColor = ActiveTheme.Instance.PrimaryTextColor;
						}

						DeviceButtonList.Add (deviceBtn);
						deviceListContainer.AddChild (deviceBtn);
					}

					// Reveals the list and Continue and hides the wait message, whether or not any
					// devices arrived.
					deviceListContainer.Visible = true;
					continueButton.Visible = true;
					processingMessage.Visible = false;
				});
			}
			else
			{
				// Replaces the wait text with a connection error and keeps Continue hidden, so no
				// device can be chosen.
				UiThread.RunOnIdle(() => {
					processingMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
					
					continueButton.Visible = false;
				});
			}
		}

		void request_RequestFailed(object sender, EventArgs e)
		{
			// Error code "32" gets the session-expired text. Every other code, including "00" and
			// null, gets the connection message, and Continue stays hidden.
			UiThread.RunOnIdle(() => {
				processingMessage.Text = "";

				if(request.ErrorCode == "00")
				{
					processingMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
				}
				else if(request.ErrorCode == "32")
				{
					processingMessage.Text = LocalizedString.Localize("Oops! Your session has expired.  Please sign-in again to continue.");
				}
				else
				{
					processingMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
				}

				processingMessage.Visible = true;
				continueButton.Visible = false;
			});
		}

	}
}
