/*
 * Base class for redemption-service requests, with the same client-token step before sending as
 * the permission requests. If the token request fails, its response values are treated as this
 * request's error. ErrorCode is then filled, and this request's failed and complete events are
 * raised so callers are told. Success replies need no processing here, which leaves ErrorCode
 * null.
 */
using System;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class RedemptionWebRequestBase : WebRequestBase
	{
        protected static string baseUrl = ServiceAddress.Map("https://redemptions.example/api/1/");

        protected string errorCode;

		public RedemptionWebRequestBase()
			: base()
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
                ClientTokenRequest clientTokenRequest = new ClientTokenRequest();
                clientTokenRequest.RequestSucceeded += new EventHandler(onRequestSucceeded);
                // Forwarding the token failure raises RequestFailed and then the completion event,
                // so a form such as EnterCodeForm gets its failure callback and restores its
                // Submit button.
                clientTokenRequest.RequestFailed += (s, e) => { ProcessErrorResponse(e.ResponseValues); OnRequestFailed(e.ResponseValues); OnRequestComplete(); };
                clientTokenRequest.Request();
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

        /// <summary>
        /// Left empty, so a success reply keeps the null ErrorCode set in Request, which
        /// EnterCodeForm reads as a redeemed code.
        /// </summary>
        public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
        {

        }

        public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
        {
            errorCode = responseValues.get("ErrorCode");
        }
    }
}
