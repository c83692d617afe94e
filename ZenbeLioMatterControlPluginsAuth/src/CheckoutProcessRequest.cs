/*
 * Posts the checkout order data to the "order-process" endpoint through the shared checkout
 * request flow. The body is the serialized CheckoutRequestData, and the client token is copied
 * into that data when the base class reports it ready.
 */
using Newtonsoft.Json;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.UI;

using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class CheckoutProcessRequest : CheckoutWebRequestBase
	{
		protected CheckoutRequestData checkoutRequestValues;

		public CheckoutProcessRequest(CheckoutRequestData data)
		{
			checkoutRequestValues = data;
			this.uri = baseUrl + "order-process";
		}

		protected override string getJsonToSend()
		{
			return this.SerializeObject(checkoutRequestValues);
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			try
			{
				// The purchase order number is only read here; any exception while reading it sets
				// error code "99", which the review form treats as a failed order.
				string purchaseOrderNumber = responseValues["PurchaseOrderNumber"];
			}
			catch
			{
				errorCode = "99";
			}
		}

		protected override void onClientTokenReady()
		{
			string clientToken = ApplicationSettings.Instance.get("ClientToken");
			// Storing the token on the request data lets getJsonToSend include it in the
			// serialized body.
			checkoutRequestValues.ClientToken = clientToken;
			base.onClientTokenReady();
		}
	}
}
