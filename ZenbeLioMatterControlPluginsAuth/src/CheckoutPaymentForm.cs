/*
 * Builds the payment step of a checkout window and sends the order. AddFormElements creates every
 * widget and stores it in a field. SetFormValidation then registers three of those widgets with
 * the base form's validation list, and AddHandlers wires the buttons. Pressing Place Order leads
 * to DoSubmitForm. It copies the entered card and email values into the parent window's shared
 * checkoutRequestData and fires a CheckoutProcessRequest. That request's success and failure
 * events either move the window to order completion or show an error and restore the Place Order
 * button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	/// <summary>
	/// A form page hosted by a CheckoutWindow; the Back and Cancel buttons and the completed order
	/// all act on that window rather than on this form.
	/// </summary>
	public class CheckoutPaymentForm : AuthenticationFormBase
	{
		private CheckoutWindow parentCheckoutWindow;

		private Button cancelButton;
		private Button saveButton;
		private Button backButton;
		private AnchoredDropDownList creditCardTypePulldown;
		private MHTextEditWidget creditCardNumberField;
		private AnchoredDropDownList expirationMonthPulldown;
		private AnchoredDropDownList expirationYearPulldown;
		private MHTextEditWidget cardVerificationNumberField;
		private MHTextEditWidget emailAddressField;
		private TextWidget helperErrorMessage;
		private TextWidget creditCardNumberErrorMessage;
		private TextWidget expirationDateErrorMessage;
		private TextWidget cardVerificationNumberErrorMessage;
		private TextWidget emailErrorMessage;
		private TextWidget processingMessage;

		/// <summary>
		/// Holds the most recent request so the completion handlers can read its ErrorCode; each
		/// submit replaces it.
		/// </summary>
		private CheckoutProcessRequest request;
		/// <summary>
		/// Counts failed requests for the life of the form and is never reset, so the support hint
		/// keeps showing once it has appeared.
		/// </summary>
		private int errorCount;

		public CheckoutPaymentForm (CheckoutWindow parentCheckoutWindow) : base("Enter your Payment Info", parentCheckoutWindow)
		{
			this.parentCheckoutWindow = parentCheckoutWindow;
		}

		/// <summary>
		/// The widgets referenced here are assigned in AddFormElements, so that method must run
		/// first or null widgets would be registered. The expiration pulldowns and card type are
		/// not validated here.
		/// </summary>
		protected override void SetFormValidation ()
		{
			formFields.Add (new FormField(creditCardNumberField, creditCardNumberErrorMessage, stringValidationHandlers));
			formFields.Add(new FormField(cardVerificationNumberField, cardVerificationNumberErrorMessage, stringValidationHandlers));
			formFields.Add (new FormField(emailAddressField, emailErrorMessage, emailValidationHandlers));
		}

		protected override void AddHandlers ()
		{
			// Closing and switching pages are queued through RunOnIdle instead of being done
			// directly in the click handler.
			cancelButton.Click += (sender, e) => {
				UiThread.RunOnIdle(() => {
					parentCheckoutWindow.Close();
				});
			};

			backButton.Click += (sender, e) => {
				UiThread.RunOnIdle(() => {
					parentCheckoutWindow.ChangeToAddress();
				});
			};

			// Place Order goes through the base SubmitForm, and DoSubmitForm below is the override
			// that builds and sends the request.
			saveButton.Click += SubmitForm;
		}

		protected override void AddFormElements ()
		{
			cancelButton = textImageButtonFactory.Generate("Cancel");
			backButton = textImageButtonFactory.Generate("Back");
			saveButton = textImageButtonFactory.Generate("Place Order");

			linkButtonFactory.fontSize = 10;
				
			var paymentHeader = new FlowLayoutWidget()
			{
				HAnchor = HAnchor.ParentLeftRight,
			};
			
			paymentHeader.AddChild(new TextWidget("Pay via Credit Card", textColor: ActiveTheme.Instance.PrimaryTextColor, pointSize: 14));

			var paymentMethods = new ImageWidget(StaticData.Instance.LoadIcon(Path.Combine("Shared", "cc_logos_small.jpg")))
			{
				Margin = new BorderDouble(left: 5)
			};
			paymentHeader.AddChild(paymentMethods);

			formContainer.AddChild (paymentHeader);

			var payPalPromoLabel = LabelGenerator("Additional payment options coming soon!", 9, 14);
			payPalPromoLabel.Margin = new BorderDouble(left: 0, right: 0, bottom: 0, top: 2);
			formContainer.AddChild (payPalPromoLabel);

			formContainer.AddChild (LabelGenerator("Credit Card Type", 12, 28));
			// Each entry is shown by its key, and its value is what SelectedValue later returns
			// into CardType. A maxHeight of 0 is passed, unlike the expiration lists, which use
			// 100.
			creditCardTypePulldown = CreateDropdown (new Dictionary<string, string>{
				{ "American Express", "4" },
				{ "Visa", "0" },
				{ "MasterCard", "1" },
				{ "Discover", "5" }
			}, 0);
			creditCardTypePulldown.HAnchor = HAnchor.ParentLeft;
			creditCardTypePulldown.Width = 160;
			formContainer.AddChild (creditCardTypePulldown);

			formContainer.AddChild (LabelGenerator("Credit Card Number", 12, 28));
			creditCardNumberField = new MHTextEditWidget("");
			creditCardNumberField.HAnchor = HAnchor.ParentLeft;
			creditCardNumberField.Width = 220;
			formContainer.AddChild(creditCardNumberField);

			creditCardNumberErrorMessage = ErrorMessageGenerator();
			formContainer.AddChild(creditCardNumberErrorMessage);

			formContainer.AddChild (LabelGenerator("Expiration Date", 12, 28));
			var expirationDateContainer = new FlowLayoutWidget (FlowDirection.LeftToRight)
			{
				HAnchor = HAnchor.ParentLeftRight
			};

			expirationMonthPulldown = CreateDropdown (new Dictionary<string, string>{
				{ "01 - January", "1" },
				{ "02 - February", "2" },
				{ "03 - March", "3" },
				{ "04 - April", "4" },
				{ "05 - May", "5" },
				{ "06 - June", "6" },
				{ "07 - July", "7" },
				{ "08 - August", "8" },
				{ "09 - September", "9" },
				{ "10 - October", "10" },
				{ "11 - November", "11" },
				{ "12 - December", "12" }
			}, 100);
			expirationMonthPulldown.VAnchor = VAnchor.ParentBottom;
			expirationMonthPulldown.Width = 40;

			expirationYearPulldown = CreateDropdown (new Dictionary<string, string>{
				{ "2014", "2014" },
				{ "2015", "2015" },
				{ "2016", "2016" },
				{ "2017", "2017" },
				{ "2018", "2018" },
				{ "2019", "2019" },
				{ "2020", "2020" },
				{ "2021", "2021" },
				{ "2022", "2022" },
				{ "2023", "2023" }
			}, 100);
			expirationYearPulldown.VAnchor = VAnchor.ParentBottom;
			expirationYearPulldown.Width = 40;

			expirationDateContainer.AddChild(expirationMonthPulldown);
			// A 5-pixel-wide minimum-size spacer separates month and year. The HorizontalSpacer
			// added after them keeps both pulldowns at the left.
			expirationDateContainer.AddChild(new GuiWidget(5, 1, SizeLimitsToSet.Minimum));
			expirationDateContainer.AddChild(expirationYearPulldown);
			expirationDateContainer.AddChild(new HorizontalSpacer());

			formContainer.AddChild (expirationDateContainer);

			expirationDateErrorMessage = ErrorMessageGenerator();
			formContainer.AddChild(expirationDateErrorMessage);

			formContainer.AddChild (LabelGenerator("Card Verification Number", 12, 28));
			cardVerificationNumberField = new MHTextEditWidget("");
			cardVerificationNumberField.HAnchor = HAnchor.ParentLeft;
			cardVerificationNumberField.Width = 60;
			formContainer.AddChild(cardVerificationNumberField);

			cardVerificationNumberErrorMessage = ErrorMessageGenerator();
			formContainer.AddChild(cardVerificationNumberErrorMessage);

			formContainer.AddChild (LabelGenerator("Email Address", 12, 28));
			emailAddressField = new MHTextEditWidget("");
			emailAddressField.HAnchor = HAnchor.ParentLeft;
			emailAddressField.Width = 260;
			formContainer.AddChild(emailAddressField);

			// Prefills the email when a signed-in session stored one. A null result leaves the
			// field empty.
			var activeSessionEmail = AuthenticationData.Instance.get("ActiveSessionEmail");
			if (activeSessionEmail != null)
			{
				emailAddressField.Text = activeSessionEmail;
			}

			// emailErrorMessage doubles as the general error line for submit and server errors.
			// helperErrorMessage sits below it for the repeat-failure hint.
			emailErrorMessage = ErrorMessageGenerator();

			helperErrorMessage = ErrorMessageGenerator();
			formContainer.AddChild(emailErrorMessage);
			formContainer.AddChild(helperErrorMessage);

			var processMessageContainer = new FlowLayoutWidget()
			{
				HAnchor = HAnchor.ParentLeftRight,
				Margin = new BorderDouble(left: 0, right: 0, bottom: 0, top: 6)
			};
			// Empty until a submit, and shows "Saving..." while a request is in flight.
			// AutoExpandBoundsToText lets the widget grow to fit text set later.
			processingMessage = new TextWidget("", textColor: ActiveTheme.Instance.PrimaryAccentColor, pointSize: 12)
			{
				AutoExpandBoundsToText = true
			};
			processMessageContainer.AddChild(processingMessage);

			formContainer.AddChild (processMessageContainer);
			formContainer.AddChild (new VerticalSpacer ());

			buttonBottomPanel.AddChild (saveButton);
			// The spacer pushes Place Order to the left edge and Back and Cancel to the right.
			buttonBottomPanel.AddChild (new HorizontalSpacer ());
			buttonBottomPanel.AddChild (backButton);
			buttonBottomPanel.AddChild (cancelButton);
		}

		protected override void DoSubmitForm ()
		{
			// Clears any earlier hint at the start of each attempt; the failure handler turns it
			// on again only from the second failure onward.
			helperErrorMessage.Visible = false;
			var sessionToken = AuthenticationData.Instance.get ("ActiveSessionKey");
			// Without a session key the method returns before hiding the save button, so the user
			// can sign in and press it again.
			if (sessionToken == null) {
				emailErrorMessage.Text = "Oops! You must be signed in to complete your purchase.";
				emailErrorMessage.Visible = true;
				return;
			}

			// Hiding the button keeps a second request from starting while one is pending. Both
			// failure paths make it visible again; success leaves the page.
			saveButton.Visible = false;
			processingMessage.Text = "Saving...";
			// The whole shared request object is handed to CheckoutProcessRequest. The cart list
			// is read from the static CheckoutWindow.CartItems at this moment.
			parentCheckoutWindow.checkoutRequestData.ProductKeys = CheckoutWindow.CartItems;
			parentCheckoutWindow.checkoutRequestData.SessionToken = sessionToken;
			parentCheckoutWindow.checkoutRequestData.CardCode = cardVerificationNumberField.Text;
			parentCheckoutWindow.checkoutRequestData.CardNumber = creditCardNumberField.Text;
			parentCheckoutWindow.checkoutRequestData.CardExpireMonth = expirationMonthPulldown.SelectedValue;
			parentCheckoutWindow.checkoutRequestData.CardExpireYear = expirationYearPulldown.SelectedValue;
			parentCheckoutWindow.checkoutRequestData.CardType = creditCardTypePulldown.SelectedValue;
			parentCheckoutWindow.checkoutRequestData.EmailAddress = emailAddressField.Text;

			request = new CheckoutProcessRequest (parentCheckoutWindow.checkoutRequestData);
			request.RequestSucceeded += new EventHandler (request_RequestSucceeded);
			request.RequestFailed += new EventHandler<ResponseErrorEventArgs> (request_RequestFailed);
			request.Request ();
		}

		void request_RequestSucceeded (object sender, EventArgs e) {
			// A success event can still carry an error code. Only a null code counts as a
			// completed order; any other value takes the generic error path below.
			if (request.ErrorCode == null)
			{
				UiThread.RunOnIdle(() => {
					// Resets discounts, request data and the static cart before showing the
					// completion page, so a later checkout starts empty.
					parentCheckoutWindow.discountDisplayData = new List<DiscountDataResponse>();
					parentCheckoutWindow.checkoutRequestData = new CheckoutRequestData();
					CheckoutWindow.CartItems = new List<string>();
					parentCheckoutWindow.ChangeToOrderComplete ();
				});
			} else {
				UiThread.RunOnIdle(() => {
					processingMessage.Text = "";
					emailErrorMessage.Text = "Oops! There was a problem processing your request.";
					emailErrorMessage.Visible = true;
					saveButton.Visible = true;
				});
			}

		}

		void request_RequestFailed (object sender, EventArgs e) {
			// Incremented immediately, before the queued UI work runs. Worked example: the first
			// failure sets the count to 1 and shows no hint; the second makes it 2, so errorCount
			// > 1 shows the helper line.
			errorCount += 1;
			UiThread.RunOnIdle(() => {
				processingMessage.Text = "";
				// The message is chosen by exact string match on the request's ErrorCode. A null
				// or unlisted code falls through to the generic message.
				if (request.ErrorCode == "00") {
					emailErrorMessage.Text = "Sorry! Unable to connect to server. Please try again later.";
				}
				else if (request.ErrorCode == "40")
				{
					emailErrorMessage.Text = "Oops! Your session has expired. Please login to continue.";
				}
				else if (request.ErrorCode == "52")
				{
					emailErrorMessage.Text = "Oops! Please verify your card information and billing address.";
				}
				else if (request.ErrorCode == "53")
				{
					emailErrorMessage.Text = "Oops! Payment has been declined.";
				}
				else
				{
					emailErrorMessage.Text = "Oops! Unable to complete your purchase. Please try again later.";
				}

				if(errorCount > 1)
				{
					helperErrorMessage.Text = "For assistance please contact support@zenbelio.example.";
					helperErrorMessage.Visible = true;
				}

				emailErrorMessage.Visible = true;
				saveButton.Visible = true;
			});

		}

		/// <summary>
		/// Adds options in the dictionary's enumeration order, with the key as the visible label
		/// and the value as the item's value. Every list starts with the "- Please Select -"
		/// placeholder text.
		/// </summary>
		private AnchoredDropDownList CreateDropdown (Dictionary<string, string> options, double maxHeight)
		{
			AnchoredDropDownList dropdown = new AnchoredDropDownList ("- Please Select -", Direction.Down, maxHeight);
			dropdown.Margin = new BorderDouble (left: 0, bottom: 3, right: 0, top: 3);

			foreach (KeyValuePair<string, string> option in options) {
				dropdown.AddItem (option.Key, option.Value);
			}

			return dropdown;
		}
	}
}
