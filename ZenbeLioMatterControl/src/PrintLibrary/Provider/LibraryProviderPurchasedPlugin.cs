/*
 * Decides whether the "Purchased" folder is shown. It is hidden whenever there is no active
 * session. Otherwise visibility follows whether a throwaway LibraryProviderCloud for "purchased"
 * loads valid items. Each instance starts from the last known result and then runs its own probe,
 * and the probe's reload handler updates the state, reloads the UI only on a change, and disposes
 * the probe.
 */
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.PrintLibrary.Provider;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.VersionManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace ZenbeLio.MatterControl.PrintLibrary.Provider
{
	public class LibraryProviderPurchasedPlugin : LibraryProviderPlugin
	{
		/// <summary>
		/// Static, so the result of an earlier probe carries over to new plugin instances; the
		/// instance field starts from this value.
		/// </summary>
		static bool lastShouldBeShown = false;
		bool shouldBeShown;

		public LibraryProviderPurchasedPlugin()
		{
			// remember the state
			shouldBeShown = lastShouldBeShown;

			CheckIfShouldBeShown();
		}

		public override LibraryProvider CreateLibraryProvider(LibraryProvider parentLibraryProvider, System.Action<LibraryProvider> setCurrentLibraryProvider)
		{
			return new LibraryProviderCloud(parentLibraryProvider, setCurrentLibraryProvider, "LibraryProviderPurchasedKey", null, "purchased", "Purchased".Localize(), true);
		}

		/// <summary>
		/// Shows the folder right away for this instance and for later instances, whatever the
		/// probe finds.
		/// </summary>
		public override void ForceVisible()
		{
			this.shouldBeShown = true;
			lastShouldBeShown = true;
			ApplicationController.Instance.ReloadAll(null, null);
		}

		public override bool ShouldBeShown()
		{
			if (AuthenticationData.Instance.Get("ActiveSessionKey") == null)
			{
				return false;
			}

			return shouldBeShown;
		}

		void CheckIfShouldBeShown()
		{
			// The provider is created with no parent or callback, only to observe its reload.
			CreateLibraryProvider(null, null).DataReloaded += new EventHandler(CloudLibraryProvider_DataReloaded);
		}

		void CloudLibraryProvider_DataReloaded(object sender, System.EventArgs e)
		{
			bool validCollectionLoaded = false;
			LibraryProviderCloud cloudLibraryProvider = sender as LibraryProviderCloud;
			if (cloudLibraryProvider.HasValidItems)
			{
				validCollectionLoaded = true;
			}

			// we changed state
			if (validCollectionLoaded != this.shouldBeShown)
			{
				// The UI reloads only when the result flips. A cached false followed by found
				// items gives true and one reload; finding items again later triggers no reload.
				shouldBeShown = validCollectionLoaded;
				ApplicationController.Instance.ReloadAll(null, null);
				lastShouldBeShown = this.shouldBeShown;
			}

			// The handler runs once: it unsubscribes and disposes the probe provider.
			cloudLibraryProvider.DataReloaded -= new EventHandler(CloudLibraryProvider_DataReloaded);
			cloudLibraryProvider.Dispose();
		}

		public override string ProviderKey
		{
			get
			{
				return "LibraryProviderPurchasedKey";
			}
		}

		public override ImageBuffer GetFolderImage()
		{
			return StaticData.Instance.LoadIcon(Path.Combine("FileDialog",  "purchased_folder.png"));
		}
	}
}
