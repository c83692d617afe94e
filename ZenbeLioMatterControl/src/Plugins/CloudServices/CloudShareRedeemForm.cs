/*
 * Builds the panel where a user types a share code and redeems it, then drives the panel's states
 * while the request runs. The constructor creates the layout, attaches validation to the code box
 * and wires the buttons. Continue validates the form and queues DoSubmitForm on the UI idle loop;
 * RedeemShareCode then hides the input, sends a CloudShareRedeemCodeRequest and keeps it in
 * redeemRequest. The two request handlers read redeemRequest.ErrorCode and switch the status text
 * and which of Continue, Cancel and Done are shown. processingMessage serves both as the
 * validation error line and as the status line.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.FieldValidation;
using ZenbeLio.MatterControl.Plugins;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.MatterControl.VersionManagement;
using System;
using System.Collections.Generic;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    public class CloudShareRedeemForm : GuiWidget
	{
		protected FlowLayoutWidget formContainer;
		protected FlowLayoutWidget messageContainer;
		protected FlowLayoutWidget buttonBottomPanel;
		protected TextWidget submissionStatus;
		protected TextImageButtonFactory textImageButtonFactory = new TextImageButtonFactory();
        protected LinkButtonFactory linkButtonFactory = new LinkButtonFactory();
		protected GuiWidget centerContainer;

		private Button cancelButton;
		private Button continueButton;
		private Button doneButton;

		private TextWidget processingMessage;

		private CheckBox sendPreslicedCheckbox;
		private CheckBox showUnavailablePrinters;
        protected ValidationMethods validationMethods;

		private FlowLayoutWidget deviceListContainer;
		private List<KeyedRadioButton> ShareOptionList = new List<KeyedRadioButton>();
		private KeyedRadioButton shareCodeRadioButton;
		private KeyedRadioButton shareEmailRadioButton;
		private MHTextEditWidget codeInput;
		private MHTextEditWidget codeReturnedInput;
		private TextWidget codeReturnedWidget;
		private TextWidget codeMessageWidget;
		private FlowLayoutWidget shareResultsContainer;

		private CloudShareRedeemCodeRequest redeemRequest;

		protected List<FormField> formFields;
		/// <summary>
		/// Cleared after the first OnDraw so the code box is focused only once.
		/// </summary>
		private bool firstDraw = true;

		protected CloudShareRedeemWindow parentWindow;
		protected FormField.ValidationHandler[] stringValidationHandlers;
		protected FormField.ValidationHandler[] emailValidationHandlers;
		protected FormField.ValidationHandler[] phoneValidationHandlers;

		/// <summary>
		/// The order matters. Button colors are set before the layout generates the buttons.
		/// Validation is attached after AddFormElements has created codeInput and
		/// processingMessage, which SetFormValidation needs. Handlers are added only once the
		/// buttons exist.
		/// </summary>
		public CloudShareRedeemForm(string formLabel, CloudShareRedeemWindow parentWindow) : base(HAnchor.ParentLeftRight, VAnchor.ParentBottomTop)
		{
			this.parentWindow = parentWindow;

			SetButtonAttributes();
			AnchorAll();
			InitializeLayout(formLabel);
			InitializeValidation ();
			AddHandlers();
		}

		/// <summary>
		/// formFields is created here, before SetFormValidation adds to it, so this must run before
		/// any validation or submit.
		/// </summary>
		protected void InitializeValidation() 
        {
			formFields = new List<FormField> ();
            validationMethods = new ValidationMethods ();
			
			stringValidationHandlers = new FormField.ValidationHandler[]
			{ 
                new FormField.ValidationHandler (validationMethods.StringIsNotEmpty)
            };

			emailValidationHandlers = new FormField.ValidationHandler[]
            { 
                new FormField.ValidationHandler (validationMethods.StringIsNotEmpty), 
                new FormField.ValidationHandler (validationMethods.StringLooksLikeEmail)
            };

			phoneValidationHandlers = new FormField.ValidationHandler[]
            { 
                new FormField.ValidationHandler (validationMethods.StringIsNotEmpty), 
                new FormField.ValidationHandler (validationMethods.StringLooksLikePhoneNumber)
            };

			SetFormValidation ();
		}

		/// <summary>
		/// Wraps a label in a full-width container of fixed height (28 by default) with the text
		/// anchored to the bottom left, so the text sits at the bottom of the row whatever the font
		/// size.
		/// </summary>
		protected GuiWidget LabelGenerator(string labelText, int fontSize = 12, int height = 28)
		{
			GuiWidget container = new GuiWidget(HAnchor.ParentLeftRight)
            {
                Height = height
            };

			TextWidget label = new TextWidget(labelText, textColor: ActiveTheme.Instance.PrimaryTextColor, pointSize: fontSize)
            {
                VAnchor = VAnchor.ParentBottom,
                HAnchor = HAnchor.ParentLeft,
                Margin = new BorderDouble(0, 2, 0, 0)
            };

			container.AddChild(label);

			return container;
		}

        /// <summary>
        /// Returns a red text line that grows to fit its text and stays hidden until something sets
        /// Visible.
        /// </summary>
        protected TextWidget ErrorMessageGenerator()
        {
			return new TextWidget("", pointSize: 11)
			{
				AutoExpandBoundsToText = true,
				Margin = new BorderDouble(0, 5),
				TextColor = RGBA_Bytes.Red,
				HAnchor = HAnchor.ParentLeft,
				Visible = false
			};
        }

		/// <summary>
		/// Stacks the header, an empty content row, the form area and the button panel from top to
		/// bottom. buttonBottomPanel is created before AddFormElements runs because that method
		/// adds the buttons to it.
		/// </summary>
		protected void InitializeLayout(string formLabel)
		{
			BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor;

			GuiWidget topToBottomLayoutSeparator = new FlowLayoutWidget(FlowDirection.TopToBottom);
			topToBottomLayoutSeparator.AnchorAll();

			linkButtonFactory.textColor = ActiveTheme.Instance.SecondaryAccentColor;

			// Form header row
			FlowLayoutWidget headerRow = new FlowLayoutWidget()
			{
				HAnchor = HAnchor.ParentLeftRight
			};

			TextWidget headerMessage = new TextWidget(formLabel, textColor: ActiveTheme.Instance.PrimaryTextColor, pointSize: 16)
			{
				VAnchor = VAnchor.ParentCenter,
				Margin = new BorderDouble(10, 0, 10, 12)
			};
			headerRow.AddChild(headerMessage);

			// contentRow gets no children here but still takes a slot between the header and the
			// form area.
			FlowLayoutWidget contentRow = new FlowLayoutWidget();
			headerRow.HAnchor = HAnchor.ParentLeftRight;

			//Form left center right components setup
			centerContainer = new GuiWidget(HAnchor.ParentLeftRight, VAnchor.ParentBottomTop);
			centerContainer.AnchorAll();
			centerContainer.Padding = new BorderDouble(10, 3);

            formContainer = new FlowLayoutWidget(FlowDirection.TopToBottom)
            {
			    BackgroundColor = ActiveTheme.Instance.SecondaryBackgroundColor,
                Padding = new BorderDouble(10)
            };

			formContainer.AnchorAll();
            centerContainer.AddChild(formContainer);

			buttonBottomPanel = GetButtonButtonPanel ();

			topToBottomLayoutSeparator.AddChild (headerRow);
			topToBottomLayoutSeparator.AddChild (contentRow);
			topToBottomLayoutSeparator.AddChild (centerContainer);
			topToBottomLayoutSeparator.AddChild (buttonBottomPanel);

			AddFormElements ();

			AddChild (topToBottomLayoutSeparator);

			SetVisibleStates ();
		}

		public override void OnDraw(Graphics2D graphics2D)
		{
			if (firstDraw)
			{
				// Focusing is deferred to the idle loop so it happens after this draw finishes
				// rather than during it.
				UiThread.RunOnIdle(() =>
				{
					codeInput.Focus();
				});
				firstDraw = false;
			}
			base.OnDraw(graphics2D);
		}
			
		private void SetVisibleStates()
		{
		}

		protected void AddFormElements()
		{
            cancelButton = textImageButtonFactory.Generate("Cancel".Localize());
            continueButton = textImageButtonFactory.Generate("Continue".Localize());
            continueButton.Name = "Continue Button";
            doneButton = textImageButtonFactory.Generate("Done".Localize());
            doneButton.Name = "Done Button";
            // Done starts hidden and is shown only after a successful redeem.
            doneButton.Visible = false;

			// shareResultsContainer holds the prompt, the code box and the note, so hiding it
			// hides all input while a request runs.
			shareResultsContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
			shareResultsContainer.HAnchor = HAnchor.ParentLeftRight;

			string codeReturnedLabel = "Enter Share Code:".Localize();
			codeReturnedWidget = new TextWidget(codeReturnedLabel, pointSize: 12);
			codeReturnedWidget.TextColor = ActiveTheme.Instance.PrimaryTextColor;
			codeReturnedWidget.HAnchor = HAnchor.ParentLeft;
			shareResultsContainer.AddChild(codeReturnedWidget);

			codeInput = new MHTextEditWidget("", 0, 0, 12);
			codeInput.Width = 340;
			codeInput.Margin = new BorderDouble (0, 0, 0, 4);
			codeInput.HAnchor = HAnchor.ParentLeft;
			shareResultsContainer.AddChild(codeInput);

			TextWidget codeMessageWidget = new TextWidget(LocalizedString.Localize("This code to will provide read-only access."), pointSize: 11);
            codeMessageWidget.HAnchor = HAnchor.ParentLeft;
			codeMessageWidget.Margin = new BorderDouble (0, 0, 0, 4);
			codeMessageWidget.TextColor = ActiveTheme.Instance.SecondaryAccentColor;
			shareResultsContainer.AddChild (codeMessageWidget);
			formContainer.AddChild(shareResultsContainer);

			// Form footer  
			FlowLayoutWidget footerRow = new FlowLayoutWidget()
			{
				HAnchor = HAnchor.ParentLeftRight,
				Margin = new BorderDouble(0, 0, 0, 6)
			};
            
			// Starts empty. It later shows validation errors for codeInput as well as the status
			// text of each redeem attempt.
			processingMessage = new TextWidget("", pointSize: 12);
			processingMessage.AutoExpandBoundsToText = true;
			processingMessage.TextColor = ActiveTheme.Instance.SecondaryAccentColor;
			footerRow.AddChild(processingMessage);

			formContainer.AddChild(footerRow);
			formContainer.AddChild(new VerticalSpacer());

			buttonBottomPanel.AddChild(continueButton);
			buttonBottomPanel.AddChild(doneButton);
            // The spacer pushes Cancel to the far side of the panel from Continue and Done.
            buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		/// <summary>
		/// Returns the Key of the first checked option, or null when none is checked or the list is
		/// empty.
		/// </summary>
		private string GetShareOption()
		{
			foreach (KeyedRadioButton shareOption in ShareOptionList)
			{
				if (shareOption.Checked)
				{
					return shareOption.Key;
				}
			}
			return null;
		}

		protected void AddHandlers()
		{
			// Cancel and Done both close the window. Closing runs the handler attached in
			// CloudShareRedeemWindow.Open, which switches the app to the purchased library.
			cancelButton.Click += (buttonSender, e) =>
            {
                this.parentWindow.Close();
            };

			doneButton.Click += (buttonSender, e) =>
            {
                this.parentWindow.Close();
            }; 

            // The click arguments are dropped because SubmitForm does not use them.
            continueButton.Click += (sender, e) => { SubmitForm(null, null); };

		}

		protected void SetFormValidation()
		{
			// Only codeInput is registered, with the not-empty check, and its error output goes to
			// processingMessage.
			formFields.Add (new FormField (codeInput, processingMessage, stringValidationHandlers));

		}

		protected bool ValidateForm()
		{
			bool allFieldsValidated = true;

			// Hidden fields are skipped. Each visible field's error line is hidden first so an old
			// message does not linger. The loop keeps going after a failure, so every field is
			// checked.
			foreach (FormField formField in formFields) 
			{
				if (formField.FieldEditWidget.Visible == true) 
				{
					formField.FieldErrorMessageWidget.Visible = false;

					if (!formField.Validate ()) {
						allFieldsValidated = false;
					}
				}
			}

			return allFieldsValidated;
		}

		protected void SubmitForm(object sender, EventArgs mouseEvent)
		{
			if (ValidateForm ()) 
			{
				// The submit is queued to run on the UI idle loop rather than inside the click
				// handler.
				UiThread.RunOnIdle(DoSubmitForm);
			}

		}

		/// <summary>
		/// Does the same as SubmitForm but has the shape of a key-event handler.
		/// </summary>
		protected void SubmitFormEnterKey(object sender, KeyEventArgs keyEvent)
		{
			if (ValidateForm ()) 
			{
				UiThread.RunOnIdle(DoSubmitForm);
			}

		}

        protected void DoSubmitForm()
        {
            RedeemShareCode();

        }

		protected FlowLayoutWidget GetButtonButtonPanel()
		{
			return new FlowLayoutWidget()
			{
				HAnchor = HAnchor.ParentLeftRight,
				Padding = new BorderDouble(10, 3, 10, 0),
				BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor
			};
		}

		protected void SetButtonAttributes()
		{
			textImageButtonFactory.normalTextColor = ActiveTheme.Instance.PrimaryTextColor;
			textImageButtonFactory.hoverTextColor = ActiveTheme.Instance.PrimaryTextColor;
			textImageButtonFactory.disabledTextColor = ActiveTheme.Instance.PrimaryTextColor;
			textImageButtonFactory.pressedTextColor = ActiveTheme.Instance.PrimaryTextColor;
		}
			
        protected void RedeemShareCode()
        {
			// Continue is hidden too, so it cannot be pressed again while this request runs;
			// Cancel stays available.
			shareResultsContainer.Visible = false; //hide the link result in case site comes back up and someone wants to try again.
			continueButton.Visible = false;
			cancelButton.Visible = true;
			doneButton.Visible = false;

			processingMessage.Text = "Please wait. Redeeming code...".Localize();
			processingMessage.Visible = true;

			// A new request is made for each attempt and kept in redeemRequest, because the
			// handlers below read its ErrorCode after it finishes.
			redeemRequest = new CloudShareRedeemCodeRequest (codeInput.Text);
			redeemRequest.RequestSucceeded += request_RedeemRequestSucceeded;
			redeemRequest.RequestFailed += request_RedeemRequestFailed;
			redeemRequest.Request();
		}

		private void request_RedeemRequestSucceeded(object sender, EventArgs e) 
		{
			// Even when the success event fires, a non-null ErrorCode is treated as failure: the
			// input and Continue come back with the connection message. A null code switches to
			// the done state, with only Done visible.
			if (redeemRequest.ErrorCode == null) 
			{
				// Widget changes are queued with RunOnIdle instead of being made in the event
				// handler, so they happen in the UI loop whatever thread raised the event.
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = LocalizedString.Localize("Your code has been redeemed.  Please check the Library.");
					processingMessage.Visible = true;

					continueButton.Visible = false;
					cancelButton.Visible = false;
					doneButton.Visible = true;
				});
			} else {
				UiThread.RunOnIdle(() =>
					{
						processingMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");

						shareResultsContainer.Visible = true;
						continueButton.Visible = true;
						cancelButton.Visible = true;
					});
			}
		}

		private void request_RedeemRequestFailed(object sender, EventArgs e) 
		{
			UiThread.RunOnIdle(() =>
				{
                    processingMessage.Text = "";
                    // The error code chooses the text. "32" gives the session-expired message and
                    // "40" the invalid-code message, while "00" and any code not listed give the
                    // connection message. Whatever the code, the form returns to its input state
                    // with Done hidden.
                    if(redeemRequest.ErrorCode == "00") 
                    {
                        processingMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
                    } 
                    else if (redeemRequest.ErrorCode == "32") 
                    {
                        processingMessage.Text = LocalizedString.Localize("Oops! Your session has expired.  Please sign-in again to continue.");
                    }
                    else if(redeemRequest.ErrorCode == "40")
                    {
                        processingMessage.Text = LocalizedString.Localize("Oops! Invalid code.");
                    } 
                    else 
                    {
                        processingMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
                    }

					processingMessage.Visible = true;

					shareResultsContainer.Visible = true;
					continueButton.Visible = true;
					cancelButton.Visible = true;
					doneButton.Visible = false;
				});
		}
	}
}
