/*
 * Uploads a local file as multipart/form-data, with the request values as form fields, then parses
 * the JSON reply. Request makes sure a ClientToken exists, fetching one first when needed.
 * OnClientTokenReady then adds the token and starts MultiPartRequest, which does the upload on a
 * worker thread. The outcome is reported through OnRequestSuceeded or OnRequestFailed, and
 * progress is reported after each 64 KB chunk through ReportProgressAction.
 */
using ZenbeLio.Agg;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ZenbeLio.MatterControl.PrintLibrary.Provider
{
	using Localizations;
	using VersionManagement;

	public class LibraryFileUpload : WebRequestBase<JsonResponseDictionary>
	{
		public ReportProgressRatio ReportProgressAction { get; set; }

		public string errorCode;
		public string fileName;

		/// <summary>
		/// The pairs are a flat key,value array: {"a","1","b","2"} gives a=1 and b=2. The length
		/// must be even, or the read at i + 1 runs past the end.
		/// </summary>
		public LibraryFileUpload(string libraryItemFileName, string uploadUrl, string[] requestStringPairs)
		{
			for (int i = 0; i < requestStringPairs.Length; i += 2)
			{
				this.requestValues[requestStringPairs[i]] = requestStringPairs[i + 1];
			}

			this.fileName = libraryItemFileName;
			this.uri = uploadUrl;
		}

		public void Request()
		{
			if (ApplicationSettings.Instance.Get("ClientToken") == null)
			{
				ClientTokenRequest clientTokenRequest = new ClientTokenRequest();
				clientTokenRequest.RequestSucceeded += OnClientTokenRequestSucceeded;
				clientTokenRequest.RequestFailed += (s, e) => this.OnRequestFailed(e.ResponseValues);
				clientTokenRequest.Request();
			}
			else
			{
				OnClientTokenReady();
			}
		}

		void OnClientTokenRequestSucceeded(object sender, EventArgs e)
		{
			this.OnClientTokenReady();
		}

		/// <summary>
		/// If the setting is still null here, no upload starts and neither success nor failure is
		/// raised.
		/// </summary>
		public void OnClientTokenReady()
		{
			string clientToken = ApplicationSettings.Instance.Get("ClientToken");
			this.requestValues["ClientToken"] = clientToken;

			if (clientToken != null)
			{
				this.MultiPartRequest();
			}
		}

		public string SendMultiPartRequest()
		{
			var nameValueCollection = new NameValueCollection();
			foreach (var keyValue in requestValues)
			{
				nameValueCollection.Add(keyValue.Key, keyValue.Value);
			}

			// The MIME type comes from the extension: "Part.PNG" gives "image/png". Every
			// extension gets the "image/" prefix.
			string fileContentType = string.Format("image/{0}", Path.GetExtension(fileName).Replace(".", "").ToLower());

			return HttpUploadFile(uri, fileName, "file", fileContentType, nameValueCollection);
		}

		/// <summary>
		/// HttpUploadFile returns null on a failed response. Deserializing null throws, so that
		/// case, like any exception, ends in OnRequestFailed with an empty dictionary.
		/// </summary>
		public async void MultiPartRequest()
		{
			try
			{
				string jsonResult = await Task.Run(() => this.SendMultiPartRequest());
				JsonResponseDictionary jsonObject = JsonConvert.DeserializeObject<JsonResponseDictionary>(jsonResult);
				this.OnRequestSuceeded(jsonObject);
			}
			catch
			{
				this.OnRequestFailed(new JsonResponseDictionary());
			}
		}

		public string HttpUploadFile(string url, string file, string paramName, string contentType, NameValueCollection nvc)
		{
			// The boundary is built from the current tick count in hex. The form fields, the file
			// part and the trailer are each separated by it.
			string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
			byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

			HttpWebRequest wr = (HttpWebRequest)System.Net.WebRequest.Create(url);
			wr.ContentType = "multipart/form-data; boundary=" + boundary;
			wr.Method = "POST";
			wr.KeepAlive = true;
			wr.Credentials = System.Net.CredentialCache.DefaultCredentials;

			using Stream rs = wr.GetRequestStream();

			string template = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
			// Each text field is written as a boundary line, a Content-Disposition header, a blank
			// line and then the value.
			foreach (string key in nvc.Keys)
			{
				rs.Write(boundarybytes, 0, boundarybytes.Length);
				string formitem = string.Format(template, key, nvc[key]);
				byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
				rs.Write(formitembytes, 0, formitembytes.Length);
			}

			rs.Write(boundarybytes, 0, boundarybytes.Length);

			string fileTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"" + "\r\nContent-Type: {2}" + "\r\n\r\n";
			string header = string.Format(fileTemplate, paramName, Path.GetFileName(file), contentType);
			byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
			rs.Write(headerbytes, 0, headerbytes.Length);

			using FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);

			long fileSize = fileStream.Length;

			byte[] buffer = new byte[65536];
			int bytesRead = 0;
			// byteSum is a double, so the ratio is fractional: 131072 of 262144 bytes reports 0.5.
			double byteSum = 0;
			bool contineProcessing = true;

			while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
			{
				rs.Write(buffer, 0, bytesRead);

				byteSum += bytesRead;

				if (ReportProgressAction != null)
				{
					ReportProgressAction.Invoke(byteSum / fileSize, "Uploading...".Localize(), out contineProcessing);
				}
			}

			// A final ratio of 1 is always reported. An empty file skips the loop, so no 0/0 ratio
			// is ever sent.
			if (ReportProgressAction != null)
			{
				ReportProgressAction.Invoke(1, "Uploading...".Localize(), out contineProcessing);
			}

			fileStream.Close();

			// The closing boundary ends with "--" and marks the end of the multipart body.
			byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
			rs.Write(trailer, 0, trailer.Length);
			rs.Close();

			WebResponse wresp = null;
			try
			{
				// The reply body is returned as text; any exception while getting or reading it
				// makes the method return null.
				wresp = wr.GetResponse();
				using StreamReader reader = new StreamReader(wresp.GetResponseStream());
				return reader.ReadToEnd();
			}
			catch (Exception)
			{
				if (wresp != null)
				{
					wresp.Close();
					wresp = null;
				}
			}
			finally
			{
				wr = null;
			}

			return null;
		}
	}
}
