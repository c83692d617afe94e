/*
 * Builds a cloud-monitor request that asks for a device token for one printer. It sends the active
 * session key, the printer's name, make and model, the listener's local, public and relay
 * endpoints, and its public encryption key. On a successful response, the returned token is stored
 * on the printer and committed.
 */
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudMonitorDeviceTokenRequest : CloudMonitorWebRequestBase
	{
		private Printer printer;

		public CloudMonitorDeviceTokenRequest(Printer printer)
		{

			this.printer = printer;
			requestValues["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");
			requestValues["PrinterName"] = printer.Name;
			requestValues["PrinterMake"] = printer.Make;
			requestValues["PrinterModel"] = printer.Model;
			requestValues["LocalAddress"] = CloudServicesListener.Instance.LocalIPAddress;
			requestValues["LocalPort"] = CloudServicesListener.Instance.LocalPort.ToString();
			requestValues["PublicAddress"] = CloudServicesListener.Instance.PublicIpAddress;
			requestValues["PublicPort"] = CloudServicesListener.Instance.PublicPort.ToString();
			requestValues["RelayAddress"] = CloudServicesListener.Instance.RelayAddress;
			requestValues["RelayPort"] = CloudServicesListener.Instance.RelayPort.ToString();
			requestValues["PublicEncryptionKey"] = CloudServicesListener.Instance.PublicEncryptionKey;
			requestValues["SyncFeatureSet"] = this.SyncFeatureSet.ToString();

			uri = baseUrl + "get-device-token";
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			try
			{
				string deviceToken = responseValues["DeviceToken"];
				printer.DeviceToken = deviceToken;
				printer.Commit();
			}
			catch
			{
				// Any exception from reading the token or committing the printer is caught and
				// recorded only as errorCode "99". If the read fails, the printer keeps its
				// previous token.
				errorCode = "99";
			}
		}
	}
}
