/*
 * Registers the top-level cloud library folder. It returns a fixed provider key, creates a
 * LibraryProviderCloud named "Cloud Library" (localized), and loads its folder icon from
 * Icons/FileDialog.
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
	public class LibraryProviderCloudPlugin : LibraryProviderPlugin
	{
		public override string ProviderKey
		{
			get
			{
				return "LibraryProviderCloudKey";
			}
		}

		/// <summary>
		/// The purchased and shared plugins pass a collection name and true in these positions;
		/// this plugin passes null and false.
		/// </summary>
		public override LibraryProvider CreateLibraryProvider(LibraryProvider parentLibraryProvider, System.Action<LibraryProvider> setCurrentLibraryProvider)
		{
			return new LibraryProviderCloud(parentLibraryProvider, setCurrentLibraryProvider, "LibraryProviderCloudKey", null, null, "Cloud Library".Localize(), false);
		}

		public override ImageBuffer GetFolderImage()
		{
			// The image is filled by LoadImage, and an empty buffer is returned when nothing is
			// loaded into it.
			string folderIconPath = Path.Combine("Icons", "FileDialog",  "cloud_folder.png");
			ImageBuffer folderImageBuffer = new ImageBuffer();
			StaticData.Instance.LoadImage(folderIconPath, folderImageBuffer);
			return folderImageBuffer;
		}
	}
}
