/*
 * Asks the cloud service for the devices tied to the current session and keeps the list in
 * deviceData. SendRequest posts the request on a background worker and sets a DeviceListResponse
 * as the result, building an error reply when there is no response or it cannot be parsed.
 * ProcessResponse then stores that reply in a field, picks the success or error path by its
 * Status, and raises the matching result events.
 */
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{

	public class DeviceData
	{
		public string DeviceName { get; set; }
		public string DeviceToken { get; set; }
		public string DeviceStatus { get; set; }
		public string DeviceDisplayStatus { get; set; }
		public string DeviceIsOnline { get; set; }
		public string ClientIsAvailable { get; set; }
	}

	public class DeviceListResponse
	{
		public string Status { get; set; }
		public List<DeviceData> Devices;
		public string ErrorCode { get; set; }
		public string ErrorMessage { get; set; }
	}

	public class DeviceListRequest : CloudSenderWebRequestBase
	{
		public List<DeviceData> deviceData = null;

		public DeviceListRequest()
		{
			// The session key is read once, at construction, so the request carries whatever key
			// was stored at that moment.
			requestValues["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");			
			uri = baseUrl + "get-device-list";
		}

		protected override void SendRequest(object sender, DoWorkEventArgs e)
		{
			DeviceListResponse requestResponse;

			RequestManager rm = new RequestManager();

			string postJsonString = getJsonToSend();
			rm.SendPOSTRequest(uri, postJsonString, "", "", false);

			// Check if response was null. If so create an error response.
			if (rm.LastResponse == null)
			{
				// Code "00" is kept for no reply at all and "01" below for a reply that could not
				// be parsed, so callers can tell the two apart.
				requestResponse = new DeviceListResponse();
				requestResponse.Status = "error";
				requestResponse.ErrorMessage = LocalizedString.Localize("Unable to connect to server");
				requestResponse.ErrorCode = "00";
			}
			else
			{
				// Attempt to read the devices that come back from the server.
				try
				{
					requestResponse = JsonConvert.DeserializeObject<DeviceListResponse>(rm.LastResponse);
				}
				catch 
				{
					requestResponse = new DeviceListResponse();
					requestResponse.Status = "error";
					requestResponse.ErrorMessage = LocalizedString.Localize("Unexpected response");
					requestResponse.ErrorCode = "01";
				}
			}

			// A BackgroundWorker hands this value to its completion args, where ProcessResponse
			// reads it.
			e.Result = requestResponse;
		}

		DeviceListResponse deviceListResponseValues;

		protected override void ProcessResponse(object sender, RunWorkerCompletedEventArgs e)
		{
			deviceListResponseValues = e.Result as DeviceListResponse;
			string deviceListResponseStatus = deviceListResponseValues != null ? deviceListResponseValues.Status : null;

			// Only the exact status "success" counts; a null reply, a null status or any other
			// text takes the error path.
			if (deviceListResponseValues != null && deviceListResponseStatus != null && deviceListResponseStatus == "success")
			{
				// An empty dictionary is passed because both handlers read
				// deviceListResponseValues instead, which is why that field must be set above
				// before either one runs.
				ProcessSuccessResponse(new JsonResponseDictionary());
				OnRequestSuceeded();
			}
			else
			{
				ProcessErrorResponse(new JsonResponseDictionary());
				OnRequestFailed(null);
			}

			OnRequestComplete();
		}

		public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			string errorMessage = deviceListResponseValues != null ? deviceListResponseValues.ErrorMessage : null;
			errorCode = deviceListResponseValues != null ? deviceListResponseValues.ErrorCode : null;

			if (errorMessage != null)
			{
				Console.WriteLine(string.Format("Request Failed: {0}", errorMessage));
			}
			else
			{
				Console.WriteLine("Request Failed: Unknown Reason");
			}
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			try
			{
				// If the reply had no device list, Devices is null and deviceData stays null.
				deviceData = deviceListResponseValues.Devices;
			}
			catch
			{
				errorCode = "99";
			}
		}
	}
}
