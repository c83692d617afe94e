// Stand-in for the device services (cloud-monitor.example /api/v1/device/..., cloud-api.example
// /api/1/device/...): devices registered per user with the addresses they report, online while they
// keep sending status, send tokens, and the bed images that devices upload.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenbeLio.Services
{
	public partial class ServicesServer
	{
		private class Device
		{
			public string Token;
			public string Name;
			public string Make;
			public string Model;
			public HashSet<Account> Users = new HashSet<Account>();
			public Dictionary<string, string> Reported = new Dictionary<string, string>();
			public string RemoteAddress;
			public DateTime LastStatus = DateTime.MinValue;

			public bool Online
			{
				get { return DateTime.UtcNow - LastStatus < TimeSpan.FromSeconds(300); }
			}
		}

		private static readonly string[] deviceFields = { "LocalAddress", "LocalPort", "PublicAddress", "PublicPort", "RelayAddress", "RelayPort", "PublicEncryptionKey",
			"Status", "Description", "PrintImageToken", "PrintName", "LayerProgress", "LayerTotal", "PrintPercent", "SyncFeatureSet" };

		[JsonProperty]
		private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
		[JsonProperty]
		private readonly Dictionary<string, byte[]> deviceImages = new Dictionary<string, byte[]>();

		// The session's account and the device it names (one the user may use, where asked), or an error answer.
		private string FindDevice(Call call, out Account account, out Device device, bool permitted = false)
		{
			account = SessionAccount(call);
			device = null;
			if (account == null)
			{
				return SendJson(call, Error("32", "Unknown session"));
			}
			string token = call["DeviceToken"];
			if (token == null || !devices.TryGetValue(token, out device))
			{
				return SendJson(call, Error("33", "Unknown device"));
			}
			if (permitted && !device.Users.Contains(account))
			{
				return SendJson(call, Error("34", "No permission for this device"));
			}
			return null;
		}

		private void KeepReport(Call call, Device device)
		{
			foreach (string field in deviceFields)
			{
				if (call[field] != null || field.StartsWith("Print") || field.StartsWith("Layer"))
				{
					device.Reported[field] = call[field];
				}
			}
			device.RemoteAddress = call.RemoteAddress;
		}

		// What a device reported last, with its name, for tests to read; null for an unknown token.
		public Dictionary<string, string> DeviceReport(string token)
		{
			lock (sync)
			{
				return token != null && devices.TryGetValue(token, out Device d) ? new Dictionary<string, string>(d.Reported) { ["Name"] = d.Name } : null;
			}
		}

		private string DeviceToken(Call call)
		{
			Account account = SessionAccount(call);
			if (account == null)
			{
				return SendJson(call, Error("32", "Unknown session"));
			}
			lock (sync)
			{
				var device = new Device() { Token = NewToken(), Name = call["PrinterName"], Make = call["PrinterMake"], Model = call["PrinterModel"] };
				device.Users.Add(account);
				KeepReport(call, device);
				devices[device.Token] = device;
				return SendJson(call, Success("DeviceToken", device.Token));
			}
		}

		// Gives the session's user the device (add-device-permission), or takes it away.
		private string ChangeDevicePermission(Call call, bool give)
		{
			lock (sync)
			{
				string error = FindDevice(call, out Account account, out Device device);
				if (error != null)
				{
					return error;
				}
				if (give)
				{
					device.Users.Add(account);
				}
				else
				{
					device.Users.Remove(account);
				}
				return SendJson(call, Success());
			}
		}

		private string UpdateDeviceStatus(Call call)
		{
			lock (sync)
			{
				string error = FindDevice(call, out Account account, out Device device, true);
				if (error != null)
				{
					return error;
				}
				KeepReport(call, device);
				device.LastStatus = DateTime.UtcNow;
				string image = call["PrintImageToken"] != null ? ", image " + call["PrintImageToken"] : "";
				string outcome = SendJson(call, Success());
				return string.Format("{0} ({1}: {2} {3}{4})", outcome, device.Name, call["Status"], call["Description"], image);
			}
		}

		private string DeviceList(Call call)
		{
			Account account = SessionAccount(call);
			if (account == null)
			{
				return SendJson(call, Error("32", "Unknown session"));
			}
			var list = new JArray();
			lock (sync)
			{
				foreach (Device device in devices.Values.Where(d => d.Users.Contains(account)))
				{
					bool listening = device.Reported.GetValueOrDefault("LocalPort") is string port && port != "-1";
					list.Add(new JObject()
					{
						["DeviceName"] = device.Name,
						["DeviceToken"] = device.Token,
						["DeviceStatus"] = device.Reported.GetValueOrDefault("Status"),
						["DeviceDisplayStatus"] = device.Online ? "Online" : "Offline",
						["DeviceIsOnline"] = device.Online ? "True" : "False",
						["ClientIsAvailable"] = device.Online && listening ? "True" : "False",
					});
				}
			}
			JObject answer = Success();
			answer["Devices"] = list;
			return SendJson(call, answer);
		}

		private string SendToken(Call call)
		{
			lock (sync)
			{
				string error = FindDevice(call, out Account account, out Device device, true);
				if (error != null)
				{
					return error;
				}
				Dictionary<string, string> r = device.Reported;
				// The sender and the device share a network when both reach this service from one address.
				string shared = device.RemoteAddress == call.RemoteAddress ? "True" : "False";
				return SendJson(call, Success("PackageToken", NewToken(),
					"LocalAddress", r.GetValueOrDefault("LocalAddress"), "LocalPort", r.GetValueOrDefault("LocalPort"),
					"PublicAddress", r.GetValueOrDefault("PublicAddress"), "PublicPort", r.GetValueOrDefault("PublicPort"),
					"RelayAddress", r.GetValueOrDefault("RelayAddress"), "RelayPort", r.GetValueOrDefault("RelayPort"),
					"PublicKey", r.GetValueOrDefault("PublicEncryptionKey"), "SharedNetwork", shared));
			}
		}

		private string ImageUploadUrl(Call call)
		{
			if (SessionAccount(call) == null)
			{
				return SendJson(call, Error("32", "Unknown session"));
			}
			string token = NewToken();
			lock (sync)
			{
				deviceImages[token] = null;
			}
			return SendJson(call, Success("UploadUrl", BaseUrl + "api/v1/device/image/" + token, "ImageToken", token));
		}

		// PUT or POST stores the image of an upload address (the body, or the first file of a
		// multipart body); GET gives it back.
		private string DeviceImage(Call call, string token)
		{
			lock (sync)
			{
				if (!deviceImages.TryGetValue(token, out byte[] image))
				{
					return NotFound(call, "no image address " + token);
				}
				if (call.Context.Request.HttpMethod == "GET")
				{
					if (image == null)
					{
						return NotFound(call, "nothing uploaded to " + token);
					}
					SendBytes(call, image, "image/jpeg");
					return "image " + token;
				}
				deviceImages[token] = call.Files.Count > 0 ? call.Files.Values.First() : call.Body;
				return SendJson(call, Success("ImageToken", token)) + " (" + deviceImages[token].Length + " bytes)";
			}
		}
	}
}
