/*
 * Exercises the redeem-code, checkout and permission flows through UI commands against the host's
 * services, checking refusals, validation messages and the declined answers. Each success path is
 * reached by calling a window's change method or a request's success handler directly, then
 * checking the raised application event, the closed window or the permission result. LogIn creates
 * one account for the whole class and reuses it after that. Finish closes every window but the
 * main one and signs out, so the next test starts signed out.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.Plugins.PictureCreator;

namespace ZenbeLio.Tests
{
	[Collection("Host")]
	public class StoreTests
	{
		/// <summary>
		/// Static because xUnit builds a new instance for each test; the account is created once
		/// and reused by every test in the class.
		/// </summary>
		private static string user;
		private readonly HostFixture host;

		public StoreTests(HostFixture host)
		{
			this.host = host;
		}

		private static void Do(params string[] commands)
		{
			Array.ForEach(commands, c => Ui.Do(c));
		}

		// Fills the open login form (the account made once).
		private static void LogIn()
		{
			// Expects the login form to be open. The first call goes through account creation and
			// Continue, which returns it to the login form; later calls only log in.
			if (user == null)
			{
				user = "store" + Guid.NewGuid().ToString("N").Substring(0, 8);
				Do("click Create An Account", "type Enter a username = " + user, "type Enter your email address = " + user + "@example.org", "type Enter your password = secret12", "type Confirm your Password = secret12", "click Create Account");
				Assert.True(Ui.WaitFor("Account created"));
				Ui.Do("click Continue");
			}
			Do("type Enter your username or email address = " + user, "type Enter your password = secret12", "click Login");
			Assert.True(Ui.WaitFor("[" + user + "]"));
		}

		private static void Finish()
		{
			Ui.CloseAllButMain();
			Ui.Do("click (sign out)");
			Assert.True(Ui.WaitFor("(sign in)"));
		}

		[Fact]
		public void RedeemCodeIsRefusedAndAPaidAnswerConfirms()
		{
			Ui.Do("click Redeem Design Code");
			// Redeeming while signed out asks for a login first.
			Assert.True(Ui.WaitFor("Login Required"));
			Ui.CloseAllButMain();
			Ui.Do("click (sign in)");
			LogIn();
			Do("click Redeem Design Code", "click Submit");
			// Submitting an empty code is caught by the form before any request is made.
			Assert.True(Ui.WaitFor("Field cannot be left blank"));
			Do("type Enter code = ABCD1234EFGH", "enter Enter code");
			Assert.True(Ui.WaitFor("invalid or expired"));

			// Paid: the success path, taken by the test.
			bool switched = false;
			EventHandler onSwitch = (s, e) => switched = true;
			// The handler is removed again after the check, so it does not stay attached for later
			// tests.
			ApplicationController.Instance.SwitchToPurchasedLibraryRequested += onSwitch;
			((RedemptionFormWindow)Ui.Window("MatterControl: Redeem Code")).ChangeToCodeConfirm();
			Assert.True(Ui.WaitFor("[View Designs]"));
			Ui.Do("click View Designs");
			// Both must hold: the switch event was raised and the redeem window has closed.
			Assert.True(HostStart.Pump(() => switched && Ui.Window("MatterControl: Redeem Code") == null));
			ApplicationController.Instance.SwitchToPurchasedLibraryRequested -= onSwitch;
			Finish();
		}

		[Fact]
		public void RedeemWithNoServerReachableSaysSo()
		{
			Ui.Do("click (sign in)");
			LogIn();
			// The redemption address is bound once, at first use: bind it to the stand-in first.
			RuntimeHelpers.RunClassConstructor(typeof(RedemptionWebRequestBase).TypeHandle);
			// Clears the stored client token before the redemption request is made.
			ApplicationSettings.Instance.set("ClientToken", null);
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, "http://127.0.0.1:1/");
			Do("click Redeem Design Code", "type Enter code = ABCD1234EFGH", "enter Enter code");
			// The result is kept until the address setting has been restored, so a failed wait
			// does not leave the setting pointing at the unreachable address.
			bool said = Ui.WaitFor("! Sorry! Unable to connect");
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, host.Start.Services.BaseUrl);
			Assert.True(said, Screen.Show());
			Finish();
		}

		[Fact]
		public void CheckoutFromUnlockIsDeclined()
		{
			Ui.Do("click Unlock");
			Assert.True(Ui.WaitFor("$ 19.99"));
			// The text after the checkout header must name the product being unlocked.
			Assert.Contains("Image Converter", Screen.Show().Split("Checkout ===")[1]);
			Do("click Use Promo Code", "type Enter Code = NOSUCHCODE", "click Apply");
			Assert.True(Ui.WaitFor("[Use Promo Code]"));
			// An unknown promo code shows the promo button again and adds no discount line.
			Assert.DoesNotContain("Discount", Screen.Show());
			Do("click Use Promo Code", "type Enter Code = FIVEDOLLARS", "click Apply");
			// This code lowers the 19.99 total by five, to 14.99.
			Assert.True(Ui.WaitFor("$ 14.99"));

			Ui.Do("click Continue");
			// The test never signed in, so Continue opens the login form first.
			LogIn();
			Assert.True(Ui.WaitFor("Enter your Billing Address"));
			Ui.Do("click Save & Continue");
			Assert.True(Ui.WaitFor("Field cannot be left blank"));
			Do("type Enter your full name = Ann Example", "type Enter street address = 1 Main St", "type Enter city = Springfield", "type Enter postal code = 12345", "choose Country = Canada", "click Save & Continue");
			// With Canada chosen, the state field appears and a blank state is refused.
			Assert.True(Ui.WaitFor("{Enter state: }") && Ui.WaitFor("Oops! Field cannot be blank."));
			Do("choose Country = United States", "click Save & Continue");
			// For the United States, a state must be picked from the list.
			Assert.True(Ui.WaitFor("Please select a state"));
			Do("choose State/Province = Ohio", "click Save & Continue");
			Assert.True(Ui.WaitFor("[Place Order]"));
			Do("type Credit Card Number = 4111111111111111", "type Card Verification Number = 123", "click Place Order");
			Assert.True(Ui.WaitFor("Payment has been declined"));
			// The first decline does not show the support address; the second attempt at Place
			// Order does.
			Assert.DoesNotContain("support@", Screen.Show());
			Ui.Do("click Place Order");
			Assert.True(Ui.WaitFor("support@"));
			Finish();
		}

		[Fact]
		public void ZeroTotalOrderFromTheReviewIsDeclinedAndAPaidAnswerCompletes()
		{
			Ui.Do("click (sign in)");
			LogIn();
			Do("click Unlock", "click Use Promo Code", "type Enter Code = ALLOFF", "click Apply");
			// This promo code brings the total to 0.00, and continuing with a zero total is
			// refused.
			Assert.True(Ui.WaitFor("$ 0.00"));
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Unable to complete your purchase"));

			// Paid: the success path, taken by the test.
			bool reloaded = false;
			EventHandler onReload = (s, e) => reloaded = true;
			ApplicationController.Instance.ReloadAllRequested += onReload;
			((CheckoutWindow)Ui.Window("MatterControl: Checkout")).ChangeToOrderComplete();
			Assert.True(Ui.WaitFor("Success! Your purchase is complete."));
			Ui.Do("click Done");
			// Waits until the reload event has fired and the checkout window has closed.
			Assert.True(HostStart.Pump(() => reloaded && Ui.Window("MatterControl: Checkout") == null));
			ApplicationController.Instance.ReloadAllRequested -= onReload;
			Finish();
		}

		[Fact]
		public void ProductInfoFailureShowsItsMessage()
		{
			// An unknown product id makes the product-info lookup fail, and its message is shown.
			CheckoutWindow.StartCheckout("NO_SUCH_PRODUCT");
			Assert.True(Ui.WaitFor("Oops! There was a problem processing your request."));
			Finish();
		}

		[Fact]
		public void PermissionIsRefusedAndOnlyAPaidAnswerWritesTheCache()
		{
			Ui.Do("click (sign in)");
			LogIn();
			int answers = 0;
			EventHandler unregister = null;
			// Registering fills in unregister, which is called once the first answer arrives so
			// the counter stops receiving events.
			PictureCreatorPlugin.RegisterForUnlockEvent((s, e) => answers++, ref unregister);
			host.Start.Plugins.OfType<PictureCreatorPlugin>().Single().CheckPermission(null, null);
			Assert.True(HostStart.Pump(() => answers > 0));
			unregister(null, null);
			string cache = Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "cache");
			// A refused permission writes nothing to the cache folder.
			Assert.Empty(Directory.GetFiles(cache));
			Assert.False(PictureCreatorPlugin.PermissionFunction());
			Assert.Contains("[Unlock]", Screen.Show());

			// Paid: the test answers Exists "true".
			var paid = new PermissionCheckRequest("YOUR_PERMISSION_KEY", AuthenticationData.Instance.get("ActiveSessionKey"));
			// Feeding a success answer straight into the request's handler grants the permission.
			paid.ProcessSuccessResponse(new JsonResponseDictionary { ["Status"] = "success", ["Exists"] = "true" });
			Assert.True(PictureCreatorPlugin.PermissionFunction());
			// Reloading rebuilds the window, which removes the Unlock button now that permission
			// is granted.
			ApplicationController.Instance.ReloadAll(null, null);
			Assert.True(HostStart.Pump(() => !Screen.Show().Contains("[Unlock]")));
			// Deletes the files this grant cached, because the empty-folder check above would fail
			// on the next run if they stayed.
			Array.ForEach(Directory.GetFiles(cache), File.Delete);
			Finish();
		}
	}
}
