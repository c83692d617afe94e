// Stand-in for the host application's start: the services stand-in, the main window, the plug-ins
// found and initialised as a host does, and the UI loop with its synchronization context.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.PluginSystem;
using ZenbeLio.MatterControl.PrintLibrary.Provider;
using ZenbeLio.Services;

namespace ZenbeLio.MatterControl
{
	/// <summary>Posts to the UI thread's idle queue, so background completions come back on the UI thread.</summary>
	public class UiSynchronizationContext : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object state)
		{
			UiThread.RunOnIdle(() => d(state));
		}

		public override SynchronizationContext CreateCopy()
		{
			return this;
		}
	}

	public class HostStart
	{
		public ServicesServer Services { get; private set; }

		public MainWindow MainWindow { get; private set; }

		public List<MatterControlPlugin> Plugins { get; private set; }

		public List<LibraryProviderPlugin> LibraryPlugins { get; private set; }

		/// <summary>Starts the services stand-in unless the setting names one, then the main window and the plug-ins.</summary>
		public static HostStart Start()
		{
			var start = new HostStart();
			// The socket channel's client blocks pool threads while it waits: with few cores the
			// background requests would wait many seconds for a thread.
			ThreadPool.SetMinThreads(32, 32);
			// The socket channel's long poll holds one connection; requests to the same server must not queue behind it.
			System.Net.ServicePointManager.DefaultConnectionLimit = 64;
			SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
			if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(ServiceAddress.SettingName)))
			{
				start.Services = ServicesServer.Start();
				Environment.SetEnvironmentVariable(ServiceAddress.SettingName, start.Services.BaseUrl);
			}
			FileDialog.OpenFileDialogHandler = MainWindow.ShowOpenFileDialog;
			StaticData.Instance.RootPath = Path.Combine(AppContext.BaseDirectory, "StaticData");

			List<Type> types = Directory.GetFiles(AppContext.BaseDirectory, "ZenbeLioMatterControl*.dll")
				.SelectMany(path => Assembly.LoadFrom(path).GetTypes())
				.Where(t => !t.IsAbstract).ToList();
			start.LibraryPlugins = types.Where(t => t.IsSubclassOf(typeof(LibraryProviderPlugin)))
				.Select(t => (LibraryProviderPlugin)Activator.CreateInstance(t)).ToList();
			start.MainWindow = new MainWindow(start.LibraryPlugins);
			start.Plugins = types.Where(t => t.IsSubclassOf(typeof(MatterControlPlugin)))
				.Select(t => (MatterControlPlugin)Activator.CreateInstance(t)).ToList();
			foreach (MatterControlPlugin plugin in start.Plugins)
			{
				plugin.Initialize(start.MainWindow);
			}
			start.MainWindow.Build();
			start.MainWindow.ShowAsSystemWindow();
			return start;
		}

		/// <summary>Runs what is due on the UI thread until the condition holds or the time is up.</summary>
		public static bool Pump(Func<bool> condition, double seconds = 30)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (true)
			{
				UiThread.InvokePendingActions();
				if (condition() || DateTime.Now > end)
				{
					return condition();
				}
				Thread.Sleep(10);
			}
		}

		public void Quit()
		{
			ApplicationController.Instance.OnApplicationClosed();
			MainWindow.Close();
			Services?.Stop();
		}
	}
}
