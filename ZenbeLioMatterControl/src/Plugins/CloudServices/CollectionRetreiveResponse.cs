/*
 * Declares event args that carry a package file path, the shape of a collection-retrieve reply,
 * and a request that asks the cloud library for a collection by key or key name. The constructor
 * sets the tokens and endpoint. Setting either key property writes it straight into the request
 * values.
 */
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary;
using ZenbeLio.MatterControl.PrintLibrary.Provider;
using ZenbeLio.MatterControl.VersionManagement;
using System.Net;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class PackageReceiptArgs : System.EventArgs
	{
		private string packageFilePath;
		
		public PackageReceiptArgs (string packageFilePath)
		{
			this.packageFilePath = packageFilePath;
		}
		
		public string PackageFilePath {
			get {return packageFilePath;}
		}
	}
	
	public class CollectionRetrieveResponse
	{
		public string Status { get; set; }
		public CollectionData Collection { get; set; }
		public CloudUserData UserData { get; set; }
		/// <summary>
		/// StatusCode starts as OK and stays OK unless something assigns it.
		/// </summary>
		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
	}
	
	public class CloudStorageCollectionRequest : WebRequestBase<CollectionRetrieveResponse> 
	{
		string collectionKey;
		public string CollectionKey 
		{
			get 
			{
				return collectionKey;
			}
			set 
			{ 
				collectionKey = value; 
				// The value is mirrored into requestValues on each set, so assigning null still
				// leaves a CollectionKey entry holding null.
				requestValues ["CollectionKey"] = collectionKey;
			} 
		}
		
		string collectionKeyName;
		public string CollectionKeyName
		{
			get 
			{
				return collectionKeyName;
			}
			set 
			{ 
				collectionKeyName = value; 
				requestValues ["CollectionKeyName"] = collectionKeyName;
			} 
		}
		
		/// <summary>
		/// Both tokens are read once here, so a session key that changes later is not seen by this
		/// instance.
		/// </summary>
		public CloudStorageCollectionRequest()
		{
			requestValues ["ClientToken"] = ApplicationSettings.Instance.get("ClientToken");
			requestValues ["SessionToken"] = AuthenticationData.Instance.get ("ActiveSessionKey");

			uri = LibraryProviderCloud.DfsApiBaseUrl + "client/collection/retrieve";
		}
	}
}
