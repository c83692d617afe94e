/*
 * Confirmation step shown after an account is created: two message lines and a Continue button
 * that sends the window back to the login form. It fills in the base form's hooks. There is
 * nothing to validate, AddFormElements builds the button, AddHandlers wires it to SubmitForm, and
 * DoSubmitForm switches the window.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class ConfirmAccountCreatedForm : AuthenticationFormBase
    {
        Button saveButton;

        public ConfirmAccountCreatedForm(AuthenticationFormWindow parentWindow) : base(LocalizedString.Localize("Account created"), parentWindow)
        {
        }

        protected override void SetFormValidation()
        {
        }

        /// <summary>
        /// Depends on AddFormElements having created saveButton first; otherwise this line
        /// dereferences null.
        /// </summary>
        protected override void AddHandlers()
        {
            saveButton.Click += new EventHandler(SubmitForm);
        }

        protected override void AddFormElements()
        {
            saveButton = textImageButtonFactory.Generate(LocalizedString.Localize("Continue"));
            saveButton.Name = "Continue to login Button";
            linkButtonFactory.fontSize = 10;
            // The two labels stack vertically and stretch to the form's width.
            FlowLayoutWidget successMessageContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
            successMessageContainer.HAnchor = HAnchor.ParentLeftRight;

            GuiWidget successMessage = LabelGenerator(LocalizedString.Localize("Success! Your account has been created."));
            GuiWidget loginMessage = LabelGenerator(LocalizedString.Localize("Please log in to continue."));
            successMessageContainer.AddChild(successMessage);
            successMessageContainer.AddChild(loginMessage);

            formContainer.AddChild(successMessageContainer);
            buttonBottomPanel.AddChild(saveButton);
        }

        protected override void DoSubmitForm()
        {
            parentWindow.ChangeToAccountLogin();
        }
    }
}
