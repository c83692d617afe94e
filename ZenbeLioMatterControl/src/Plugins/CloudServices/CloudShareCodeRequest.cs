/*
 * Requests a share code for one digital item from the cloud share service and keeps the returned
 * code in ShareCode. The base class first makes sure a client token exists. SendRequest then posts
 * the JSON body and turns the reply, a missing reply or an unparseable reply into a
 * ShareCodeResponse placed in e.Result. ProcessResponse reads that object back from the
 * completed-work arguments, stores it in shareCodeResponseValues and picks the success or failure
 * path. ErrorCode and ProcessErrorResponse read that stored object afterwards.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using ZenbeLio.Agg;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class ShareCodeResponse
	{
		public string Status { get; set; }
		public string ErrorCode {get;set;}
		public string ErrorMessage {get;set;}
		public string Code {get;set;}
	}
	
	public class CloudShareCodeRequest : CloudShareWebRequestBase
	{
		public string ShareCode;
		private ShareCodeResponse shareCodeResponseValues;

        public CloudShareCodeRequest(string digitalItemKey)
			: base()
        {
			// The session token and item key go into requestValues here, and the base adds
			// ClientToken just before sending, so the posted body carries all three.
			requestValues ["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");
			requestValues ["DigitalItemKey"] = digitalItemKey;
			this.uri = baseUrl + "share/create-code";
		}

		protected override void SendRequest (object sender, DoWorkEventArgs e)
		{
			ShareCodeResponse shareCodeResponse;
			RequestManager requester = new RequestManager();
			string JsonToSend = getJsonToSend();

			requester.SendPOSTRequest(uri, JsonToSend, "", "", false);
			// A null LastResponse is treated as no connection and gets ErrorCode "00", while a
			// reply that cannot be deserialized gets "01", so callers can tell the two cases
			// apart.
			if (requester.LastResponse == null)
			{
				shareCodeResponse = new ShareCodeResponse();
				shareCodeResponse.Status = "error";
				shareCodeResponse.ErrorMessage = LocalizedString.Localize("Unable to connect to server");
				shareCodeResponse.ErrorCode = "00";
			}
			else
			{
				try 
				{
					shareCodeResponse = JsonConvert.DeserializeObject<ShareCodeResponse>(requester.LastResponse);
				} 
				catch 
				{
					shareCodeResponse = new ShareCodeResponse();
					shareCodeResponse.Status = "error";
					shareCodeResponse.ErrorMessage = LocalizedString.Localize("Unexpected response");
					shareCodeResponse.ErrorCode = "01";
				}

			}
			e.Result = shareCodeResponse;
		}

		public string ErrorCode {
			// Once a response has been stored, the server's ErrorCode wins over the base errorCode
			// field. For example, a stored reply with Status "error" and ErrorCode "40" makes this
			// return "40".
			get { return shareCodeResponseValues != null ? shareCodeResponseValues.ErrorCode : errorCode; }
		}

		protected override void ProcessResponse (object sender, RunWorkerCompletedEventArgs e)
		{
			shareCodeResponseValues = e.Result as ShareCodeResponse;
			string Status = shareCodeResponseValues != null ? shareCodeResponseValues.Status : null;
			// Only an exact, case-sensitive Status of "success" counts. A null result, a null
			// Status or any other text takes the failure path. Empty dictionaries are passed
			// because both handlers read shareCodeResponseValues, not their argument.
			if (shareCodeResponseValues != null && Status != null && Status == "success") 
			{
				// ProcessSuccessResponse runs before OnRequestSuceeded, so ShareCode is already
				// set when success listeners run.
				ProcessSuccessResponse(new JsonResponseDictionary());
				OnRequestSuceeded ();
			} else {
				ProcessErrorResponse(new JsonResponseDictionary());
				OnRequestFailed (null);
			}
			OnRequestComplete ();
		}

		public override void ProcessErrorResponse (JsonResponseDictionary responseValues)
		{
			string ErrorMessage = shareCodeResponseValues != null ? shareCodeResponseValues.ErrorMessage : null;
			if (ErrorMessage != null) 
			{
				Console.WriteLine(string.Format("Request Failed: {0}", ErrorMessage));
			} 
			else 
			{
				Console.WriteLine(string.Format("Request Failed: Unknown Reason"));
			}
		}

		public override void ProcessSuccessResponse (JsonResponseDictionary responseValues)
		{
			try {
				ShareCode = shareCodeResponseValues.Code;
			} catch {
				errorCode = "99";
			}
        }

	}
}
