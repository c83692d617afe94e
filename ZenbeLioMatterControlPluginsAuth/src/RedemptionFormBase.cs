/*
 * Base widget for the redemption forms: a header with the form title, a padded form area and a
 * bottom button panel. The constructor runs in a fixed order: themed button colours, then layout
 * (which calls AddFormElements and then SetVisibleStates), then validation setup (which calls
 * SetFormValidation), and finally AddHandlers. Subclasses fill those virtual steps and
 * DoSubmitForm. Submission checks every visible registered field and, if all of them pass, queues
 * DoSubmitForm for idle time.
 */
using System;
using System.Collections.Generic;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.UI;

using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.FieldValidation;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class RedemptionFormBase : GuiWidget
    {
        protected FlowLayoutWidget formContainer;
        protected FlowLayoutWidget messageContainer;
        protected FlowLayoutWidget buttonBottomPanel;
        protected TextWidget submissionStatus;
        protected GuiWidget centerContainer;
        protected TextImageButtonFactory textImageButtonFactory = new TextImageButtonFactory();
        protected LinkButtonFactory linkButtonFactory = new LinkButtonFactory();
        protected ValidationMethods validationMethods;
        protected List<FormField> formFields;
        /// <summary>
        /// The owning window, which subclasses use to change page, close, or run the completion
        /// callback.
        /// </summary>
        protected RedemptionFormWindow parentWindow;

        /// <summary>
        /// Rule sets built in InitializeValidation and handed to FormField by subclasses; the email
        /// and phone sets also require a non-empty value.
        /// </summary>
        protected FormField.ValidationHandler[] stringValidationHandlers;
        protected FormField.ValidationHandler[] emailValidationHandlers;
        protected FormField.ValidationHandler[] phoneValidationHandlers;  

        /// <summary>
        /// These virtual calls run inside the base constructor, before any subclass constructor
        /// body. Overrides may rely on field initializers and on earlier steps, but not on anything
        /// a subclass constructor sets.
        /// </summary>
        public RedemptionFormBase(string formLabel, RedemptionFormWindow parentWindow)
        {
            this.parentWindow = parentWindow;
            
            // Colours go on the factory before the layout step, because AddFormElements generates
            // its buttons from that factory.
            SetButtonAttributes();
            AnchorAll();
            InitializeLayout(formLabel);
            // Validation comes after layout so that SetFormValidation can register the field
            // widgets built in AddFormElements; handlers come last for the same reason.
            InitializeValidation();
            AddHandlers();
        }
		
        protected void InitializeValidation()
        {
            formFields = new List<FormField>();
            validationMethods = new ValidationMethods();

            stringValidationHandlers = new FormField.ValidationHandler[] { validationMethods.StringIsNotEmpty };
            emailValidationHandlers = new FormField.ValidationHandler[] { validationMethods.StringIsNotEmpty, validationMethods.StringLooksLikeEmail };
            phoneValidationHandlers = new FormField.ValidationHandler[] { validationMethods.StringIsNotEmpty, validationMethods.StringLooksLikePhoneNumber };
            
            SetFormValidation();
        }

        /// <summary>
        /// Wraps the text in a full-width box of fixed height with the text at its bottom left, so
        /// a larger height adds space above the label. With the defaults, this gives 12-point text
        /// in a row 28 units high.
        /// </summary>
        protected GuiWidget LabelGenerator(string labelText, int fontSize = 12, int height = 28)
        {
            GuiWidget labelContainer = new GuiWidget();
            labelContainer.HAnchor = HAnchor.ParentLeftRight;
            labelContainer.Height = height;
            TextWidget label = new TextWidget(labelText, pointSize: fontSize);
            label.TextColor = ActiveTheme.Instance.PrimaryTextColor;
            label.VAnchor = VAnchor.ParentBottom;
            label.HAnchor = HAnchor.ParentLeft;
            label.Margin = new BorderDouble(0, 2, 0, 0);
            labelContainer.AddChild(label);
            return labelContainer;
        }

        /// <summary>
        /// Error labels start hidden and empty; a form fills in the text and shows them when a
        /// check or a request fails.
        /// </summary>
        protected TextWidget ErrorMessageGenerator()
        {
            return new TextWidget( "", pointSize: 11)
            {
                AutoExpandBoundsToText = true,
                Margin = new BorderDouble(0, 5),
                TextColor = RGBA_Bytes.Red,
                HAnchor = HAnchor.ParentLeft,
                Visible = false
            };
        }

        protected void InitializeLayout(string formLabel)
        {
            BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor;
            linkButtonFactory.textColor = ActiveTheme.Instance.SecondaryAccentColor;

            // Main layout container
            FlowLayoutWidget mainContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
            mainContainer.AnchorAll();

            // Top panel for the window header
            FlowLayoutWidget headerRow = new FlowLayoutWidget();
            headerRow.HAnchor = HAnchor.ParentLeftRight;

            TextWidget headerLabel = new TextWidget(formLabel, pointSize: 16);
            headerLabel.TextColor = ActiveTheme.Instance.PrimaryTextColor;
            headerLabel.VAnchor = VAnchor.ParentCenter;
            headerLabel.Margin = new BorderDouble(10, 0, 10, 12);
            headerRow.AddChild(headerLabel);

            // Center Container for the content form 
            centerContainer = new GuiWidget();
            centerContainer.AnchorAll();
            centerContainer.Padding = new BorderDouble(10, 3);

            formContainer = new FlowLayoutWidget(FlowDirection.TopToBottom);
            formContainer.AnchorAll();
            formContainer.BackgroundColor = ActiveTheme.Instance.SecondaryBackgroundColor;
            formContainer.Padding = new BorderDouble(10, 10);
            centerContainer.AddChild(formContainer);

            // Bottom Button panel for the window
            buttonBottomPanel = GetButtonButtonPanel();

            mainContainer.AddChild(headerRow);
            mainContainer.AddChild(centerContainer);
            mainContainer.AddChild(buttonBottomPanel);

            // Subclass elements go into formContainer and buttonBottomPanel here, after both exist
            // and before the tree is attached to this widget.
            AddFormElements();
            AddChild(mainContainer);

            SetVisibleStates();
        }

        protected virtual void SetVisibleStates()
        {
            // To be overridden by inheriting forms.
        }

        protected virtual void SetFormValidation()
        {
            // To be overridden by inheriting forms.
        }

        protected virtual void AddFormElements()
        {
            // To be overridden by inheriting forms.
        }
        
        protected bool ValidateForm()
        {
            bool isValid = true;
            foreach (FormField field in formFields)
            {
                // Fields whose containing widget is hidden are skipped, so a form can hide
                // sections without their rules blocking submission.
                if (field.FieldEditWidget.Parent.Visible)
                {
                    // Each checked field's error is hidden first. The loop does not stop at a
                    // failure, so every visible field is checked in one pass; with no fields
                    // registered, the result is true.
                    field.FieldErrorMessageWidget.Visible = false;
                    if (!field.Validate())
                    {
                        isValid = false;
                    }
                }
            }
            return isValid;
        }

        protected void SubmitForm(object sender, EventArgs mouseEvent)
        {
            if(ValidateForm())
            {
                // DoSubmitForm runs on a later idle pass, not inside the click handler.
                UiThread.RunOnIdle(DoSubmitForm);
            }
        }

        /// <summary>
        /// Subclasses bind this to a text box's Enter key; EnterCodeForm declares its own version
        /// with an extra check.
        /// </summary>
        protected void SubmitFormEnterKey(object sender, KeyEventArgs keyEvent)
        {
            if (ValidateForm())
            {
                UiThread.RunOnIdle(DoSubmitForm);
            }
        }

        protected virtual void DoSubmitForm()
        {
            // To be overridden by inheriting forms.
        }

        protected FlowLayoutWidget GetButtonButtonPanel()
        {
            FlowLayoutWidget buttonPanel = new FlowLayoutWidget(FlowDirection.LeftToRight);
            buttonPanel.HAnchor = HAnchor.ParentLeftRight;
            buttonPanel.Padding = new BorderDouble(10, 3, 10, 0);
            buttonPanel.BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor;
            return buttonPanel;
        }

        /// <summary>
        /// All four button states get the same text colour, so the text does not change colour on
        /// hover, press or disable.
        /// </summary>
        protected void SetButtonAttributes()
        {
            textImageButtonFactory.normalTextColor = ActiveTheme.Instance.PrimaryTextColor;
            textImageButtonFactory.hoverTextColor = ActiveTheme.Instance.PrimaryTextColor;
            textImageButtonFactory.disabledTextColor = ActiveTheme.Instance.PrimaryTextColor;
            textImageButtonFactory.pressedTextColor = ActiveTheme.Instance.PrimaryTextColor;
        }

        protected virtual void AddHandlers()
        {
            // To be overridden by inheriting forms.
        }
    }
}
