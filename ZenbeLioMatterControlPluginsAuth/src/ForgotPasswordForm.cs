/*
 * Builds a password-reset form with a single email field and sends a PasswordResetRequest for that
 * address. AddFormElements creates the email field, its error label and the buttons that
 * SetFormValidation and AddHandlers later use, so it has to run first. A submit hides the save
 * button and shows a wait message. A success with no error code moves the parent window to the
 * reset view, and every other outcome writes a message under the email field and restores the save
 * button.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class ForgotPasswordForm : AuthenticationFormBase
	{
		Button cancelButton;
		Button saveButton;

		MHTextEditWidget emailField;

		TextWidget processingMessage;
		TextWidget emailErrorMessage;

		/// <summary>
		/// Set on each submit. Both result handlers read ErrorCode from this field.
		/// </summary>
		PasswordResetRequest request;

		public ForgotPasswordForm(AuthenticationFormWindow parentWindow)
			: base("What was my password again?".Localize(), parentWindow)
		{
		}

		void OnSendEmailChanged(object sender, EventArgs e)
		{
			SetVisibleStates();
		}

		protected override void SetFormValidation()
		{
			// Unlike the sign-up form, this form checks the email with the general string
			// handlers, not the email-specific ones.
			formFields.Add(new FormField(emailField, emailErrorMessage, stringValidationHandlers));
		}
		
		protected override void AddHandlers()
		{
			// Cancel queues a switch back to the login view without sending a request.
			cancelButton.Click += (sender, e) => UiThread.RunOnIdle(parentWindow.ChangeToAccountLogin);
			saveButton.Click += SubmitForm;
		}

		protected override void AddFormElements()
		{
			cancelButton = textImageButtonFactory.Generate("Cancel".Localize());
			saveButton = textImageButtonFactory.Generate("Reset Password".Localize());
			linkButtonFactory.fontSize = 10;

			//Email label + Field
			FlowLayoutWidget emailPanel = new FlowLayoutWidget(FlowDirection.TopToBottom);
			emailPanel.HAnchor = HAnchor.ParentLeftRight;
			GuiWidget emailLabel = LabelGenerator("Email Address".Localize(), 12, 28);
			emailPanel.AddChild(emailLabel);
			emailField = new MHTextEditWidget("", pointSize: 12, tabIndex: 0, messageWhenEmptyAndNotSelected: "Enter your email address".Localize());
			emailField.HAnchor = HAnchor.ParentLeftRight;
			emailPanel.AddChild(emailField);
			emailErrorMessage = ErrorMessageGenerator();
			emailPanel.AddChild(emailErrorMessage);
			formContainer.AddChild(emailPanel);

			FlowLayoutWidget processingMessagePanel = new FlowLayoutWidget(FlowDirection.LeftToRight);
			processingMessagePanel.HAnchor = HAnchor.ParentLeftRight;
			processingMessagePanel.Margin = new BorderDouble(0, 0, 0, 6);

			processingMessage = new TextWidget("", pointSize: 12);
			processingMessage.AutoExpandBoundsToText = true;
			processingMessage.TextColor = ActiveTheme.Instance.PrimaryAccentColor;

			processingMessagePanel.AddChild(processingMessage);
			formContainer.AddChild(processingMessagePanel);
			// The vertical spacer sits between the wait message and the instructions, so the
			// instructions end up at the bottom of the container.
			formContainer.AddChild(new VerticalSpacer());

			//Append a instructions to the bottom of the container
			FlowLayoutWidget resetInstructionsPanel = new FlowLayoutWidget(FlowDirection.LeftToRight);
			resetInstructionsPanel.HAnchor = HAnchor.ParentLeftRight;

			TextWidget resetInstructions = new TextWidget("A password reset code will be sent to your email.".Localize(), pointSize: 12);
			resetInstructions.VAnchor = VAnchor.ParentCenter;
			resetInstructions.TextColor = ActiveTheme.Instance.SecondaryTextColor;
			resetInstructionsPanel.AddChild(resetInstructions);
			formContainer.AddChild(resetInstructionsPanel);

			//Push save button to top of button panel
			buttonBottomPanel.AddChild(saveButton);
			buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		/// <summary>
		/// Runs no local checks before hiding save and sending the reset request for the entered
		/// email. Both handlers are attached before Request is called.
		/// </summary>
		protected override void DoSubmitForm()
		{
			saveButton.Visible = false;
			processingMessage.Text = "Please wait. Emailing reset code...".Localize();
			request = new PasswordResetRequest(emailField.Text);
			request.RequestSucceeded += request_RequestSucceeded;
			request.RequestFailed += request_RequestFailed;
			request.Request();
		}

		void request_RequestSucceeded(object sender, EventArgs e)
		{
			//Password Reset Success

			if (request.ErrorCode == null)
			{
				parentWindow.ChangeToPasswordReset();
			}
			else // Password Reset Server Code Error
			{
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "";
					emailErrorMessage.Text = "Oops! There was a problem processing your request.".Localize();
					emailErrorMessage.Visible = true;
					saveButton.Visible = true;
				});
			}
		}

		/// <summary>
		/// Chooses one of three messages by error code but always writes it to the email error
		/// label. It then makes that label and the save button visible again.
		/// </summary>
		void request_RequestFailed(object sender, EventArgs e) //Password Reset HTTP Error
		{
			UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "";	

					if (request.ErrorCode == "00")
					{
						emailErrorMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
					}
					else if (request.ErrorCode == "51")
					{
						emailErrorMessage.Text = "Sorry! We couldn't find that account.".Localize();
					}
					else
					{
						emailErrorMessage.Text = "Oops! There was a problem resetting your password.".Localize();
					}

					emailErrorMessage.Visible = true;
					saveButton.Visible = true;
				});
		}
	}
}
