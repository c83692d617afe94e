/*
 * Builds a sign-up form with username, email, password and confirmation fields, then sends a
 * create-account request and reacts to its result. AddFormElements creates the widgets that
 * SetFormValidation and AddHandlers then use, so it has to run before either of them. A submit
 * first compares the two passwords locally. It then hides the save button and shows a wait message
 * while a CreateAccountRequest runs. A success with no error code records the username and moves
 * the parent window on; any other outcome clears the wait message, shows an error under a field
 * and brings the save button back.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class CreateAccountForm : AuthenticationFormBase
	{
		Button cancelButton;
		Button saveButton;

		MHTextEditWidget usernameField;
		MHTextEditWidget emailField;
		MHPasswordTextEditWidget passwordField;
		MHPasswordTextEditWidget reenterPasswordField;

		TextWidget usernameErrorMessage;
		TextWidget emailErrorMessage;
		TextWidget passwordErrorMessage;
		TextWidget reenterPasswordErrorMessage;
		TextWidget processingMessage;

		/// <summary>
		/// Holds the request from the most recent submit. Both result handlers read ErrorCode from
		/// this field rather than from the event sender.
		/// </summary>
		CreateAccountRequest request;

		/// <summary>
		/// Passes only the localized title and the parent window to the base; the widgets are built
		/// later in AddFormElements.
		/// </summary>
		public CreateAccountForm(AuthenticationFormWindow parentWindow)
			: base("Sign Up for an Account".Localize(), parentWindow)
		{
		}

		void OnSendEmailChanged(object sender, EventArgs e)
		{
			SetVisibleStates();
		}

		protected override void SetFormValidation()
		{
			// Pairs each input with the error label placed under it and a set of validation
			// handlers. Email gets its own set, and the other three share the string set. The
			// widgets must already exist here, or null fields would be registered.
			formFields.Add(new FormField(usernameField, usernameErrorMessage, stringValidationHandlers));
			formFields.Add(new FormField(emailField, emailErrorMessage, emailValidationHandlers));
			formFields.Add(new FormField(reenterPasswordField, reenterPasswordErrorMessage, stringValidationHandlers));
			formFields.Add(new FormField(passwordField, passwordErrorMessage, stringValidationHandlers));
		}

		protected override void AddHandlers()
		{
			// Returning to login is queued with RunOnIdle rather than run inside the click
			// handler, and it leaves this form without sending anything.
			cancelButton.Click += (sender, e) => UiThread.RunOnIdle(parentWindow.ChangeToAccountLogin);
			saveButton.Click += SubmitForm;
		}

		protected override void AddFormElements()
		{
			cancelButton = textImageButtonFactory.Generate("Cancel".Localize());
			saveButton = textImageButtonFactory.Generate("Create Account".Localize());
			saveButton.Name = "Create Account Button";
			linkButtonFactory.fontSize = 10;

			//Username label and field
			FlowLayoutWidget usernamePanel = new FlowLayoutWidget(FlowDirection.TopToBottom);
			usernamePanel.HAnchor = HAnchor.ParentLeftRight;
			GuiWidget usernameLabel = LabelGenerator("Username".Localize(), 12, 28);
			usernamePanel.AddChild(usernameLabel);
			// Each field starts empty and shows its placeholder only while it is empty and
			// unfocused. The error label created after it stays empty until a submit or a request
			// result fills it.
			usernameField = new MHTextEditWidget("", pointSize: 12, tabIndex: 0, messageWhenEmptyAndNotSelected: "Enter a username".Localize());
			usernameField.Name = "Enter a username textbox";
			usernameField.HAnchor = HAnchor.ParentLeftRight;
			usernamePanel.AddChild(usernameField);
			usernameErrorMessage = ErrorMessageGenerator();
			usernamePanel.AddChild(usernameErrorMessage);
			formContainer.AddChild(usernamePanel);

			//Email label and field
			FlowLayoutWidget emailPanel = new FlowLayoutWidget(FlowDirection.TopToBottom);
			emailPanel.HAnchor = HAnchor.ParentLeftRight;
			GuiWidget emailLabel = LabelGenerator("Email".Localize(), 12, 28);
			emailPanel.AddChild(emailLabel);
			emailField = new MHTextEditWidget("", pointSize: 12, tabIndex: 0, messageWhenEmptyAndNotSelected: "Enter your email address".Localize());
			emailField.Name = "Enter email textbox";
			emailField.HAnchor = HAnchor.ParentLeftRight;
			emailPanel.AddChild(emailField);
			emailErrorMessage = ErrorMessageGenerator();
			emailPanel.AddChild(emailErrorMessage);
			formContainer.AddChild(emailPanel);

			//Password label and field
			FlowLayoutWidget passwordPanel = new FlowLayoutWidget(FlowDirection.TopToBottom);
			passwordPanel.HAnchor = HAnchor.ParentLeftRight;

			GuiWidget passwordLabel = LabelGenerator("Password".Localize(), 12, 28);
			passwordPanel.AddChild(passwordLabel);
			// Password and confirmation use the password variant of the text widget, unlike
			// username and email.
			passwordField = new MHPasswordTextEditWidget("", pointSize: 12, tabIndex: 0, messageWhenEmptyAndNotSelected: "Enter your password".Localize());
			passwordField.Name = "Enter password textbox";
			passwordField.HAnchor = HAnchor.ParentLeftRight;
			passwordPanel.AddChild(passwordField);
			passwordErrorMessage = ErrorMessageGenerator();
			passwordPanel.AddChild(passwordErrorMessage);
			formContainer.AddChild(passwordPanel);

			//Confirm Password label and field
			FlowLayoutWidget reenterPasswordPanel = new FlowLayoutWidget(FlowDirection.TopToBottom);
			reenterPasswordPanel.HAnchor = HAnchor.ParentLeftRight;

			GuiWidget reenterPasswordLabel = LabelGenerator("Re-enter Password".Localize(), 12, 28);
			reenterPasswordPanel.AddChild(reenterPasswordLabel);
			reenterPasswordField = new MHPasswordTextEditWidget("", pointSize: 12, tabIndex: 0, messageWhenEmptyAndNotSelected: "Confirm your Password".Localize());
			reenterPasswordField.Name = "Confirm your password textbox";
			reenterPasswordField.HAnchor = HAnchor.ParentLeftRight;
			reenterPasswordPanel.AddChild(reenterPasswordField);
			reenterPasswordErrorMessage = ErrorMessageGenerator();
			reenterPasswordPanel.AddChild(reenterPasswordErrorMessage);
			formContainer.AddChild(reenterPasswordPanel);

			// Panel for the wait message. Its text starts empty and is filled only while a request
			// is in flight.
			FlowLayoutWidget processingMessagePanel = new FlowLayoutWidget(FlowDirection.LeftToRight);
			processingMessagePanel.HAnchor = HAnchor.ParentLeftRight;
			processingMessagePanel.Margin = new BorderDouble(0, 0, 0, 6);

			processingMessage = new TextWidget("", pointSize: 12);
			processingMessage.AutoExpandBoundsToText = true;
			processingMessage.TextColor = ActiveTheme.Instance.PrimaryAccentColor;

			processingMessagePanel.AddChild(processingMessage);
			formContainer.AddChild(processingMessagePanel);

			//Push save button to top of button panel
			formContainer.AddChild(new VerticalSpacer());
			// The horizontal spacer between the two buttons separates save from cancel.
			buttonBottomPanel.AddChild(saveButton);
			buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		/// <summary>
		/// Runs the local password match check and then starts the request. For example, "abc"
		/// against "abd" sets the mismatch text and returns with the save button still visible, so
		/// no request is made.
		/// </summary>
		protected override void DoSubmitForm()
		{
			//If passwords do not match, highlight password fields
			if (passwordField.Text != reenterPasswordField.Text)
			{
				passwordErrorMessage.Text = "Uh oh! Passwords do not match.".Localize();
				passwordErrorMessage.Visible = true;
				return;
			}

			// Hiding save while the request runs stops a second submit from being started. Every
			// failure path below makes the button visible again.
			saveButton.Visible = false;
			processingMessage.Text = "Please wait while we create your account...".Localize();

			request = new CreateAccountRequest(usernameField.Text, emailField.Text, passwordField.Text);
			// Both handlers are attached before Request is called, so a result raised during that
			// call is still handled.
			request.RequestSucceeded += request_RequestSucceeded;
			request.RequestFailed += request_RequestFailed;

			request.Request();
		}

		/// <summary>
		/// A success event can still carry a server error code. Only a null code counts as a
		/// created account.
		/// </summary>
		void request_RequestSucceeded(object sender, EventArgs e)
		{
			//Create Acct Success

			if (request.ErrorCode == null)
			{
				// Stores the entered username under LastSessionUsername before the window switches
				// to the confirmation view.
				AuthenticationData.Instance.set("LastSessionUsername", usernameField.Text);
				parentWindow.ChangeToCreateAccountConfirm();
			}
			else //Create Acct Server Code Error
			{
				//Highlight errors
				UiThread.RunOnIdle(() =>
					{
						processingMessage.Text = "";
						passwordErrorMessage.Text = "Oops! There was a problem processing your request.".Localize();
						passwordErrorMessage.Visible = true;
						saveButton.Visible = true;
					}
				);

			}
		}

		/// <summary>
		/// Maps the error code to the label under the field it concerns. Connection problems and
		/// unrecognized codes go under the confirmation field, a duplicate username goes under
		/// username, and a duplicate email goes under email. In every branch the wait message is
		/// cleared and the save button is shown again.
		/// </summary>
		void request_RequestFailed(object sender, EventArgs e)
		{
			// Create Acct Error -> Server couldn't be contacted or returned 500
			UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "";

					// Unable to connect to server
					if (request.ErrorCode == "00")
					{
						reenterPasswordErrorMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
						reenterPasswordErrorMessage.Visible = true;
					} // Username Already Exists
					else if (request.ErrorCode == "25")
					{
						usernameErrorMessage.Text = "Sorry! Looks like an account already exists for that username.".Localize(); ;
						usernameErrorMessage.Visible = true;
					} // Email Already Exists
					else if (request.ErrorCode == "24")
					{
						emailErrorMessage.Text = "Sorry! Looks like an account already exists for that email address.".Localize(); ;
						emailErrorMessage.Visible = true;
					}
					else //Server Code Error
					{
						reenterPasswordErrorMessage.Text = "Oops! There was a problem creating your account.".Localize();
						reenterPasswordErrorMessage.Visible = true;
					}

					saveButton.Visible = true;
				}
			);
		}
	}
}
