/*
 * Runs one checkout window as a wizard whose pages replace one another. StartCheckout is the entry
 * point. While no window is open, it starts a new cart with the given product key and opens the
 * window. While one is open, it adds the key if it is absent and brings the window forward. The
 * static cart, open flag and window reference are shared across calls, and the Closed handler
 * clears the flag so the next call starts over. Each ChangeTo method queues its page for idle
 * time; the page is then built with this window and becomes its only child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.MatterControl;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class CheckoutWindow : AuthenticationFormWindow
    {
        private static AuthenticationFormWindow checkoutWindow;
        /// <summary>
        /// True from window creation until that window's Closed event fires; StartCheckout uses it
        /// to pick between opening a window and adding to the cart.
        /// </summary>
        private static bool checkoutWindowIsOpen = false;

        /// <summary>
        /// Product keys in the current cart. A new list is made each time a window opens, and while
        /// a window is open a key is never added twice.
        /// </summary>
        public static List<string> CartItems;

        public delegate void RunOnCheckoutComplete();

        public CheckoutRequestData checkoutRequestData;
        public RunOnCheckoutComplete OnCheckoutComplete;

        public static void StartCheckout(string productKey)
        {
            if (!checkoutWindowIsOpen)
            {
                CartItems = new List<string>();
                CartItems.Add(productKey);

                checkoutWindow = new CheckoutWindow();
                checkoutWindowIsOpen = true;
                // Clearing the flag on close makes the next StartCheckout build a fresh cart and
                // window rather than add to the old cart.
                checkoutWindow.Closed += (sender, e) => { checkoutWindowIsOpen = false; };
                return;
            }
            else if (!CartItems.Contains(productKey))
            {
                CartItems.Add(productKey);
            }
            if (checkoutWindow != null)
            {
                checkoutWindow.BringToFront();
            }
        }

        public List<DiscountDataResponse> discountDisplayData = new List<DiscountDataResponse>();

        /// <summary>
        /// Protected, so windows are opened through StartCheckout, which keeps the open flag and
        /// the cart in step with the window.
        /// </summary>
        protected CheckoutWindow()
            : base()
        {
            Title = "MatterControl: Checkout";

            BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor;

            //Initialize the request data
            this.checkoutRequestData = new CheckoutRequestData();
            // The billing address and the coupon list are created empty before the first page is
            // queued.
            this.checkoutRequestData.BillingAddress = new CheckoutBillingAddress();
            this.checkoutRequestData.CouponCodes = new List<string>();

            // Set the checkout window to the review page.
            ChangeToOrderReview();

            AddHandlers();
            this.MinimumSize = new Vector2(500, 300);
        }

        public void ChangeToOrderReview()
        {
            // Records this method as runOnThemeChange, so whatever re-runs that delegate rebuilds
            // the page chosen last.
            runOnThemeChange = new RunOnThemeChangeDelegate(ChangeToOrderReview);
            UiThread.RunOnIdle(DoChangeToOrderReview);
        }
        private void DoChangeToOrderReview()
        {
            mainWidget = new CheckoutReviewForm(this);

            // Clearing the children first keeps exactly one page in the window; the new form is
            // built before the old one is removed.
            RemoveAllChildren();
            AddChild(mainWidget);
            Invalidate();
        }

        public void ChangeToAddress()
        {
            runOnThemeChange = new RunOnThemeChangeDelegate(ChangeToAddress);
            UiThread.RunOnIdle(DoChangeToAddress);
        }
        private void DoChangeToAddress()
        {
            mainWidget = new CheckoutAddressForm(this);

            RemoveAllChildren();
            AddChild(mainWidget);
            Invalidate();
        }

        public void ChangeToOrderComplete()
        {
            runOnThemeChange = new RunOnThemeChangeDelegate(ChangeToOrderComplete);
            UiThread.RunOnIdle(DoChangeToOrderComplete);
        }
        private void DoChangeToOrderComplete()
        {
            mainWidget = new CheckoutCompleteForm(this);

            RemoveAllChildren();
            AddChild(mainWidget);
            Invalidate();
        }

        public void ChangeToPaymentInfo()
        {
            runOnThemeChange = new RunOnThemeChangeDelegate(ChangeToPaymentInfo);
            UiThread.RunOnIdle(DoChangeToPaymentInfo);
        }
        private void DoChangeToPaymentInfo()
        {
            mainWidget = new CheckoutPaymentForm(this);

            RemoveAllChildren();
            AddChild(mainWidget);
            Invalidate();
        }
    }
}
