// Stand-in for the host application's web request layer: JSON POST of requestValues to uri on a
// background worker, with the completion handed back to the UI thread's context.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenbeLio.Localizations;

namespace ZenbeLio.MatterControl
{
	public class JsonResponseDictionary : Dictionary<string, string>
	{
		public string get(string key)
		{
			string value;
			return TryGetValue(key, out value) ? value : null;
		}

		public static JsonResponseDictionary Parse(string json)
		{
			var result = new JsonResponseDictionary();
			foreach (var property in JObject.Parse(json).Properties())
			{
				JToken value = property.Value;
				result[property.Name] = value.Type == JTokenType.Null ? null
					: value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
			}
			return result;
		}
	}

	/// <summary>
	/// Points the service addresses that the code names at the services stand-in: while the
	/// environment variable ZENBELIO_SERVICES_URL is set, scheme, host and port are replaced by it
	/// and the path is kept.
	/// </summary>
	public static class ServiceAddress
	{
		public const string SettingName = "ZENBELIO_SERVICES_URL";

		public static string Map(string address)
		{
			string services = Environment.GetEnvironmentVariable(SettingName);
			int hostStart = address.IndexOf("//");
			if (string.IsNullOrEmpty(services) || hostStart < 0)
			{
				return address;
			}
			int pathStart = address.IndexOf('/', hostStart + 2);
			return services.TrimEnd('/') + (pathStart < 0 ? "" : address.Substring(pathStart));
		}
	}
}

namespace ZenbeLio.MatterControl
{
	public class RequestManager
	{
		public string LastResponse { get; private set; }

		public int Timeout { get; set; } = 100000;

		public string SendPOSTRequest(string uri, string data, string username = "", string password = "", bool allowAutoRedirect = false)
		{
			LastResponse = null;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(uri);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.AllowAutoRedirect = allowAutoRedirect;
				request.Timeout = Timeout;
				byte[] body = Encoding.UTF8.GetBytes(data ?? "");
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					LastResponse = reader.ReadToEnd();
				}
			}
			catch (WebException e) when (e.Response != null)
			{
				using (var reader = new StreamReader(e.Response.GetResponseStream()))
				{
					LastResponse = reader.ReadToEnd();
				}
			}
			catch (Exception)
			{
				LastResponse = null;
			}
			return LastResponse;
		}
	}
}

namespace ZenbeLio.MatterControl.VersionManagement
{
	public class ResponseErrorEventArgs : EventArgs
	{
		public JsonResponseDictionary ResponseValues { get; set; }
	}

	public class ResponseSuccessEventArgs<T> : EventArgs
	{
		public T ResponseItem { get; set; }
	}

	public class ResponseErrorEventArgs<T> : EventArgs
	{
		public T ResponseItem { get; set; }
	}

	public class WebRequestBase
	{
		protected Dictionary<string, string> requestValues = new Dictionary<string, string>();
		protected string uri;

		public event EventHandler RequestSucceeded;
		public event EventHandler<ResponseErrorEventArgs> RequestFailed;
		public event EventHandler RequestComplete;

		public static void Request(string requestUrl, params string[] requestStringPairs)
		{
			var request = new WebRequestBase() { uri = requestUrl };
			for (int i = 0; i + 1 < requestStringPairs.Length; i += 2)
			{
				request.requestValues[requestStringPairs[i]] = requestStringPairs[i + 1];
			}
			request.Request();
		}

		protected virtual string getJsonToSend()
		{
			return JsonConvert.SerializeObject(requestValues);
		}

		protected string SerializeObject(object value)
		{
			return JsonConvert.SerializeObject(value);
		}

		public virtual void Request()
		{
			var worker = new BackgroundWorker();
			worker.DoWork += SendRequest;
			worker.RunWorkerCompleted += ProcessResponse;
			worker.RunWorkerAsync();
		}

		protected virtual void SendRequest(object sender, DoWorkEventArgs e)
		{
			var requestManager = new RequestManager();
			requestManager.SendPOSTRequest(uri, getJsonToSend());
			JsonResponseDictionary responseValues;
			if (requestManager.LastResponse == null)
			{
				responseValues = new JsonResponseDictionary();
				responseValues["Status"] = "error";
				responseValues["ErrorMessage"] = "Unable to connect to server".Localize();
				responseValues["ErrorCode"] = "00";
			}
			else
			{
				try
				{
					responseValues = JsonResponseDictionary.Parse(requestManager.LastResponse);
				}
				catch
				{
					responseValues = new JsonResponseDictionary();
					responseValues["Status"] = "error";
					responseValues["ErrorMessage"] = "Unexpected response".Localize();
					responseValues["ErrorCode"] = "01";
				}
			}
			e.Result = responseValues;
		}

		protected virtual void ProcessResponse(object sender, RunWorkerCompletedEventArgs e)
		{
			var responseValues = e.Result as JsonResponseDictionary ?? new JsonResponseDictionary();
			if (responseValues.get("Status") == "success")
			{
				ProcessSuccessResponse(responseValues);
				OnRequestSuceeded();
			}
			else
			{
				ProcessErrorResponse(responseValues);
				OnRequestFailed(responseValues);
			}
			OnRequestComplete();
		}

		public virtual void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
		}

		public virtual void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			string errorMessage = responseValues.get("ErrorMessage");
			Console.WriteLine("Request Failed: {0}", errorMessage ?? "Unknown Reason");
		}

		protected void OnRequestSuceeded()
		{
			RequestSucceeded?.Invoke(this, null);
		}

		protected void OnRequestFailed(JsonResponseDictionary responseValues)
		{
			RequestFailed?.Invoke(this, new ResponseErrorEventArgs() { ResponseValues = responseValues });
		}

		protected void OnRequestComplete()
		{
			RequestComplete?.Invoke(this, null);
		}
	}

	public class WebRequestBase<T> where T : class
	{
		protected Dictionary<string, string> requestValues = new Dictionary<string, string>();
		protected string uri;

		public int Timeout { get; set; } = 100000;

		public event EventHandler<ResponseSuccessEventArgs<T>> RequestSucceeded;
		public event EventHandler<ResponseErrorEventArgs<T>> RequestFailed;

		public static void Request(string requestUrl, params string[] requestStringPairs)
		{
			var request = new WebRequestBase<T>();
			request.SetRquestValues(requestUrl, requestStringPairs);
			request.Request();
		}

		public void SetRquestValues(string requestUrl, params string[] requestStringPairs)
		{
			uri = requestUrl;
			for (int i = 0; i + 1 < requestStringPairs.Length; i += 2)
			{
				requestValues[requestStringPairs[i]] = requestStringPairs[i + 1];
			}
		}

		public async void Request()
		{
			string json = JsonConvert.SerializeObject(requestValues);
			string response = await Task.Run(() => new RequestManager() { Timeout = Timeout }.SendPOSTRequest(uri, json));
			T responseItem = null;
			try
			{
				responseItem = response == null ? null : JsonConvert.DeserializeObject<T>(response);
			}
			catch
			{
			}

			if (responseItem != null)
			{
				OnRequestSuceeded(responseItem);
			}
			else
			{
				OnRequestFailed(null);
			}
		}

		protected void OnRequestSuceeded(T responseItem)
		{
			RequestSucceeded?.Invoke(this, new ResponseSuccessEventArgs<T>() { ResponseItem = responseItem });
		}

		protected void OnRequestFailed(T responseItem)
		{
			RequestFailed?.Invoke(this, new ResponseErrorEventArgs<T>() { ResponseItem = responseItem });
		}
	}

	public class WebRequest2<T> where T : class
	{
		public async void Request(string requestUrl, T requestItem)
		{
			string json = JsonConvert.SerializeObject(requestItem);
			await Task.Run(() => new RequestManager().SendPOSTRequest(requestUrl, json));
		}
	}

	/// <summary>
	/// Gets a client token from the sign-in service and keeps it as the application setting "ClientToken".
	/// </summary>
	public class ClientTokenRequest : WebRequestBase
	{
		public ClientTokenRequest()
		{
			uri = ServiceAddress.Map("https://auth.example/api/v1/client/request-client-token");
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			ApplicationSettings.Instance.set("ClientToken", responseValues.get("ClientToken"));
		}
	}
}
