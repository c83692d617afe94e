/*
 * Shows the order review step of checkout: product rows, discounts, a zero sales tax row and the
 * order total, all kept in cents. The constructor starts a product lookup for the cart. When that
 * lookup succeeds, PopulateProductData rebuilds every row and recomputes estimatedProductTotal
 * after subtracting discounts. Promo codes go through CheckoutRetrieveDiscountData; each new code
 * is added to the parent window's coupon list and discount data, and the rows are rebuilt.
 * Continue sends a zero-total order straight to order processing and sends a non-zero total to the
 * address step, asking for sign-in first when no session key exists. UI changes from request
 * callbacks are posted with UiThread.RunOnIdle.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;

using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class CheckoutReviewForm : AuthenticationFormBase
	{
		#region Data

		private CheckoutWindow parentCheckoutWindow;

		private Button cancelButton;
		private Button saveButton;

		private FlowLayoutWidget productInfoContainer;
		private TextWidget errorMessage;
		private TextWidget processingMessage;
		/// <summary>
		/// This is the order total in cents after discounts; it is recomputed by
		/// PopulateProductData, and DoSubmitForm branches on whether it is 0.
		/// </summary>
		private int estimatedProductTotal;

		private MHTextEditWidget discountCodeInput;
		private FlowLayoutWidget discountContainer;
		private Button showDiscountCodeLink;
		private TextWidget discountProcessingMessage;

		private CheckoutRetrieveDiscountData discountRequest;
		private CheckoutProcessRequest checkoutRequest;
		private List<ProductData> productDisplayData = new List<ProductData>();
		private int errorCount;
		private CheckoutRetrieveProductInfo request;

		#endregion

		/// <summary>
		/// The product lookup starts as soon as the form is constructed.
		/// </summary>
		public CheckoutReviewForm(CheckoutWindow parentCheckoutWindow)
			: base("Please Review Your Order", parentCheckoutWindow)
		{
			this.parentCheckoutWindow = parentCheckoutWindow;
			RequestProductInfo();
		}

		protected override void SetFormValidation()
		{
			// No validation rules are registered for this form.
			return;
		}

		protected override void AddHandlers()
		{
			cancelButton.Click += (sender, e) => parentCheckoutWindow.CloseOnIdle();
			saveButton.Click += SubmitForm;
		}

		private string DisplayPrice(string value, bool showCurrency = true)
		{
			string returnValue;

			double amountInCents = Convert.ToDouble(value);

			if (showCurrency)
			{
				returnValue = (amountInCents / 100).ToString("$ #0.00");
			}
			else
			{
				returnValue = (amountInCents / 100).ToString("#0.00");
			}

			return returnValue;
		}

		protected void PopulateProductData()
		{
			// Clearing first lets this method run again after a coupon is applied without
			// duplicating rows.
			productInfoContainer.RemoveAllChildren();
			processingMessage.Text = "";
			estimatedProductTotal = 0;

			foreach (ProductData product in productDisplayData)
			{
				// The currency sign is shown while the running total is still 0, which is the
				// first row unless earlier products cost 0.
				if (estimatedProductTotal == 0)
				{
					productInfoContainer.AddChild(GetOrderRow(product.ProductName, product.ProductBasePrice, true));
				}
				else
				{
					productInfoContainer.AddChild(GetOrderRow(product.ProductName, product.ProductBasePrice, false));
				}
				estimatedProductTotal += Convert.ToInt32(product.ProductBasePrice);
			}

			FlowLayoutWidget discountRow = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeft | HAnchor.FitToChildren, VAnchor.ParentBottomTop | VAnchor.FitToChildren);
			discountRow.HAnchor = HAnchor.ParentLeftRight;
			discountRow.AddChild(new HorizontalSpacer());
			discountRow.Margin = new BorderDouble(0, 4, 0, 10);

			//Generate seperator
			GuiWidget discountSeperator = new GuiWidget(60, 1, SizeLimitsToSet.Minimum);
			discountSeperator.BackgroundColor = ActiveTheme.Instance.PrimaryTextColor;
			discountRow.AddChild(discountSeperator);

			// Discounts are accumulated as a negative number of cents.
			int discountTotal = 0;
			foreach (DiscountDataResponse discount in parentCheckoutWindow.discountDisplayData)
			{
				int itemDiscount = 0;
				int discountAmount = int.Parse(discount.DiscountAmount);
				double discountRate = double.Parse(discount.DiscountRate);

				if (discountAmount > 0)
				{
					itemDiscount = discountAmount;
				}
				else
				{
					// Each rate applies to the undiscounted subtotal, because
					// estimatedProductTotal is not changed inside this loop; for example, a rate
					// of 1500 on 4000 cents gives 600, and the cast truncates fractions.
					itemDiscount = (int)(estimatedProductTotal * (discountRate / 10000.0));
				}

				discountTotal = discountTotal - itemDiscount;
			}

			//Ensure the discount will not cause the order total to go below 0
			discountTotal = -Math.Min(Math.Abs(discountTotal), estimatedProductTotal);

			// For example, discounts totalling -5000 on a 4000 subtotal are clamped to -4000,
			// leaving an order total of 0.
			estimatedProductTotal = estimatedProductTotal + discountTotal;
			if (discountTotal < 0)
			{
				// The row is passed negative cents and is shown without a currency sign.
				productInfoContainer.AddChild(GetOrderRow("Discount", discountTotal.ToString(), false));
			}

			productInfoContainer.AddChild(GetOrderRow("Sales Tax", "000", false));

			// discountRow holds only a spacer and a 60-pixel line, which draws a right-aligned
			// rule above the total.
			productInfoContainer.AddChild(discountRow);
			productInfoContainer.AddChild(GetOrderRow("Order Total", estimatedProductTotal.ToString(), true));
		}

		/// <summary>
		/// The amount is a cents string formatted by DisplayPrice; the spacer pushes the price to
		/// the right edge.
		/// </summary>
		protected FlowLayoutWidget GetOrderRow(String description, String amount, bool showCurrency = true)
		{
			FlowLayoutWidget container = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeft | HAnchor.FitToChildren, VAnchor.ParentBottomTop | VAnchor.FitToChildren);
			container.HAnchor = HAnchor.ParentLeftRight;

			TextWidget descriptionWidget = new TextWidget(description);
			descriptionWidget.TextColor = ActiveTheme.Instance.PrimaryTextColor;

			TextWidget priceWidget = new TextWidget(DisplayPrice(amount, showCurrency));
			priceWidget.TextColor = ActiveTheme.Instance.PrimaryTextColor;

			container.AddChild(descriptionWidget);
			container.AddChild(new HorizontalSpacer());
			container.AddChild(priceWidget);

			return container;
		}

		protected override void AddFormElements()
		{
			cancelButton = textImageButtonFactory.Generate("Cancel");
			saveButton = textImageButtonFactory.Generate("Continue");

			// The font size is set before any link buttons are generated.
			linkButtonFactory.fontSize = 10;

			productInfoContainer = new FlowLayoutWidget(FlowDirection.TopToBottom, HAnchor.ParentLeft | HAnchor.FitToChildren, VAnchor.ParentBottomTop | VAnchor.FitToChildren);
			productInfoContainer.HAnchor = HAnchor.ParentLeftRight;
			formContainer.AddChild(productInfoContainer);

			errorMessage = ErrorMessageGenerator();
			formContainer.AddChild(errorMessage);

			FlowLayoutWidget processingMessageContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeft | HAnchor.FitToChildren, VAnchor.ParentBottomTop | VAnchor.FitToChildren);
			processingMessageContainer.HAnchor = HAnchor.ParentLeftRight;
			processingMessageContainer.Margin = new BorderDouble(0, 0, 0, 6);

			processingMessage = new TextWidget("Loading product information. Pleast wait...");
			processingMessage.AutoExpandBoundsToText = true;
			processingMessage.TextColor = ActiveTheme.Instance.SecondaryAccentColor;
			processingMessageContainer.AddChild(processingMessage);

			formContainer.AddChild(processingMessageContainer);

			formContainer.AddChild(new VerticalSpacer());

			/*discount*/
			discountContainer = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.ParentLeft | HAnchor.FitToChildren, VAnchor.ParentBottomTop | VAnchor.FitToChildren);
			// Hidden until the "Use Promo Code" link reveals it.
			discountContainer.Visible = false;
			discountContainer.HAnchor = HAnchor.ParentLeftRight;

			TextWidget discountCodeLabel = new TextWidget("Enter Code: ");
			discountCodeLabel.TextColor = ActiveTheme.Instance.PrimaryTextColor;
			discountContainer.AddChild(discountCodeLabel);

			discountCodeInput = new MHTextEditWidget("");
			discountCodeInput.Width = 80;
			discountContainer.AddChild(discountCodeInput);

			Button discountApplyLink = linkButtonFactory.Generate("Apply");
			discountApplyLink.Click += new System.EventHandler(ApplyCouponCode);
			discountApplyLink.Margin = new BorderDouble(4, 0, 0, 0);
			discountContainer.AddChild(discountApplyLink);
			formContainer.AddChild(discountContainer);

			showDiscountCodeLink = linkButtonFactory.Generate("Use Promo Code");
			showDiscountCodeLink.HAnchor = HAnchor.ParentLeft;
			showDiscountCodeLink.Click += new System.EventHandler(ToggleCouponInput);

			formContainer.AddChild(showDiscountCodeLink);

			discountProcessingMessage = new TextWidget("Applying...");
			discountProcessingMessage.HAnchor = HAnchor.ParentLeft;
			discountProcessingMessage.TextColor = ActiveTheme.Instance.PrimaryTextColor;
			discountProcessingMessage.Visible = false;

			formContainer.AddChild(discountProcessingMessage);
			/*discount*/

			if (AuthenticationData.Instance.get("ActiveSessionKey") == null)
			{
				TextWidget noAccountPrompt = new TextWidget("You will need to sign-in to complete your purchase.");
				noAccountPrompt.Margin = new BorderDouble(0, 0, 0, 10);
				noAccountPrompt.HAnchor = HAnchor.ParentLeft;
				noAccountPrompt.TextColor = ActiveTheme.Instance.SecondaryTextColor;

				formContainer.AddChild(noAccountPrompt);
			}

			buttonBottomPanel.AddChild(saveButton);
			buttonBottomPanel.AddChild(new HorizontalSpacer());
			buttonBottomPanel.AddChild(cancelButton);
		}

		#region Coupon Discounting

		protected void ApplyCouponCode(object sender, EventArgs e)
		{
			// Blank or whitespace-only codes are ignored, but the untrimmed text is what gets
			// sent.
			if (discountCodeInput.Text.Trim() != "")
			{
				UiThread.RunOnIdle(() =>
				{
					this.discountProcessingMessage.Visible = true;
					this.showDiscountCodeLink.Visible = false;
					this.discountContainer.Visible = false;
				});

				discountRequest = new CheckoutRetrieveDiscountData(discountCodeInput.Text);
				// The same handler is used for success and failure, so the UI is restored in both
				// cases.
				discountRequest.RequestSucceeded += new System.EventHandler(OnDiscountCodeApplied);
				discountRequest.RequestFailed += new System.EventHandler<ResponseErrorEventArgs>(OnDiscountCodeApplied);
				discountRequest.Request();
			}

			return;
		}

		protected void OnDiscountCodeApplied(object sender, EventArgs e)
		{
			// Only the latest discountRequest is inspected; a code that is already present is
			// skipped so its discount is not counted twice.
			if (discountRequest.discountResponseValues.Status == "success")
			{
				if (!parentCheckoutWindow.checkoutRequestData.CouponCodes.Contains(discountRequest.discountResponseValues.CouponCode))
				{
					parentCheckoutWindow.checkoutRequestData.CouponCodes.Add(discountRequest.discountResponseValues.CouponCode);
					parentCheckoutWindow.discountDisplayData.Add(discountRequest.discountResponseValues);
				}
			}

			UiThread.RunOnIdle(() =>
			{
				// The rows are rebuilt so the total reflects the new discount.
				PopulateProductData();
				this.discountCodeInput.Text = "";
				this.discountProcessingMessage.Visible = false;
				this.showDiscountCodeLink.Visible = true;
				this.discountContainer.Visible = false;
			});
		}

		/// <summary>
		/// This only shows the entry row and hides the link; nothing here hides the entry row
		/// again.
		/// </summary>
		protected void ToggleCouponInput(object sender, EventArgs e)
		{
			UiThread.RunOnIdle(() =>
				{
					this.discountContainer.Visible = true;
					this.showDiscountCodeLink.Visible = false;
					this.discountProcessingMessage.Visible = false;
				});
		}
		#endregion /*Coupon*/

		protected override void DoSubmitForm()
		{
			String sessionToken = AuthenticationData.Instance.get("ActiveSessionKey");
			// Continue stays hidden until a checkout callback shows it again.
			saveButton.Visible = false;

			// A zero total skips the address step and submits the order directly.
			if (estimatedProductTotal == 0)
			{
				if (sessionToken == null)
				{
					parentCheckoutWindow.ChangeToAccountLogin();
					// After sign-in, the user returns to this review so the total is checked again
					// before submitting.
					parentCheckoutWindow.runOnLoginComplete = parentCheckoutWindow.ChangeToOrderReview;
				}
				else
				{
					processingMessage.Text = "Processing. Please wait...";

					// The cart list is shared by reference with CheckoutWindow.CartItems.
					parentCheckoutWindow.checkoutRequestData.ProductKeys = CheckoutWindow.CartItems;
					parentCheckoutWindow.checkoutRequestData.SessionToken = sessionToken;
					parentCheckoutWindow.checkoutRequestData.EmailAddress = AuthenticationData.Instance.get("ActiveSessionEmail");

					checkoutRequest = new CheckoutProcessRequest(parentCheckoutWindow.checkoutRequestData);
					checkoutRequest.RequestSucceeded += new System.EventHandler(checkoutRequestSucceeded);
					checkoutRequest.RequestFailed += new System.EventHandler<ResponseErrorEventArgs>(checkoutRequestFailed);
					checkoutRequest.Request();
				}
			}
			else
			{
				if (sessionToken == null)
				{
					parentCheckoutWindow.ChangeToAccountLogin();
					parentCheckoutWindow.runOnLoginComplete = parentCheckoutWindow.ChangeToAddress;
				}
				else
				{
					this.parentCheckoutWindow.ChangeToAddress();
				}
			}
		}

		private void checkoutRequestSucceeded(object sender, EventArgs e)
		{
			// A success event can still carry an error code, such as "99" when the purchase order
			// number could not be read.
			if (checkoutRequest.ErrorCode == null)
			{
				UiThread.RunOnIdle(() =>
				{
					// The cart, coupons and discounts are reset only after the order succeeds,
					// before moving to the completion step.
					parentCheckoutWindow.discountDisplayData = new List<DiscountDataResponse>();
					parentCheckoutWindow.checkoutRequestData = new CheckoutRequestData();
					CheckoutWindow.CartItems = new List<String>();

					parentCheckoutWindow.ChangeToOrderComplete();
				});
			}
			else
			{
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "Oops! There was a problem processing your request.";
					saveButton.Visible = true;
				});
			}
		}

		private void checkoutRequestFailed(object sender, EventArgs e)
		{
			errorCount++;

			UiThread.RunOnIdle(() =>
			{
				processingMessage.Text = "Oops! Unable to complete your purchase. Please try again later.";
				saveButton.Visible = true;
			});
		}

		protected void RequestProductInfo()
		{
			request = new CheckoutRetrieveProductInfo(CheckoutWindow.CartItems);
			request.RequestSucceeded += new System.EventHandler(request_RequestSucceeded);
			request.RequestFailed += new EventHandler<ResponseErrorEventArgs>(request_RequestFailed);
			request.Request();
		}

		private void request_RequestSucceeded(object sender, EventArgs e)
		{
			// A set error code means the product data is not used; "00" is the code SendRequest
			// uses when the server gave no response.
			if (request.ErrorCode == null)
			{
				productDisplayData = request.productData;

				UiThread.RunOnIdle(this.PopulateProductData);
			}
			else
			{
				UiThread.RunOnIdle(() =>
				{
					processingMessage.Text = "";
					if (request.ErrorCode == "00")
					{
						errorMessage.Text = "Sorry! Unable to connect to server. Please try again later.";
					}
					else
					{
						errorMessage.Text = "Oops! There was a problem retrieving product info.";
					}

					errorMessage.Visible = true;
					saveButton.Visible = true;
				});
			}
		}

		private void request_RequestFailed(object sender, EventArgs e)
		{
			UiThread.RunOnIdle(() => { errorMessage.Text = "Oops! There was a problem processing your request."; errorMessage.Visible = true; });
		}
	}
}
