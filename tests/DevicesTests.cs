/*
 * Tests for the cloud device features, run against the fixture's local services. SignIn creates an
 * account over HTTP, logs in through the form and, when asked, picks a printer and waits until its
 * device reports. The tests read those reports back through DeviceReport. They cover sending
 * items, receiving zip packages over TCP, failures when a device or the service cannot be reached,
 * and the sender's archive layout. The queue, the active printer and the session are shared
 * singletons, so the tests that sign in undo them with SignOutAndClear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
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
		/// <summary>
		/// The printer name must match an entry in Printer.LoadAll, which the tests search with
		/// Single.
		/// </summary>
		private const string PrinterName = "Example E1 (no port)";
		private readonly HostFixture host;

		public DevicesTests(HostFixture host)
		{
			this.host = host;
		}

		private static string Temp(string name, string text)
		{
			// Files go under the program's temp data folder. Directories are created first, so
			// names such as "package/good.stl" work, and existing files are overwritten.
			string path = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		private JObject Post(string path, params string[] pairs)
		{
			// Pairs alternate key and value: ("A","1","B","2") becomes {A:1, B:2}. An odd last
			// element is dropped, and a repeated key makes ToDictionary throw.
			var values = Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => pairs[2 * i], i => pairs[2 * i + 1]);
			// The call blocks on .Result. The reply must be JSON, or JObject.Parse throws.
			var answer = new HttpClient().PostAsync(host.Start.Services.BaseUrl + path, new StringContent(JsonConvert.SerializeObject(values))).Result;
			return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
		}

		private Dictionary<string, string> Report()
		{
			// The token is null when no printer is active. A null report becomes an empty
			// dictionary, so callers can use GetValueOrDefault without checks.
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
			Assert.True(Ui.WaitFor("(sign out)"));
			if (withPrinter)
			{
				Ui.Do("choose Printer = " + PrinterName);
				// The wait lasts until the device has sent a status, not just until login.
				Assert.True(HostStart.Pump(() => Report().GetValueOrDefault("Status") != null));
			}
		}

		private void SignOutAndClear()
		{
			// Windows, queue and printer are cleared before signing out. The wait for "(sign in)"
			// makes sure the next test starts logged out.
			Ui.CloseAllButMain();
			QueueData.Instance.RemoveAll();
			ActivePrinterProfile.Instance.ActivePrinter = null;
			Ui.Do("click (sign out)");
			Assert.True(Ui.WaitFor("(sign in)"));
		}

		[Fact]
		public void WithAPrinterTheDeviceRegistersAndReportsItsPrintAndBedImage()
		{
			SignIn(true);
			// The token on the active printer must equal the one stored on the saved printer
			// record.
			Assert.Equal(ActivePrinterProfile.Instance.ActivePrinter.DeviceToken, Printer.LoadAll().Single(p => p.Name == PrinterName).DeviceToken);
			Dictionary<string, string> report = Report();
			Assert.Equal((PrinterName, "127.0.0.1", CloudServicesListener.Instance.LocalPort.ToString()), (report["Name"], report["LocalAddress"], report["LocalPort"]));

			// The 120-s round, with the camera's last picture.
			string image = Temp("last_print.jpg", "jpeg");
			// Invoking the private method once runs one round without waiting 120 s.
			// PublishBedImage is set first so the image is included.
			PrinterSettings.Instance.Set("PublishBedImage", "true");
			typeof(CloudServicesPlugin).GetMethod("PublishImageAndSendPrintEvent", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(host.Start.Plugins.OfType<CloudServicesPlugin>().Single(), null);
			Assert.True(HostStart.Pump(() => Report().GetValueOrDefault("PrintImageToken") != null));
			// The image is fetched back by its token and must be the text written above.
			Assert.Equal("jpeg", new HttpClient().GetStringAsync(host.Start.Services.BaseUrl + "api/v1/device/image/" + Report()["PrintImageToken"]).Result);
			// The setting is reset to null before the print so later rounds leave the image out.
			PrinterSettings.Instance.Set("PublishBedImage", null);
			File.Delete(image);

			QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem("cube", Temp("cube.stl", "solid cube"))));
			Ui.Do("click Connect");
			Ui.Do("click Print");
			// The assignment inside the lambda keeps the report that met the condition, for the
			// next assert.
			Assert.True(HostStart.Pump(() => (report = Report()).GetValueOrDefault("LayerProgress") == "2"));
			Assert.Equal(("Printing", "cube", "10", "20"), (report["Status"], report["PrintName"], report["LayerTotal"], report["PrintPercent"]));
			Ui.Do("click Cancel Print");
			SignOutAndClear();
		}

		[Fact]
		public void SendingToThisDevicePutsTheItemsInTheQueue()
		{
			// Before sign-in, Send shows Login Required.
			Ui.Do("click Send");
			Assert.True(Ui.WaitFor("Login Required"));
			SignIn(true);
			QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem("part", Temp("part.stl", "solid part"))));
			Ui.Do("click Send");
			Assert.True(Ui.WaitFor(PrinterName + " (Online)"));
			Ui.Do("click " + PrinterName + " (Online)");
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("All done! Files have been sent."));
			// The queue holds the item added above plus the received copy, which comes second.
			Assert.True(HostStart.Pump(() => QueueData.Instance.Count == 2));
			PrintItemWrapper received = QueueData.Instance.Items[1];
			Assert.Equal(("part", ApplicationDataStorage.Instance.ApplicationLibraryDataPath, "solid part"),
				(received.Name, Path.GetDirectoryName(received.FileLocation), File.ReadAllText(received.FileLocation)));
			SignOutAndClear();
		}

		[Fact]
		public void APackageIsQueuedWithoutItsEntryOutsideAndNotAfterSignOut()
		{
			SignIn(false);
			// This file lies one folder above the package. The manifest's "../secret.stl" entry
			// points at it, and only "good" may be queued.
			Temp("secret.stl", "outside the package");
			Temp("package/good.stl", "solid good");
			string folder = Path.GetDirectoryName(Temp("package/manifest.json",
				"{'PackageActionRequest':'AddToQueue','PackageFiles':[{'Name':'secret','FileName':'../secret.stl'},{'Name':'good','FileName':'good.stl'}]}"));
			// The zip is written next to the folder. CreateFromDirectory throws if that zip
			// already exists.
			ZipFile.CreateFromDirectory(folder, folder + ".zip");
			void Deliver()
			{
				using (var client = new TcpClient("127.0.0.1", CloudServicesListener.Instance.LocalPort))
				{
					// The raw zip bytes go to the local listener port. Disposing the client closes
					// the connection after the write.
					client.GetStream().Write(File.ReadAllBytes(folder + ".zip"));
				}
			}
			Deliver();
			Assert.True(HostStart.Pump(() => QueueData.Instance.Count > 0));
			Assert.Equal(new[] { "good" }, QueueData.Instance.Items.Select(i => i.Name));
			SignOutAndClear();
			Deliver();
			// After sign-out, a second delivery must queue nothing. Pump returns false once its
			// one second runs out.
			Assert.False(HostStart.Pump(() => QueueData.Instance.Count > 0, 1));
		}

		[Fact]
		public void ADeviceThatIsNotListeningGivesTheFailureAndRetry()
		{
			SignIn(false);
			string session = AuthenticationData.Instance.Get("ActiveSessionKey");
			// Starting and stopping a listener on port 0 gives a port that nothing listens on
			// afterwards.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			probe.Stop();
			// "Gone" gets that dead port and is marked Connected, so it lists as online. "Asleep"
			// gets no status, so it lists as offline and is hidden until "Show unavailable
			// printers" is clicked.
			string token = (string)Post("api/v1/device/get-device-token", "SessionToken", session, "PrinterName", "Gone", "LocalAddress", "127.0.0.1",
				"LocalPort", ((IPEndPoint)probe.LocalEndpoint).Port.ToString(), "PublicPort", "-1")["DeviceToken"];
			Post("api/v1/device/update-device-status", "SessionToken", session, "DeviceToken", token, "Status", "Connected");
			Post("api/v1/device/get-device-token", "SessionToken", session, "PrinterName", "Asleep");

			Ui.Do("click Send");
			Assert.True(Ui.WaitFor("Gone (Online)"));
			Assert.DoesNotContain("Asleep", Screen.Show());
			Ui.Do("click Show unavailable printers");
			// Pressing Continue with no device selected gives the selection message.
			Ui.Do("click Continue");
			Assert.Contains("Asleep (Offline)", Screen.Show());
			Assert.Contains("Oops! Please select a device to continue.", Screen.Show());
			Ui.Do("click Gone (Online)");
			Ui.Do("click Continue");
			// Sending to "Gone" fails because nothing listens, and Retry is offered.
			Assert.True(Ui.WaitFor("Oops! Unable to send to printer. Please try again later."));
			Assert.Contains("[Retry]", Screen.Show());
			SignOutAndClear();
		}

		[Fact]
		public void WithNoClientTokenToBeHadTheDeviceListFailsAndTheDeviceTokenIsAskedAgain()
		{
			SignIn(false);
			Printer printer = Printer.LoadAll().Single(p => p.Name == PrinterName);
			// Clearing and saving the token makes the program ask for a new one.
			printer.DeviceToken = null;
			printer.Commit();
			// The requests read their service address once: before it is made unreachable for the client token.
			RuntimeHelpers.RunClassConstructor(typeof(CloudMonitorWebRequestBase).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(CloudSenderWebRequestBase).TypeHandle);
			// With no client token and the service address at port 1, every new request for a
			// client token fails.
			ApplicationSettings.Instance.set("ClientToken", null);
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, "http://127.0.0.1:1/");
			Ui.Do("click Send");
			Assert.True(Ui.WaitFor("Sorry! Unable to connect to server."), Screen.Show());
			Ui.CloseAllButMain();
			Ui.Do("choose Printer = " + PrinterName);
			// Choosing the printer while the service is unreachable gets no token; Pump only waits
			// one second.
			HostStart.Pump(() => false, 1);
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, host.Start.Services.BaseUrl);
			// Assigning the printer again after the address is restored makes the device token
			// request again. The test then waits for a report.
			ActivePrinterProfile.Instance.ActivePrinter = Printer.LoadAll().Single(p => p.Name == PrinterName);
			Assert.True(HostStart.Pump(() => Report().GetValueOrDefault("Status") != null), Screen.Show());
			SignOutAndClear();
		}

		[Fact]
		public void TheSenderZipsItemsAndManifestAtTheRoot()
		{
			var items = new[] { ("Cube", "cube.stl"), ("Ring", "ring.gcode") }.Select(i => new PrintItemWrapper(new PrintItem(i.Item1, Temp(i.Item2, "G28")))).ToList();
			// The constructor alone writes the archive to defaultArchivePathAndFileName.
			new CloudServicesSender(new PackageTokenResponse() { PackageToken = "tok" }, items);
			using (ZipArchive zip = ZipFile.OpenRead(CloudServicesSender.defaultArchivePathAndFileName))
			{
				// File names appear at the archive root with no folders, next to manifest.json.
				Assert.Equal(new[] { "cube.stl", "manifest.json", "ring.gcode" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
				var manifest = JsonConvert.DeserializeObject<CloudPackageManifest>(new StreamReader(zip.GetEntry("manifest.json").Open()).ReadToEnd());
				Assert.Equal(("AddToQueue", "tok"), (manifest.PackageActionRequest, manifest.PackageToken));
				// Each file's type is its extension, taken from the file name.
				Assert.Equal(new[] { "Cube cube.stl .stl", "Ring ring.gcode .gcode" }, manifest.PackageFiles.Select(f => f.Name + " " + f.FileName + " " + f.FileType));
			}
		}
	}
}
