/*
 * Tests for the cloud library, run through the UI against the fixture's services. SignUpAndIn
 * creates a fresh account through the form and logs in, so tests do not see each other's items.
 * OpenCloudLibrary and AddFile then reach the state each test checks. The tests cover folders,
 * search, rename, removal, queueing, sharing by email and code, upload failures and the Purchased
 * collection. The tests that sign in sign out at the end.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins.CloudServices;
using ZenbeLio.MatterControl.PrintLibrary.Provider;
using ZenbeLio.MatterControl.PrintQueue;

namespace ZenbeLio.Tests
{
	[Collection("Host")]
	public class LibraryTests
	{
		private readonly HostFixture host;

		public LibraryTests(HostFixture host)
		{
			this.host = host;
		}

		private static string SignUpAndIn(string name = null)
		{
			// With no name given, the user is "lib" plus 8 hex characters.
			name = name ?? "lib" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Ui.Do("click (sign in)");
			Ui.Do("click Create An Account");
			Ui.Do("type Enter a username = " + name);
			Ui.Do("type Enter your email address = " + name + "@example.com");
			Ui.Do("type Enter your password = secret12");
			Ui.Do("type Confirm your Password = secret12");
			Ui.Do("click Create Account");
			Assert.True(Ui.WaitFor("[Continue]"), Screen.Show());
			Ui.Do("click Continue");
			Ui.Do("type Enter your username or email address = " + name);
			Ui.Do("type Enter your password = secret12");
			Ui.Do("click Login");
			// The username in brackets appears once the login is done.
			Assert.True(Ui.WaitFor("[" + name + "]"), Screen.Show());
			return name;
		}

		private static void SignOut()
		{
			Ui.CloseAllButMain();
			Ui.Do("click (sign out)");
			Assert.True(Ui.WaitFor("[(sign in)]"));
		}

		private static void OpenCloudLibrary()
		{
			// Up is clicked before opening, so the library opens at its top level. "GB used" shows
			// once the listing has loaded.
			Ui.Do("click Up");
			Ui.Do("click Open Cloud Library");
			Assert.True(Ui.WaitFor("GB used"), Screen.Show());
		}

		// Uploads a new file of that name to the open library and waits for it to be listed.
		private static void AddFile(string name, string text)
		{
			// The file is called name.gcode so the listed item is "item name". A later call with
			// the same name overwrites it.
			string path = Path.Combine(Path.GetTempPath(), name + ".gcode");
			File.WriteAllText(path, text);
			Ui.Do("click Add File to Library");
			Ui.Do("type File Path = " + path);
			Ui.Do("click Open");
			Assert.True(Ui.WaitFor("item " + name), Screen.Show());
		}

		private static string ShareCode(string name)
		{
			Ui.CloseAllButMain();
			Ui.Do("click Share " + name);
			Assert.True(Ui.WaitFor("Library - Share Options"));
			Ui.Do("click Generate Share Code (read-only)");
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Your Share Code:"), Screen.Show());
			// The regex wants braces around a label, then a colon, a space and 8 uppercase hex
			// digits. For example, "{Code: 0A1B2C3D}" gives "0A1B2C3D". With no match the group is
			// an empty string.
			string code = Regex.Match(Screen.Show(), @"\{[^{}:]*: ([0-9A-F]{8})\}").Groups[1].Value;
			Ui.CloseAllButMain();
			return code;
		}

		[Fact]
		public void CloudLibraryFoldersItemsSearchAndQueue()
		{
			Ui.Do("click Open Cloud Library");
			// When signed out, the button opens the account window instead.
			Assert.NotNull(Ui.Window("MatterControl: User Account"));
			Assert.True(Ui.WaitFor("[Open Cloud Library]"), Screen.Show());
			Ui.CloseAllButMain();

			SignUpAndIn();
			OpenCloudLibrary();
			AddFile("cube", "G1 X1");
			AddFile("wheel", "G1 X5");
			Assert.True(Ui.WaitFor("/api/1/client/thumbnail/"), Screen.Show());
			// The name is typed before New Folder is clicked, which creates the folder.
			Ui.Do("type Name = Parts");
			Ui.Do("click New Folder");
			OpenCloudLibrary();
			Ui.Do("click Open Parts");
			Assert.True(Ui.WaitFor("Library: Parts") && Ui.WaitFor("GB used"), Screen.Show());
			Ui.Do("click Up");
			Assert.True(Ui.WaitFor("folder Parts"));

			Ui.Do("type Search = cub");
			Ui.Do("enter Search");
			// Searching "cub" hides folder Parts but keeps cube.
			Assert.True(HostStart.Pump(() => !Screen.Show().Contains("folder Parts")), Screen.Show());
			Assert.Contains("item cube", Screen.Show());
			Ui.Do("type Search = whe");
			Ui.Do("enter Search");
			Assert.True(HostStart.Pump(() => !Screen.Show().Contains("item cube")), Screen.Show());
			Ui.Do("click Remove wheel");
			Assert.True(HostStart.Pump(() => !Screen.Show().Contains("item wheel")), Screen.Show());

			OpenCloudLibrary();
			Ui.Do("type Name = Bits");
			Ui.Do("click Rename Parts");
			Assert.True(Ui.WaitFor("folder Bits"), Screen.Show());
			Ui.Do("type Name = ball");
			Ui.Do("click Rename cube");
			Assert.True(Ui.WaitFor("item ball"), Screen.Show());
			// The local cloud cache is emptied, so Add to Queue must fetch the file again. The "G1
			// X1" content proves it is the renamed cube.
			Directory.GetFiles(Path.Combine(ApplicationDataStorage.Instance.ApplicationLibraryDataPath, "CloudData")).ToList().ForEach(File.Delete);
			Ui.Do("click Add ball to Queue");
			Assert.True(HostStart.Pump(() => QueueData.Instance.Items.Count == 1), Screen.Show());
			Assert.Equal("G1 X1", File.ReadAllText(QueueData.Instance.Items[0].FileLocation));
			QueueData.Instance.RemoveAll();

			OpenCloudLibrary();
			Assert.True(Ui.WaitFor("folder Bits") && Ui.WaitFor("item ball"), Screen.Show());
			Ui.Do("click Remove Bits");
			Ui.Do("click Remove ball");
			OpenCloudLibrary();
			Assert.DoesNotContain("folder Bits", Screen.Show());
			Assert.DoesNotContain("item ball", Screen.Show());
			SignOut();
		}

		[Fact]
		public void ShareInvitesByEmailAndTheInvitedAccountSeesSharedWithMe()
		{
			SignUpAndIn();
			OpenCloudLibrary();
			AddFile("gear", "G1 X2");
			Ui.Do("click Share gear");
			Assert.True(Ui.WaitFor("Library - Share Options"));
			// An address with no "@" is rejected before any request is made.
			Ui.Do("type Email address = someone-at-example");
			Ui.Do("click Continue");
			Assert.Contains("Sorry, this does not look like a valid email address", Screen.Show());
			string invited = "lib" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Ui.Do("type Email address = " + invited + "@example.com");
			// The requests read their service address once: before it is made unreachable for the client token.
			RuntimeHelpers.RunClassConstructor(typeof(CloudShareWebRequestBase).TypeHandle);
			// A null client token and an unreachable service address make the invite fail. Once
			// the address is restored, the second Continue succeeds.
			ApplicationSettings.Instance.set("ClientToken", null);
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, "http://127.0.0.1:1/");
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Sorry! Unable to connect to server."), Screen.Show());
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, host.Start.Services.BaseUrl);
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Your invite has been sent!"), Screen.Show());
			Assert.Matches("^[0-9A-F]{8}$", ShareCode("gear"));
			SignOut();

			// The invited address was used only as text. Signing up under that name is what makes
			// Shared with Me appear.
			SignUpAndIn(invited);
			Assert.True(Ui.WaitFor("[Open Shared with Me]"), Screen.Show());
			Ui.Do("click Open Shared with Me");
			Assert.True(Ui.WaitFor("item gear"), Screen.Show());
			SignOut();
			// Shared with Me disappears with the sign-out.
			Assert.DoesNotContain("Shared with Me", Screen.Show());
		}

		[Fact]
		public void ShareCodeIsRedeemedIntoSharedWithMeAndAWrongCodeIsRefused()
		{
			Ui.Do("click Enter Share Code");
			// Entering a share code needs a login.
			Assert.NotNull(Ui.Window("Login Required"));
			Ui.CloseAllButMain();

			SignUpAndIn();
			OpenCloudLibrary();
			AddFile("bolt", "G1 X3");
			string code = ShareCode("bolt");
			SignOut();

			SignUpAndIn();
			Assert.DoesNotContain("Shared with Me", Screen.Show());
			Ui.Do("click Enter Share Code");
			// The redeem fails while the service address is unreachable, and works again once it
			// is restored.
			ApplicationSettings.Instance.set("ClientToken", null);
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, "http://127.0.0.1:1/");
			Ui.Do("type = " + code);
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Sorry! Unable to connect to server."), Screen.Show());
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, host.Start.Services.BaseUrl);
			// A code of the wrong form is refused.
			Ui.Do("type = WRONG1");
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Oops! Invalid code."), Screen.Show());
			Ui.Do("type = " + code);
			Ui.Do("click Continue");
			Assert.True(Ui.WaitFor("Your code has been redeemed."), Screen.Show());
			Assert.True(Ui.WaitFor("[Open Shared with Me]"), Screen.Show());
			Assert.DoesNotContain("Open Purchased", Screen.Show());
			Ui.Do("click Done");
			// After Done, the screen is expected to show "Library: Purchased".
			Assert.True(Ui.WaitFor("Library: Purchased"), Screen.Show());
			SignOut();
		}

		[Fact]
		public void AnUploadIsReportedFailedWhenTheServerRefusesItOrNoClientTokenComes()
		{
			string path = Path.Combine(Path.GetTempPath(), "refused.gcode");
			File.WriteAllText(path, "G1 X6");
			// Each call uploads to a path the server does not serve. The event that fires sets the
			// outcome, and Pump waits up to 5 s. The result is null if neither event fires in
			// time.
			string Upload()
			{
				string outcome = null;
				var upload = new LibraryFileUpload(path, host.Start.Services.BaseUrl + "no/such/upload", new string[0]);
				upload.RequestSucceeded += (s, e) => outcome = "succeeded";
				upload.RequestFailed += (s, e) => outcome = "failed";
				upload.Request();
				HostStart.Pump(() => outcome != null, 5);
				return outcome;
			}
			Assert.Equal("failed", Upload());
			// A second failure path: no client token and an unreachable address.
			ApplicationSettings.Instance.set("ClientToken", null);
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, "http://127.0.0.1:1/");
			Assert.Equal("failed", Upload());
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, host.Start.Services.BaseUrl);
		}

		[Fact]
		public void PurchasedShowsOnlyWhenItHoldsWhatTheStoreSold()
		{
			string name = SignUpAndIn();
			OpenCloudLibrary();
			AddFile("widget", "G1 X4");
			Assert.DoesNotContain("Open Purchased", Screen.Show());

			// The store stand-in sells nothing: test code alone puts the user's item into Purchased.
			BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
			object server = host.Start.Services;
			Type type = server.GetType();
			// The account is found by UserName, and then the one item it owns. Single throws if
			// there are none or several.
			object account = ((IEnumerable)type.GetField("accounts", flags).GetValue(server)).Cast<object>()
				.Single(a => (string)a.GetType().GetField("UserName").GetValue(a) == name);
			object item = ((IDictionary)type.GetField("items", flags).GetValue(server)).Values.Cast<object>()
				.Single(i => i.GetType().GetField("Owner").GetValue(i) == account);
			// A Holding with read permission for that item is added to the account's "purchased"
			// collection.
			object holding = Activator.CreateInstance(type.GetNestedType("Holding", flags));
			holding.GetType().GetField("Item").SetValue(holding, item);
			holding.GetType().GetField("PermissionType").SetValue(holding, "read");
			object purchased = type.GetMethod("SpecialCollection", flags).Invoke(server, new[] { account, "purchased" });
			((IList)purchased.GetType().GetField("Items").GetValue(purchased)).Add(holding);

			SignOut();
			// The test logs in again so the collections are listed afresh and Purchased appears.
			Ui.Do("click (sign in)");
			Ui.Do("type Enter your username or email address = " + name);
			Ui.Do("type Enter your password = secret12");
			Ui.Do("click Login");
			Assert.True(Ui.WaitFor("[Open Purchased]"), Screen.Show());
			Ui.Do("click Open Purchased");
			Assert.True(Ui.WaitFor("item widget"), Screen.Show());
			SignOut();
			// The Purchased entry goes away after sign-out.
			Assert.DoesNotContain("Purchased", Screen.Show());
		}
	}
}
