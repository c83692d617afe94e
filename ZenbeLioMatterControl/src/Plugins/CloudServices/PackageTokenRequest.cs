/*
 * Requests a send token for one chosen device under the current session and keeps the returned
 * connection details (token, addresses, ports, public key) in packageTokenResponse.
 */
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using Newtonsoft.Json;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class PackageTokenResponse
	{
		public string PackageToken { get; set; }
		public string LocalAddress { get; set; }
		public string LocalPort { get; set; }
		public string PublicAddress { get; set; }
		public string PublicPort { get; set; }
		public string RelayAddress { get; set; }
		public string RelayPort { get; set; }
		public string PublicKey { get; set; }
		public string SharedNetwork { get; set; }
	}

	public class PackageTokenRequest : CloudSenderWebRequestBase
	{
		public PackageTokenResponse packageTokenResponse;

		public PackageTokenRequest(string deviceToken)
		{
			requestValues["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");	
			requestValues["DeviceToken"] = deviceToken;
			uri = baseUrl + "get-send-token";
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			try
			{
				// The reply dictionary is turned back into JSON and read again as a typed
				// PackageTokenResponse; if that throws, errorCode becomes "99" and the field stays
				// unset.
				packageTokenResponse = JsonConvert.DeserializeObject<PackageTokenResponse>(SerializeObject(responseValues));
			}
			catch
			{
				errorCode = "99";
			}
		}
	}
}
