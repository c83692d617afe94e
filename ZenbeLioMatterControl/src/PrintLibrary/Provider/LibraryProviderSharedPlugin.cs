/*
 * Decides whether the "Shared with Me" folder is shown, using the same logic as the purchased
 * plugin with the "sharedwithme" collection. It is hidden without an active session. Otherwise it
 * is shown when a throwaway probe provider loads valid items. Here shouldBeShown is static, so all
 * instances read and write one shared visibility value, and a probe from any instance changes it
 * for every instance.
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
	public class LibraryProviderSharedPlugin : LibraryProviderPlugin
	{
		static bool lastShouldBeShown = false;
		/// <summary>
		/// Static, unlike the purchased plugin, so the constructor resets this shared value from
		/// lastShouldBeShown for every instance.
		/// </summary>
		static bool shouldBeShown;

		public LibraryProviderSharedPlugin()
		{
			// remember the state
			shouldBeShown = lastShouldBeShown;

			this.CheckIfShouldBeShown();
		}

		public override LibraryProvider CreateLibraryProvider(LibraryProvider parentLibraryProvider, System.Action<LibraryProvider> setCurrentLibraryProvider)
		{
			return new LibraryProviderCloud(parentLibraryProvider, setCurrentLibraryProvider, "LibraryProviderSharedKey", null, "sharedwithme", "Shared with Me".Localize(), true);
		}

		/// <summary>
		/// Shows the folder immediately for all instances and keeps it visible until a probe finds
		/// no valid items.
		/// </summary>
		public override void ForceVisible()
		{
			shouldBeShown = true;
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
			// The probe provider exists only to raise DataReloaded once; its handler then disposes
			// it.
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
			if (validCollectionLoaded != shouldBeShown)
			{
				// Reloads only when the shared value changes. For example, with true cached and a
				// probe that finds no items, the value becomes false and the UI reloads once.
				shouldBeShown = validCollectionLoaded;
				ApplicationController.Instance.ReloadAll(null, null);
				lastShouldBeShown = shouldBeShown;
			}

			// Unsubscribing and disposing makes each probe a one-shot check.
			cloudLibraryProvider.DataReloaded -= new EventHandler(CloudLibraryProvider_DataReloaded);
			cloudLibraryProvider.Dispose();
		}

		public override string ProviderKey
		{
			get
			{
				return "LibraryProviderSharedKey";
			}
		}

		public override ImageBuffer GetFolderImage()
		{
			return StaticData.Instance.LoadIcon(Path.Combine("FileDialog", "shared_folder.png"));
		}
	}
}
