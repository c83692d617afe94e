/*
 * Base for requests to the store address in baseUrl. Request gets a client token first, starting a
 * ClientTokenRequest when ApplicationSettings has none. onClientTokenReady, which is virtual so
 * subclasses can extend it, copies the token into requestValues and sends through
 * WebRequestBase.Request.
 */
using System;

using Newtonsoft.Json;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.UI;

using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class CheckoutWebRequestBase : WebRequestBase
	{
		protected static string baseUrl = ServiceAddress.Map("https://store-api.example/api/1/client/");
		protected string errorCode;

		public CheckoutWebRequestBase()
		{
		}

		public String ErrorCode
		{
			get { return errorCode; }
		}
		public override void Request()
		{
			// Cleared first so that ErrorCode reports only this attempt's failure.
			errorCode = null;
			if (ApplicationSettings.Instance.get("ClientToken") == null)
			{
				WebRequestBase request = new ClientTokenRequest();
				request.RequestSucceeded += new System.EventHandler(onRequestSucceeded);
				request.Request();
			}
			else
			{
				onClientTokenReady();
			}
		}

		private void onRequestSucceeded(object sender, EventArgs e)
		{
			this.onClientTokenReady();
		}

		protected virtual void onClientTokenReady()
		{

			string clientToken = ApplicationSettings.Instance.get("ClientToken");
			requestValues["ClientToken"] = clientToken;

			// A null token at this point means none could be obtained, and the request is then not
			// sent.
			if (clientToken != null)
			{
				base.Request();
			}
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
		}

		public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			errorCode = responseValues.get("ErrorCode");
		}
	}
}
