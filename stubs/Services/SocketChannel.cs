// Stand-in for the socket channel server (socketeer) and printcloud's events: the socket.io
// endpoint the client speaks, on engine.io long polling only (the handshake offers no upgrade),
// with its device and user channels; printcloud's file transfers; and two documented test calls:
// POST /test/device-event sends a DeviceEvent to connected clients, POST /test/file-transfer makes
// a transfer from files on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenbeLio.Services
{
	public partial class ServicesServer
	{
		private class SocketConnection
		{
			public string Sid = NewToken(10);
			public Account User;
			public string SessionToken;
			public string DeviceToken;
			public Queue<string> Outgoing = new Queue<string>();
			public SemaphoreSlim Ready = new SemaphoreSlim(0);
			public DateTime LastSeen = DateTime.UtcNow;
		}

		private class Transfer
		{
			public string Token = NewToken();
			public string Key = NewToken();
			public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		}

		private readonly Dictionary<string, SocketConnection> connections = new Dictionary<string, SocketConnection>();
		private readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();

		private async Task<string> SocketRequest(Call call)
		{
			var query = call.Context.Request.QueryString;
			if (query["transport"] != "polling")
			{
				call.Context.Response.StatusCode = 400;
				SendBytes(call, Encoding.UTF8.GetBytes("polling only"), "text/plain");
				return "400 polling only";
			}
			SocketConnection connection;
			lock (sync)
			{
				foreach (SocketConnection old in connections.Values.Where(c => DateTime.UtcNow - c.LastSeen > TimeSpan.FromSeconds(90)).ToList())
				{
					connections.Remove(old.Sid);
				}
				if (query["sid"] == null)
				{
					connection = new SocketConnection();
					connections[connection.Sid] = connection;
					string open = "0" + new JObject() { ["sid"] = connection.Sid, ["upgrades"] = new JArray(), ["pingInterval"] = 25000, ["pingTimeout"] = 60000 }.ToString(Formatting.None);
					SendPayload(call, new[] { open, "40" });
					return "socket opened " + connection.Sid;
				}
				if (!connections.TryGetValue(query["sid"], out connection))
				{
					call.Context.Response.StatusCode = 400;
					SendBytes(call, Encoding.UTF8.GetBytes("unknown sid"), "text/plain");
					return "400 unknown sid";
				}
				connection.LastSeen = DateTime.UtcNow;
			}
			if (call.Context.Request.HttpMethod == "POST")
			{
				List<string> handled = ReadPayload(call.Body).Select(packet => SocketPacket(connection, packet)).Where(s => s != null).ToList();
				SendBytes(call, Encoding.UTF8.GetBytes("ok"), "text/html");
				return handled.Count > 0 ? string.Join("; ", handled) : null;
			}
			// A long poll: waits until packets are queued, or answers a no-op after a while.
			List<string> packets = new List<string>();
			DateTime until = DateTime.UtcNow.AddSeconds(20);
			while (packets.Count == 0 && DateTime.UtcNow < until)
			{
				await connection.Ready.WaitAsync(until - DateTime.UtcNow);
				lock (connection)
				{
					while (connection.Outgoing.Count > 0)
					{
						packets.Add(connection.Outgoing.Dequeue());
					}
				}
			}
			connection.LastSeen = DateTime.UtcNow;
			SendPayload(call, packets.Count > 0 ? packets.ToArray() : new[] { "6" });
			return null;
		}

		private static void SendPayload(Call call, string[] packets)
		{
			string payload = string.Concat(packets.Select(p => p.Length + ":" + p));
			SendBytes(call, Encoding.UTF8.GetBytes(payload), "text/plain; charset=UTF-8");
		}

		// The client posts binary payloads: per packet a type byte (0 for text), the length's decimal
		// digits as byte values, 255, then the packet.
		private static List<string> ReadPayload(byte[] payload)
		{
			var packets = new List<string>();
			int at = 0;
			while (at < payload.Length)
			{
				int length = 0;
				// The type byte is skipped without being read, so in this stub a packet marked 1
				// (binary) is still decoded as UTF-8 text, unlike engine.io's own server, which
				// keeps binary packets as bytes.
				at++;
				while (payload[at] != 255)
				{
					length = length * 10 + payload[at++];
				}
				packets.Add(Encoding.UTF8.GetString(payload, at + 1, length));
				at += 1 + length;
			}
			return packets;
		}

		private static void Enqueue(SocketConnection connection, string packet)
		{
			lock (connection)
			{
				connection.Outgoing.Enqueue(packet);
			}
			connection.Ready.Release();
		}

		private static void Emit(SocketConnection connection, string name, JObject data)
		{
			Enqueue(connection, "42" + new JArray(name, data).ToString(Formatting.None));
		}

		// One engine.io packet from the client; gives a console note for the ones worth one.
		private string SocketPacket(SocketConnection connection, string packet)
		{
			if (packet.StartsWith("2"))
			{
				Enqueue(connection, "3" + packet.Substring(1));
				return null;
			}
			if (packet == "1" || packet == "41")
			{
				lock (sync)
				{
					connections.Remove(connection.Sid);
				}
				return "socket closed " + connection.Sid;
			}
			if (!packet.StartsWith("42"))
			{
				return null;
			}
			JArray message = JArray.Parse(packet.Substring(packet.IndexOf('[')));
			string name = (string)message[0];
			JObject data = message.Count > 1 ? message[1] as JObject ?? new JObject() : new JObject();
			lock (sync)
			{
				sessions.TryGetValue((string)data["SessionToken"] ?? "", out Account account);
				string token = (string)data["Token"];
				if (name == "UserChannelConnectRequest")
				{
					connection.User = account;
					connection.SessionToken = account != null ? (string)data["SessionToken"] : null;
					Emit(connection, "UserChannelConnectConfirm", account != null
						? new JObject() { ["Token"] = (string)data["SessionToken"], ["Status"] = "success" }
						: new JObject() { ["Token"] = (string)data["SessionToken"], ["Status"] = "error", ["ErrorMessage"] = "Unknown session" });
					return name + " -> " + (account != null ? "success (" + account.UserName + ")" : "error unknown session");
				}
				if (name == "DeviceChannelConnectRequest")
				{
					bool known = account != null && token != null && devices.TryGetValue(token, out Device device) && device.Users.Contains(account);
					connection.DeviceToken = known ? token : null;
					Emit(connection, "DeviceChannelConnectConfirm", known
						? new JObject() { ["Token"] = token, ["Status"] = "success" }
						: new JObject() { ["Token"] = token, ["Status"] = "error", ["ErrorMessage"] = "Unknown session or device" });
					return name + " -> " + (known ? "success" : "error unknown session or device");
				}
				return name + " -> ignored";
			}
		}

		// Sends a DeviceEvent to the connections on a device's channel or a user's channel.
		private int SendDeviceEvent(Func<SocketConnection, bool> which, string type, string description, string key = null)
		{
			var deviceEvent = new JObject()
			{
				["EventType"] = type,
				["EventKey"] = key ?? NewToken(),
				["EventDescription"] = description,
				["Timestamp"] = DateTime.UtcNow.ToString("o"),
			};
			List<SocketConnection> targets;
			lock (sync)
			{
				targets = connections.Values.Where(which).ToList();
			}
			targets.ForEach(c => Emit(c, "DeviceEvent", deviceEvent));
			return targets.Count;
		}

		private void NotifyCollection(Account account, Collection collection)
		{
			if (collection != null)
			{
				SendDeviceEvent(c => c.User == account, "LibraryCollectionNotice", collection.Key);
			}
		}

		private void NotifyRoot(Account account)
		{
			SendDeviceEvent(c => c.User == account, "LibraryRootNotice", "");
		}

		// POST /test/device-event {"DeviceToken" or "UserName", "EventType", "EventDescription"[, "EventKey"]}
		private string TestDeviceEvent(Call call)
		{
			string device = call["DeviceToken"];
			string user = call["UserName"];
			if (call["EventType"] == null || (device == null && user == null))
			{
				return SendJson(call, Error("70", "EventType and DeviceToken or UserName are needed"));
			}
			int sent = SendDeviceEvent(c => device != null ? c.DeviceToken == device : c.User != null && string.Equals(c.User.UserName, user, StringComparison.OrdinalIgnoreCase),
				call["EventType"], call["EventDescription"], call["EventKey"]);
			if (sent == 0)
			{
				return SendJson(call, Error("71", "No client is connected on that channel"));
			}
			return SendJson(call, Success("Sent", sent.ToString())) + string.Format(" ({0} {1})", call["EventType"], call["EventDescription"]);
		}

		// POST /test/file-transfer {"Paths": [file paths][, "DeviceToken"]}: answers the transfer token
		// and key; with a device token it also sends that device the FileTransfer event.
		private string TestFileTransfer(Call call)
		{
			var transfer = new Transfer();
			foreach (JToken path in call.Values["Paths"] as JArray ?? new JArray())
			{
				if (!File.Exists((string)path))
				{
					return SendJson(call, Error("72", "No such file: " + path));
				}
				transfer.Files[Path.GetFileName((string)path)] = File.ReadAllBytes((string)path);
			}
			if (transfer.Files.Count == 0)
			{
				return SendJson(call, Error("72", "Paths lists no file"));
			}
			lock (sync)
			{
				transfers[transfer.Token] = transfer;
			}
			int sent = 0;
			if (call["DeviceToken"] != null)
			{
				sent = SendDeviceEvent(c => c.DeviceToken == call["DeviceToken"], "FileTransfer", transfer.Token);
			}
			return SendJson(call, Success("TransferToken", transfer.Token, "TransferKey", transfer.Key, "Sent", sent.ToString()));
		}

		private string GetFileTransfer(Call call)
		{
			lock (sync)
			{
				if (SessionAccount(call) == null)
				{
					return SendJson(call, Error("32", "Unknown session"));
				}
				if (!transfers.TryGetValue(call["TransferToken"] ?? "", out Transfer transfer))
				{
					return SendJson(call, Error("73", "Unknown transfer"));
				}
				JObject answer = Success();
				answer["TransferEvent"] = new JObject() { ["TransferKey"] = transfer.Key, ["RemotePackages"] = new JArray(transfer.Files.Keys) };
				return SendJson(call, answer);
			}
		}

		private string TransferFile(Call call, string key, string name)
		{
			lock (sync)
			{
				Transfer transfer = transfers.Values.FirstOrDefault(t => t.Key == key);
				if (transfer == null || !transfer.Files.TryGetValue(name, out byte[] data))
				{
					return NotFound(call, "no file " + name + " in transfer " + key);
				}
				call.Context.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + name + "\"";
				SendBytes(call, data, "application/octet-stream");
				return "transfer file " + name;
			}
		}
	}
}
