/*
 * Provides a themed base widget for the authentication forms: a title row, a padded form area and
 * a bottom button panel, plus a validation pass that gates submission. The constructor fixes the
 * order that subclasses depend on. It sets button colors first, then builds the layout, which
 * calls AddFormElements and SetVisibleStates. Next it sets up validation, creating formFields and
 * the handler arrays before calling SetFormValidation, and it calls AddHandlers last. Overrides
 * therefore run inside the base constructor and may use only what earlier steps built. A valid
 * submit, by mouse or by Enter key, queues DoSubmitForm on the UI thread's idle loop.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.FieldValidation;
using System;
using System.Collections.Generic;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class AuthenticationFormBase : GuiWidget
    {
        /// <summary>
        /// Its colors are set in SetButtonAttributes, which must run before a subclass generates
        /// any button from it.
        /// </summary>
        protected TextImageButtonFactory textImageButtonFactory = new TextImageButtonFactory();
        /// <summary>
        /// Its text color is set in InitializeLayout before AddFormElements runs, so links made by
        /// subclasses get the secondary accent color.
        /// </summary>
        protected LinkButtonFactory linkButtonFactory = new LinkButtonFactory();

        protected FlowLayoutWidget formContainer;
        protected FlowLayoutWidget messageContainer;
        protected FlowLayoutWidget buttonBottomPanel;

        protected TextWidget submissionStatus;

        protected GuiWidget centerContainer;

        protected ValidationMethods validationMethods;

        /// <summary>
        /// Created in InitializeValidation, which runs after AddFormElements, so it is still null
        /// while a subclass is adding its widgets.
        /// </summary>
        protected List<FormField> formFields;

        protected AuthenticationFormWindow parentWindow;

        public AuthenticationFormBase(string formLabel, AuthenticationFormWindow parentWindow)
            : base(HAnchor.None, VAnchor.None)
        {
            this.parentWindow = parentWindow;
            // Runs first so the button colors are in place before AddFormElements generates
            // buttons inside InitializeLayout.
            SetButtonAttributes();

            AnchorAll();

            InitializeLayout(formLabel);
            // Comes after layout because SetFormValidation binds FormFields to widgets that
            // AddFormElements created.
            InitializeValidation();

            // Runs last, so every button and field the handlers attach to already exists.
            AddHandlers();
        }

        /// <summary>
        /// These are shared validation chains: each one checks for a non-empty value first, and the
        /// email and phone chains add a format check.
        /// </summary>
        protected FormField.ValidationHandler[] stringValidationHandlers;
        protected FormField.ValidationHandler[] emailValidationHandlers;
        protected FormField.ValidationHandler[] phoneValidationHandlers;

        protected void InitializeValidation()
        {
            formFields = new List<FormField>();
            validationMethods = new ValidationMethods();

            stringValidationHandlers = new FormField.ValidationHandler[]{
                                                                                    validationMethods.StringIsNotEmpty
                                                                                   };
            emailValidationHandlers = new FormField.ValidationHandler[]{
                                                                                    validationMethods.StringIsNotEmpty, 
                                                                                    validationMethods.StringLooksLikeEmail
                                                                                   };
            phoneValidationHandlers = new FormField.ValidationHandler[]{
                                                                                      validationMethods.StringIsNotEmpty, 
                                                                                      validationMethods.StringLooksLikePhoneNumber
                                                                                     };

            // Called only after all three arrays exist, so overrides can pass them to FormField.
            SetFormValidation();
        }

        /// <summary>
        /// This method and the next four are empty hooks for subclasses, which the base calls at
        /// fixed points: layout, validation setup, handler wiring and submit.
        /// </summary>
        protected virtual void SetVisibleStates()
        {

        }

        protected virtual void SetFormValidation()
        {

        }

        protected virtual void AddFormElements()
        {

        }

        protected virtual void DoSubmitForm()
        {

        }

        protected virtual void AddHandlers()
        {

        }

        /// <summary>
        /// Wraps the label in a full-width container of fixed height (28 by default) with the text
        /// pinned to its bottom left, so the text sits just above whatever is added next.
        /// </summary>
        protected GuiWidget LabelGenerator(string labelText, int fontSize = 12, int height = 28)
        {
            GuiWidget container = new GuiWidget(HAnchor.None, VAnchor.None)
            {
                HAnchor = HAnchor.ParentLeftRight,
                Height = height,
            };

            TextWidget label = new TextWidget(labelText, pointSize: fontSize)
            {
                TextColor = ActiveTheme.Instance.PrimaryTextColor,
                VAnchor = VAnchor.ParentBottom,
                HAnchor = HAnchor.ParentLeft,
                Margin = new BorderDouble(0, 2, 0, 0)
            };
            container.AddChild(label);

            return container;
        }

        /// <summary>
        /// Returns an empty red label that starts hidden; ValidateForm hides it again before each
        /// check.
        /// </summary>
        protected TextWidget ErrorMessageGenerator()
        {
            return new TextWidget("", pointSize: 11)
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

            // Stacks the title row, the center container and the button panel from top to bottom,
            // in that order.
            FlowLayoutWidget layout = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.FitToChildren, VAnchor.FitToChildren);

            layout.AnchorAll();

            FlowLayoutWidget titleContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.FitToChildren, VAnchor.FitToChildren);
            titleContainer.HAnchor = HAnchor.ParentLeftRight;

            TextWidget titleLabel = new TextWidget(formLabel, pointSize: 16)
            {
                TextColor = ActiveTheme.Instance.PrimaryTextColor,
                VAnchor = VAnchor.ParentCenter,
                Margin = new BorderDouble(10, 0, 10, 12)
            };
            titleContainer.AddChild(titleLabel);

            centerContainer = new GuiWidget(HAnchor.None, VAnchor.None);
            centerContainer.AnchorAll();
            centerContainer.Padding = new BorderDouble(10, 3);

            formContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.FitToChildren, VAnchor.FitToChildren);
            formContainer.AnchorAll();
            formContainer.BackgroundColor = ActiveTheme.Instance.SecondaryBackgroundColor;
            formContainer.Padding = new BorderDouble(10);

            centerContainer.AddChild(formContainer);
            buttonBottomPanel = GetButtonButtonPanel();

            layout.AddChild(titleContainer);
            layout.AddChild(centerContainer);
            layout.AddChild(buttonBottomPanel);

            // Runs after formContainer and buttonBottomPanel exist, since subclasses add their
            // widgets into both; the finished layout is attached to this widget only afterwards.
            AddFormElements();

            AddChild(layout);

            // Called last so that visibility choices apply to the widgets AddFormElements has just
            // built.
            SetVisibleStates();
        }

        /// <summary>
        /// Checks only fields whose edit widget's parent is visible, so hidden parts of a form do
        /// not block submission. Every visible field is validated even after one fails, and an
        /// empty list returns true. For example, with three fields where the second is hidden and
        /// the third fails, the result is false and the second is never checked.
        /// </summary>
        protected bool ValidateForm()
        {
            bool formIsValid = true;

            foreach (FormField validateableField in formFields)
            {
                if (validateableField.FieldEditWidget.Parent.Visible)
                {
                    // Clears the message from any earlier attempt before validating again.
                    validateableField.FieldErrorMessageWidget.Visible = false;
                    if (!validateableField.Validate())
                    {
                        formIsValid = false;
                    }
                }
            }

            return formIsValid;
        }

        /// <summary>
        /// DoSubmitForm is queued with RunOnIdle instead of being called inside the click handler.
        /// </summary>
        protected void SubmitForm(object sender, EventArgs mouseEvent)
        {
            if (ValidateForm())
            {
                UiThread.RunOnIdle(DoSubmitForm);
            }
        }

        /// <summary>
        /// Applies the same gate as SubmitForm, with the signature an Enter key handler needs.
        /// </summary>
        protected void SubmitFormEnterKey(object sender, KeyEventArgs keyEvent)
        {
            if (ValidateForm())
            {
                UiThread.RunOnIdle(DoSubmitForm);
            }
        }

        protected FlowLayoutWidget GetButtonButtonPanel()
        {
            return new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.FitToChildren, VAnchor.FitToChildren)
            {
                HAnchor = HAnchor.ParentLeftRight,
                Padding = new BorderDouble(10, 3, 10, 0),
                BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor
            };
        }

        /// <summary>
        /// All four button states use the primary text color, so button text does not change color
        /// on hover, press or disable.
        /// </summary>
        protected void SetButtonAttributes()
        {
            textImageButtonFactory.normalTextColor = ActiveTheme.Instance.PrimaryTextColor;
            textImageButtonFactory.hoverTextColor = ActiveTheme.Instance.PrimaryTextColor;
            textImageButtonFactory.disabledTextColor = ActiveTheme.Instance.PrimaryTextColor;
            textImageButtonFactory.pressedTextColor = ActiveTheme.Instance.PrimaryTextColor;
        }
    }
}
