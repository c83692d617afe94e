/*
 * Defines two cloud-monitor requests built from the active session key and a device token. One
 * posts to add-device-permission and the other to remove-device-permissions, and neither sends any
 * other values.
 */
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudMonitorDevicePermissionRequest : CloudMonitorWebRequestBase
	{
		public CloudMonitorDevicePermissionRequest(string deviceToken)
		{
			requestValues["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");
			requestValues["DeviceToken"] = deviceToken;

			uri = baseUrl + "add-device-permission";
		}
	}

	public class CloudMonitorRemoveDevicePermission : CloudMonitorWebRequestBase
	{
		public CloudMonitorRemoveDevicePermission(string deviceToken)
		{
			requestValues["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");
			requestValues["DeviceToken"] = deviceToken;

			uri = baseUrl + "remove-device-permissions";
		}
	}
}
