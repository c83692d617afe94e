/*
 * Defines the JSON shapes used for product and discount lookups, plus a request that fetches
 * product details for a list of product keys from "get-product-info". The request body is a
 * ProductDataRequest carrying the keys and the client token. SendRequest posts it and deserializes
 * the reply into ProductDataResponse, replacing missing or unreadable replies with error codes
 * "00" and "01". ProcessResponse routes on Status. On success, the product list is exposed through
 * productData for the caller.
 */
using System;
using System.Collections.Generic;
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
	public class ProductDataRequest
	{
		public List<String> ProductKeys;
		public string ClientToken;

		public ProductDataRequest()
		{
		}
	}

	public class ProductData
	{
		/// <summary>
		/// Filled by JsonConvert.DeserializeObject, which matches these property names to JSON
		/// keys.
		/// </summary>
		public string ProductName { get; set; }
		public string ProductType { get; set; }
		public string ProductWeight { get; set; }
		/// <summary>
		/// CheckoutReviewForm treats this value as whole cents: it uses Convert.ToInt32 for totals
		/// and divides by 100 for display, so "1999" shows as $ 19.99.
		/// </summary>
		public string ProductBasePrice { get; set; }

		public ProductData()
		{
		}
	}

	public class ProductDataResponse
	{
		public List<ProductData> Products;
		public string Status { get; set; }
		public string ErrorCode { get; set; }
		public string ErrorMessage { get; set; }

		public ProductDataResponse()
		{
		}
	}

	public class DiscountDataResponse
	{
		public string Status { get; set; }
		public string ErrorCode { get; set; }
		public string ErrorMessage { get; set; }
		public string CouponCode { get; set; }
		/// <summary>
		/// Parsed as a double and divided by 10000 in CheckoutReviewForm, so "1500" means 15% of
		/// the product subtotal; it is used only when DiscountAmount is not positive.
		/// </summary>
		public string DiscountRate { get; set; }
		/// <summary>
		/// Parsed as whole cents; any positive amount takes precedence over DiscountRate.
		/// </summary>
		public string DiscountAmount { get; set; }
		
		public DiscountDataResponse()
		{
		}
	}

	public class CheckoutRetrieveProductInfo : CheckoutWebRequestBase
	{
		protected ProductDataRequest checkoutRequestValues;
		/// <summary>
		/// Null until a successful response is processed.
		/// </summary>
		public List<ProductData> productData;

		/// <summary>
		/// Set in ProcessResponse and read afterwards by both ProcessSuccessResponse and
		/// ProcessErrorResponse.
		/// </summary>
		private ProductDataResponse productResponseValues;

		public CheckoutRetrieveProductInfo(List<string> productKeys)
		{ 
			checkoutRequestValues = new ProductDataRequest();
			// The list is stored as given, not copied; CheckoutReviewForm passes
			// CheckoutWindow.CartItems.
			checkoutRequestValues.ProductKeys = productKeys;
			this.uri = baseUrl + "get-product-info";
		}

		protected override string getJsonToSend()
		{
			return this.SerializeObject(checkoutRequestValues);
		}

		protected override void SendRequest(Object sender, DoWorkEventArgs e)
		{
			ProductDataResponse responseValues;
			RequestManager requestManager = new RequestManager();
			String jsonToSend = getJsonToSend();

			requestManager.SendPOSTRequest(uri, jsonToSend, "", "", false);

			// A null LastResponse is reported as error "00" so callers can tell a connection
			// failure apart from a bad reply.
			if (requestManager.LastResponse == null)
			{
				responseValues = new ProductDataResponse();
				responseValues.Status = "error";
				responseValues.ErrorMessage = "Unable to connect to server";
				responseValues.ErrorCode = "00";
			}
			else
			{
				try
				{
					responseValues = JsonConvert.DeserializeObject<ProductDataResponse>(requestManager.LastResponse);
				}
				catch
				{
					// A reply that does not deserialize into ProductDataResponse becomes error
					// "01" rather than an exception on the background thread.
					responseValues = new ProductDataResponse();
					responseValues.Status = "error";
					responseValues.ErrorMessage = "Unexpected response";
					responseValues.ErrorCode = "01";
				}
			}
		
			// Passed to ProcessResponse through RunWorkerCompletedEventArgs.Result.
			e.Result = responseValues;
		}

		protected override void ProcessResponse(Object sender, RunWorkerCompletedEventArgs e)
		{
			productResponseValues = e.Result as ProductDataResponse;

			// Any Status other than exactly "success", including null, is treated as failure.
			if (productResponseValues != null && productResponseValues.Status != null && productResponseValues.Status == "success")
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

		public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			// The message comes from the server, or from SendRequest for errors "00" and "01"; a
			// null message prints "Unknown Reason".
			string message = productResponseValues.ErrorMessage;
			if (message != null)
			{
				System.Console.WriteLine(string.Format("Request Failed: {0}", message));
			}
			else
			{
				System.Console.WriteLine("Request Failed: Unknown Reason");
			}
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			try
			{
				// Exposes the deserialized list to callers; it is null if the reply had no
				// Products.
				productData = productResponseValues.Products;
			}
			catch
			{
				errorCode = "99";
			}
		}

		protected override void onClientTokenReady()
		{
			string clientToken = ApplicationSettings.Instance.get("ClientToken");
			// Storing the token on checkoutRequestValues lets getJsonToSend serialize it along
			// with the product keys.
			checkoutRequestValues.ClientToken = clientToken;
			base.onClientTokenReady();
		}
	}
}
