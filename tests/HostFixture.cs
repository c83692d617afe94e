/*
 * Starts the program once for every test class in the "Host" collection, on a fresh data folder,
 * and quits it at the end. The assembly attribute turns off parallel tests, since all tests share
 * one program and its singletons. Ui wraps screen commands, waits for screen text and closes extra
 * windows.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeLio.Tests
{
	/// <summary>The program started once for all tests, as the start command does, on a data folder of its own.</summary>
	public class HostFixture : IDisposable
	{
		public HostFixture()
		{
			// A unique folder under the system temp path keeps each run's data apart.
			Environment.SetEnvironmentVariable(ApplicationDataStorage.DataFolderSetting, Path.Combine(Path.GetTempPath(), "zenbelio-tests-" + Guid.NewGuid().ToString("N")));
			// Clearing the address keeps a value left in the environment from redirecting the
			// program.
			Environment.SetEnvironmentVariable(ServiceAddress.SettingName, null);
			Start = HostStart.Start();
		}

		public HostStart Start { get; private set; }

		public void Dispose()
		{
			Start.Quit();
		}
	}

	[CollectionDefinition("Host")]
	public class HostCollection : ICollectionFixture<HostFixture>
	{
	}

	public static class Ui
	{
		/// <summary>Runs a screen command and lets the UI loop settle.</summary>
		public static string Do(string command)
		{
			return Screen.Execute(command);
		}

		public static bool WaitFor(string text, double seconds = 30)
		{
			// Returns true as soon as the text appears, or false after the given seconds.
			return HostStart.Pump(() => Screen.Show().Contains(text), seconds);
		}

		public static SystemWindow Window(string title)
		{
			return SystemWindow.OpenWindows.LastOrDefault(w => w.Title == title);
		}

		public static void CloseAllButMain()
		{
			// Every open window except the main one is closed.
			foreach (SystemWindow window in SystemWindow.OpenWindows.Where(w => !(w is MainWindow)))
			{
				window.Close();
			}
			HostStart.Pump(() => false, 0.2);
		}
	}
}
