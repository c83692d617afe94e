/*
 * Builds the login form on the shared authentication layout. It contains a username field
 * prefilled from the last session, a password field with a forgot-password link, a processing
 * message and a create-account link, with Login and Cancel in the bottom panel. The base
 * constructor calls AddFormElements, then SetFormValidation, then AddHandlers, so each override
 * relies on widgets made by the one before it. Clicking Login or pressing Enter in the password
 * field checks that both fields are non-empty and then, on idle, sends an
 * AuthenticationSessionRequest. Its callbacks post UI updates through UiThread.RunOnIdle, either
 * reloading the application and completing the window's login or showing an error under the
 * password field.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.VersionManagement;
using System;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class LoginToAccountForm : AuthenticationFormBase
    {
        /// <summary>
        /// These fields are assigned in AddFormElements, which runs inside the base constructor
        /// before this class's constructor body.
        /// </summary>
        Button cancelButton;
        Button loginButton;
        Button createAccountLink;
        Button forgotPasswordLink;


        MHTextEditWidget usernameField;
        MHPasswordTextEditWidget passwordField;

        TextWidget usernameErrorMessage;
        TextWidget passwordErrorMessage;

        TextWidget processingMessage;

        /// <summary>
        /// Kept in a field so the callbacks can read ErrorCode from the request; each submit
        /// replaces it with a new one.
        /// </summary>
        AuthenticationSessionRequest request;

        /// <summary>
        /// The body is empty because the base constructor builds, validates and wires the whole
        /// form through the overrides below.
        /// </summary>
        public LoginToAccountForm(AuthenticationFormWindow parentWindow)
            : base("Log into my account".Localize(), parentWindow)
        {
        }

        /// <summary>
        /// Both fields only need to be non-empty; the widgets already exist because AddFormElements
        /// has run.
        /// </summary>
        protected override void SetFormValidation()
        {
            formFields.Add(new FormField(usernameField, usernameErrorMessage, stringValidationHandlers));
            formFields.Add(new FormField(passwordField, passwordErrorMessage, stringValidationHandlers));
        }

        protected override void AddHandlers()
        {
            cancelButton.Click += CloseOnIdle;

            // This link and the forgot-password link switch the parent window to another form
            // rather than submitting this one.
            createAccountLink.Click += (object sender, EventArgs e) =>
            {
                parentWindow.ChangeToAccountCreate();
            };

            forgotPasswordLink.Click += (object sender, EventArgs e) =>
            {
                parentWindow.ChangeToForgotPassword();
            };

            loginButton.Click += SubmitForm;

            // Pressing Enter in the password field submits the form; the username field gets no
            // Enter handler here.
            passwordField.ActualTextEditWidget.EnterPressed += SubmitFormEnterKey;
        }

        protected override void AddFormElements()
        {
            cancelButton = textImageButtonFactory.Generate("Cancel".Localize());
            cancelButton.Name = "Login Cancel Button";

            loginButton = textImageButtonFactory.Generate("Login".Localize());
            loginButton.Name = "Login Login Button";

            // Set before either link is generated, so both the forgot-password and create-account
            // links use this size.
            linkButtonFactory.fontSize = 10;


            // Username
            FlowLayoutWidget usernameContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.FitToChildren, VAnchor.FitToChildren);
            usernameContainer.HAnchor = HAnchor.ParentLeftRight;

           
            GuiWidget usernameLabel = LabelGenerator("Username or Email".Localize());
            LabelGenerator("A U.S. or Canadian mobile phone number".Localize(), fontSize: 9, height: 14);
            usernameContainer.AddChild(usernameLabel);

            usernameField = new MHTextEditWidget("", pixelWidth: 0, pixelHeight: 0, messageWhenEmptyAndNotSelected: "Enter your username or email address".Localize())
            {
                Name = "Login User Name Edit",
                HAnchor = HAnchor.ParentLeftRight
            };

            // Prefills the last username when AuthenticationData holds one; a null lookup leaves
            // the field empty, showing its hint text.
            string lastSessionUsername = AuthenticationData.Instance.get("LastSessionUsername");
            if (lastSessionUsername != null)
            {
                usernameField.Text = lastSessionUsername;
            }

            usernameContainer.AddChild(usernameField);

            usernameErrorMessage = ErrorMessageGenerator();

            usernameContainer.AddChild(usernameErrorMessage);

            formContainer.AddChild(usernameContainer);

            
            // Password
            FlowLayoutWidget passwordContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.FitToChildren, VAnchor.FitToChildren);
            passwordContainer.HAnchor = HAnchor.ParentLeftRight;

            FlowLayoutWidget passwordLabelContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.FitToChildren, VAnchor.FitToChildren);
            passwordLabelContainer.HAnchor = HAnchor.ParentLeftRight;
            GuiWidget passwordLabel = LabelGenerator("Password".Localize());

            LabelGenerator("A U.S. or Canadian mobile phone number".Localize(), fontSize: 9, height: 14);
            // Sits on the label row after a spacer, so it lands at the right end, opposite the
            // Password label.
            forgotPasswordLink = linkButtonFactory.Generate("Forgot Password".Localize());
            forgotPasswordLink.VAnchor = VAnchor.ParentCenter;

            passwordLabelContainer.AddChild(passwordLabel);
            passwordLabelContainer.AddChild(new HorizontalSpacer());
            passwordLabelContainer.AddChild(forgotPasswordLink);

            passwordContainer.AddChild(passwordLabelContainer);

            passwordField = new MHPasswordTextEditWidget("", pixelWidth: 0, pixelHeight: 0, messageWhenEmptyAndNotSelected: "Enter your password".Localize())
            {
                Name = "Login Password Edit",
                HAnchor = HAnchor.ParentLeftRight
            };
            passwordContainer.AddChild(passwordField);

            // This label shows validation errors and also the server errors reported by the
            // request callbacks.
            passwordErrorMessage = ErrorMessageGenerator();

            passwordContainer.AddChild(passwordErrorMessage);
            formContainer.AddChild(passwordContainer);

            FlowLayoutWidget processingMessageContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.FitToChildren, VAnchor.FitToChildren);
            processingMessageContainer.HAnchor = HAnchor.ParentLeftRight;
            processingMessageContainer.Margin = new BorderDouble(0, 0, 0, 6);

            // Starts empty; DoSubmitForm fills it when a request is sent, and every error path in
            // the callbacks clears it again.
            processingMessage = new TextWidget("", pointSize: 12)
            {
                AutoExpandBoundsToText = true,
                TextColor = ActiveTheme.Instance.PrimaryAccentColor
            };

            processingMessageContainer.AddChild(processingMessage);
            formContainer.AddChild(processingMessageContainer);

            // The spacer pushes the new-user row toward the bottom of the form area.
            formContainer.AddChild(new VerticalSpacer());

            FlowLayoutWidget noAccountMessageContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.FitToChildren, VAnchor.FitToChildren) { HAnchor = HAnchor.ParentLeftRight };
            TextWidget noAccountMessageLabel = new TextWidget("New User? ".Localize(), pointSize: 12)
            {
                VAnchor = VAnchor.ParentCenter,
                TextColor = ActiveTheme.Instance.PrimaryTextColor,
            };

            noAccountMessageContainer.AddChild(noAccountMessageLabel);

            createAccountLink = linkButtonFactory.Generate("Create An Account".Localize());
            createAccountLink.Name = "Create An Account Link";
            createAccountLink.VAnchor = VAnchor.ParentCenter;
            noAccountMessageContainer.AddChild(createAccountLink);
            formContainer.AddChild(noAccountMessageContainer);

            // The spacer puts Login at the left and Cancel at the right of the bottom panel.
            buttonBottomPanel.AddChild(loginButton);
            buttonBottomPanel.AddChild(new HorizontalSpacer());
            buttonBottomPanel.AddChild(cancelButton);
        }


        /// <summary>
        /// Runs on idle after ValidateForm has passed. Hiding Login keeps it from being clicked
        /// again while this request is pending; it reappears only when a callback reports an error.
        /// </summary>
        protected override void DoSubmitForm()
        {
            // show progress

            loginButton.Visible = false;

            processingMessage.Text = "Please wait. Signing in...".Localize();

            // Handlers are attached before Request() is called, so they are in place however the
            // request completes.
            request = new AuthenticationSessionRequest(usernameField.Text, passwordField.Text);
            request.RequestSucceeded += new EventHandler(request_RequestSucceeded);
            request.RequestFailed += new EventHandler<ResponseErrorEventArgs>(request_RequestFailed);

            request.Request();
        }

        /// <summary>
        /// Even the success event checks ErrorCode: only null counts as signed in, and any other
        /// value shows a generic error and restores the Login button.
        /// </summary>
        void request_RequestSucceeded(object sender, EventArgs e)
        {
            if (request.ErrorCode == null)
            {
                UiThread.RunOnIdle(() =>
                {
                    // The reload and the parent window's completion step both run through
                    // RunOnIdle rather than directly in the callback.
                    ApplicationController.Instance.ReloadAll(null, null);

                    parentWindow.runOnLoginComplete();
                });
            }
            else
            {
                UiThread.RunOnIdle(() =>
                {
                    processingMessage.Text = "";
                    passwordErrorMessage.Text = "Oops! There was a problem processing your request.".Localize();
                    passwordErrorMessage.Visible = true;

                    loginButton.Visible = true;
                });
            }
        }

        /// <summary>
        /// Picks the message by ErrorCode: "00" gives the unable-to-connect text, "36" the
        /// too-many-attempts text, and any other value, null included, the invalid-credentials
        /// text. Whatever the code, the message shows under the password field and Login reappears.
        /// </summary>
        void request_RequestFailed(object sender, EventArgs e)
        {
            UiThread.RunOnIdle(() =>
            {
                processingMessage.Text = "";

                if (request.ErrorCode == "00")
                {
                    passwordErrorMessage.Text = "Sorry! Unable to connect to server. Please try again later.".Localize();
                }
                else if (request.ErrorCode == "36")
                {
                    passwordErrorMessage.Text = "Sorry! Too many login attempts. Please try again later.".Localize();
                }
                else
                {
                    passwordErrorMessage.Text = "Oops! Invalid username, email or password.".Localize();
                }

                passwordErrorMessage.Visible = true;

                loginButton.Visible = true;
            });
        }
    }
}
