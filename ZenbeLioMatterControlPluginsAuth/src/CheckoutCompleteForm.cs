/*
 * Shows the last checkout screen, with two fixed success messages and a "Done" button. Pressing
 * the button runs SubmitForm, which leads to DoSubmitForm. That method reloads the application,
 * invokes the window's completion callback if one is set, refreshes the authentication session and
 * then closes the window. AddFormElements must run before AddHandlers, because it creates the
 * button that AddHandlers subscribes to.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class CheckoutCompleteForm : AuthenticationFormBase
    {
        private CheckoutWindow parentCheckoutWindow;
        private Button saveButton;

        public CheckoutCompleteForm(CheckoutWindow parentCheckoutWindow) : base("Order complete", parentCheckoutWindow)
        {
            this.parentCheckoutWindow = parentCheckoutWindow;
        }

        /// <summary>
        /// Left empty because the form has no input fields to check.
        /// </summary>
        protected override void SetFormValidation()
        {
        }

        protected override void AddHandlers()
        {
            // saveButton is only assigned in AddFormElements, so this throws if it runs first.
            saveButton.Click += SubmitForm;
        }

        protected override void AddFormElements()
        {
            saveButton = textImageButtonFactory.Generate("Done");

            // Changes the shared factory, so link buttons generated after this also use size 10.
            linkButtonFactory.fontSize = 10;

            FlowLayoutWidget centeringContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.FitToChildren, VAnchor.FitToChildren);
            centeringContainer.HAnchor = HAnchor.ParentLeftRight;

            GuiWidget accountLabel = LabelGenerator("Success! Your purchase is complete.", 12, 28);
            GuiWidget statusLabel = LabelGenerator("Your account will be updated shortly.", 12, 28);

            centeringContainer.AddChild(accountLabel);
            centeringContainer.AddChild(statusLabel);
            formContainer.AddChild(centeringContainer);

            buttonBottomPanel.AddChild(saveButton);
        }

        protected override void DoSubmitForm()
        {
            ApplicationController.Instance.ReloadAll(null, null);
            
            // The callback is optional, so it is skipped when no handler has been assigned.
            if (parentCheckoutWindow.OnCheckoutComplete != null)
            {
                parentCheckoutWindow.OnCheckoutComplete();
            }

            AuthenticationData.Instance.SessionRefresh();

            // Runs last, after the reload and session refresh have been started.
            parentCheckoutWindow.Close();
        }
    }
}
