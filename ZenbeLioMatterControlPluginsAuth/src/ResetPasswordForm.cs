/*
 * Second step of a password reset. The user enters the emailed reset code and a new password
 * twice. Submitting checks that the two passwords match, hides the button and sends a
 * PasswordChangeRequest. A success with no error code moves the window to the confirmation form.
 * Any other outcome shows a message chosen from the error code under the confirm field and brings
 * the button back.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class ResetPasswordForm : AuthenticationFormBase
	{
		Button cancelButton;
		Button saveButton;
		MHTextEditWidget resetCodeField;
		MHPasswordTextEditWidget passwordField;
		MHPasswordTextEditWidget confirmPasswordField;
		TextWidget resetCodeMessage;
		TextWidget passwordErrorMessage;
		TextWidget passwordConfirmErrorMessage;
		TextWidget processingMessage;

		/// <summary>
		/// Kept in a field so both completion handlers can read its ErrorCode after the call
		/// returns.
		/// </summary>
		PasswordChangeRequest request;

		public ResetPasswordForm(AuthenticationFormWindow parentWindow) : base(LocalizedString.Localize("Update my password"), parentWindow)
		{
			
		}

		private void OnSendEmailChanged(object sender, EventArgs e)
		{
			SetVisibleStates();
		}

		protected override void SetFormValidation()
		{
			// Each field is paired with the label that shows its error and with the shared string
			// checks.
			formFields.Add(new FormField(resetCodeField, resetCodeMessage, stringValidationHandlers));
			formFields.Add(new FormField(confirmPasswordField, passwordConfirmErrorMessage, stringValidationHandlers));
			formFields.Add(new FormField(passwordField, passwordErrorMessage, stringValidationHandlers));
		}

		protected override void AddHandlers()
		{
			// Cancel returns to the login form, queued on the UI thread instead of switching
			// windows inside the click handler.
			cancelButton.Click += (sender, e) =>
			{
				UiThread.RunOnIdle(() =>
				{
					parentWindow.ChangeToAccountLogin();
				});
			};

			saveButton.Click += new EventHandler(SubmitForm);
		}

		/// <summary>
		/// Builds the form from top to bottom: success note, reset code, new password,
		/// confirmation, processing line and a spacer, followed by the button row. The tabIndex
		/// values 0, 1 and 2 set the tab order across the three inputs.
		/// </summary>
		protected override void AddFormElements()
		{
			//Create buttons
			cancelButton = textImageButtonFactory.Generate(LocalizedString.Localize("Cancel"));
			saveButton = textImageButtonFactory.Generate(LocalizedString.Localize("Change Password"));
			linkButtonFactory.fontSize = 10;

			//Success message
			FlowLayoutWidget successMessageContainer = new FlowLayoutWidget(FlowDirection.LeftToRight);
			successMessageContainer.HAnchor = HAnchor.ParentLeftRight;
			successMessageContainer.Margin = new BorderDouble(0,0,0,6);
			TextWidget successMessage = new TextWidget(LocalizedString.Localize("Success! Please check your email for the reset code."), pointSize: 12);
			successMessage.AutoExpandBoundsToText = true;
			successMessage.TextColor = ActiveTheme.Instance.PrimaryAccentColor;
			successMessageContainer.AddChild(successMessage);
			formContainer.AddChild(successMessageContainer);

			//Request code label
			FlowLayoutWidget resetCodeEdit = new FlowLayoutWidget(FlowDirection.TopToBottom);
			resetCodeEdit.HAnchor = HAnchor.ParentLeftRight;
			GuiWidget resetCodeLabel = LabelGenerator(LocalizedString.Localize("Password Reset Code"));
			GuiWidget resetCodeSublabel = LabelGenerator(LocalizedString.Localize("A six-digit code - sent to your email account"), 9, 14);
			resetCodeEdit.AddChild(resetCodeLabel);
			resetCodeEdit.AddChild(resetCodeSublabel);

			//Request code field and error message
			resetCodeField = new MHTextEditWidget("", 0, 0, 12, tabIndex: 0, messageWhenEmptyAndNotSelected: LocalizedString.Localize("Enter reset code"));
			resetCodeField.HAnchor = HAnchor.ParentLeftRight;
			resetCodeEdit.AddChild(resetCodeField);
			resetCodeMessage = ErrorMessageGenerator();
			resetCodeEdit.AddChild(resetCodeMessage);
			formContainer.AddChild(resetCodeEdit);

			//Password reset
			FlowLayoutWidget newPasswordEdit = new FlowLayoutWidget(FlowDirection.TopToBottom);
			newPasswordEdit.HAnchor = HAnchor.ParentLeftRight;
			GuiWidget newPasswordLabel = LabelGenerator(LocalizedString.Localize("New Password"));
			newPasswordEdit.AddChild(newPasswordLabel);

			passwordField = new MHPasswordTextEditWidget("", 0, 0, 12, tabIndex: 1, messageWhenEmptyAndNotSelected: LocalizedString.Localize("Enter your new password"));
			passwordField.HAnchor = HAnchor.ParentLeftRight;
			newPasswordEdit.AddChild(passwordField);

			passwordErrorMessage = ErrorMessageGenerator();
			newPasswordEdit.AddChild(passwordErrorMessage);
			formContainer.AddChild(newPasswordEdit);

			//Confirm password
			FlowLayoutWidget reenterNewPasswordEdit = new FlowLayoutWidget(FlowDirection.TopToBottom);
			reenterNewPasswordEdit.HAnchor = HAnchor.ParentLeftRight;
			GuiWidget reenterNewPasswordLabel = LabelGenerator(LocalizedString.Localize("Re-enter New Password"));
			reenterNewPasswordEdit.AddChild(reenterNewPasswordLabel);

			confirmPasswordField = new MHPasswordTextEditWidget("", 0, 0, 12, tabIndex: 2, messageWhenEmptyAndNotSelected: LocalizedString.Localize("Confirm your new password"));
			confirmPasswordField.HAnchor = HAnchor.ParentLeftRight;
			reenterNewPasswordEdit.AddChild(confirmPasswordField);
			passwordConfirmErrorMessage = ErrorMessageGenerator();
			reenterNewPasswordEdit.AddChild(passwordConfirmErrorMessage);
			formContainer.AddChild(reenterNewPasswordEdit);

			//Processing message
			FlowLayoutWidget processingMessageContainer = new FlowLayoutWidget(FlowDirection.LeftToRight);
			processingMessageContainer.HAnchor = HAnchor.ParentLeftRight;
			processingMessageContainer.Margin = new BorderDouble(0,0,0,6);
			processingMessage = new TextWidget("", pointSize: 12);
			processingMessage.AutoExpandBoundsToText = true;
			processingMessage.TextColor = ActiveTheme.Instance.PrimaryAccentColor;
			processingMessageContainer.AddChild(processingMessage);
			formContainer.AddChild(processingMessageContainer);

			formContainer.AddChild(new VerticalSpacer());

			//Add buttons to container
			buttonBottomPanel.AddChild(saveButton);
			buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		protected override void DoSubmitForm()
		{
			// Plain string comparison, so "abc" and "abc " count as different. On a mismatch the
			// error shows under the new-password field and no request is sent.
			if (passwordField.Text != confirmPasswordField.Text)
			{
				passwordErrorMessage.Text = LocalizedString.Localize("Uh oh! Passwords do not match.");
				passwordErrorMessage.Visible = true;
				return;
			}

			// Hiding Save stops a second submit while the request is in flight; both handlers show
			// it again on error.
			saveButton.Visible = false;
			processingMessage.Text = LocalizedString.Localize("Please wait while we update your password...");

			request = new PasswordChangeRequest(resetCodeField.Text, passwordField.Text);
			request.RequestSucceeded += request_RequestSucceeded;
			request.RequestFailed += request_RequestFailed;
			request.Request();
		}

		/// <summary>
		/// Only a null ErrorCode counts as success. Any code shows a generic problem message under
		/// the confirm field and restores Save.
		/// </summary>
		void request_RequestSucceeded(object sender, EventArgs e)
		{
			if (request.ErrorCode == null)
			{
				parentWindow.ChangeToPasswordResetConfirm();
			}
			else
			{
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "";
					passwordConfirmErrorMessage.Text = LocalizedString.Localize("Oops! There was a problem processing your request.");
					passwordConfirmErrorMessage.Visible = true;
					saveButton.Visible = true;
				});
			}
		}

		/// <summary>
		/// Maps error codes to messages: "00" reports a connection failure, "52" an invalid reset
		/// code, "53" an expired one, and any other value a generic failure. A failure to fetch the
		/// client token also arrives here, carrying that token request's code.
		/// </summary>
		void request_RequestFailed(object sender, EventArgs e)
		{
			UiThread.RunOnIdle(() =>
			{
				processingMessage.Text = "";
				if (request.ErrorCode == "00")
				{
					passwordConfirmErrorMessage.Text = LocalizedString.Localize("Sorry! Unable to connect to server. Please try again later.");
					passwordConfirmErrorMessage.Visible = true;
				}
				else if (request.ErrorCode == "52")
				{
					passwordConfirmErrorMessage.Text = LocalizedString.Localize("Sorry! Looks like that reset code is invalid.");
					passwordConfirmErrorMessage.Visible = true;
				}
				else if (request.ErrorCode == "53")
				{
					passwordConfirmErrorMessage.Text = LocalizedString.Localize("Sorry! Looks like that reset code has expired.");
					passwordConfirmErrorMessage.Visible = true;
				}
				else
				{
					passwordConfirmErrorMessage.Text = "Oops! There was a problem updating your password.";
					passwordConfirmErrorMessage.Visible = true;
				}
				// Runs after every branch, so the user can always retry.
				saveButton.Visible = true;
			});
		}
	}
}
