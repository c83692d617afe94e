using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.Plugins.CloudServices;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.SlicerConfiguration;

namespace ZenbeLio.Tests
{
	[Collection("Host")]
	public class DevicesTests
	{
		private const string PrinterName = "Example E1 (no port)";
		private readonly HostFixture host;

		public DevicesTests(HostFixture host)
		{
			this.host = host;
		}

		private static string Temp(string name, string text)
		{
			string path = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, name);
			File.WriteAllText(path, text);
			return path;
		}

		private JObject Post(string path, params string[] pairs)
		{
			var values = new JObject();
			for (int i = 0; i < pairs.Length; i += 2)
			{
				values[pairs[i]] = pairs[i + 1];
			}
			using (var client = new HttpClient())
			{
				return JObject.Parse(client.PostAsync(host.Start.Services.BaseUrl + path, new StringContent(values.ToString())).Result.Content.ReadAsStringAsync().Result);
			}
		}

		private Dictionary<string, string> Report()
		{
			return host.Start.Services.DeviceReport(ActivePrinterProfile.Instance.ActivePrinter?.DeviceToken) ?? new Dictionary<string, string>();
		}

		// A new user signs in through the login form; with the printer chosen, until its device reports.
		private void SignIn(bool withPrinter)
		{
			string user = "dev" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Post("api/v1/client/user-create", "UserName", user, "UserEmail", user + "@example.com", "UserPassword", "secret1");
			Ui.Do("click (sign in)");
			Ui.Do("type Enter your username or email address = " + user);
			Ui.Do("type Enter your password = secret1");
			Ui.Do("click Login");
			Assert.True(Ui.WaitFor("(sign out)"), Screen.Show());
			if (withPrinter)
			{
				Ui.Do("choose Printer = " + PrinterName);
				Assert.True(HostStart.Pump(() => Report().GetValueOrDefault("Status") != null), Screen.Show());
			}
		}

		private void SignOutAndClear()
		{
			Ui.CloseAllButMain();
			QueueData.Instance.RemoveAll();
			ActivePrinterProfile.Instance.ActivePrinter = null;
			Ui.Do("click (sign out)");
			Assert.True(Ui.WaitFor("(sign in)"));
		}

		[Fact]
		public void SignedInWithAPrinterTheDeviceRegistersAndReportsItsPrint()
		{
			SignIn(true);
			Assert.Equal(ActivePrinterProfile.Instance.ActivePrinter.DeviceToken, Printer.LoadAll().Single(p => p.Name == PrinterName).DeviceToken);
			Dictionary<string, string> report = Report();
			Assert.Equal((PrinterName, "127.0.0.1", CloudServicesListener.Instance.LocalPort.ToString()), (report["Name"], report["LocalAddress"], report["LocalPort"]));

			QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem("cube", Temp("cube.stl", "solid cube"))));
			Ui.Do("click Connect");
			Ui.Do("click Print");
			Assert.True(HostStart.Pump(() => (report = Report()).GetValueOrDefault("LayerProgress") == "2"), string.Join(", ", report));
			Assert.Equal(("Printing", "cube", "10", "20"), (report["Status"], report["PrintName"], report["LayerTotal"], report["PrintPercent"]));
			Ui.Do("click Cancel Print");
			SignOutAndClear();
		}

		[Fact]
		public void SendingToThisDevicePutsTheItemsInTheQueue()
		{
			Ui.Do("click Send");
			Assert.True(Ui.WaitFor("Login Required"));
			Ui.CloseAllButMain();
			SignIn(true);
			QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem("part", Temp("part.stl", "solid part"))));
			Ui.Do("click Send");
			Assert.True(Ui.WaitFor(PrinterName + " (Online)"), Screen.Show());
			Ui.Do("click " + PrinterName + " (Online)");
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("All done! Files have been sent."), Screen.Show());
			Assert.True(HostStart.Pump(() => QueueData.Instance.Count == 2));
			PrintItemWrapper received = QueueData.Instance.Items[1];
			Assert.Equal("part", received.Name);
			Assert.StartsWith(ApplicationDataStorage.Instance.ApplicationLibraryDataPath, received.FileLocation);
			Assert.Equal("solid part", File.ReadAllText(received.FileLocation));
			SignOutAndClear();
		}

		[Fact]
		public void AReceivedPackageIsQueuedWithoutItsEntryOutsideAndNothingAfterSignOut()
		{
			SignIn(false);
			Temp("secret.stl", "outside the package");
			var zip = new MemoryStream();
			using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			{
				foreach (var (name, text) in new[] { ("good.stl", "solid good"), ("manifest.json",
					"{'PackageActionRequest':'AddToQueue','PackageFiles':[{'Name':'secret','FileName':'../secret.stl'},{'Name':'good','FileName':'good.stl'}]}") })
				{
					using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
					{
						writer.Write(text);
					}
				}
			}
			Func<bool> deliver = () =>
			{
				using (var client = new TcpClient("127.0.0.1", CloudServicesListener.Instance.LocalPort))
				{
					client.GetStream().Write(zip.ToArray());
				}
				return true;
			};
			Assert.True(deliver());
			Assert.True(HostStart.Pump(() => QueueData.Instance.Count > 0));
			Assert.Equal(new[] { "good" }, QueueData.Instance.Items.Select(i => i.Name));
			SignOutAndClear();
			Assert.True(deliver());
			Assert.False(HostStart.Pump(() => QueueData.Instance.Count > 0, 1));
		}

		[Fact]
		public void ADeviceThatIsNotListeningGivesTheFailureAndRetry()
		{
			SignIn(false);
			string session = AuthenticationData.Instance.Get("ActiveSessionKey");
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
			probe.Stop();
			string token = (string)Post("api/v1/device/get-device-token", "SessionToken", session, "PrinterName", "Gone", "LocalAddress", "127.0.0.1", "LocalPort", port, "PublicPort", "-1")["DeviceToken"];
			Post("api/v1/device/update-device-status", "SessionToken", session, "DeviceToken", token, "Status", "Connected");
			Post("api/v1/device/get-device-token", "SessionToken", session, "PrinterName", "Asleep");

			Ui.Do("click Send");
			Assert.True(Ui.WaitFor("Gone (Online)"), Screen.Show());
			Assert.DoesNotContain("Asleep", Screen.Show());
			Ui.Do("click Show unavailable printers");
			Assert.Contains("Asleep (Offline)", Screen.Show());
			Ui.Do("click Continue");
			Assert.Contains("Oops! Please select a device to continue.", Screen.Show());
			Ui.Do("click Gone (Online)");
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Oops! Unable to send to printer. Please try again later."), Screen.Show());
			Assert.Contains("[Retry]", Screen.Show());
			SignOutAndClear();
		}

		[Fact]
		public void AStatusRoundUploadsTheBedImageAndReportsItsToken()
		{
			SignIn(true);
			byte[] image = { 0xFF, 0xD8, 1, 2, 3 };
			string path = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, "last_print.jpg");
			File.WriteAllBytes(path, image);
			PrinterSettings.Instance.Set("PublishBedImage", "true");
			// The round the plug-in runs every 120 s.
			typeof(CloudServicesPlugin).GetMethod("PublishImageAndSendPrintEvent", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(host.Start.Plugins.OfType<CloudServicesPlugin>().Single(), null);
			Assert.True(HostStart.Pump(() => Report().GetValueOrDefault("PrintImageToken") != null));
			using (var client = new HttpClient())
			{
				Assert.Equal(image, client.GetByteArrayAsync(host.Start.Services.BaseUrl + "api/v1/device/image/" + Report()["PrintImageToken"]).Result);
			}
			File.Delete(path);
			PrinterSettings.Instance.Set("PublishBedImage", null);
			SignOutAndClear();
		}

		[Fact]
		public void TheSenderPacksEachItemAndAManifestNamingItAtTheZipRoot()
		{
			var items = new List<PrintItemWrapper>
			{
				new PrintItemWrapper(new PrintItem("Cube", Temp("cube.stl", "solid cube"))),
				new PrintItemWrapper(new PrintItem("Ring", Temp("ring.gcode", "G28"))),
			};
			new CloudServicesSender(new PackageTokenResponse() { PackageToken = "tok" }, items);
			using (ZipArchive zip = ZipFile.OpenRead(CloudServicesSender.defaultArchivePathAndFileName))
			{
				Assert.Equal(new[] { "cube.stl", "manifest.json", "ring.gcode" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
				Assert.Equal("G28", new StreamReader(zip.GetEntry("ring.gcode").Open()).ReadToEnd());
				var manifest = JsonConvert.DeserializeObject<CloudPackageManifest>(new StreamReader(zip.GetEntry("manifest.json").Open()).ReadToEnd());
				Assert.Equal(("AddToQueue", "tok"), (manifest.PackageActionRequest, manifest.PackageToken));
				Assert.Equal(new[] { "Cube cube.stl .stl", "Ring ring.gcode .gcode" }, manifest.PackageFiles.Select(f => f.Name + " " + f.FileName + " " + f.FileType));
			}
		}
	}
}
