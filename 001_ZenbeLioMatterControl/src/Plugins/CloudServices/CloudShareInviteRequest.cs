using Newtonsoft.Json;
using ZenbeLio.Localizations;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    /// <summary>
    /// Posts an invite for one library item to an email address through share/create-invite.
    /// </summary>
    public class CloudShareInviteRequest : CloudShareWebRequestBase
    {
        public ShareInviteResponse packageTokenResponse;

        /// <summary>
        /// The server's code once ProcessResponse has set packageTokenResponse; before that (the
        /// client token request failed), the code of that failure.
        /// </summary>
        public string ErrorCode
        {
            get { return packageTokenResponse != null ? packageTokenResponse.ErrorCode : errorCode; }
        }

        public CloudShareInviteRequest(string digitalItemKey, string emailAddress)
        {
            requestValues["SessionToken"] = AuthenticationPlugin.AuthenticationData.Instance.get("ActiveSessionKey");
            requestValues["DigitalItemKey"] = digitalItemKey;
            requestValues["UserEmail"] = emailAddress;

            uri = baseUrl + "share/create-invite";
        }

        /// <summary>
        /// Runs on the background worker. Network and parse failures never throw; they return an
        /// error response instead, with "00" for no response and "01" for an unparseable body.
        /// </summary>
        protected override void SendRequest(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ShareInviteResponse exportResponse;

            RequestManager requestManager = new RequestManager();
            string jsonToSend = getJsonToSend();

            requestManager.SendPOSTRequest(uri, jsonToSend);

            if (requestManager.LastResponse == null)
            {
                exportResponse = new ShareInviteResponse();
                exportResponse.Status = "error";
                exportResponse.ErrorMessage = "Unable to connect to server".Localize();
                exportResponse.ErrorCode = "00";
            }
            else
            {
                try
                {
                    // A body of JSON null deserializes to null, and ProcessResponse then treats it
                    // as a failure.
                    exportResponse = JsonConvert.DeserializeObject<ShareInviteResponse>(requestManager.LastResponse);
                }
                catch
                {
                    exportResponse = new ShareInviteResponse();
                    exportResponse.Status = "error";
                    exportResponse.ErrorMessage = "Unexpected response".Localize();
                    exportResponse.ErrorCode = "01";
                }
            }

            e.Result = exportResponse;

        }

        public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
        {
            try
            {
                packageTokenResponse = JsonConvert.DeserializeObject<ShareInviteResponse>(SerializeObject(responseValues));
            }
            catch
            {
                errorCode = "99";
                return;
            }
        }

        protected override void ProcessResponse(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Any status other than exactly "success" counts as a failure, including a null
            // result.
            packageTokenResponse = e.Result as ShareInviteResponse;

            switch (packageTokenResponse?.Status)
            {
                case "success":

                    ProcessSuccessResponse(JsonConvert.DeserializeObject<JsonResponseDictionary>(SerializeObject(packageTokenResponse)));
                    OnRequestSuceeded();

                    break;

                default:

                    ProcessErrorResponse(new JsonResponseDictionary());
                    OnRequestFailed(null);

                    break;
            }

            // Raised after either outcome, following the success or failure event.
            OnRequestComplete();
        }

    }
}
