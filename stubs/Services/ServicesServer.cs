// Stand-in for the web services the parts call (sign-in, store, redemption, permissions, cloud,
// firmware, socket channel): one small HTTP server on 127.0.0.1. Its state (accounts, sessions, client
// tokens, devices, the library and its files, share codes, invites) is kept across runs in one file,
// services/state.json in the data folder (ZENBELIO_DATA_DIR): loaded at start, written after each call.
// This file holds the frame: start, stop, routing, JSON and multipart helpers, client tokens, state file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenbeLio.Services
{
	[JsonObject(MemberSerialization.OptIn)]
	public partial class ServicesServer
	{
		private static readonly JsonSerializerSettings stateSettings = new JsonSerializerSettings() { PreserveReferencesHandling = PreserveReferencesHandling.Objects };
		private HttpListener listener;
		private readonly object sync = new object();
		// services/state.json in the data folder, and what was last written to it.
		private string stateFile;
		private string savedState;
		[JsonProperty]
		private readonly HashSet<string> clientTokens = new HashSet<string>();

		public string BaseUrl { get; private set; }

		public int Port { get; private set; }

		// Where the console lines go (request paths and outcomes, reset codes).
		public TextWriter Log { get; set; } = Console.Out;

		// The folder of the data files (products and coupons, firmware list and files).
		public string DataFolder { get; set; } = AppContext.BaseDirectory;

		public static ServicesServer Start(int port = 0)
		{
			var server = new ServicesServer();
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			string dataFolder = Environment.GetEnvironmentVariable("ZENBELIO_DATA_DIR");
			if (string.IsNullOrEmpty(dataFolder))
			{
				dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeLioMatterControl");
			}
			server.stateFile = Path.Combine(dataFolder, "services", "state.json");
			if (File.Exists(server.stateFile))
			{
				server.savedState = File.ReadAllText(server.stateFile);
				JsonConvert.PopulateObject(server.savedState, server, stateSettings);
			}
			server.Port = port;
			server.BaseUrl = "http://127.0.0.1:" + port + "/";
			server.listener = new HttpListener();
			server.listener.Prefixes.Add(server.BaseUrl);
			server.listener.Start();
			Task.Run(server.AcceptLoop);
			return server;
		}

		public void Stop()
		{
			try
			{
				listener.Stop();
				listener.Close();
			}
			catch
			{
			}
		}

		private async Task AcceptLoop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch
				{
					return;
				}
				_ = Task.Run(() => Handle(context));
			}
		}

		private void WriteLine(string line)
		{
			lock (Log)
			{
				Log.WriteLine(line);
				Log.Flush();
			}
		}

		// One request: the answer and the outcome written on the console.
		private class Call
		{
			public HttpListenerContext Context;
			public string Path;
			public string[] Parts;
			public byte[] Body;
			public JObject Values = new JObject();
			public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
			public Dictionary<string, string> FileNames = new Dictionary<string, string>();

			public string this[string name]
			{
				get
				{
					JToken token = Values[name];
					return token == null || token.Type == JTokenType.Null || token is JContainer ? null : token.ToString();
				}
			}

			public string RemoteAddress
			{
				get { return Context.Request.RemoteEndPoint.Address.ToString(); }
			}
		}

		private async Task Handle(HttpListenerContext context)
		{
			var call = new Call() { Context = context };
			string outcome;
			try
			{
				call.Path = context.Request.Url.AbsolutePath;
				call.Parts = call.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
				using (var memory = new MemoryStream())
				{
					context.Request.InputStream.CopyTo(memory);
					call.Body = memory.ToArray();
				}
				ReadValues(call);
				outcome = await Route(call);
			}
			catch (Exception exception)
			{
				outcome = SendJson(call, Error("99", "Server error: " + exception.Message));
			}
			if (outcome != null)
			{
				WriteLine(string.Format("{0} {1} -> {2}", context.Request.HttpMethod, call.Path, outcome));
			}
			// reads and the socket channel change nothing that is kept
			if (context.Request.HttpMethod != "GET" && !call.Path.StartsWith("/socket.io"))
			{
				SaveState();
			}
		}

		// Writes the state file where the call changed the state.
		private void SaveState()
		{
			lock (sync)
			{
				string state = JsonConvert.SerializeObject(this, stateSettings);
				if (state != savedState)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
					File.WriteAllText(stateFile, state);
					savedState = state;
				}
			}
		}

		private void ReadValues(Call call)
		{
			string contentType = call.Context.Request.ContentType ?? "";
			if (contentType.StartsWith("multipart/form-data"))
			{
				ReadMultipart(call, contentType);
			}
			else if (call.Body.Length > 0)
			{
				try
				{
					call.Values = JObject.Parse(Encoding.UTF8.GetString(call.Body));
				}
				catch
				{
				}
			}
		}

		private static void ReadMultipart(Call call, string contentType)
		{
			string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"');
			byte[] mark = Encoding.ASCII.GetBytes(boundary);
			byte[] body = call.Body;
			int start = IndexOf(body, mark, 0);
			while (start >= 0)
			{
				int headerStart = start + mark.Length + 2;
				int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headerStart);
				int next = IndexOf(body, mark, headerStart);
				if (headerEnd < 0 || next < 0)
				{
					break;
				}
				string header = Encoding.UTF8.GetString(body, headerStart, headerEnd - headerStart);
				int dataStart = headerEnd + 4;
				byte[] data = body.Skip(dataStart).Take(next - 2 - dataStart).ToArray();
				string name = HeaderValue(header, "name");
				string fileName = HeaderValue(header, "filename");
				if (fileName != null)
				{
					call.Files[name] = data;
					call.FileNames[name] = fileName;
				}
				else if (name != null)
				{
					call.Values[name] = Encoding.UTF8.GetString(data);
				}
				start = next;
			}
		}

		private static string HeaderValue(string header, string name)
		{
			int at = header.IndexOf("; " + name + "=\"");
			if (at < 0)
			{
				return null;
			}
			at += name.Length + 4;
			return header.Substring(at, header.IndexOf('"', at) - at);
		}

		private static int IndexOf(byte[] data, byte[] part, int start)
		{
			for (int i = start; i <= data.Length - part.Length; i++)
			{
				int j = 0;
				while (j < part.Length && data[i + j] == part[j])
				{
					j++;
				}
				if (j == part.Length)
				{
					return i;
				}
			}
			return -1;
		}

		private async Task<string> Route(Call call)
		{
			string path = call.Path.TrimEnd('/');
			if (path.StartsWith("/socket.io"))
			{
				return await SocketRequest(call);
			}
			switch (path)
			{
				case "/api/v1/client/request-client-token":
					return ClientToken(call);

				case "/api/v1/client/request-session":
					return RequestSession(call);
				case "/api/v1/client/user-create":
					return UserCreate(call);
				case "/api/v1/client/user-password-reset":
					return PasswordReset(call);
				case "/api/v1/client/user-password-change":
					return PasswordChange(call);

				case "/api/1/client/get-product-info":
					return ProductInfo(call);
				case "/api/1/client/get-discount-info":
					return DiscountInfo(call);
				case "/api/1/client/order-process":
					return OrderProcess(call);
				case "/api/1/code/redeem":
					return CodeRedeem(call);
				case "/api/1/client/permission/verify":
					return PermissionVerify(call);

				case "/api/1/get-current-firmware-version":
					return FirmwareVersion(call);

				case "/api/v1/device/get-device-token":
					return DeviceToken(call);
				case "/api/v1/device/add-device-permission":
					return ChangeDevicePermission(call, true);
				case "/api/v1/device/remove-device-permissions":
					return ChangeDevicePermission(call, false);
				case "/api/v1/device/update-device-status":
					return UpdateDeviceStatus(call);
				case "/api/v1/device/get-image-upload-url":
					return ImageUploadUrl(call);
				case "/api/1/device/get-device-list":
					return DeviceList(call);
				case "/api/1/device/get-send-token":
					return SendToken(call);

				case "/api/1/client/collection/retrieve":
					return CollectionRetrieve(call);
				case "/api/1/client/collection/add":
					return CollectionAdd(call);
				case "/api/1/client/collection/edit":
					return CollectionEdit(call);
				case "/api/1/client/collection/remove":
					return CollectionRemove(call);
				case "/api/1/client/collection/remove-item":
					return CollectionRemoveItem(call);
				case "/api/1/client/item/edit":
					return ItemEdit(call);
				case "/api/1/client/item/retrieve":
					return ItemRetrieve(call);
				case "/api/1/client/file/get-upload-url":
					return FileUploadUrl(call);
				case "/api/1/client/file/upload":
					return FileUpload(call);
				case "/api/1/client/thumbnail/upload":
					return ThumbnailUpload(call);
				case "/api/1/client/permission/search":
					return PermissionSearch(call);
				case "/api/1/client/share/create-code":
					return ShareCreateCode(call);
				case "/api/1/client/share/create-invite":
					return ShareCreateInvite(call);
				case "/api/1/client/share/redeem-code":
					return ShareRedeemCode(call);

				case "/api/1/events/get-file-transfer":
					return GetFileTransfer(call);
				case "/test/device-event":
					return TestDeviceEvent(call);
				case "/test/file-transfer":
					return TestFileTransfer(call);
			}
			string[] parts = call.Parts;
			if (parts.Length == 5 && path.StartsWith("/api/v1/device/image/"))
			{
				return DeviceImage(call, parts[4]);
			}
			if (parts.Length == 5 && path.StartsWith("/api/1/client/thumbnail/"))
			{
				return ThumbnailFile(call, parts[4]);
			}
			if (parts.Length == 6 && path.StartsWith("/dl/1/retrieve/"))
			{
				return Download(call, parts[3], parts[5]);
			}
			if (parts.Length == 6 && path.StartsWith("/api/1/events/file/"))
			{
				return TransferFile(call, parts[4], parts[5]);
			}
			if (parts.Length == 2 && parts[0] == "firmware")
			{
				return FirmwareFile(call, parts[1]);
			}
			call.Context.Response.StatusCode = 404;
			return SendJson(call, Error("404", "No such address"));
		}

		// A fresh client token, remembered.
		private string ClientToken(Call call)
		{
			string token = NewToken();
			lock (sync)
			{
				clientTokens.Add(token);
			}
			return SendJson(call, Success("ClientToken", token));
		}

		internal static string NewToken(int bytes = 16)
		{
			return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
		}

		private static JObject Success(params string[] pairs)
		{
			var result = new JObject() { ["Status"] = "success" };
			for (int i = 0; i < pairs.Length; i += 2)
			{
				result[pairs[i]] = pairs[i + 1];
			}
			return result;
		}

		private static JObject Error(string code, string message)
		{
			return new JObject() { ["Status"] = "error", ["ErrorCode"] = code, ["ErrorMessage"] = message };
		}

		// Writes the answer and gives the outcome for the console line.
		private static string SendJson(Call call, JObject answer)
		{
			SendBytes(call, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)), "application/json");
			string status = (string)answer["Status"];
			return status == "error" ? "error " + answer["ErrorCode"] + " " + answer["ErrorMessage"] : status ?? "answered";
		}

		private static void SendBytes(Call call, byte[] data, string contentType)
		{
			HttpListenerResponse response = call.Context.Response;
			try
			{
				response.ContentType = contentType;
				response.ContentLength64 = data.Length;
				if (call.Context.Request.HttpMethod != "HEAD")
				{
					response.OutputStream.Write(data, 0, data.Length);
				}
				response.Close();
			}
			catch
			{
			}
		}

		private static string NotFound(Call call, string what)
		{
			call.Context.Response.StatusCode = 404;
			SendBytes(call, Encoding.UTF8.GetBytes(what), "text/plain");
			return "404 " + what;
		}
	}
}
