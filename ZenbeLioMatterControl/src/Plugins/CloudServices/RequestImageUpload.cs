/*
 * Uploads an image in two steps. RequestImageUploadUrl asks the service, with the signed-in
 * session key, for an UploadUrl and an ImageToken. RequestImageUpload then PUTs the file's raw
 * bytes to that URL, replacing WebRequestBase's sending step.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class RequestImageUploadUrl : CloudMonitorWebRequestBase
	{
		public RequestImageUploadUrl()
		{
			// The session key is read once, here, so a later sign-in or sign-out doesn't change
			// what this instance sends.
			requestValues["SessionToken"] = AuthenticationData.Instance.Get("ActiveSessionKey");
			uri = baseUrl + "get-image-upload-url";
		}

		public string UploadUrl { get; private set; }

		public string ImageToken { get; private set; }

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			UploadUrl = responseValues.get("UploadUrl");
			ImageToken = responseValues.get("ImageToken");
		}
	}

	public class RequestImageUpload : WebRequestBase
	{
		private string imagePath;

		public RequestImageUpload(string uploadUrl, string imagePath)
		{
			uri = uploadUrl;
			this.imagePath = imagePath;
		}

		protected override void SendRequest(object sender, DoWorkEventArgs e)
		{
			JsonResponseDictionary responseValues = new JsonResponseDictionary();
			try
			{
				using (HttpClient client = new HttpClient())
				{
					HttpResponseMessage response = client.PutAsync(uri, new ByteArrayContent(File.ReadAllBytes(imagePath))).Result;
					responseValues = JsonResponseDictionary.Parse(response.Content.ReadAsStringAsync().Result);
				}
			}
			catch (Exception)
			{
				// Any failure, from a missing file to a reply that won't parse, becomes this error
				// result instead of an exception.
				responseValues["Status"] = "error";
				responseValues["ErrorCode"] = "00";
			}
			e.Result = responseValues;
		}
	}
}
