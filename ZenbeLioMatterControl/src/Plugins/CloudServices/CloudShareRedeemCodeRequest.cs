/*
 * Redeems a share code for the signed-in user by posting the code and the active session key to
 * the share redeem endpoint. SendRequest runs on the base class's background worker and puts a
 * RedeemCodeResponse in e.Result, building one locally with code "00" when no reply arrived or
 * "01" when the reply would not parse. ProcessResponse runs on completion, keeps that object in
 * redeemCodeResponse, reports success only for Status "success" and always finishes with
 * OnRequestComplete.
 */
using Newtonsoft.Json;
using ZenbeLio.Localizations;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    /// <summary>
    /// JSON properties are matched to these fields by name, and the locally built failure replies
    /// fill the same three fields.
    /// </summary>
    public class RedeemCodeResponse
    {
        public string Status { get; set; }
        public string ErrorCode {get; set;}
        public string ErrorMessage { get; set; }
    }

    public class CloudShareRedeemCodeRequest : CloudShareWebRequestBase
    {
        public RedeemCodeResponse redeemCodeResponse;

        /// <summary>
        /// The server's code once ProcessResponse has set redeemCodeResponse; before that (the
        /// client token request failed), the code of that failure.
        /// </summary>
        public string ErrorCode
        {
            get { return redeemCodeResponse != null ? redeemCodeResponse.ErrorCode : errorCode; }
        }

        public CloudShareRedeemCodeRequest(string shareCode)
        {
            requestValues["SessionToken"] = AuthenticationPlugin.AuthenticationData.Instance.get("ActiveSessionKey");
            requestValues["ShareCode"] = shareCode;

            uri = baseUrl + "share/redeem-code";
        }

        protected override void SendRequest(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            RedeemCodeResponse redeemResponse;

            RequestManager requestManager = new RequestManager();
            string jsonToSend = getJsonToSend();

            requestManager.SendPOSTRequest(uri, jsonToSend);

            // A null LastResponse is the only case treated as no connection; any text that was
            // received goes to the parser.
            if (requestManager.LastResponse == null)
            {
                redeemResponse = new RedeemCodeResponse();
                redeemResponse.Status = "error";
                redeemResponse.ErrorMessage = "Unable to connect to server".Localize();
                redeemResponse.ErrorCode = "00";
            }
            else
            {
                try
                {
                    redeemResponse = JsonConvert.DeserializeObject<RedeemCodeResponse>(requestManager.LastResponse);
                }
                catch
                {
                    redeemResponse = new RedeemCodeResponse();
                    redeemResponse.Status = "error";
                    redeemResponse.ErrorMessage = "Unexpected response".Localize();
                    redeemResponse.ErrorCode = "01";
                }
            }

            e.Result = redeemResponse;

        }

        public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
        {
            try
            {
                // Re-creates the typed reply from the success dictionary; if that fails, errorCode
                // becomes "99" and redeemCodeResponse stays as ProcessResponse set it.
                redeemCodeResponse = JsonConvert.DeserializeObject<RedeemCodeResponse>(SerializeObject(responseValues));
            }
            catch
            {
                errorCode = "99";
                return;
            }
        }

        protected override void ProcessResponse(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            redeemCodeResponse = e.Result as RedeemCodeResponse;

            switch (redeemCodeResponse?.Status)
            {
                case "success":

                    ProcessSuccessResponse(JsonConvert.DeserializeObject<JsonResponseDictionary>(SerializeObject(redeemCodeResponse)));
                    OnRequestSuceeded();

                    break;

                default:

                    // Failure is reported with an empty dictionary, so the details stay in
                    // redeemCodeResponse and reach callers through ErrorCode.
                    ProcessErrorResponse(new JsonResponseDictionary());
                    OnRequestFailed(null);
                    
                    break;
            }

            OnRequestComplete();
        }

    }
}
