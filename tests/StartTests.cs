/*
 * Checks that starting the host created the expected plugins and library plugins, comparing their
 * type names sorted so load order does not matter. It also checks that the main screen shows the
 * sign-in and Image Converter buttons, and that choosing a printer turns on Firmware Updates.
 */
using System.Linq;
using Xunit;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;

namespace ZenbeLio.Tests
{
	[Collection("Host")]
	public class StartTests
	{
		private readonly HostFixture host;

		public StartTests(HostFixture host)
		{
			this.host = host;
		}

		[Fact]
		public void StartCreatesThePluginsAndTheMainWindowHoldsWhatTheyHookIn()
		{
			Assert.Equal(new[] { "AuthenticationPlugin", "CloudServicesPlugin", "MarlinFirmwareUpdatePlugin", "PictureCreatorPlugin" },
				host.Start.Plugins.Select(p => p.GetType().Name).OrderBy(n => n));
			Assert.Equal(new[] { "LibraryProviderCloudPlugin", "LibraryProviderPurchasedPlugin", "LibraryProviderSharedPlugin" },
				host.Start.LibraryPlugins.Select(p => p.GetType().Name).OrderBy(n => n));

			string screen = Screen.Show();
			Assert.Contains("[(sign in)]", screen);
			Assert.Contains("[Image Converter]", screen);

			Ui.Do("choose Printer = Example E1");
			Assert.True(Ui.WaitFor("Firmware Updates"));
			// The entry first appears disabled, so the test waits until the "(disabled)" mark is
			// gone and passes the screen dump as the failure message.
			Assert.True(HostStart.Pump(() => !Screen.Show().Contains("Firmware Updates (disabled)")), Screen.Show());
			// Clears the printer so later tests in the collection see none chosen.
			ActivePrinterProfile.Instance.ActivePrinter = null;
		}
	}
}
