/*
 * Base for requests to the address in baseUrl. Request first makes sure there is a client token,
 * asking ClientTokenRequest for one when ApplicationSettings has none and turning a failed fetch
 * into this request's failure and completion events. onClientTokenReady then puts the token in
 * requestValues and calls WebRequestBase.Request, and ProcessErrorResponse keeps the reply's
 * ErrorCode.
 */
using ZenbeLio.MatterControl.VersionManagement;
using System;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudSenderWebRequestBase : WebRequestBase
	{
		protected string errorCode;

		public CloudSenderWebRequestBase()
		{

		}

		public string ErrorCode
		{
			get
			{
				return errorCode;
			}
		}

		public override void Request()
		{
			errorCode = null;
			
			if (ApplicationSettings.Instance.get("ClientToken") == null)
			{
				ClientTokenRequest tokenReqeust = new ClientTokenRequest();
				tokenReqeust.RequestSucceeded += onRequestSucceeded;
				tokenReqeust.RequestFailed += (s, e) => { ProcessErrorResponse(e.ResponseValues); OnRequestFailed(e.ResponseValues); OnRequestComplete(); };
				tokenReqeust.Request();
			}
			else
			{
				onClientTokenReady();
			}
		}

		private void onRequestSucceeded(object sender, EventArgs e)
		{
			onClientTokenReady();
		}

		public void onClientTokenReady()
		{
			string clientToken = ApplicationSettings.Instance.get("ClientToken");
			requestValues["ClientToken"] = clientToken;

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

		/// <summary>
		/// ServiceAddress.Map runs once, when the class's static fields are first initialised.
		/// </summary>
		protected static string baseUrl = ServiceAddress.Map("https://cloud-api.example/api/1/device/");
	}
}
