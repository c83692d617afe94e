/*
 * Keeps a socket.io connection open for one cloud session and turns server events into local
 * actions: starting, stopping or pausing a print, queuing downloaded files, and raising library
 * change notices. The constructor opens the socket and binds the handlers. On connect, the client
 * asks to join the user channel, and also the device channel when a device token is present.
 * File-transfer events make blocking JSON POSTs to the API base, then download each file into the
 * temp folder and queue it. Collection notices are debounced per description through a static
 * timer map shared by every instance.
 */
using ZenbeLio.Agg;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.PrinterCommunication;
using ZenbeLio.MatterControl.Plugins;
using ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quobject.EngineIoClientDotNet.Client.Transports;
using Quobject.SocketIoClientDotNet.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Quobject.EngineIoClientDotNet.ComponentEmitter;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrintQueue;

namespace CloudServices.Socketeer
{
	using ZenbeLio.MatterControl.PrintLibrary.Provider;

	/// <summary>
	/// Values for one session: StartServer opens the socket at SocketUrl, and the channel connect
	/// requests send the tokens.
	/// </summary>
	class SocketeerSessionInfo
	{
		public string SocketUrl { get; set; }
		public string SessionToken { get; set; }
		public string ClientToken { get; set; }
		public string DeviceToken { get; set; }
		public int SessionKey { get; set; }
	}

	internal class SocketeerClient
	{
		/// <summary>
		/// Base address for the JSON POST helpers and for the file download URLs built in
		/// AcquireTransferItems.
		/// </summary>
		private static string apiBaseUrl = ZenbeLio.MatterControl.ServiceAddress.Map("https://printcloud.example/api/1/");

		private Socket activeSocket;

		/// <summary>
		/// SessionInfo has to be assigned before StartServer, because StartServer reads SocketUrl
		/// and the bound handlers read the tokens.
		/// </summary>
		public SocketeerClient(SocketeerSessionInfo sessionInfo)
		{
			SessionInfo = sessionInfo;

			StartServer();
		}

		internal SocketeerSessionInfo SessionInfo { get; private set; }

		/// <summary>
		/// After this call activeSocket is null, so ConnectToDeviceChannel and ConnectToUserChannel
		/// do nothing.
		/// </summary>
		public void Close()
		{
			StopServer();
		}

		class ChannelConnectRequest
		{
			public string Token { get; set; }

			public string SessionToken { get; set; }

			public string ClientToken { get; set; }

			public string LastReceived { get; set; }
		}

		/// <summary>
		/// Payload of both channel confirm events. A Status of exactly "success" means the channel
		/// was joined; any other value is logged together with ErrorMessage.
		/// </summary>
		class ChannelConnectConfirm
		{
			public string Token { get; set; }

			public string Status { get; set; }

			public string ErrorMessage { get; set; }
		}

		/// <summary>
		/// EventType selects the handler branch. Depending on the type, EventDescription holds a
		/// print command name, an item identifier, a transfer token or a debounce key.
		/// </summary>
		public class DeviceEvent
		{
			public string EventType { get; set; }

			public string EventKey { get; set; }

			public string EventDescription { get; set; }

			public string Timestamp { get; set; }
		}

		public class LibraryNoticeEventArgs : EventArgs
		{
			public DeviceEvent DeviceEvent { get; set; }
		}

		/// <summary>
		/// Static and shared by all clients; NotificationTimerElapsed raises it from a timer
		/// callback.
		/// </summary>
		internal static RootedObjectEventHandler LibraryCollectionNotice = new RootedObjectEventHandler();

		private static string ExecuteRequest(string url, object postValues)
		{
			return ExecuteRequest(url, JsonConvert.SerializeObject(postValues));
		}

		/// <summary>
		/// POSTs relative to apiBaseUrl. WebClient throws on an error status, so failures propagate
		/// to the caller instead of returning text.
		/// </summary>
		private static string ExecuteRequest(string url, string postData)
		{
			using (WebClient client = new WebClient
			{
				BaseAddress = apiBaseUrl,
				Headers = { { HttpRequestHeader.ContentType, "application/json" } },
			})
			{
				byte[] rawResult = client.UploadData(url, "POST", System.Text.Encoding.UTF8.GetBytes(postData));
				return System.Text.Encoding.UTF8.GetString(rawResult);
			}
		}

		/// <summary>
		/// Blocks on .Result. A non-success status is logged and gives an empty string, not an
		/// exception.
		/// </summary>
		private static string ExecuteHttpClientRequest(string url, string postData)
		{
			using (var client = new System.Net.Http.HttpClient())
			{
				client.BaseAddress = new Uri(apiBaseUrl);
				client.DefaultRequestHeaders.Accept.Add(
				new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

				var httpContent = new System.Net.Http.StringContent(postData, System.Text.Encoding.UTF8, "application/json");
				var response = client.PostAsync(url, httpContent).Result;

				string rawContent = string.Empty;
				if (response.IsSuccessStatusCode)
				{
					rawContent = response.Content.ReadAsStringAsync().Result;

				}
				else
				{
					Console.WriteLine("Error Code" +
						response.StatusCode + " : Message - " + response.ReasonPhrase);
				}

				return rawContent;
			}
		}

		/// <summary>
		/// The data must be a JObject; anything else becomes null through "as", and the ToObject
		/// call then throws.
		/// </summary>
		static T Unwrap<T>(object data)
		{
			return (data as JObject).ToObject<T>();
		}

		/// <summary>
		/// Maps a notice's EventDescription to its pending one-shot timer. Every read and write
		/// happens under a lock on this dictionary.
		/// </summary>
		static Dictionary<string, Timer> notificationTimers = new Dictionary<string, Timer>();

		private event EventHandler unregisterEvents;

		/// <summary>
		/// Asks the API which packages belong to the transfer, then downloads each one. A failure
		/// in the first request is not caught here, but a failure on one file is logged and the
		/// loop moves on to the next file.
		/// </summary>
		private void AcquireTransferItems(string transferToken)
		{
			JToken transferEvent = JToken.Parse(
				ExecuteRequest("events/get-file-transfer", new
				{
					TransferToken = transferToken,
					SessionToken = ZenbeLio.MatterControl.Plugins.AuthenticationPlugin.AuthenticationData.Instance.Get("ActiveSessionKey"),
					ClientToken = ApplicationSettings.Instance.Get("ClientToken"),
					DeviceToken = ActivePrinterProfile.Instance.ActivePrinter.DeviceToken
				}));

			string transferKey = transferEvent["TransferEvent"]["TransferKey"].Value<string>();

			foreach (string fileName in transferEvent["TransferEvent"]["RemotePackages"].Values<string>())
			{
				try
				{
					// The folder of a fresh temp file is the system temp folder. CreateDirectory
					// does nothing when the folder already exists.
					string tempCacheDirectory = Path.GetDirectoryName(Path.GetTempFileName());
					Directory.CreateDirectory(tempCacheDirectory);

					using WebResponse response = WebRequest.Create(apiBaseUrl + string.Format("events/file/{0}/{1}", transferKey, fileName)).GetResponse();

					System.Net.Mime.ContentDisposition contentDisposition = new System.Net.Mime.ContentDisposition(response.Headers["Content-Disposition"]);
					// Quotes are removed and only the last path segment is kept, so a header name
					// of "a/b.stl" is saved as "b.stl" inside the temp folder.
					string unquotedName = Path.GetFileName(contentDisposition.FileName.Replace("\"", ""));
					if (string.IsNullOrEmpty(unquotedName))
					{
						throw new InvalidDataException("Transfer file name is missing");
					}

					string tempCachePath = Path.Combine(tempCacheDirectory, unquotedName);

					using (Stream inputStream = response.GetResponseStream())
					using (Stream outputStream = File.Create(tempCachePath))
					{
						inputStream.CopyTo(outputStream);
					}
					// The queue shows the file name without its extension, so "part.stl" appears
					// as "part".
					QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem(Path.GetFileNameWithoutExtension(unquotedName), tempCachePath)), -1);
				}
				catch (Exception exception)
				{
					Console.WriteLine("Unexpected error during file transfer: " + exception.Message);
				}
			}
		}

		/// <summary>
		/// Does nothing when the socket is closed or no device token is set. LastReceived is the
		/// current UTC time in round-trip ISO 8601 form.
		/// </summary>
		public void ConnectToDeviceChannel()
		{
			if (activeSocket != null
				&& SessionInfo.DeviceToken != null)
			{
				activeSocket.Emit("DeviceChannelConnectRequest",
					new JObject
					{
						{ "Token", SessionInfo.DeviceToken },
						{ "SessionToken", SessionInfo.SessionToken },
						{ "LastReceived", DateTime.UtcNow.ToString("o") },
						{ "ClientToken", SessionInfo.ClientToken },
					});
			}
		}

		/// <summary>
		/// Joining the user channel needs only the session and client tokens.
		/// </summary>
		public void ConnectToUserChannel()
		{
			if (activeSocket != null
				&& SessionInfo.SessionToken != null)
			{
				activeSocket.Emit("UserChannelConnectRequest",
					new JObject
					{
								{ "SessionToken", SessionInfo.SessionToken },
								{ "ClientToken", SessionInfo.ClientToken },
					});
			}
		}

		/// <summary>
		/// Uses default options. The handlers are bound right after the socket is created, so the
		/// connect handler is in place to join the channels.
		/// </summary>
		private void StartServer()
		{
			var options = new Quobject.SocketIoClientDotNet.Client.IO.Options();

			activeSocket = Quobject.SocketIoClientDotNet.Client.IO.Socket(
				SessionInfo.SocketUrl,
				options);

			BindSocketEventHandlers();
		}

		/// <summary>
		/// The socket is copied to a local first, so the background Close acts on that socket even
		/// though the field is cleared at once. The try only covers scheduling the task; an
		/// exception thrown inside Close is not seen here.
		/// </summary>
		private void StopServer()
		{
			var socket = activeSocket;

			if (socket != null)
			{
				// Nonblocking close
				try
				{
					Task.Run(() => socket.Close());
				}
				catch { }

				activeSocket = null;
			}
		}

		private void BindSocketEventHandlers()
		{
			activeSocket.On("DeviceEvent", (json) =>
			{
				var deviceEvent = Unwrap<SocketeerClient.DeviceEvent>(json);
				// An unknown EventType, or an unknown print command, is ignored without any
				// message.
				switch (deviceEvent.EventType)
				{
					case "PrintAction":
						switch (deviceEvent.EventDescription)
						{
							case "StartPrint":
								PrinterConnectionAndCommunication.Instance.PrintActivePartIfPossible();
								break;

							case "StopPrint":
								PrinterConnectionAndCommunication.Instance.CancelPrint();
								break;

							case "PausePrint":
								PrinterConnectionAndCommunication.Instance.RequestPause();
								break;
						}
						break;

					case "PrintItemAction":
						// EventDescription identifies the item to fetch.
						// DigitalItem_RequestSucceededAsync handles a successful reply later.
						DigitalItemRetrieveRequest request = new DigitalItemRetrieveRequest(deviceEvent.EventDescription);
						request.RequestSucceeded += DigitalItem_RequestSucceededAsync;
						request.Request();
						break;

					case "FileTransfer":
						// The transfer token is read straight from the raw JSON's EventDescription
						// field.
						JObject data = (json as JObject);
						this.AcquireTransferItems(data["EventDescription"].Value<string>());
						break;

					// Debounce: the first notice for a description starts a 500 ms one-shot timer,
					// and each repeat resets it to 500 ms. For example, notices at 0, 300 and 600
					// ms raise a single event at about 1100 ms, carrying the first DeviceEvent.
					case "LibraryCollectionNotice":
						if (LibraryCollectionNotice != null)
						{
							lock (notificationTimers)
							{
								Timer notificationTimer;
								if (!notificationTimers.TryGetValue(deviceEvent.EventDescription, out notificationTimer))
								{
									notificationTimer = new Timer(NotificationTimerElapsed, deviceEvent, 500, Timeout.Infinite);

									notificationTimers.Add(deviceEvent.EventDescription, notificationTimer);
								}
								else
								{
									notificationTimer.Change(500, Timeout.Infinite);
								}
							}
						}
						break;

					// Root notices are forwarded at once, with no debouncing.
					case "LibraryRootNotice":
						Trace.WriteLine("LibraryRootNotice");

						if (LibraryProviderSelector.LibraryRootNotice != null)
						{
							LibraryProviderSelector.LibraryRootNotice.CallEvents(null, new LibraryNoticeEventArgs()
							{
								DeviceEvent = deviceEvent
							});
						}
						break;

					case "LibraryItemNotice":
						Trace.WriteLine("LibraryItemNotice");
						break;
				}
			});
			activeSocket.On("DeviceChannelConnectConfirm", (json) =>
			{
				var confirmRespones = SocketeerClient.Unwrap<SocketeerClient.ChannelConnectConfirm>(json);

				if (confirmRespones.Status == "success")
				{
					Console.WriteLine("Connected to device channel: {0}", confirmRespones.Token);
				}
				else
				{
					Console.WriteLine("Unable to connect to device channel: {0}\r\n", confirmRespones.ErrorMessage);
				}
			});
			activeSocket.On("UserChannelConnectConfirm", (json) =>
			{
				var confirmRespones = SocketeerClient.Unwrap<SocketeerClient.ChannelConnectConfirm>(json);

				if (confirmRespones.Status == "success")
				{
					Console.WriteLine("Connected to user channel: {0}", confirmRespones.Token);
				}
				else
				{
					Console.WriteLine("Unable to connect to user channel: {0}\r\n", confirmRespones.ErrorMessage);
				}
			});
			// The device channel is requested only when the token is non-empty;
			// ConnectToDeviceChannel itself checks only for null.
			activeSocket.On(Quobject.SocketIoClientDotNet.Client.Socket.EVENT_CONNECT, (json) =>
			{
				if (!string.IsNullOrEmpty(SessionInfo.DeviceToken))
				{
					ConnectToDeviceChannel();
				}

				ConnectToUserChannel();
			});
		}

		/// <summary>
		/// On success, the item is downloaded, inserted at queue index 0 and then printed if
		/// possible. A non-success status is ignored.
		/// </summary>
		private async void DigitalItem_RequestSucceededAsync(object sender, ZenbeLio.MatterControl.VersionManagement.ResponseSuccessEventArgs<DigitalItemRetrieveResponse> e)
		{
			DigitalItemRetrieveResponse response = e.ResponseItem;
			if (response.Status == "success")
			{
				DigitalItemData digitalItem = response.DigitalItem;
				string partPath = await LibraryProviderCloud.DownloadDigitalItem(null, digitalItem);
				QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem(digitalItem.Name, partPath)), 0);

				PrinterConnectionAndCommunication.Instance.PrintActivePartIfPossible();
			}
		}

		/// <summary>
		/// Runs on a timer thread. Removing the entry lets the next notice with the same
		/// description start a new timer. The event is raised while the lock is held, so a notice
		/// arriving during the handlers waits for them to finish.
		/// </summary>
		static void NotificationTimerElapsed(object state)
		{
			lock (notificationTimers)
			{
				var socketEvent = state as DeviceEvent;
				notificationTimers.Remove(socketEvent.EventDescription);

				LibraryCollectionNotice.CallEvents(null, new LibraryNoticeEventArgs()
				{
					DeviceEvent = socketEvent
				});
			}
		}
	}
}
