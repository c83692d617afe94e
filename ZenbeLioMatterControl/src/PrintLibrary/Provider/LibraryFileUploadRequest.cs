/*
 * Builds the request that asks the cloud file service for an upload URL. It carries the session
 * and client tokens plus caller-supplied values, and is posted under DfsRootUrl.
 * FileUploadResponse holds the reply, including the UploadUrl and UploadToken used for the upload
 * itself.
 */
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.VersionManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ZenbeLio.MatterControl.PrintLibrary.Provider
{
	public class FileUploadResponse
	{
		public string DigitalItemKey { get; set; }

		public string Status { get; set; }

		public string UploadToken { get; set; }

		public string UploadUrl { get; set; }

		public string TargetFileKey { get; set; }
	}

	public class LibaryFileUploadRequest : WebRequestBase<FileUploadResponse>
	{
		public FileUploadResponse ResponseValue { get; private set; }

		public LibaryFileUploadRequest(Dictionary<string, string> optionalValues)
		{
			requestValues["SessionToken"] = AuthenticationData.Instance.Get("ActiveSessionKey");
			requestValues["ClientToken"] = ApplicationSettings.Instance.Get("ClientToken");

			// Optional values are written after the tokens, so a key such as "SessionToken" in
			// optionalValues replaces the default value.
			foreach (var keyValue in optionalValues)
			{
				requestValues[keyValue.Key] = keyValue.Value;
			}

			this.uri = LibraryProviderCloud.DfsRootUrl + "api/1/client/file/get-upload-url";
		}
	}
}
