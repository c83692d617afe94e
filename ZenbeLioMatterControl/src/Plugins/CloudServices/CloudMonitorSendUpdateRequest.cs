/*
 * Builds a cloud-monitor status update for one device token. It carries the caller's status and
 * description, the listener's network endpoints and encryption key, and, while a print runs,
 * progress read from the shared printer connection. The print image token is sent only when it is
 * non-empty.
 */
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.PrinterCommunication;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudMonitorSendUpdateRequest : CloudMonitorWebRequestBase
	{
		public CloudMonitorSendUpdateRequest(string deviceToken, string status, string description, bool printIsActive, string printImageToken = null)
		{
			requestValues["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");
			requestValues["DeviceToken"] = deviceToken;
			requestValues["Status"] = status;
			requestValues["Description"] = description;
			if (!string.IsNullOrEmpty(printImageToken))
			{
				requestValues["PrintImageToken"] = printImageToken;
			}
			requestValues["LocalAddress"] = CloudServicesListener.Instance.LocalIPAddress;
			requestValues["LocalPort"] = CloudServicesListener.Instance.LocalPort.ToString();
			requestValues["PublicAddress"] = CloudServicesListener.Instance.PublicIpAddress;
			requestValues["PublicPort"] = CloudServicesListener.Instance.PublicPort.ToString();
			requestValues["RelayAddress"] = CloudServicesListener.Instance.RelayAddress;
			requestValues["RelayPort"] = CloudServicesListener.Instance.RelayPort.ToString();
			requestValues["PublicEncryptionKey"] = CloudServicesListener.Instance.PublicEncryptionKey;
			requestValues["SyncFeatureSet"] = this.SyncFeatureSet.ToString();
			// Print fields come from the PrinterConnectionAndCommunication singleton, not from the
			// arguments. When printIsActive is false, no PrintName or progress values are added at
			// all.
			if (printIsActive)
			{
				requestValues["PrintName"] = PrinterConnectionAndCommunication.Instance.ActivePrintItem.Name;
				requestValues["LayerProgress"] = PrinterConnectionAndCommunication.Instance.CurrentlyPrintingLayer.ToString();
				requestValues["LayerTotal"] = PrinterConnectionAndCommunication.Instance.TotalLayersInPrint.ToString();
				// The "{0:0}" format drops the decimals with rounding, so a PercentComplete of
				// 42.6 is sent as "43".
				requestValues["PrintPercent"] = "{0:0}".FormatWith(PrinterConnectionAndCommunication.Instance.PercentComplete);
			}

			uri = baseUrl + "update-device-status";
		}
	}
}
