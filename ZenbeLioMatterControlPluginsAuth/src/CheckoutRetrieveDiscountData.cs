/*
 * Looks up a coupon code at the "get-discount-info" endpoint and exposes the parsed reply through
 * discountResponseValues. SendRequest runs as background work and posts the JSON. No response
 * becomes error "00", and a reply that fails to deserialize becomes error "01". ProcessResponse
 * receives that object as the completion result and raises success only when Status is exactly
 * "success", otherwise failure, and then raises completion in both cases. The dictionaries passed
 * to the success and error handlers are empty, so the data lives only in discountResponseValues.
 */
using System;
using System.ComponentModel;

using Newtonsoft.Json;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.Font;
using ZenbeLio.Agg.UI;

using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class CheckoutRetrieveDiscountData : CheckoutWebRequestBase
	{
		public DiscountDataResponse discountResponseValues;

		public CheckoutRetrieveDiscountData(string discountCode)
		{
			// The code goes into the inherited requestValues under the key "CouponCode"; this
			// class does not override getJsonToSend.
			this.requestValues.Add("CouponCode", discountCode);    
			this.uri = baseUrl + "get-discount-info";
		}

		protected override void SendRequest(Object sender, DoWorkEventArgs e)
		{
			RequestManager requestManager = new RequestManager();
			String jsonToSend = getJsonToSend();

			requestManager.SendPOSTRequest(uri, jsonToSend, "", "", false);

			if (requestManager.LastResponse == null)
			{
				discountResponseValues = new DiscountDataResponse();
				discountResponseValues.Status = "error";
				discountResponseValues.ErrorMessage = "Unable to connect to server";
				discountResponseValues.ErrorCode = "00";
			}
			else
			{
				try
				{
					discountResponseValues = JsonConvert.DeserializeObject<DiscountDataResponse>(requestManager.LastResponse);
				}
				catch
				{
					discountResponseValues = new DiscountDataResponse();
					discountResponseValues.Status = "error";
					discountResponseValues.ErrorMessage = "Unexpected response";
					discountResponseValues.ErrorCode = "01";
				}
			}

			// Handing the response over through e.Result is how ProcessResponse receives it in
			// RunWorkerCompletedEventArgs.
			e.Result = discountResponseValues;
		}

		protected override void ProcessResponse(Object sender, RunWorkerCompletedEventArgs e)
		{
			// The as-cast yields null for any other result type, which falls into the failure
			// branch.
			discountResponseValues = e.Result as DiscountDataResponse;

			if (discountResponseValues != null && discountResponseValues.Status != null && discountResponseValues.Status == "success")
			{
				this.ProcessSuccessResponse(new JsonResponseDictionary());
				this.OnRequestSuceeded();
			}
			else
			{
				this.ProcessErrorResponse(new JsonResponseDictionary());
				this.OnRequestFailed(null);
			}
			this.OnRequestComplete();
		}

        public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
        {
        }

		public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			// The code is either "00" or "01" from SendRequest, or whatever error code the server
			// sent.
			errorCode = discountResponseValues.ErrorCode;
		}
	}
}
