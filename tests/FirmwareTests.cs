/*
 * Tests for the firmware update screen. They connect the sample printer and check the version it
 * shows, then update, revert or flash a chosen hex file. xunit creates a new instance for each
 * test. The constructor writes a custom hex file, and Dispose deletes it along with the board
 * flash file and the downloaded firmware folder. The tests expect each one to start from a board
 * on 1.0.0.
 */
using System;
using System.IO;
using Xunit;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin;
using ZenbeLio.MatterControl.PrinterCommunication;

namespace ZenbeLio.Tests
{
	[Collection("Host")]
	public class FirmwareTests : IDisposable
	{
		private readonly string customFirmware = Path.Combine(Path.GetTempPath(), "firmware-" + Guid.NewGuid().ToString("N") + ".hex");

		public FirmwareTests(HostFixture host)
		{
			// The test expects the board to report 9.9.9 after this file is flashed.
			File.WriteAllText(customFirmware, ":100000004649524D574152455F56455253494F4E0E\n:070010003A392E392E3900A8\n:00000001FF\n");
		}

		private static void See(string text)
		{
			// Waits up to 30 s. On failure, the screen dump is the message.
			Assert.True(Ui.WaitFor(text, 30), Screen.Show());
		}

		private static void Connect(string text)
		{
			Ui.Do("click Connect");
			See(text);
		}

		private void Change()
		{
			Ui.Do("click CHANGE");
			Ui.Do("type File Path = " + customFirmware);
			Ui.Do("click Open");
		}

		[Fact]
		public void UpdateRevertAndChangeFlashTheBoardThroughTheProgrammer()
		{
			// Updates are disabled until a printer is chosen.
			See("Firmware Updates (disabled)");
			Ui.Do("choose Printer = Example E1");
			Connect("1.0.0 (Update Available)");
			Ui.Do("click UPDATE");
			See("Firmware updated successfully. Please reconnect.");
			Connect("Firmware Version: 2.1.0");
			Ui.Do("click REVERT");
			See("Firmware restored successfully. Please reconnect.");
			Connect("1.0.0 (Update Available)");
			// CHANGE flashes the custom file, and the next connect shows its version.
			Change();
			See("Firmware updated successfully. Please reconnect.");
			Connect("9.9.9 (Update Available)");
		}

		[Fact]
		public void ABoardWithoutAPortCannotBeInitializedAndLeavesNoFileForTheNextUpdate()
		{
			Ui.Do("choose Printer = Example E1 (no port)");
			Change();
			See("Oops! Unable to initialize device.");
			// The failed init leaves the stored board version at 1.0.0.
			Assert.Equal("1.0.0", PrinterConnectionAndCommunication.ReadBoardFirmwareVersion());

			Ui.Do("choose Printer = Example E1");
			Connect("1.0.0 (Update Available)");
			Ui.Do("click UPDATE");
			See("Firmware updated successfully. Please reconnect.");
			Connect("Firmware Version: 2.1.0");
		}

		[Fact]
		public void AFileTheProgrammerRefusesIsReportedAsAnError()
		{
			// This overwrites the constructor's file with text the programmer rejects.
			File.WriteAllText(customFirmware, "not firmware\n");
			Ui.Do("choose Printer = Example E1");
			Change();
			See("is not an Intel HEX file");
			Connect("1.0.0 (Update Available)");
		}

		[Fact]
		public void AFailedDownloadIsReportedAndNotFlashed()
		{
			Ui.Do("choose Printer = Example E1");
			Connect("1.0.0 (Update Available)");
			// Appending ".gone" to the current URL makes the download fail.
			FirmwareUpdateInfo.Instance.Set("CurrentFirmwareUrl", FirmwareUpdateInfo.Instance.Get("CurrentFirmwareUrl") + ".gone");
			Ui.Do("click UPDATE");
			See("Oops! Unable to download firmware update.");
			Connect("1.0.0 (Update Available)");
		}

		public void Dispose()
		{
			ActivePrinterProfile.Instance.ActivePrinter = null;
			// Pumping for half a second with a condition that is never true just lets the UI loop
			// settle after the printer is cleared.
			HostStart.Pump(() => false, 0.5);
			File.Delete(customFirmware);
			File.Delete(PrinterConnectionAndCommunication.BoardFlashPath);
			string firmwareFolder = Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "firmware");
			if (Directory.Exists(firmwareFolder))
			{
				Directory.Delete(firmwareFolder, true);
			}
		}
	}
}
