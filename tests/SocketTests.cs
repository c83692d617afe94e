/*
 * Checks that device events and file transfers sent over the socket channel reach the connected
 * printer and its print queue, driving the application through UI commands and posting to the
 * host's test endpoints. Each test signs in the same generated user, connects the example printer
 * and uses the printer's device token to address its posts. Afterwards it empties the queue, drops
 * the active printer and signs out, so later tests in the Host collection start from the
 * signed-out screen with no printer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrinterCommunication;
using ZenbeLio.MatterControl.PrintQueue;
using States = ZenbeLio.MatterControl.PrinterCommunication.PrinterConnectionAndCommunication.CommunicationStates;

namespace ZenbeLio.Tests
{
	[Collection("Host")]
	public class SocketTests
	{
		// One user for both tests, so the printer's device is already that user's the second time.
		private static readonly string user = "sock" + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly HostFixture host;

		public SocketTests(HostFixture host)
		{
			this.host = host;
		}

		private JObject Post(string path, object values)
		{
			// Sends the values as a JSON body, blocks on both the post and the read, and parses
			// the answer as a JSON object, so a reply that is not JSON throws here.
			var answer = new HttpClient().PostAsync(host.Start.Services.BaseUrl + path, new StringContent(JsonConvert.SerializeObject(values))).Result;
			return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
		}

		// Signs in, chooses and connects the printer, and waits until its device token is on the socket's device channel.
		private string SignInWithPrinter()
		{
			// The answer is not checked, so a refusal on the second run for the already-created
			// user does not stop the test.
			Post("api/v1/client/user-create", new { UserName = user, UserEmail = user + "@example.com", UserPassword = "secret1" });
			Ui.Do("click (sign in)");
			Ui.Do("type Enter your username or email address = " + user);
			Ui.Do("type Enter your password = secret1");
			Ui.Do("click Login");
			Assert.True(Ui.WaitFor("(sign out)"));
			Ui.Do("choose Printer = Example E1");
			Ui.Do("click Connect");
			Assert.True(Ui.WaitFor("Printer state: Connected"));
			// The device token is set some time after the connection shows, so the method waits
			// for it; returning earlier would hand out null and the posts could not address the
			// device.
			Assert.True(HostStart.Pump(() => ActivePrinterProfile.Instance.ActivePrinter.DeviceToken != null, 20));
			return ActivePrinterProfile.Instance.ActivePrinter.DeviceToken;
		}

		private void SignOutAndClear()
		{
			// The queue is emptied before the printer is dropped and the user signs out.
			QueueData.Instance.RemoveAll();
			ActivePrinterProfile.Instance.ActivePrinter = null;
			Ui.Do("click (sign out)");
			Assert.True(Ui.WaitFor("(sign in)"));
		}

		// Posts until a client on the channel took it (Sent > 0); once only, as Pump asks its condition again.
		private bool SendOnce(string path, object values)
		{
			bool sent = false;
			// A missing "Sent" casts to null and compares false, so Pump retries. An answer of 0
			// also retries; once an answer of 1 arrives, the short-circuit keeps the flag true and
			// no further post goes out.
			return HostStart.Pump(() => sent = sent || (int?)Post(path, values)["Sent"] > 0, 20);
		}

		private static bool StateBecomes(States state)
		{
			return HostStart.Pump(() => PrinterConnectionAndCommunication.Instance.CommunicationState == state, 20);
		}

		[Fact]
		public void TheSocketClientConnectsAndPrintActionsActOnThePrinter()
		{
			string device = SignInWithPrinter();
			string part = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, "socket-cube.stl");
			// A solid with no facets is enough to give the queue an item that StartPrint can begin
			// printing.
			File.WriteAllText(part, "solid cube\nendsolid cube\n");
			QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem("socket-cube", part)));

			Func<string, bool> send = action => SendOnce("test/device-event", new { DeviceToken = device, EventType = "PrintAction", EventDescription = action });
			Assert.True(send("StartPrint"));
			Assert.True(StateBecomes(States.Printing));
			Assert.True(Ui.WaitFor("Printer state: Printing socket-cube"));
			// Because of the &&, the state is only awaited when the action was taken, giving the
			// order Printing, then Paused, then Connected.
			Assert.True(send("PausePrint") && StateBecomes(States.Paused));
			Assert.True(send("StopPrint") && StateBecomes(States.Connected));
			SignOutAndClear();
		}

		[Fact]
		public void AFileTransfersFilesReachTheQueue()
		{
			string device = SignInWithPrinter();
			// A fresh folder name for each run keeps files left by earlier runs out of the
			// transfer.
			string folder = Path.Combine(ApplicationDataStorage.Instance.ApplicationTempDataPath, "transfer-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "sent-a.stl"), "solid a\nendsolid a\n");
			File.WriteAllText(Path.Combine(folder, "sent-b.gcode"), "G28\n");
			var paths = new[] { Path.Combine(folder, "sent-a.stl"), Path.Combine(folder, "sent-b.gcode") };

			Assert.True(SendOnce("test/file-transfer", new { Paths = paths, DeviceToken = device }));
			Assert.True(HostStart.Pump(() => QueueData.Instance.Count == 2, 20));
			// Queue item names are the file names without extensions. They are sorted because the
			// order of arrival is not checked.
			Assert.Equal(new[] { "sent-a", "sent-b" }, QueueData.Instance.Items.Select(i => i.Name).OrderBy(n => n));
			// Waits for the queue row text in the window, so the test checks that the screen
			// updated and not only the queue data.
			Assert.True(Ui.WaitFor("sent-b ("));
			SignOutAndClear();
		}
	}
}
