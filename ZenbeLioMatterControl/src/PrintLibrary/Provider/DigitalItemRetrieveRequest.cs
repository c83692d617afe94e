/*
 * Builds a request that retrieves one digital item by key. It sends the key with the client token
 * and the active session key to the item-retrieve path under the library's root URL.
 */
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.PrintLibrary.Provider
{
	public class DigitalItemRetrieveRequest : WebRequestBase<DigitalItemRetrieveResponse>
	{
		public DigitalItemRetrieveRequest(string digitalItemKey)
		{
			requestValues["DigitalItemKey"] = digitalItemKey;
			requestValues["ClientToken"] = ApplicationSettings.Instance.get("ClientToken");
			requestValues["SessionToken"] = AuthenticationData.Instance.get("ActiveSessionKey");

			uri = LibraryProviderCloud.DfsRootUrl + "api/1/client/item/retrieve";
		}
	}
}
