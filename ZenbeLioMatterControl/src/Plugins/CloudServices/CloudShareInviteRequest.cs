/*
 * Asks the server to create a share invite for a digital item and an email address, authenticated
 * by the active session key. The base class runs SendRequest on a background worker and
 * ProcessResponse when that work completes. SendRequest stores the parsed reply in e.Result, or a
 * local error with code "00" when no reply came and "01" when the reply did not parse.
 * ProcessResponse treats only Status "success" as success and then raises the succeeded event,
 * otherwise the failed event, and in both cases the complete event.
 */
using Newtonsoft.Json;
using ZenbeLio.Localizations;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    public class CloudShareInviteRequest : CloudShareWebRequestBase
    {
        public ShareInviteResponse shareInviteResponse;

        /// <summary>
        /// The server's code once ProcessResponse has set shareInviteResponse; before that (the
        /// client token request failed), the code of that failure.
        /// </summary>
        public string ErrorCode
        {
            get { return shareInviteResponse != null ? shareInviteResponse.ErrorCode : errorCode; }
        }

        public CloudShareInviteRequest(string digitalItemKey, string emailAddress)
        {
            // The session key is read when the request is built, not when it is sent.
            requestValues["SessionToken"] = AuthenticationPlugin.AuthenticationData.Instance.get("ActiveSessionKey");
            requestValues["DigitalItemKey"] = digitalItemKey;
            requestValues["UserEmail"] = emailAddress;

            uri = baseUrl + "share/create-invite";
        }

        protected override void SendRequest(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ShareInviteResponse inviteResponse;

            RequestManager requestManager = new RequestManager();
            string jsonToSend = getJsonToSend();

            requestManager.SendPOSTRequest(uri, jsonToSend);

            if (requestManager.LastResponse == null)
            {
                inviteResponse = new ShareInviteResponse();
                inviteResponse.Status = "error";
                inviteResponse.ErrorMessage = "Unable to connect to server".Localize();
                inviteResponse.ErrorCode = "00";
            }
            else
            {
                try
                {
                    // A reply that parses to no object leaves e.Result null, which ProcessResponse
                    // handles through its default branch.
                    inviteResponse = JsonConvert.DeserializeObject<ShareInviteResponse>(requestManager.LastResponse);
                }
                catch
                {
                    inviteResponse = new ShareInviteResponse();
                    inviteResponse.Status = "error";
                    inviteResponse.ErrorMessage = "Unexpected response".Localize();
                    inviteResponse.ErrorCode = "01";
                }
            }

            e.Result = inviteResponse;

        }

        public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
        {
            try
            {
                // Round-trips the dictionary through JSON back into a ShareInviteResponse; a parse
                // failure sets errorCode to "99" and leaves shareInviteResponse unchanged.
                shareInviteResponse = JsonConvert.DeserializeObject<ShareInviteResponse>(SerializeObject(responseValues));
            }
            catch
            {
                errorCode = "99";
                return;
            }
        }

        protected override void ProcessResponse(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            shareInviteResponse = e.Result as ShareInviteResponse;

            // Status must equal "success" exactly; "error", any other value and a null response
            // all take the default branch.
            switch (shareInviteResponse?.Status)
            {
                case "success":

                    ProcessSuccessResponse(JsonConvert.DeserializeObject<JsonResponseDictionary>(SerializeObject(shareInviteResponse)));
                    OnRequestSuceeded();

                    break;

                default:

                    ProcessErrorResponse(new JsonResponseDictionary());
                    OnRequestFailed(null);

                    break;
            }

            OnRequestComplete();
        }

    }
}
