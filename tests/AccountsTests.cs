/*
 * Drives the user-account flows through UI commands and checks what the screen shows: signing in,
 * creating an account, resetting a password, signing out, the status mark and a request sent
 * without a client token. All tests share one host fixture, so state carries from one test to the
 * next. Each test makes its own random user through NewUser, and most end by signing out or by
 * closing every window but the main one, so the next test starts from the same screen. Run sends
 * one web request and pumps until its RequestComplete fires, then returns its ErrorCode; NewUser
 * treats null as success.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using ZenbeLio.Agg;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one at a time and gives them the same HostFixture.
	/// These tests need that, because they change global settings, the service address environment
	/// variable and the log writer.
	/// </summary>
	[Collection("Host")]
	public class AccountsTests
	{
		/// <summary>
		/// The window title that Ui.Window looks up to tell whether the account form is open.
		/// </summary>
		private const string Form = "MatterControl: User Account";
		private readonly HostFixture host;

		public AccountsTests(HostFixture host)
		{
			this.host = host;
		}

		private static string NewUser(bool create = true)
		{
			string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Assert.True(!create || Run(new CreateAccountRequest(name, name + "@x.test", "pw1")) == null);
			return name;
		}

		private static string Run(AuthenticationWebRequestBase request)
		{
			// The handler is attached before Request so a completion raised during the call is
			// still seen. The test fails if Pump returns false.
			bool done = false;
			request.RequestComplete += (s, e) => done = true;
			request.Request();
			Assert.True(HostStart.Pump(() => done));
			return request.ErrorCode;
		}

		private static void Login(string name, string password, string expect)
		{
			Ui.Do("click (sign in)");
			Ui.Do("type Enter your username or email address = " + name);
			Ui.Do("type Enter your password = " + password);
			Ui.Do("click Login");
			Wait(expect);
		}

		private static void Wait(string text)
		{
			// The screen dump is the assert message, so a failed wait shows what was on screen.
			Assert.True(Ui.WaitFor(text), Screen.Show());
		}

		private static void SignOut()
		{
			Ui.Do("click (sign out)");
			// Signing out must both bring back the sign-in link and clear the stored session key.
			Assert.True(Ui.WaitFor("[(sign in)]") && AuthenticationData.Instance.get("ActiveSessionKey") == null);
		}

		[Fact]
		public void EmptyLoginShowsBothMessagesSendsNothingAndCancelCloses()
		{
			// The service log is captured so the test can check that no session request was sent
			// for the empty form. It is put back to the console before Cancel.
			var log = new StringWriter();
			host.Start.Services.Log = log;
			AuthenticationData.Instance.set("LastSessionUsername", null);
			AuthenticationFormWindow.Open();
			Wait("Log into my account");
			Ui.Do("click Login");
			// Exactly two blank-field messages are expected, one for the username and one for the
			// password.
			Assert.Equal(2, Regex.Matches(Screen.Show(), "! Oops! Field cannot be left blank").Count);
			Assert.DoesNotContain("request-session", log.ToString());
			host.Start.Services.Log = Console.Out;
			Ui.Do("click Cancel");
			Assert.Null(Ui.Window(Form));
			// Clicking the sign-in link again after Cancel must reopen the form window.
			Ui.Do("click (sign in)");
			Assert.NotNull(Ui.Window(Form));
			Ui.CloseAllButMain();
		}

		[Fact]
		public void SignInAfterAWrongPasswordShowsTheUserInTheMenuRow()
		{
			string name = NewUser();
			// A wrong password first shows the invalid message. The correct password in the same
			// form then signs in, shows the user's name in the menu row and closes the form.
			Login(name, "bad", "! Oops! Invalid");
			Login(name, "pw1", "[(sign out)]");
			Assert.Contains("[" + name + "]", Screen.Show());
			Assert.Null(Ui.Window(Form));
			SignOut();
		}

		[Fact]
		public void SignInWithNoServerReachableSaysSo()
		{
			ApplicationSettings.Instance.set("ClientToken", null);
			// The service address is pointed at a loopback port where no server is expected, so
			// the login must report that it cannot connect. The next line restores the fixture's
			// address.
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, "http://127.0.0.1:1/");
			Login("nobody", "pw", "! Sorry! Unable to connect");
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, host.Start.Services.BaseUrl);
			Ui.CloseAllButMain();
		}

		[Fact]
		public void CreateAnAccountThenTheLoginFormHasItsName()
		{
			// taken is registered and name is not. The form is checked in order: mismatched
			// passwords (a vs b), then the taken username, then success with the fresh name. After
			// that the login form must show the new name in its username field.
			string taken = NewUser();
			string name = NewUser(false);
			Ui.Do("click (sign in)");
			Ui.Do("click Create An Account");
			Ui.Do("type Enter a username = " + taken);
			Ui.Do("type Enter your email address = " + name + "@x.test");
			Ui.Do("type Enter your password = a");
			Ui.Do("type Confirm your Password = b");
			Ui.Do("click Create Account");
			Assert.Contains("! Uh oh! Passwords do not match", Screen.Show());
			Ui.Do("type Confirm your Password = a");
			Ui.Do("click Create Account");
			Wait("exists for that username");
			Ui.Do("type Enter a username = " + name);
			Ui.Do("click Create Account");
			Wait("Account created");
			Ui.Do("click Continue");
			Wait("{Enter your username or email address: " + name + "}");
			Ui.CloseAllButMain();
		}

		[Fact]
		public void ResetAForgottenPasswordWithTheCodeFromTheConsole()
		{
			string name = NewUser();
			var log = new StringWriter();
			host.Start.Services.Log = log;
			Ui.Do("click (sign in)");
			Ui.Do("click Forgot Password");
			Ui.Do("type Enter your email address = " + name + "@x.test");
			Ui.Do("click Reset Password");
			Wait("Update my password");
			host.Start.Services.Log = Console.Out;
			// The reset code is read from the service log: six digits after ": " on a line that
			// contains the user name, e.g. "...u3f9a0c12...: 482913" gives "482913". The code "x"
			// is entered first to see the invalid-code message.
			string code = Regex.Match(log.ToString(), name + ".*: (\\d{6})").Groups[1].Value;
			Ui.Do("type Enter reset code = x");
			Ui.Do("type Enter your new password = pw2");
			Ui.Do("type Confirm your new password = pw2");
			Ui.Do("click Change Password");
			Wait("! Sorry! Looks like that reset code is invalid");
			Ui.Do("type Enter reset code = " + code);
			Ui.Do("click Change Password");
			Wait("Password update complete");
			Ui.Do("click Continue");
			Login(name, "pw2", "[(sign out)]");
			SignOut();
		}

		[Fact]
		public void SignOutLeavesNoSessionForTheNextStart()
		{
			Login(NewUser(), "pw1", "[(sign out)]");
			// The session key is kept in authentication.json under the user data folder. Signing
			// out must remove it from the file, not only from memory.
			string file = Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "authentication.json");
			string token = AuthenticationData.Instance.get("ActiveSessionKey");
			Assert.Contains(token, File.ReadAllText(file));
			SignOut();
			Assert.DoesNotContain(token, File.ReadAllText(file));
		}

		[Fact]
		public void TheMarkFollowsTheCredentialsAndTheNameOpensTheDashboard()
		{
			string name = NewUser();
			Login(name, "pw1", "[(sign out)]");
			// The mark is the first grandchild of the widget named "Right Elements". Its child 0
			// is expected visible when the credentials are valid and its child 1 when they are
			// invalid.
			GuiWidget mark = GuiWidget.FindNamedWidgetRecursive(host.Start.MainWindow, "Right Elements").Children[0].Children[0];
			foreach (string invalid in new[] { "true", "false" })
			{
				UserSettings.Instance.set("CredentialsInvalid", invalid);
				// Raising CloudSyncStatusChanged makes the mark re-read CredentialsInvalid. Both
				// values are tried in turn.
				ApplicationController.Instance.CloudSyncStatusChanged.CallEvents(null, null);
				Assert.Equal(invalid == "false", mark.Children[0].Visible);
				Assert.Equal(invalid == "true", mark.Children[1].Visible);
			}
			// Console output is captured because the links opened by the two clicks are written
			// there. Together the clicks must log the devices page twice.
			TextWriter before = Console.Out, console = new StringWriter();
			Console.SetOut(console);
			Ui.Do("click " + name);
			Ui.Do("click Settings");
			Console.SetOut(before);
			Assert.Equal(2, Regex.Matches(console.ToString(), "Browser: http://sync.example/my/devices").Count);
			SignOut();
		}

		[Fact]
		public void ARequestWithNoClientTokenGetsOneFirst()
		{
			// With the client token cleared, a password reset must still finish with the error
			// code the test expects and leave a client token stored, so a token was fetched first.
			ApplicationSettings.Instance.set("ClientToken", null);
			Assert.Equal("51", Run(new PasswordResetRequest("nobody@x.test")));
			Assert.NotNull(ApplicationSettings.Instance.get("ClientToken"));
		}
	}
}
