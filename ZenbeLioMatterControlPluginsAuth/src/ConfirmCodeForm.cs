/*
 * Shows the success page after a code is redeemed, with a View Designs button and a Done button.
 * Both buttons end by calling the window's runOnRedemptionComplete. Done first reloads the
 * application, and View Designs first switches to the purchased library. The base constructor
 * builds the elements, registers no field rules and then attaches the click handlers.
 */
using System;
using ZenbeLio.Agg.UI;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.VectorMath;
using ZenbeLio.MatterControl.PartPreviewWindow;
using ZenbeLio.MatterControl.CustomWidgets;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class ConfirmCodeForm : RedemptionFormBase
    {
        Button saveButton;
        Button viewButton;

        public ConfirmCodeForm(RedemptionFormWindow parentWindow) : base("Code redeemed", parentWindow) {}

        /// <summary>
        /// No fields are registered, so ValidateForm always returns true here and both buttons
        /// always proceed.
        /// </summary>
        protected override void SetFormValidation() {}

        /// <summary>
        /// Runs after AddFormElements in the base constructor, so both buttons already exist.
        /// </summary>
        protected override void AddHandlers()
        {
            saveButton.Click += new EventHandler(SubmitForm);
            viewButton.Click += new EventHandler(ViewButtonAction);
        }

        protected override void AddFormElements()
        {

            viewButton = textImageButtonFactory.Generate("View Designs");
            viewButton.Name = "View Designs Button";

            saveButton = textImageButtonFactory.Generate("Done");
            saveButton.Name = "Done Button";

            linkButtonFactory.fontSize = 10;

            FlowLayoutWidget formElementsContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
            
            formElementsContainer.HAnchor = HAnchor.ParentLeftRight;

            GuiWidget successMessageLabel = LabelGenerator("Success! Your code has been redeemed.");
            GuiWidget fileLocationLabel = LabelGenerator("Your new designs will appear in the 'Purchased' library folder.");
           
            formElementsContainer.AddChild(successMessageLabel);
            formElementsContainer.AddChild(fileLocationLabel);

            formContainer.AddChild(formElementsContainer);
           
            buttonBottomPanel.AddChild(viewButton);
            buttonBottomPanel.AddChild(saveButton);
        }

        /// <summary>
        /// Reached through the base SubmitForm, which has already deferred this call once; the
        /// reload and the callback are queued again.
        /// </summary>
        protected override void DoSubmitForm()
        {
            UiThread.RunOnIdle(() =>
            {
                ApplicationController.Instance.ReloadAll(null, null);
                parentWindow.runOnRedemptionComplete();
            });
        }

        void ViewButtonAction(object sender, EventArgs mouseEvent)
        {
            if (ValidateForm())
            {
                UiThread.RunOnIdle(DoViewItems);
            }
        }

        /// <summary>
        /// Already called from an idle callback, it queues a second one, so the library switch and
        /// the completion callback run on a later idle pass.
        /// </summary>
        private void DoViewItems()
        {
            UiThread.RunOnIdle(() =>
            {
                ApplicationController.Instance.SwitchToPurchasedLibrary();
                parentWindow.runOnRedemptionComplete();
            });
        }
    }
}
