/*
 * Asks the firmware service for the current firmware for the active printer, sending its make and
 * model and, when known, its firmware version and device code. Request first obtains a client
 * token if none is stored, then sends. Success stores every returned value in FirmwareUpdateInfo,
 * and both success and error set RemoteRequestCompleted, which the panel uses to stop showing its
 * detection message.
 */
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.PrinterCommunication;
using ZenbeLio.MatterControl.VersionManagement;
using System;

namespace ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin
{
	class RequestLatestFirmwareVersion : WebRequestBase
	{
		public RequestLatestFirmwareVersion()
		{
			if (PrinterConnectionAndCommunication.Instance.FirmwareVersion != null)
			{
				requestValues["DeviceFirmware"] = PrinterConnectionAndCommunication.Instance.FirmwareVersion;
			}
			if (PrinterConnectionAndCommunication.Instance.DeviceCode != null)
			{
				requestValues["DeviceCode"] = PrinterConnectionAndCommunication.Instance.DeviceCode;
			}
			// An active printer is required here, because make and model are read without a null
			// check.
			requestValues["DeviceMake"] = ActivePrinterProfile.Instance.ActivePrinter.Make;
			requestValues["DeviceModel"] = ActivePrinterProfile.Instance.ActivePrinter.Model;

			uri = ServiceAddress.Map("https://firmware-service.example/api/1/get-current-firmware-version");
		}

		public override void Request()
		{
			if (ApplicationSettings.Instance.get("ClientToken") == null)
			{
				WebRequestBase clientTokenRequest = new ClientTokenRequest();
				clientTokenRequest.RequestSucceeded += onRequestSucceeded;
				// A token failure goes through this request's own error path, so
				// RemoteRequestCompleted is still set and listeners receive both failure and
				// completion.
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
			var clientToken = ApplicationSettings.Instance.get("ClientToken");
			requestValues["ClientToken"] = clientToken;

			// If the token is still missing, nothing is sent and no completion event is raised.
			if (clientToken != null)
			{
				base.Request();
			}
		}

		public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			FirmwareUpdateInfo.Instance.RemoteRequestCompleted = true;
			base.ProcessErrorResponse(responseValues);
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			FirmwareUpdateInfo.Instance.RemoteRequestCompleted = true;
			FirmwareUpdateInfo.Instance.SetAll(responseValues);
		}

	}
}
