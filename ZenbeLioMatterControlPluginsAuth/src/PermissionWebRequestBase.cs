/*
 * Base class for permission-service requests that need a client token before they are sent.
 * Request clears the last error code. If no client token is stored, it fetches one first and
 * continues from that request's success event; otherwise it continues at once. onClientTokenReady
 * copies the token into the request values and sends the request only when a token exists. Error
 * replies store their ErrorCode, which callers read through the property.
 */
using System;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class PermissionWebRequestBase : WebRequestBase
    {
        protected static string baseUrl = ServiceAddress.Map("https://permissions.example/api/1/client/");

        protected string errorCode;

        public PermissionWebRequestBase()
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
            // The reset stops a reused request from reporting the previous call's error.
            errorCode = null;
            if (ApplicationSettings.Instance.get("ClientToken") == null)
            {
                ClientTokenRequest clientTokenRequest = new ClientTokenRequest();
                clientTokenRequest.RequestSucceeded += new EventHandler(onRequestSucceeded);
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

        public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
        {
            errorCode = responseValues.get("ErrorCode");
        }
    }
}
