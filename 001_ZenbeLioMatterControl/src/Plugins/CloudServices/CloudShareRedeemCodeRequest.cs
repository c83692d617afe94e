using Newtonsoft.Json;
using ZenbeLio.Localizations;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    /// <summary>
    /// Result of a redemption request. Status is "success" on success; ErrorCode and ErrorMessage
    /// describe a failure.
    /// </summary>
    public class RedeemCodeResponse
    {
        public string Status { get; set; }
        public string ErrorCode {get; set;}
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Redeems a share code for the signed-in session through share/redeem-code.
    /// </summary>
    public class CloudShareRedeemCodeRequest : CloudShareWebRequestBase
    {
        public RedeemCodeResponse packageTokenResponse;

        /// <summary>
        /// The server's code once ProcessResponse has set packageTokenResponse; before that (the
        /// client token request failed), the code of that failure.
        /// </summary>
        public string ErrorCode
        {
            get { return packageTokenResponse != null ? packageTokenResponse.ErrorCode : errorCode; }
        }

        public CloudShareRedeemCodeRequest(string shareCode)
        {
            requestValues["SessionToken"] = AuthenticationPlugin.AuthenticationData.Instance.get("ActiveSessionKey");
            requestValues["ShareCode"] = shareCode;

            uri = baseUrl + "share/redeem-code";
        }

        /// <summary>
        /// Runs on the background worker and always sets a result. "00" means no response came back
        /// and "01" means the body could not be parsed, so ProcessResponse needs only one path.
        /// </summary>
        protected override void SendRequest(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            RedeemCodeResponse exportResponse;

            RequestManager requestManager = new RequestManager();
            string jsonToSend = getJsonToSend();

            requestManager.SendPOSTRequest(uri, jsonToSend);

            if (requestManager.LastResponse == null)
            {
                exportResponse = new RedeemCodeResponse();
                exportResponse.Status = "error";
                exportResponse.ErrorMessage = "Unable to connect to server".Localize();
                exportResponse.ErrorCode = "00";
            }
            else
            {
                try
                {
                    // A body of JSON null gives a null result, which ProcessResponse treats as a
                    // failure.
                    exportResponse = JsonConvert.DeserializeObject<RedeemCodeResponse>(requestManager.LastResponse);
                }
                catch
                {
                    exportResponse = new RedeemCodeResponse();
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
                packageTokenResponse = JsonConvert.DeserializeObject<RedeemCodeResponse>(SerializeObject(responseValues));
            }
            catch
            {
                errorCode = "99";
                return;
            }
        }

        protected override void ProcessResponse(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Only the exact status "success" succeeds. A null result, a missing status or any
            // other value takes the failure path.
            packageTokenResponse = e.Result as RedeemCodeResponse;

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

            // Always raised last, whatever the outcome.
            OnRequestComplete();
        }

    }
}
