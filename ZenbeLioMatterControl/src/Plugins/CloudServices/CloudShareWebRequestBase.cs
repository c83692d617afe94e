/*
 * Base for cloud share requests: it makes sure a client token exists before sending, adds that
 * token to the request values, and records the server's error code on failure. Request clears
 * errorCode, then either uses the stored ClientToken or first runs a ClientTokenRequest and
 * continues from its success event.
 */
using System;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudShareWebRequestBase : WebRequestBase
	{
		protected static string baseUrl = ServiceAddress.Map("https://cloud-share.example/api/1/client/");

		protected string errorCode;

		public CloudShareWebRequestBase()
		{
		}

		public string ErrorCode 
		{
			get { return errorCode; }
		}

		public override void Request() //If a client token already exists, use it.  Otherwise, get one before performing the request.
		{
			errorCode = null;

			string clientToken = ApplicationSettings.Instance.get("ClientToken");
			if (clientToken == null) {
				WebRequestBase request = new ClientTokenRequest();
				request.RequestSucceeded += onRequestSucceeded;
				// If the token request fails, this request reports the failure itself, raising
				// failed and complete without ever sending.
				request.RequestFailed += (s, e) => { ProcessErrorResponse(e.ResponseValues); OnRequestFailed(e.ResponseValues); OnRequestComplete(); };
				request.Request ();
			} else {
				onClientTokenReady ();
			}
		}

		void onRequestSucceeded(object sender, EventArgs e)
		{
			onClientTokenReady ();
		}

		public void onClientTokenReady()
		{
			// The token is read again because the token request may have just stored it; if it is
			// still null, nothing is sent.
			string clientToken = ApplicationSettings.Instance.get("ClientToken");

			requestValues["ClientToken"] = clientToken;
			if (clientToken != null) {
				base.Request ();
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
