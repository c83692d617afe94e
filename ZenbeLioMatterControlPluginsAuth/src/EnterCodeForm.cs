/*
 * Collects a redemption code, sends it to the server and reports the outcome. The base form
 * constructor builds the code field, the processing message and the buttons, then registers the
 * field's non-empty rule and the click and Enter handlers. Submitting hides the Submit button,
 * shows a wait message and sends a CodeRedemptionRequest with the stored active session key. A
 * success reply without an error code moves the window to the confirmation page. Every other
 * outcome shows an error under the field and brings Submit back.
 */
using System;
using ZenbeLio.Agg.UI;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.VectorMath;
using ZenbeLio.MatterControl.PartPreviewWindow;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.MatterControl.CustomWidgets;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{    
    public partial class EnterCodeForm : RedemptionFormBase
    {
        Button cancelButton;
        Button submitButton;

        MHTextEditWidget redemptionCodeField;
        TextWidget redemptionCodeErrorMessage;
        TextWidget processingMessage;
        CodeRedemptionRequest request;
        /// <summary>
        /// Lets OnDraw queue the focus request only on the first paint.
        /// </summary>
        bool firstDraw = true;
     
        public EnterCodeForm(RedemptionFormWindow parentWindow) : base ("Redeem Code", parentWindow)
        {

        }

        /// <summary>
        /// Runs from the base constructor after the layout is built, so redemptionCodeField and its
        /// error label already exist; the only rule is that the code is non-empty.
        /// </summary>
        protected override void SetFormValidation()
        {
            formFields.Add(new FormField(redemptionCodeField, redemptionCodeErrorMessage, stringValidationHandlers));
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            parentWindow.CloseOnIdle();
        }

        protected override void AddHandlers()
        {
            cancelButton.Click += new EventHandler(CancelButton_Click);
            submitButton.Click += new EventHandler(SubmitForm);

            // Enter in the code box goes to this class's SubmitFormEnterKey, which also requires
            // Submit to be visible.
            redemptionCodeField.ActualTextEditWidget.EnterPressed += new KeyEventHandler(SubmitFormEnterKey);
        }

        protected override void AddFormElements()
        {
            cancelButton = textImageButtonFactory.Generate("Cancel");
            submitButton = textImageButtonFactory.Generate("Submit");
            submitButton.Name = "Submit Button";

            linkButtonFactory.fontSize = 10;

            FlowLayoutWidget codeContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
            codeContainer.HAnchor = HAnchor.ParentLeftRight;
            GuiWidget codeLabel = LabelGenerator("Enter 12 Digit Redemption Code");
            GuiWidget codeContactLabel = LabelGenerator("This is located on the rear of your card", 9, 14);
            codeContainer.AddChild(codeLabel);

            redemptionCodeField = new MHTextEditWidget("", pointSize: 12, messageWhenEmptyAndNotSelected: "Enter code");
            redemptionCodeField.HAnchor = HAnchor.ParentLeftRight;
            codeContainer.AddChild(redemptionCodeField);
            redemptionCodeErrorMessage = ErrorMessageGenerator();
            codeContainer.AddChild(redemptionCodeErrorMessage);

            formContainer.AddChild(codeContainer);

            FlowLayoutWidget messageContainer = new FlowLayoutWidget(FlowDirection.LeftToRight);
            messageContainer.HAnchor = HAnchor.ParentLeftRight;
            messageContainer.Margin = new BorderDouble(0, 0, 0, 6);
            processingMessage = new TextWidget("", pointSize: 12);
            processingMessage.AutoExpandBoundsToText = true;
            processingMessage.TextColor = ActiveTheme.Instance.PrimaryAccentColor;
            messageContainer.AddChild(processingMessage);

            formContainer.AddChild(messageContainer);

            formContainer.AddChild(new VerticalSpacer());
            
            buttonBottomPanel.AddChild(submitButton);
            buttonBottomPanel.AddChild(new HorizontalSpacer());
            buttonBottomPanel.AddChild(cancelButton);
        }

        /// <summary>
        /// Focus is requested on idle after the first draw rather than during construction, so the
        /// user can type the code without clicking the box.
        /// </summary>
        public override void OnDraw(Graphics2D graphics2D)
        {
            if (firstDraw)
            {
                UiThread.RunOnIdle(() => redemptionCodeField.Focus());
                firstDraw = false;
            }
            base.OnDraw(graphics2D);
        }

        protected override void DoSubmitForm()
        {
            // Hiding Submit blocks a second click, and the Enter handler checks the same flag,
            // until a reply handler shows it again.
            submitButton.Visible = false;
            processingMessage.Text = "Please wait. Verifying code...";
            string activeSessionKey = AuthenticationData.Instance.get("ActiveSessionKey");
            // The request is kept in a field so that both reply handlers can read its ErrorCode.
            request = new CodeRedemptionRequest(redemptionCodeField.Text, activeSessionKey);
            request.RequestSucceeded += new EventHandler(request_RequestSucceeded);
            request.RequestFailed += new EventHandler<ResponseErrorEventArgs>(request_RequestFailed);
            request.Request();
        }

        protected void SubmitFormEnterKey(object sender, KeyEventArgs keyEvent)
        {
            // Submit is hidden while a request is in progress; Enter then sends nothing either.
            if (submitButton.Visible && ValidateForm())
            {
                UiThread.RunOnIdle(DoSubmitForm);
            }
        }

        void request_RequestSucceeded(object sender, EventArgs e)
        {
            // A reply routed to success can still carry an error code; only a null code counts as
            // a redeemed code.
            if (request.ErrorCode == null)
            {
                UiThread.RunOnIdle(() => parentWindow.ChangeToCodeConfirm());
            }
            else
            {
				UiThread.RunOnIdle(() =>
                {
                    processingMessage.Text = "";
                    redemptionCodeErrorMessage.Text = "Oops! There was a problem processing your request.";
                    redemptionCodeErrorMessage.Visible = true;
                    submitButton.Visible = true;
                });
            }
        }

        void request_RequestFailed(object sender, EventArgs e)
        {
            UiThread.RunOnIdle(() =>
            {
                processingMessage.Text = "";
                // Each known code picks its own message; for example, "51" shows the
                // invalid-or-expired text. Any other code, null included, falls through to the
                // general message.
                if (request.ErrorCode == "00")
                {
                    redemptionCodeErrorMessage.Text = "Sorry! Unable to connect to server. Please try again later.";
                }
                else if (request.ErrorCode == "51")
                {
                    redemptionCodeErrorMessage.Text = "Oops! That code is invalid or expired.";
                }
                else if (request.ErrorCode == "52")
                {
                    redemptionCodeErrorMessage.Text = "Oops! There was an error, please sign-in again.";
                }
                else
                {
                    redemptionCodeErrorMessage.Text = "Oops! There was a problem. Please try again later.";
                }
                // Every branch ends by showing the error and restoring Submit, so the user can
                // correct the code and send it again.
                redemptionCodeErrorMessage.Visible = true;
                submitButton.Visible = true;
            });
        }
    }
}
