/*
 * Declares the data shapes for cloud library replies: collections with their child collections and
 * permission entries, digital items, search results and an item-retrieve reply. Each is a set of
 * plain settable properties. Only DigitalItemData computes anything: a local library path built
 * from its file key and extension.
 */
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.PrintLibrary.Provider;
using ZenbeLio.MatterControl.VersionManagement;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary
{
	public class ChildPermissionsData
	{
		/// <summary>
		/// Timestamps are kept as the raw strings from the reply; nothing here parses them.
		/// </summary>
		public string DateTimeCreated { get; set; }
		public DigitalItemData DigitalItem { get; set; }
		public enum PermissionTypesEnum { read, write, owner };
		public PermissionTypesEnum PermissionType { get; set; }
		private int PermissionCount { get; set; }
	}

	public class CollectionData
	{
		/// <summary>
		/// Both lists start empty, so a reply that leaves out either field still yields an empty
		/// list instead of null.
		/// </summary>
		public CollectionData()
		{
			ChildCollections = new List<CollectionReferenceData>();
			ChildPermissions = new List<ChildPermissionsData>();
		}
		public List<CollectionReferenceData> ChildCollections { get; set; }
		public List<ChildPermissionsData> ChildPermissions { get; set; }
		public string DateTimeCreated { get; set; }
		public string DateTimeModified { get; set; }
		public bool IsLocked { get; set; }
		public int ItemCount { get; set; }
		public string Key { get; set; }
		public string Name { get; set; }
		public CollectionReferenceData ParentCollection { get; set; }
	}

	public class CollectionReferenceData
	{
		public int ChildCollectionCount { get; set; }
		public string DateTimeCreated { get; set; }
		public string DateTimeModified { get; set; }
		public int ItemCount { get; set; }
		public string Key { get; set; }
		public string Name { get; set; }
	}

	public class DigitalItemData
	{
		public string DateTimeCreated { get; set; }
		public string Description { get; set; }
		public string DownloadLink { get; set; }
		public string FileExtension { get; set; }
		public string FileKey { get; set; }
		public int FileSizeBytes { get; set; }
		public string ItemType { get; set; }
		public string Key { get; set; }
		public string LicenseCode { get; set; }
		public string LicenseType { get; set; }
		public string Name { get; set; }
		public string ThumbnailUrl { get; set; }

		public string LibraryFilePath
		{
			get
			{
				// A missing extension is passed on as an empty string rather than null;
				// LibraryProviderCloud builds the path itself.
				return LibraryProviderCloud.GetLibraryItemPath(FileKey, FileExtension ?? "");
			}
		}
	}

	public class SearchQueryData
	{
		/// <summary>
		/// Starts with an empty result list, so a reply without results reads as zero matches
		/// rather than null.
		/// </summary>
		public SearchQueryData()
		{
			SearchResults = new List<ChildPermissionsData>();
		}

		public List<ChildPermissionsData> SearchResults { get; set; }
	}
}


namespace ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary
{
	public class DigitalItemRetrieveResponse
	{
		public string Status { get; set; }
		public DigitalItemData DigitalItem { get; set; }
	}
}
