/*
 * Builds a form for sharing one item read-only, either by emailing an invite to an address or by
 * fetching a share code. The constructor's call order matters. Button colors are set before any
 * button is generated, and the layout creates the email box and status text before validation
 * registers them. Handlers are wired only after the buttons and radio buttons exist. Continue
 * validates the visible fields, then queues DoSubmitForm, which starts a CloudShareCodeRequest or
 * CloudShareInviteRequest for parentWindow.ShareItem. The request callbacks switch which widgets
 * are visible through UiThread.RunOnIdle, and Done or Cancel closes the parent window.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.FieldValidation;
using ZenbeLio.MatterControl.VersionManagement;
using System;
using System.Collections.Generic;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public partial class CloudShareForm : GuiWidget
	{
		/// <summary>
		/// Themed in SetButtonAttributes, which the constructor runs before AddFormElements
		/// generates Cancel, Continue and Done from this factory.
		/// </summary>
		protected TextImageButtonFactory textImageButtonFactory = new TextImageButtonFactory();
		protected LinkButtonFactory linkButtonFactory = new LinkButtonFactory();
		/// <summary>
		/// Holds, top to bottom, the hidden results panel, the share options, the status row and a
		/// spacer, in the order AddFormElements adds them.
		/// </summary>
		protected FlowLayoutWidget formContainer;
		protected FlowLayoutWidget messageContainer;
		protected FlowLayoutWidget buttonBottomPanel;
		protected TextWidget submissionStatus;
		protected GuiWidget centerContainer;
		protected ValidationMethods validationMethods;
		/// <summary>
		/// Checked by ValidateForm. SetFormValidation fills it with a single entry for the email
		/// box.
		/// </summary>
		protected List<FormField> formFields;
		private Button cancelButton;
		private Button continueButton;
		private Button doneButton;
		private TextWidget processingMessage;
		private CheckBox sendPreslicedCheckbox;
		private CheckBox showUnavailablePrinters;
		private FlowLayoutWidget deviceListContainer;
		private KeyedRadioButton shareCodeRadioButton;
		private KeyedRadioButton shareEmailRadioButton;
		private MHTextEditWidget emailInput;
		private MHTextEditWidget codeReturnedInput;
		private TextWidget codeReturnedWidget;
		private TextWidget codeMessageWidget;
		private FlowLayoutWidget shareResultsContainer;
		/// <summary>
		/// Both request objects are kept in fields so their callbacks can read ErrorCode and
		/// ShareCode. Each submission replaces the stored request with a new one.
		/// </summary>
		private CloudShareInviteRequest inviteRequest;
		private CloudShareCodeRequest codeRequest;
		/// <summary>
		/// Searched in insertion order by GetShareOption, which returns the key of the first
		/// checked button: "email" first, then "code".
		/// </summary>
		private List<KeyedRadioButton> ShareOptionList = new List<KeyedRadioButton>();
		protected CloudShareWindow parentWindow;

		/// <summary>
		/// InitializeLayout must run before InitializeValidation, because SetFormValidation reads
		/// emailInput and processingMessage, which AddFormElements creates.
		/// </summary>
		public CloudShareForm(string formLabel, CloudShareWindow parentWindow)
			: base(HAnchor.None, VAnchor.None)
		{
			this.parentWindow = parentWindow;

			SetButtonAttributes();
			AnchorAll();
			InitializeLayout(formLabel);
			InitializeValidation();
			AddHandlers();
		}

		/// <summary>
		/// Handlers run in array order. For the email array, an empty string is rejected by
		/// StringIsNotEmpty before the format check runs.
		/// </summary>
		protected FormField.ValidationHandler[] stringValidationHandlers;
		protected FormField.ValidationHandler[] emailValidationHandlers;
		protected FormField.ValidationHandler[] phoneValidationHandlers;

		protected void InitializeValidation()
		{
			formFields = new List<FormField>();
			validationMethods = new ValidationMethods();

			stringValidationHandlers = new FormField.ValidationHandler[]
			{
				validationMethods.StringIsNotEmpty,
			};
			emailValidationHandlers = new FormField.ValidationHandler[]
			{
				validationMethods.StringIsNotEmpty,
				validationMethods.StringLooksLikeEmail,
			};

			phoneValidationHandlers = new FormField.ValidationHandler[]
			{
				validationMethods.StringIsNotEmpty,
				validationMethods.StringLooksLikePhoneNumber,
			};

			SetFormValidation();
		}

		/// <summary>
		/// Returns a fixed-height container, 28 by default, with the label pinned to its
		/// bottom-left. Taller heights add space above the text.
		/// </summary>
		protected GuiWidget LabelGenerator(string labelText, int fontSize = 12, int height = 28)
		{
			GuiWidget container = new GuiWidget(HAnchor.None, VAnchor.None)
			{
				HAnchor = HAnchor.ParentLeftRight,
				Height = height
			};

			var textField = new TextWidget(labelText, pointSize: fontSize, textColor: ActiveTheme.Instance.PrimaryTextColor)
			{
				VAnchor = VAnchor.ParentBottom,
				HAnchor = HAnchor.ParentLeft,
				Margin = new BorderDouble(0, 2, 0, 0),
			};

			container.AddChild(textField);

			return container;
		}

		/// <summary>
		/// Produces a hidden 11-point red text widget that grows to fit whatever message is later
		/// put into it.
		/// </summary>
		protected TextWidget ErrorMessageGenerator()
		{
			return new TextWidget("", 0, 0, 11)
			{
				AutoExpandBoundsToText = true,
				Margin = new BorderDouble(0, 5),
				TextColor = RGBA_Bytes.Red,
				HAnchor = HAnchor.ParentLeft,
				Visible = false
			};
		}

		/// <summary>
		/// Stacks header, item count, center area and button panel top to bottom. The button panel
		/// is created before AddFormElements because that method adds the buttons to it.
		/// </summary>
		protected void InitializeLayout(string formLabel)
		{
			this.BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor;
			linkButtonFactory.textColor = ActiveTheme.Instance.SecondaryAccentColor;

			FlowLayoutWidget mainContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
			mainContainer.AnchorAll();

			FlowLayoutWidget headerContainer = new FlowLayoutWidget(FlowDirection.LeftToRight);
			headerContainer.HAnchor = HAnchor.ParentLeftRight;
			TextWidget headerMessage = new TextWidget(formLabel, pointSize: 16, textColor: ActiveTheme.Instance.PrimaryTextColor)
			{
				VAnchor = VAnchor.ParentCenter,
				Margin = new BorderDouble(10, 0, 10, 12)
			};
			headerContainer.AddChild(headerMessage);

			FlowLayoutWidget itemCountContainer = new FlowLayoutWidget(FlowDirection.LeftToRight);
			itemCountContainer.HAnchor = HAnchor.ParentLeftRight;
			// The count argument is the constant 1, so this always reads "1 item(s) selected".
			TextWidget itemCountMessage = new TextWidget(string.Format("{0} item(s) selected", 1), textColor: ActiveTheme.Instance.PrimaryTextColor)
			{
				VAnchor = VAnchor.ParentCenter,
				Margin = new BorderDouble(10, 0, 10, 4)
			};
			itemCountContainer.AddChild(itemCountMessage);

			centerContainer = new GuiWidget(HAnchor.None, VAnchor.None);
			centerContainer.AnchorAll();
			centerContainer.Padding = new BorderDouble(10, 3);

			formContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
			formContainer.AnchorAll();
			formContainer.BackgroundColor = ActiveTheme.Instance.SecondaryBackgroundColor;
			formContainer.Padding = new BorderDouble(10);

			centerContainer.AddChild(formContainer);
			buttonBottomPanel = GetButtonButtonPanel();

			mainContainer.AddChild(headerContainer);
			mainContainer.AddChild(itemCountContainer);
			mainContainer.AddChild(centerContainer);
			mainContainer.AddChild(buttonBottomPanel);

			AddFormElements();

			this.AddChild(mainContainer);

			// Runs last, because it reads the radio buttons and widgets that AddFormElements
			// creates.
			SetVisibleStates();
		}

		/// <summary>
		/// With the code option checked, the access warning shows and the email box hides;
		/// otherwise the reverse. Hiding the email box also exempts it from ValidateForm.
		/// </summary>
		private void SetVisibleStates()
		{
			if (shareCodeRadioButton.Checked)
			{
				codeMessageWidget.Visible = true;
				emailInput.Visible = false;
			}
			else
			{
				codeMessageWidget.Visible = false;
				emailInput.Visible = true;
			}
		}

		protected void AddFormElements()
		{
			cancelButton = textImageButtonFactory.Generate("Cancel".Localize());
			continueButton = textImageButtonFactory.Generate("Continue".Localize());
			doneButton = textImageButtonFactory.Generate("Done".Localize());
			// Done stays hidden until a request reports success; it then takes Continue's place in
			// the panel.
			doneButton.Visible = false;

			shareResultsContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.FitToChildren, VAnchor.FitToChildren);
			shareResultsContainer.HAnchor = HAnchor.ParentLeftRight;
			// Shown only by request_CodeRequestSucceeded, once a share code has come back.
			shareResultsContainer.Visible = false;

			string codeReturnedLabel = "Your Share Code:".Localize();
			codeReturnedWidget = new TextWidget(codeReturnedLabel, pointSize: 12)
			{
				TextColor = ActiveTheme.Instance.PrimaryTextColor,
				HAnchor = HAnchor.ParentLeft
			};
			shareResultsContainer.AddChild(codeReturnedWidget);

			// Receives codeRequest.ShareCode as its text after a successful code request.
			codeReturnedInput = new MHTextEditWidget("", pointSize: 12)
			{
				Width = 340,
				Margin = new BorderDouble(0, 0, 0, 4),
				HAnchor = HAnchor.ParentLeft,
			};
			shareResultsContainer.AddChild(codeReturnedInput);

			TextWidget codeMessage = new TextWidget("Provide this code to grant someone read-only access.".Localize(), pointSize: 11)
			{
				HAnchor = HAnchor.ParentLeft,
				Margin = new BorderDouble(0, 0, 0, 4),
				TextColor = ActiveTheme.Instance.SecondaryAccentColor
			};
			shareResultsContainer.AddChild(codeMessage);

			formContainer.AddChild(shareResultsContainer);

			deviceListContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.FitToChildren, VAnchor.FitToChildren);
			deviceListContainer.HAnchor = HAnchor.ParentLeftRight;

			// "Share with..." RadioButton
			string shareEmailLabel = "{0} ({1})".FormatWith(
				"Share with someone".Localize(),
				"read-only".Localize());
			// Checked by default, so GetShareOption returns "email" until the user picks the code
			// option.
			shareEmailRadioButton = new KeyedRadioButton(shareEmailLabel, "email")
			{
				TextColor = ActiveTheme.Instance.PrimaryTextColor,
				Checked = true,
				Margin = new BorderDouble(0),
				HAnchor = HAnchor.ParentLeft,
			};
			ShareOptionList.Add(shareEmailRadioButton);

			deviceListContainer.AddChild(shareEmailRadioButton);

			// "Email" input
			emailInput = new MHTextEditWidget("", pointSize: 14, messageWhenEmptyAndNotSelected: "Email address")
			{
				Width = 340,
				Margin = new BorderDouble(21, 0, 0, 4),
				HAnchor = HAnchor.ParentLeft,
			};

			deviceListContainer.AddChild(emailInput);

			string shareCodeLabel = "{0} ({1})".FormatWith(
				"Generate Share Code".Localize(),
				"read-only".Localize());
			shareCodeRadioButton = new KeyedRadioButton(shareCodeLabel, "code")
			{
				TextColor = ActiveTheme.Instance.PrimaryTextColor,
				HAnchor = HAnchor.ParentLeft,
				Margin = new BorderDouble(0, 0, 0, 15)
			};
			ShareOptionList.Add(shareCodeRadioButton);

			deviceListContainer.AddChild(shareCodeRadioButton);

			codeMessageWidget = new TextWidget("Anyone with this code will have access".Localize(), pointSize: 11)
			{
				HAnchor = HAnchor.ParentLeft,
				Margin = new BorderDouble(21, 0, 0, 4),
				TextColor = ActiveTheme.Instance.SecondaryAccentColor,
				Visible = false
			};
			deviceListContainer.AddChild(codeMessageWidget);

			formContainer.AddChild(deviceListContainer);

			FlowLayoutWidget messageContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.FitToChildren, VAnchor.FitToChildren)
			{
				HAnchor = HAnchor.ParentLeftRight,
				Margin = new BorderDouble(0, 0, 0, 6)
			};

			// Shared status line for progress, success and server errors. SetFormValidation also
			// uses it as the error widget for the email field.
			processingMessage = new TextWidget("", pointSize: 12, textColor: ActiveTheme.Instance.SecondaryAccentColor)
			{
				AutoExpandBoundsToText = true
			};

			messageContainer.AddChild(processingMessage);
			formContainer.AddChild(messageContainer);
			// Takes up the remaining height of the form, keeping the content above it at the top.
			formContainer.AddChild(new VerticalSpacer());

			// button panel
			buttonBottomPanel.AddChild(continueButton);
			buttonBottomPanel.AddChild(doneButton);
			// Pushes Cancel to the right edge, leaving Continue and Done together on the left.
			buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		/// <summary>
		/// Cancel and Done both close the window through CloseOnIdle rather than closing it
		/// directly.
		/// </summary>
		private void CancelButton_Click(object sender, EventArgs e)
		{
			parentWindow.CloseOnIdle();
		}

		private void DoneButton_Click(object sender, EventArgs e)
		{
			parentWindow.CloseOnIdle();
		}

		protected void AddHandlers()
		{
			cancelButton.Click += CancelButton_Click;

			doneButton.Click += DoneButton_Click;

			// Both known keys go through SubmitForm. A null key, which occurs only when no option
			// is checked, shows a prompt in the status line instead.
			continueButton.Click += (sender, e) =>
			{
				string shareOption = GetShareOption();
				if (shareOption == "code")
				{
					SubmitForm(null, null);
				}
				else if(shareOption == "email")
				{
					SubmitForm(null, null);
				}
				else
				{
					processingMessage.Text = "Oops! Please select a device to continue.".Localize();
					processingMessage.Visible = true;
				}
			};

			// Only the email button's state change is handled here. SetVisibleStates then reads
			// the code button's Checked value to decide what to show.
			shareEmailRadioButton.CheckedStateChanged += (sender, e) =>
			{
				SetVisibleStates();
			};
		}

		/// <summary>
		/// Returns null when ShareOptionList has no checked button.
		/// </summary>
		private string GetShareOption()
		{
			foreach(KeyedRadioButton radioButton in ShareOptionList)
			{
				if(radioButton.Checked)
				{
					return radioButton.Key;
				}
			}

			return null;
		}

		/// <summary>
		/// Hides the options and Continue so the request cannot be resubmitted while it is pending.
		/// Cancel stays available.
		/// </summary>
		protected void GetShareCode(string digitalItemKey)
		{
			deviceListContainer.Visible = false;
			continueButton.Visible = false;

			cancelButton.Visible = true;
			doneButton.Visible = false;
			processingMessage.Text = "Please wait. Retrieving share code...".Localize();

			this.codeRequest = new CloudShareCodeRequest(digitalItemKey);
			// Handlers are attached before Request() is called, so a response that arrives
			// immediately is not missed.
			this.codeRequest.RequestSucceeded += new EventHandler(request_CodeRequestSucceeded);
			this.codeRequest.RequestFailed += new EventHandler<ResponseErrorEventArgs>(request_CodeRequestFailed);
			this.codeRequest.Request();
		}

		/// <summary>
		/// A success event with a non-null ErrorCode is treated as a connection failure. The
		/// options and Continue are restored, and Cancel is still visible from GetShareCode.
		/// </summary>
		private void request_CodeRequestSucceeded(object sender, EventArgs e)
		{
			if (this.codeRequest.ErrorCode == null)
			{
				UiThread.RunOnIdle(() =>
				{
					// On a clean response the code panel appears, and Cancel is swapped for Done,
					// which is then the only way out.
					shareResultsContainer.Visible = true;
					codeReturnedInput.Text = this.codeRequest.ShareCode;
					continueButton.Visible = false;

					cancelButton.Visible = false;
					doneButton.Visible = true;

					processingMessage.Visible = false;
				});
			}
			else
			{
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
					deviceListContainer.Visible = true;
					continueButton.Visible = true;
				});
			}
		}

		/// <summary>
		/// Maps the error code to a message: "32" gives the session-expired text, "43" gives the
		/// cannot-share text, and "00" or any other value gives the connection text. For example, a
		/// code of "43" shows "Oops! You cannot share this item." Every branch then restores the
		/// options and Continue so the user can retry.
		/// </summary>
		private void request_CodeRequestFailed(object sender, EventArgs e)
		{
			UiThread.RunOnIdle(() =>
			{
				processingMessage.Text = "";

				if (this.codeRequest.ErrorCode == "00")
				{
					processingMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
				}
				else if (this.codeRequest.ErrorCode == "32")
				{
					processingMessage.Text = "Oops! Your session has expired.  Please sign-in again to continue.".Localize();
				}
				else if (this.codeRequest.ErrorCode == "43")
				{
					processingMessage.Text = "Oops! You cannot share this item.".Localize();
				}
				else
				{
					processingMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
				}

				processingMessage.Visible = true;
				deviceListContainer.Visible = true;
				continueButton.Visible = true;

				cancelButton.Visible = true;
				doneButton.Visible = false;
			});
		}

		/// <summary>
		/// Mirrors GetShareCode, but sends emailInput.Text with the item key and makes the status
		/// line visible explicitly.
		/// </summary>
		protected void SendShareInvite(string digitalItemKey)
		{
			deviceListContainer.Visible = false;
			continueButton.Visible = false;

			cancelButton.Visible = true;
			doneButton.Visible = false;
			processingMessage.Text = "Please wait. Sending invite...".Localize();
			processingMessage.Visible = true;

			inviteRequest = new CloudShareInviteRequest(digitalItemKey, emailInput.Text);
			this.inviteRequest.RequestSucceeded += new EventHandler(request_InviteRequestSucceeded);
			this.inviteRequest.RequestFailed += new EventHandler<ResponseErrorEventArgs>(request_InviteRequestFailed);
			this.inviteRequest.Request();
		}

		/// <summary>
		/// A clean response leaves the status saying the invite was sent and offers only Done. A
		/// non-null ErrorCode restores the options, Continue and Cancel for another try.
		/// </summary>
		private void request_InviteRequestSucceeded(object sender, EventArgs e)
		{
			if (this.inviteRequest.ErrorCode == null)
			{
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "Your invite has been sent!".Localize();
					processingMessage.Visible = true;
					continueButton.Visible = false;
					cancelButton.Visible = false;
					doneButton.Visible = true;
				});
			}
			else
			{
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
					deviceListContainer.Visible = true;
					continueButton.Visible = true;
					cancelButton.Visible = true;
				});
			}
		}

		/// <summary>
		/// Uses the same error-code mapping and the same restoration of controls as
		/// request_CodeRequestFailed, but reads inviteRequest.
		/// </summary>
		private void request_InviteRequestFailed(object sender, EventArgs e)
		{
			UiThread.RunOnIdle(() =>
			{
				processingMessage.Text = "";

				if (this.inviteRequest.ErrorCode == "00")
				{
					processingMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
				}
				else if (this.inviteRequest.ErrorCode == "32")
				{
					processingMessage.Text = "Oops! Your session has expired.  Please sign-in again to continue.".Localize();
				}
				else if (this.inviteRequest.ErrorCode == "43")
				{
					processingMessage.Text = "Oops! You cannot share this item.".Localize();
				}
				else
				{
					processingMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
				}

				processingMessage.Visible = true;
				deviceListContainer.Visible = true;
				continueButton.Visible = true;

				cancelButton.Visible = true;
				doneButton.Visible = false;
			});
		}

		/// <summary>
		/// Pairs the email box with processingMessage, so validation errors appear in the same
		/// status line as server messages.
		/// </summary>
		protected void SetFormValidation()
		{
			formFields.Add(new FormField(emailInput, processingMessage, emailValidationHandlers));
		}

		/// <summary>
		/// Hides each visible field's error widget before validating it, and keeps checking after a
		/// failure so every visible field is evaluated. In code mode the email box is hidden, so
		/// the loop checks nothing and the method returns true.
		/// </summary>
		protected bool ValidateForm()
		{
			bool allFieldsValid = true;

			foreach (FormField formField in formFields)
			{
				if (formField.FieldEditWidget.Visible)
				{
					formField.FieldErrorMessageWidget.Visible = false;

					if (!formField.Validate())
					{
						allFieldsValid = false;
					}
				}
			}

			return allFieldsValid;
		}

		/// <summary>
		/// Validation runs at once, but the submission itself is queued with RunOnIdle.
		/// </summary>
		protected void SubmitForm(object sender, EventArgs mouseEvent)
		{
			if (ValidateForm())
			{
				UiThread.RunOnIdle(DoSubmitForm);
			}
		}

		/// <summary>
		/// Same path as SubmitForm, for an Enter-key event.
		/// </summary>
		protected void SubmitFormEnterKey(object sender, KeyEventArgs keyEvent)
		{
			if (ValidateForm())
			{
				UiThread.RunOnIdle(DoSubmitForm);
			}
		}

		/// <summary>
		/// Reads the checked option again when the queued call runs. A null option starts no
		/// request.
		/// </summary>
		protected void DoSubmitForm()
		{
			string shareOption = GetShareOption();
			if (shareOption == "code")
			{
				this.GetShareCode(this.parentWindow.ShareItem);
			}
			else if(shareOption == "email")
			{
				this.SendShareInvite(this.parentWindow.ShareItem);
			}
		}

		/// <summary>
		/// Left-to-right strip on the primary background color. AddFormElements fills it with the
		/// buttons and a spacer.
		/// </summary>
		protected FlowLayoutWidget GetButtonButtonPanel()
		{
			return new FlowLayoutWidget(FlowDirection.LeftToRight)
			{
				HAnchor = HAnchor.ParentLeftRight,
				Padding = new BorderDouble(10, 3, 10, 0),
				BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor,
			};
		}

		/// <summary>
		/// Sets all four button states to the same text color, so the label color does not change
		/// on hover, press or disable.
		/// </summary>
		protected void SetButtonAttributes()
		{
			this.textImageButtonFactory.normalTextColor = ActiveTheme.Instance.PrimaryTextColor;
			this.textImageButtonFactory.hoverTextColor = ActiveTheme.Instance.PrimaryTextColor;
			this.textImageButtonFactory.disabledTextColor = ActiveTheme.Instance.PrimaryTextColor;
			this.textImageButtonFactory.pressedTextColor = ActiveTheme.Instance.PrimaryTextColor;
		}
	}
}
