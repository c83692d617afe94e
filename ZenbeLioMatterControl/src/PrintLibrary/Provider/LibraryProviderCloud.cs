/*
 * Presents one collection of a cloud library as a library provider. It fetches collection data
 * through web requests into libraryData and exposes child collections and items to the library UI
 * by index. Item indexes first run through ChildPermissions, which holds the collection's items or
 * the search results when a keyword filter is set, and then continue into a static per-collection
 * list of items still uploading. Editing operations send a web request and then change the local
 * copy themselves and raise OnDataReloaded; they do not rebuild it from the response. Item files
 * are downloaded on demand into a local cache folder and sent back in two steps: first an upload
 * token is requested, then the file is posted. Socket notices, sync-status changes and file-change
 * events trigger refetches or uploads, and Dispose detaches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CloudServices.Socketeer;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.Plugins.CloudServices;
using ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.VersionManagement;
using Newtonsoft.Json;

namespace ZenbeLio.MatterControl.PrintLibrary.Provider
{
	public class LibraryProviderCloud : LibraryProvider
	{
		/// <summary>
		/// The download and API bases are built from DfsRootUrl by static field initializers in
		/// declaration order, so they capture its mapped value once when the type initializes.
		/// </summary>
		internal static string DfsRootUrl = ServiceAddress.Map("https://cloud-library.example/");
		private static string DfsDownloadBaseUrl = DfsRootUrl + "dl/1/";
		public static string DfsApiBaseUrl = DfsRootUrl + "api/1/";

		/// <summary>
		/// Cache folder for downloaded item files. The constructor creates it, and
		/// GetLibraryItemPath and DownloadDigitalItem place files inside it.
		/// </summary>
		private static string libraryDataPath = Path.Combine(ApplicationDataStorage.Instance.ApplicationLibraryDataPath, "CloudData");

		internal static string GetLibraryItemPath(string digitalItemKey, string extension)
		{
			// Leading dots are trimmed, so ".stl" and "stl" give the same name. For example, key
			// "k1" with extension ".stl" gives CloudData/k1.stl. The file name without extension
			// is then the file key, which RequestPrintItemUpload and SendChangedFile rely on to
			// match files back to items.
			return Path.Combine(libraryDataPath, string.Format("{0}.{1}", digitalItemKey, extension.TrimStart('.')));
		}

		/// <summary>
		/// Static and shared by every provider instance. It is keyed by collection key, with the
		/// root using rootLibraryKey, so a provider recreated for the same collection sees the same
		/// pending uploads. No lock guards it.
		/// </summary>
		private static Dictionary<string, List<PrintItemWrapper>> allUploadingItems = new Dictionary<string, List<PrintItemWrapper>>();

		private static readonly string rootLibraryKey = "CloudLibraryRoot";

		/// <summary>
		/// Filled in AcquireCollectionData. For example, 1.5 GB used of 5 GB gives "1.5 GB (30%) of
		/// 5  GB used", with the two spaces before the last GB kept from the format.
		/// </summary>
		private static readonly string usageFormatString = "{0:0.##} GB ({1:0}%) of {2:#.##}  GB used";
		/// <summary>
		/// Static, so the most recent successful fetch by any instance sets the usage text that
		/// every instance shows.
		/// </summary>
		private static string currentUsage = "Calculating Usage...";

		private List<PrintItemWrapper> GetUploadingItems()
		{
			// A null CollectionKey means the root provider, so its list is stored under
			// rootLibraryKey.
			string key = this.CollectionKey ?? rootLibraryKey;
			// The list is created lazily, so callers always get a non-null list they can add to or
			// remove from.
			if (!allUploadingItems.ContainsKey(key))
			{
				allUploadingItems.Add(key, new List<PrintItemWrapper>());
			}
			return allUploadingItems[key];
		}

		private string providerKey;
		private CollectionData libraryData;
		private bool connected;
		private bool isProtected;
		/// <summary>
		/// Set on the root provider when a child redirects a search to it, so the root skips the
		/// next value assigned to its KeywordFilter.
		/// </summary>
		private bool ignoreNextKeywordFilter;
		/// <summary>
		/// Ensures SendChangedFile is registered on the static FileHasChanged event at most once
		/// per instance.
		/// </summary>
		private bool sendChangedFileRegistered;
		/// <summary>
		/// Collects the unregistration delegates from each RegisterEvent call. Dispose invokes it
		/// to detach every handler at once.
		/// </summary>
		private event EventHandler unregisterEvents;

		public string CollectionKeyName { get; private set; }
		public string CollectionKey { get; private set; }

		public bool HasValidItems
		{
			get
			{
				// Index 0 may be a placeholder rather than a real item. When ChildPermissions is
				// empty but uploads are pending, index 0 is the first uploading item.
				if (ItemCount > 0 && GetPrintItemName(0) != LibraryRowItem.LoadFailedPlaceholderToken && GetPrintItemName(0) != LibraryRowItem.LoadingPlaceholderToken)
				{
					return true;
				}

				// A collection with no real items still counts as valid when it has child
				// collections.
				if (libraryData != null
					&& libraryData.ChildCollections != null
					&& libraryData.ChildCollections.Count > 0)
				{
					return true;
				}

				return false;
			}
		}

		public LibraryProviderCloud(LibraryProvider parentLibraryProvider, Action<LibraryProvider> setCurrentLibraryProvider, string providerKey, string collectionKey, string collectionKeyName, string displayName, bool isProtected)
			: base(parentLibraryProvider, setCurrentLibraryProvider)
		{
			this.isProtected = isProtected;
			this.SetConnectedStatus();

			// The handlers registered here keep this instance reachable from shared events until
			// Dispose runs.
			ApplicationController.Instance.CloudSyncStatusChanged.RegisterEvent(CloudSyncStatusChanged, ref unregisterEvents);
			SocketeerClient.LibraryCollectionNotice.RegisterEvent((object sender, EventArgs args) =>
			{
				var libraryNoticeEventArgs = args as SocketeerClient.LibraryNoticeEventArgs;
				// Refetches only when the notice's event description equals this provider's
				// collection key. Notices for other collections are ignored.
				if (this.libraryData.Key == libraryNoticeEventArgs.DeviceEvent.EventDescription)
				{
					AcquireCollectionData();
				}
			}, ref unregisterEvents);

			this.providerKey = providerKey;
			Directory.CreateDirectory(libraryDataPath);

			this.Name = displayName;
			// Seeds a single loading placeholder item, so the list shows a spinner thumbnail until
			// AcquireCollectionData replaces libraryData.
			libraryData = new CollectionData()
			{
				ChildPermissions = new List<ChildPermissionsData>()
				{
					new ChildPermissionsData()
					{
						DigitalItem = new DigitalItemData()
						{
							Name = LibraryRowItem.LoadingPlaceholderToken,
							FileKey = LibraryRowItem.LoadingPlaceholderToken
						}
					}
				}
			};

			// The provider is for a collection inside the cloud library
			this.CollectionKey = collectionKey;
			this.CollectionKeyName = collectionKeyName;

			// Without a session key no fetch is made, and the loading placeholder stays in place.
			if (AuthenticationData.Instance.Get("ActiveSessionKey") != null)
			{
				AcquireCollectionData();
			}
		}

		private string keywordFilter = string.Empty;
		/// <summary>
		/// File keys whose thumbnails have already been queued for generation by this instance.
		/// ThumbnailNeedsGenerated adds to it and a failed thumbnail upload removes from it, both
		/// under a lock on the set.
		/// </summary>
		private HashSet<string> markedForThumbnailGeneration = new HashSet<string>();
		private SearchQueryData searchData = new SearchQueryData();

		public override bool IsProtected()
		{
			return isProtected;
		}

		private List<ChildPermissionsData> ChildPermissions
		{
			get
			{
				// A null or empty filter shows the collection's own items; any other filter shows
				// searchData's results. When libraryData is null, the search results are returned
				// even without a filter.
				if (libraryData != null && (keywordFilter == null || keywordFilter == ""))
				{
					return libraryData.ChildPermissions;
				}
				return searchData.SearchResults;
			}
		}

		public void CloudSyncStatusChanged(object sender, EventArgs e)
		{
			// Refetches first and only then recomputes connected from the current session and
			// settings.
			AcquireCollectionData();
			SetConnectedStatus();
		}

		public override string StatusMessage
		{
			get
			{
				// DateTimeCreated is set only by data that came from the server, so the
				// placeholder data keeps the status at "Loading...".
				if (libraryData.DateTimeCreated == null)
				{
					return LocalizedString.Localize("Loading...");
				}
				else
				{
					return currentUsage;
				}
			}
		}

		private void SetConnectedStatus()
		{
			// Connected requires a non-empty session key and the CredentialsInvalid setting not
			// equal to "true".
			connected = !string.IsNullOrEmpty(AuthenticationData.Instance.Get("ActiveSessionKey"))
						&& UserSettings.Instance.Get("CredentialsInvalid") != "true";
		}

		public override void RenameCollection(int collectionIndexToRename, string newName)
		{
			// Locked collections ignore renames. collectionIndexToRename must be a valid index
			// into ChildCollections.
			if (!libraryData.IsLocked)
			{
				WebRequestBase<CollectionRetrieveResponse>.Request(DfsApiBaseUrl + "client/collection/edit",
					"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
					"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
					"CollectionKey", libraryData.ChildCollections[collectionIndexToRename].Key,
					"CollectionName", newName);

				// The local copy is renamed right after the request is sent, so the list shows the
				// new name without a refetch.
				libraryData.ChildCollections[collectionIndexToRename].Name = newName;
				OnDataReloaded(null);
			}
		}

		public override void RenameItem(int itemIndexToRename, string newName)
		{
			// Only indexes inside ChildPermissions can be renamed; items that are still uploading
			// cannot. While a search is active, this renames the search result entry.
			if (!libraryData.IsLocked && itemIndexToRename < this.ChildPermissions.Count)
			{
				WebRequestBase<CollectionRetrieveResponse>.Request(DfsApiBaseUrl + "client/item/edit",
					"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
					"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
					"DigitalItemKey", this.ChildPermissions[itemIndexToRename].DigitalItem.Key,
					"Name", newName);

				this.ChildPermissions[itemIndexToRename].DigitalItem.Name = newName;
				OnDataReloaded(null);
			}
		}

		public override void ShareItem(int itemIndexToShare)
		{
			if (!libraryData.IsLocked && itemIndexToShare < this.ChildPermissions.Count)
			{
				// A null session key shows the sign-in message instead of the share window.
				if (AuthenticationData.Instance.Get("ActiveSessionKey") != null)
				{
					CloudShareWindow.Open(this.ChildPermissions[itemIndexToShare].DigitalItem.Key);
				}
				else
				{
					StyledMessageBox.ShowMessageBox(null, "Oops! Please sign in to enable this feature.".Localize(), "Login Required".Localize());
					return;
				}
			}
		}

		public override void Dispose()
		{
			if (unregisterEvents != null)
			{
				// Invokes every collected unregistration delegate, detaching the sync-status,
				// socket-notice and file-change handlers.
				unregisterEvents(this, null);
			}
		}

		/// <summary>
		/// Static and loaded lazily the first time a loading placeholder needs a thumbnail. All
		/// instances then share it.
		/// </summary>
		private static ImageSequence loadingAnimation = null;
		private void CreateLoadingAnimation()
		{
			loadingAnimation = new ImageSequence();
			StaticData.Instance.LoadSequence(Path.Combine("Icons", "provider_loading"), loadingAnimation);
		}

		public override GuiWidget GetItemThumbnail(int printItemIndex)
		{
			// Indexes below ChildPermissions.Count are library items; higher indexes fall through
			// to the uploading list.
			if (printItemIndex < this.ChildPermissions.Count)
			{
				DigitalItemData digitalItem = this.ChildPermissions[printItemIndex].DigitalItem;

				// Loading placeholders get a centered spinner in a 50-point square scaled by
				// GlobalPointSizeScaleRatio, so a ratio of 1.5 gives 75 by 75.
				if (digitalItem.FileKey == LibraryRowItem.LoadingPlaceholderToken)
				{
					double width = 50 * TextWidget.GlobalPointSizeScaleRatio;
					double height = 50 * TextWidget.GlobalPointSizeScaleRatio;

					if (loadingAnimation == null)
					{
						CreateLoadingAnimation();
					}

					var container = new GuiWidget(width, height, SizeLimitsToSet.Minimum);
					container.AddChild(new ImageSequenceWidget(loadingAnimation)
					{
						HAnchor = HAnchor.ParentCenter,
						VAnchor = VAnchor.ParentCenter,
						BackgroundColor = ActiveTheme.Instance.PrimaryAccentColor
					});

					return container;
				}
				else if (digitalItem.FileKey != null)
				{
					// Without a server thumbnail, a cached local file can be rendered.
					// ThumbnailUrl is null here, so GetPrintItemWrapperAsync skips both downloads
					// and .Result returns without waiting on the network.
					if (digitalItem.ThumbnailUrl == null)
					{
						if (File.Exists(digitalItem.LibraryFilePath))
						{
							// Only the first request for a file key renders and uploads a
							// thumbnail; later repaints get a plain PartThumbnailWidget.
							if (this.ThumbnailNeedsGenerated(digitalItem))
							{
								return GenerateThumbnailAndUpload(printItemIndex, GetPrintItemWrapperAsync(printItemIndex).Result);
							}
							else
							{
								return new PartThumbnailWidget(GetPrintItemWrapperAsync(printItemIndex).Result, "part_icon_transparent_40x40.png", "building_thumbnail_40x40.png", PartThumbnailWidget.ImageSizes.Size50x50);
							}
						}
						else
						{
							// get the width and height of the other thumbnails (ideally this would be sent from a configuration location)
							int width = (int)(50 * TextWidget.GlobalPointSizeScaleRatio);
							int height = (int)(50 * TextWidget.GlobalPointSizeScaleRatio);
							// show the failed to load image or the default one
							if (digitalItem.FileKey == LibraryRowItem.LoadFailedPlaceholderToken)
							{
								// Failed-load placeholders show the generic file icon. Any other
								// item without a cached file gets a blank accent-colored square of
								// the same size.
								return new ImageWidget(ImageBuffer.CreateScaledImage(StaticData.Instance.LoadIcon(Path.Combine("FileDialog", "file.png")), width, height))
								{
									BackgroundColor = ActiveTheme.Instance.PrimaryAccentColor,
								};
							}
							return new GuiWidget(0, 0)
							   {
								   Width = width,
								   Height = height,
								   Margin = new BorderDouble(),
								   BackgroundColor = ActiveTheme.Instance.PrimaryAccentColor
							   };
						}
					}
					else
					{
						return new CloudThumbnailWidget(digitalItem.ThumbnailUrl, this, printItemIndex);
					}
				}
				else
				{
					return new CloudThumbnailWidget(digitalItem.ThumbnailUrl, this, printItemIndex);
				}
			}
			else
			{
				// Shifts the index past the library items. For example, with 4 items, index 5
				// becomes uploading item 1.
				printItemIndex -= this.ChildPermissions.Count;
				List<PrintItemWrapper> uploadingItems = GetUploadingItems();
				if (printItemIndex < uploadingItems.Count)
				{
					return new PartThumbnailWidget(uploadingItems[printItemIndex], "part_icon_transparent_40x40.png", "building_thumbnail_40x40.png", PartThumbnailWidget.ImageSizes.Size50x50);
				}
				else
				{
					return new GuiWidget(0, 0)
					{
						Width = 50 * TextWidget.GlobalPointSizeScaleRatio,
						Height = 50 * TextWidget.GlobalPointSizeScaleRatio,
						Margin = new BorderDouble(),
						BackgroundColor = ActiveTheme.Instance.PrimaryAccentColor
					};
				}
			}
		}

		private bool ThumbnailNeedsGenerated(DigitalItemData digitalItem)
		{
			lock (markedForThumbnailGeneration)
			{
				// A test and a set done under one lock. The first call for a key returns true and
				// marks it; every later call returns false until a failed thumbnail upload unmarks
				// it.
				if (markedForThumbnailGeneration.Contains(digitalItem.FileKey))
				{
					return false;
				}
				else
				{
					System.Console.WriteLine("** ThumbNeedsGenerated: " + digitalItem.FileKey);
					markedForThumbnailGeneration.Add(digitalItem.FileKey);
					return true;
				}
			}
		}

		private PartThumbnailWidget GenerateThumbnailAndUpload(int printItemIndex, PrintItemWrapper printItemWrapper)
		{
			var digitalItem = this.ChildPermissions[printItemIndex].DigitalItem;

			PartThumbnailWidget thumbnailWidget = new PartThumbnailWidget(printItemWrapper, "part_icon_transparent_40x40.png", "building_thumbnail_40x40.png", PartThumbnailWidget.ImageSizes.Size50x50);
			// The widget is returned at once, and the upload waits until rendering finishes and
			// raises DoneRendering.
			thumbnailWidget.DoneRendering += (sender, imageFileNameEventArgs) =>
			{
				// Locked collections never receive generated thumbnails.
				if (this.libraryData.IsLocked)
				{
					return;
				}

				if (File.Exists(imageFileNameEventArgs.Data))
				{
                    string url = DfsRootUrl + "api/1/client/thumbnail/upload";

                    // Uploads the image stored at PartThumbnailWidget.GetImageFileName for the
                    // wrapper, tagged with the item's DigitalItemKey.
                    LibraryFileUpload fileUpload = new LibraryFileUpload(PartThumbnailWidget.GetImageFileName(printItemWrapper),
                        url,
                        new string[] {
                            "SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
                            "ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
                            "DigitalItemKey", this.ChildPermissions[printItemIndex].DigitalItem.Key
                        });

                    fileUpload.RequestSucceeded += (sender2, e) =>
                    {
                        if (e != null
                            && e.ResponseItem != null
                            && e.ResponseItem.ContainsKey("ThumbnailUrl"))
                        {
                            // Writes the returned URL onto the DigitalItemData captured above.
                            // After the reload, GetItemThumbnail takes the CloudThumbnailWidget
                            // branch for this item.
                            digitalItem.ThumbnailUrl = e.ResponseItem["ThumbnailUrl"];
                            UiThread.RunOnIdle(() =>
                            {
                                OnDataReloaded(null);
                            });
                        }
                    };

                    fileUpload.RequestFailed += (s, e) =>
					{
						lock (markedForThumbnailGeneration)
						{
							// Unmarking the key lets a later repaint try generating and uploading
							// again.
							markedForThumbnailGeneration.Remove(digitalItem.FileKey);
						}
					};

					fileUpload.Request();
				}
			};

			return thumbnailWidget;
		}

		public override int CollectionCount
		{
			get
			{
				// This getter has side effects: when signed out, it opens the sign-in window and,
				// on the next idle, moves the UI back to the parent provider.
				if (AuthenticationData.Instance.Get("ActiveSessionKey") == null)
				{
					AuthenticationFormWindow.Open();
					UiThread.RunOnIdle(() =>
					{
						if (this.ParentLibraryProvider != null)
						{
							SetCurrentLibraryProvider(this.ParentLibraryProvider);
						}
					});
					
					return 0;
				}
				else if (libraryData == null
					|| libraryData.ChildCollections == null
					|| (keywordFilter != null && keywordFilter != ""))
				{
					return 0;
				}
				return libraryData.ChildCollections.Count;
			}
		}

		public override bool CanShare
		{
			get
			{
				return true;
			}
		}

		public override int ItemCount
		{
			get
			{
				List<PrintItemWrapper> uploadingItems = GetUploadingItems();
				// Library items and pending uploads share one index range, with uploads after the
				// library items.
				return this.ChildPermissions.Count + uploadingItems.Count;
			}
		}

		public override string KeywordFilter
		{
			get
			{
				return keywordFilter;
			}
			set
			{
				if (ignoreNextKeywordFilter)
				{
					ignoreNextKeywordFilter = false;
					return;
				}
				// In a child collection, a non-empty search is redirected to the root cloud
				// provider instead of being run here.
				if (value != "" && CollectionKey != null)
				{
					var libraryProvider = this.ParentLibraryProvider as LibraryProviderCloud;
					// Walks up until it reaches an ancestor with a null CollectionKey, which is
					// the root, or one with no parent.
					while (libraryProvider.ParentLibraryProvider != null && libraryProvider.CollectionKey != null)
					{
						libraryProvider = libraryProvider.ParentLibraryProvider as LibraryProviderCloud;
					}

					if (libraryProvider != null)
					{
						// Runs the search on the root, then marks the root to skip the next value
						// assigned to it, then switches the UI to the root on idle.
						libraryProvider.KeywordFilter = value;
						libraryProvider.ignoreNextKeywordFilter = true;
						UiThread.RunOnIdle(() =>
						{
							SetCurrentLibraryProvider(libraryProvider);
						});
					}
				}
				else
				{					
					// Assigning the current value again does nothing, so repeated identical
					// filters make no request.
					if (keywordFilter != value)
					{
						keywordFilter = value;
						if (keywordFilter != null && keywordFilter != "")
						{
							string url = DfsApiBaseUrl + "client/permission/search";
							var searchQuery = new WebRequestBase<SearchQueryData>();
							searchQuery.SetRquestValues(url,
								"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
								"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
								"SearchTerm", keywordFilter);

							// A non-null response replaces the search results. The list reloads
							// either way, so a failed parse still redraws.
							searchQuery.RequestSucceeded += (sender2, e) =>
							{
								if (e != null)
								{
									searchData = e.ResponseItem;
								}
								OnDataReloaded(null);
							};

							searchQuery.Request();
						}
						else
						{
							// Clearing the filter only needs a reload, because ChildPermissions
							// switches back to the collection items.
							OnDataReloaded(null);
						}
					}
				}
			}
		}

		public override string ProviderKey
		{
			get
			{
				return providerKey;
			}
		}

		public override void AddCollectionToLibrary(string collectionName)
		{
			if (!libraryData.IsLocked)
			{
				// The request names the parent collection, and a local entry is added at once.
				WebRequestBase.Request(DfsApiBaseUrl + "client/collection/add",
					"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
					"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
					"CollectionName", collectionName,
					"ParentCollectionKey", libraryData.Key);

				CollectionReferenceData childCollection = new CollectionReferenceData();
				childCollection.Name = collectionName;
				// The placeholder key holds until a later AcquireCollectionData brings in the
				// collection as the server stores it.
				childCollection.Key = LibraryRowItem.LoadingPlaceholderToken;
				libraryData.ChildCollections.Add(childCollection);
				OnDataReloaded(null);
			}
		}

		public override void AddItem(PrintItemWrapper itemToAdd)
		{
			if (!libraryData.IsLocked)
			{
				this.RequestPrintItemUpload(itemToAdd);
			}
		}

		private void RequestPrintItemUpload(PrintItemWrapper itemToAdd)
		{
			bool updateExisting = false;
			int indexToUpdate = 0;
			// Searches for an existing item whose FileKey equals the file name without extension.
			// Files opened from the cache are named by their key, so re-saving one updates it.
			// When no item matches, indexToUpdate ends equal to ChildPermissions.Count.
			for (; indexToUpdate < ChildPermissions.Count; indexToUpdate++)
			{
				if (ChildPermissions[indexToUpdate].DigitalItem.FileKey == Path.GetFileNameWithoutExtension(itemToAdd.FileLocation))
				{
					updateExisting = true;
					break;
				}
			}

			Dictionary<string, string> addItemValues = new Dictionary<string, string>();
			if (updateExisting)
			{
				// Updating an existing item sends only its key and asks the server to invalidate
				// its thumbnail.
				addItemValues["DigitalItemKey"] = ChildPermissions[indexToUpdate].DigitalItem.Key;
				addItemValues["InvalidateThumbnail"] = "true";
			}
			else
			{
				// A new item is described by the target collection, the display name and the
				// original file name.
				addItemValues["CollectionKey"] = libraryData.Key;
				addItemValues["DigitalItemName"] = itemToAdd.Name;
				addItemValues["FileName"] = Path.GetFileName(itemToAdd.FileLocation);
				UiThread.RunOnIdle(() =>
				{
					OnDataReloaded(null);
				});
			}

			LibaryFileUploadRequest libaryFileUploadRequestRequest = new LibaryFileUploadRequest(addItemValues);
			libaryFileUploadRequestRequest.RequestSucceeded += (sender, e) =>
			{
				FileUploadResponse response = e.ResponseItem;
				// A response with status "error" stops the process before any file is sent.
				if (response.Status != "error")
				{
					this.UploadPrintItem(itemToAdd, indexToUpdate, response, updateExisting);
				}
			};
			libaryFileUploadRequestRequest.RequestFailed += (sender, e) =>
			{
				// A failed token request is dropped: nothing is retried and no state changes.
				return;
			};
			libaryFileUploadRequestRequest.Request();
		}

		public void UploadPrintItem(PrintItemWrapper itemToAdd, int indexToUpdate, FileUploadResponse response, bool updateExisting)
		{
			// The second step posts the file to response.UploadUrl with the token from the first
			// step and marks the upload as the active version.
			string[] keySet = {
				"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
				"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
				"UploadToken", response.UploadToken,
				"SetAsActive", "true",
				"InvalidateThumbnail","true"
			};
			LibraryFileUpload fileUpload = new LibraryFileUpload(itemToAdd.FileLocation, response.UploadUrl, keySet)
			{
				ReportProgressAction = new ReportProgressRatio(GetItemProgressPlug(indexToUpdate).ProgressInput)
			};

			fileUpload.RequestSucceeded += (sender, e) =>
			{
				bool nameMatches = updateExisting;

				if (response != null)
				{
					// Names the cache file after the server's TargetFileKey and the local file's
					// extension.
					string cacheFullPath = GetLibraryItemPath(response.TargetFileKey, Path.GetExtension(itemToAdd.FileLocation));

					// For an update, the edited file is moved into the cache and the item takes
					// the new file key, so the next open uses it without downloading. A new item's
					// file is copied, so the original stays where it was.
					if (nameMatches)
					{
						// move the file to the cache location
						File.Move(itemToAdd.FileLocation, cacheFullPath);
						// update this item
						itemToAdd.FileLocation = cacheFullPath;
						this.ChildPermissions[indexToUpdate].DigitalItem.FileKey = response.TargetFileKey;
					}
					else
					{
						// copy the file to the cache location
						File.Copy(itemToAdd.FileLocation, cacheFullPath);
					}
				}

				List<PrintItemWrapper> uploadingItems = GetUploadingItems();
				// remove us from the uploading items if we are in there
				if (uploadingItems.Contains(itemToAdd))
				{
					uploadingItems.Remove(itemToAdd);
				}
				// if we are updating and we have a task item remove it and indicate that it is complete
				if (updateExisting && itemReportProgressHandlers[indexToUpdate] != null)
				{
					bool continueProcessing;
					itemReportProgressHandlers[indexToUpdate].ProgressInput(0, "Uploading...".Localize(), out continueProcessing);
				}
				OnDataReloaded(null);
			};

			// A failure does the same uploading-list cleanup and progress reset as a success, but
			// moves no file and does no reload.
			fileUpload.RequestFailed += (sender, e) => 
			{
				List<PrintItemWrapper> uploadingItems = GetUploadingItems();
				// remove us from the uploading items if we are in there
				if (uploadingItems.Contains(itemToAdd))
				{
					uploadingItems.Remove(itemToAdd);
				}
				// if we are updating and we have a task item remove it and indicate that it is complete
				if (updateExisting && itemReportProgressHandlers[indexToUpdate] != null)
				{
					bool continueProcessing;
					itemReportProgressHandlers[indexToUpdate].ProgressInput(0, "Uploading...".Localize(), out continueProcessing);
				}
			};

			fileUpload.Request();
		}

		public override PrintItemCollection GetCollectionItem(int collectionIndex)
		{
			// The returned key is what GetProviderForCollection passes to the child provider.
			return new PrintItemCollection(libraryData.ChildCollections[collectionIndex].Name, libraryData.ChildCollections[collectionIndex].Key);
		}

		public override string GetPrintItemName(int itemIndex)
		{
			if (itemIndex < this.ChildPermissions.Count)
			{
				return this.ChildPermissions[itemIndex].DigitalItem.Name;
			}
			else
			{
				itemIndex -= this.ChildPermissions.Count;
				List<PrintItemWrapper> uploadingItems = GetUploadingItems();
				if (itemIndex < uploadingItems.Count)
				{
					return uploadingItems[itemIndex].Name;
				}
				// Indexes beyond both library items and uploads return an empty name.
				return "";
			}
		}

		public override bool IsItemProtected(int itemIndex)
		{
			if (itemIndex < ChildPermissions.Count)
			{
				var item = ChildPermissions[itemIndex];
				// Owners and writers never see an item as protected.
				if (item.PermissionType == ChildPermissionsData.PermissionTypesEnum.owner
					|| item.PermissionType == ChildPermissionsData.PermissionTypesEnum.write)
				{
					return false;
				}
				else
				{
					// For other permissions, only the "default" license type is protected.
					// Uploading and out-of-range indexes count as protected.
					return item.DigitalItem.LicenseType == "default";
				}
			}
			else
			{
				return true;
			}
		}

		public override bool IsItemReadOnly(int itemIndex)
		{
			if (itemIndex < ChildPermissions.Count)
			{
				var item = ChildPermissions[itemIndex];
				// Owner or write permission keeps an item editable even inside a locked
				// collection.
				if (item.PermissionType == ChildPermissionsData.PermissionTypesEnum.owner
					|| item.PermissionType == ChildPermissionsData.PermissionTypesEnum.write)
				{
					return false;
				}
				else
				{
					// Otherwise the item is read-only when the collection is locked or the
					// permission is read.
					return libraryData.IsLocked
						|| item.PermissionType == ChildPermissionsData.PermissionTypesEnum.read;
				}
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Gets details on a item from the library
		/// </summary>
		/// <param name="itemIndex"></param>
		/// <returns>A PrintItem with all of the details</returns>
		public async override Task<PrintItemWrapper> GetPrintItemWrapperAsync(int itemIndex)
		{
			// Library items are fetched into the cache; uploading items are returned as they are;
			// any higher index returns null.
			if (itemIndex < this.ChildPermissions.Count)
			{
				var reportProgress = new ReportProgressRatio(GetItemProgressPlug(itemIndex).ProgressInput);

				var digitalItem = this.ChildPermissions[itemIndex].DigitalItem;
				// The name is read before the await, so the item is labeled with the name it had
				// when the request began.
				string digitalName = digitalItem.Name;
				// Waits for the download, or finds the file already cached, before the PrintItem
				// is built on that path.
				string fileLocation = await DownloadDigitalItem(reportProgress, digitalItem);

				var printItem = new PrintItem(digitalName, fileLocation);

				printItem.ReadOnly = this.IsItemReadOnly(itemIndex);
				printItem.Protected = this.IsItemProtected(itemIndex);
				var printItemData = new PrintItemWrapper(printItem, GetProviderLocator());

				string thumbnailImagePath = PartThumbnailWidget.GetImageFileName(printItemData);
				// check if the file exists and if not try to download it (and save it as that path)
				if (!File.Exists(thumbnailImagePath))
				{
					try
					{
						var imageBuffer = await DownloadThumbnailImage(digitalItem.ThumbnailUrl);

						// If we got the image, save it to disk
						if (imageBuffer != null)
						{
							ImageIO.SaveImageData(thumbnailImagePath, imageBuffer);
						}
					}
					catch
					{
						// There was a problem getting the thumbnail to disk, let the UI try again/fail on next repaint/render
					}
				}

				if (!sendChangedFileRegistered)
				{
					// FileHasChanged is static, so once registered this instance receives changes
					// for every wrapper, and SendChangedFile filters them.
					PrintItemWrapper.FileHasChanged.RegisterEvent(SendChangedFile, ref unregisterEvents);
					sendChangedFileRegistered = true;
				}

				return printItemData;
			}
			else
			{
				itemIndex -= this.ChildPermissions.Count;
				List<PrintItemWrapper> uploadingItems = GetUploadingItems();
				if (itemIndex < uploadingItems.Count)
				{
					return uploadingItems[itemIndex];
				}
				return null;
			}
		}

		// Actual task doing the asynchronous work
		internal async static Task<string> DownloadDigitalItem(ReportProgressRatio reportProgress, DigitalItemData digitalItem)
		{
			// calculate the items uri to load
			string uriToLoad = DfsDownloadBaseUrl + string.Format("retrieve/{0}/{1}/{2}",
				digitalItem.Key,
				ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
				AuthenticationData.Instance.Get("ActiveSessionKey"));

			// A file already at LibraryFilePath is returned as it is, with no network access.
			// Otherwise the file is downloaded from a URL built from the item key, client token
			// and session key.
			string destFilename = digitalItem.LibraryFilePath;
			if (!File.Exists(destFilename))
			{
				// download the file
				using var client = new HttpClient();
				// The download goes to a temporary file first, so an interrupted transfer never
				// leaves a partial file at the cache path.
				string downloadToFilename = ApplicationDataStorage.Instance.GetTempFileName(digitalItem.FileExtension);

				// Reads 64 KB at a time. For example, after three reads of a 1,000,000-byte file,
				// 196,608 bytes have been written and progress is about 0.197.
				const int bufferSize = 64 * 1024;
				long currentPosition = 0;
				byte[] buffer = new byte[bufferSize];
				using (FileStream fileStreamToCache = File.Create(downloadToFilename))
				{
					using (Stream stream = await client.GetStreamAsync(uriToLoad))
					{
						while (true)
						{
							// Read up to bufferSize at a time.
							int downloaded = await stream.ReadAsync(buffer, 0, buffer.Length);

							// If there are no more bytes, break out of the loop.
							if (downloaded != 0)
							{
								currentPosition += downloaded;
								fileStreamToCache.Write(buffer, 0, downloaded);
								if (reportProgress != null)
								{
									bool continueProcessing;
									// The ratio divides by FileSizeBytes as a double, so a size of
									// 0 reports infinity rather than throwing.
									reportProgress((double)currentPosition / digitalItem.FileSizeBytes, "Downloading...".Localize(), out continueProcessing);
								}
							}
							else
							{
								if (reportProgress != null)
								{
									bool continueProcessing;
									// End of stream reports 0 with an empty message.
									reportProgress(0, "", out continueProcessing);
								}
								break;
							}
						}
					}
				}

				// Ensure the directory exists
				Directory.CreateDirectory(Path.GetDirectoryName(destFilename));
				// Any existing destination is deleted first, because File.Move with two arguments
				// throws when the destination exists.
				if (File.Exists(destFilename))
				{
					File.Delete(destFilename);
				}

				File.Move(downloadToFilename, destFilename);
			}

			// return the filename of the file to print
			return destFilename;
		}

		private void SendChangedFile(object sender, EventArgs e)
		{
			// Any wrapper in the program can raise this event. Senders that are not wrappers, or
			// whose file does not match one of this provider's items, are ignored.
			PrintItemWrapper updatedItem = sender as PrintItemWrapper;
			if (updatedItem == null)
			{
				return;
			}

			// Matches the changed file by name against item file keys, the same naming scheme
			// GetLibraryItemPath uses for the cache.
			string updatedItemFileKey = updatedItem.GetFileNameWithoutExtension();
			DigitalItemData matchingDigitalItem = ChildPermissions.Select(p => p.DigitalItem)
				.Where(d => d.FileKey == updatedItemFileKey)
				.FirstOrDefault();
			if (matchingDigitalItem == null)
			{
				return;
			}

			string fileExtension = updatedItem.GetFileExtension().TrimStart('.');
			// Takes the saved file's extension, so a file re-saved in another format is recorded
			// under its new extension.
			if (matchingDigitalItem.FileExtension != fileExtension)
			{
				matchingDigitalItem.FileExtension = fileExtension;
			}

			// Skips the upload if a pending upload already has the same file name, so repeated
			// saves do not stack uploads.
			bool alreadyBeingUploaded = GetUploadingItems().Where(uploading =>
			{
				return Path.GetFileNameWithoutExtension(uploading.FileLocation) == matchingDigitalItem.FileKey;
			}).Any();

			// Only items whose file exists in the cache are re-uploaded.
			if (File.Exists(matchingDigitalItem.LibraryFilePath) && !alreadyBeingUploaded)
			{
				this.RequestPrintItemUpload(updatedItem);
			}
		}

		private async Task<ImageBuffer> DownloadThumbnailImage(string uriToLoad)
		{
			// A null URL or any failure in fetching or decoding returns null; callers treat null
			// as "no thumbnail".
			if (uriToLoad != null)
			{
				try
				{
					using var client = new HttpClient();
					using Stream stream = await client.GetStreamAsync(uriToLoad);

					// The buffer is created small and handed to ImageIO.LoadImageData, which fills
					// it from the stream.
					ImageBuffer imageToReturn = new ImageBuffer(10, 10, 32, new BlenderBGRA());
					ImageIO.LoadImageData(stream, imageToReturn);

					return imageToReturn;
				}
				catch (Exception)
				{
					return null;
				}
			}
			return null;
		}

		public override LibraryProvider GetProviderForCollection(PrintItemCollection collection)
		{
			// The child shares this provider's key, navigation callback and protection flag. It
			// passes a null key name, so its AcquireCollectionData requests by collection key.
			return new LibraryProviderCloud(this, this.SetCurrentLibraryProvider, this.ProviderKey, collection.Key, null, collection.Name, this.isProtected);
		}

		public override void RemoveCollection(int collectionIndexToRemove)
		{
			// A locked collection ignores removals. The collection is removed locally right after
			// the request is sent.
			if (!libraryData.IsLocked)
			{
				WebRequestBase.Request(DfsApiBaseUrl + "client/collection/remove",
					"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
					"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
					"CollectionKey", libraryData.ChildCollections[collectionIndexToRemove].Key);

				libraryData.ChildCollections.RemoveAt(collectionIndexToRemove);
				OnDataReloaded(null);
			}
		}

		public override void RemoveItem(int printItemIndexToRemove)
		{
			// While a search is active, this removes the entry from the search results rather than
			// from libraryData.
			if (!libraryData.IsLocked && printItemIndexToRemove < ChildPermissions.Count)
			{
				WebRequestBase.Request(DfsApiBaseUrl + "client/collection/remove-item",
					"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey"),
					"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken"),
					"DigitalItemKey", ChildPermissions[printItemIndexToRemove].DigitalItem.Key,
					"CollectionKey", libraryData.Key);

				ChildPermissions.RemoveAt(printItemIndexToRemove);
				OnDataReloaded(null);
			}
		}

		public override void RemoveItems(int[] indexes)
		{
			// Keys are read before anything is removed, so every index still points to its
			// original item.
			var selectedKeys = indexes.Select(i => ChildPermissions[i].DigitalItem.Key).ToArray();

			if (!libraryData.IsLocked)
			{
				string url = DfsApiBaseUrl + "client/collection/remove-item";
				WebRequest2<Dictionary<string, object>> request = new WebRequest2<Dictionary<string, object>>();
				request.Request(url, new Dictionary<string, object>()
				{
					{"SessionToken", AuthenticationData.Instance.Get("ActiveSessionKey") },
					{"ClientToken", ZenbeLio.MatterControl.ApplicationSettings.Instance.Get("ClientToken")},
					{"DigitalItemKey",  selectedKeys},
					{"CollectionKey", libraryData.Key}
				});

				// Iterate in reverse & remove
				foreach (int index in indexes.OrderByDescending(v => v))
				{
					ChildPermissions.RemoveAt(index);
				}

				OnDataReloaded(null);
			}
		}

		public override int GetCollectionChildCollectionCount(int collectionIndex)
		{
			// Both counts come from the collection reference data the server sent, not from
			// fetching the child collection itself.
			return libraryData.ChildCollections[collectionIndex].ChildCollectionCount;
		}

		public override int GetCollectionItemCount(int collectionIndex)
		{
			return libraryData.ChildCollections[collectionIndex].ItemCount;
		}

		internal void AcquireCollectionData()
		{
			// A JSON snapshot of the current data, used after the response to decide whether a
			// reload is needed.
			string collectionDataBeforeRequest = JsonConvert.SerializeObject(libraryData);

			var request = new CloudStorageCollectionRequest();
			request.Timeout = 15000;

			// A key name takes precedence, and the key is cleared so the request identifies the
			// collection by name alone.
			if (this.CollectionKeyName != null)
			{
				request.CollectionKeyName = CollectionKeyName;
				request.CollectionKey = null;
			}
			else
			{
				request.CollectionKey = CollectionKey;
			}

			request.RequestFailed += (s, e) =>
			{
				this.SetLoadingFailed();
			};

			request.RequestSucceeded += (s, e) =>
			{
				// A status of "error" counts as a failure, just like a failed request.
				if (e.ResponseItem.Status == "error")
				{
					this.SetLoadingFailed();
					return;
				}

				libraryData = e.ResponseItem.Collection;
				CloudUserData userData = e.ResponseItem.UserData;
				if (userData != null
					&& userData.BytesAllowed > 0)
				{
					long bytesUsed = userData.BytesUsed;
					long bytesAllowed = userData.BytesAllowed;
					currentUsage = usageFormatString.FormatWith(bytesUsed / 1000000000.0, bytesUsed / (double)bytesAllowed * 100, bytesAllowed / 1000000000.0);
				}
				string collectionDataAfterRequest = JsonConvert.SerializeObject(libraryData);
				// Reloads only when the new data serializes differently from the snapshot, so
				// refetches triggered by notices and sync changes leave an unchanged list alone.
				if (collectionDataBeforeRequest != collectionDataAfterRequest)
				{
					UiThread.RunOnIdle(() =>
					{
						OnDataReloaded(null);
					});
				}
			};

			request.Request();
		}

		private void SetLoadingFailed()
		{
			// Replaces the data with a single failed-load placeholder. HasValidItems then turns
			// false, and GetItemThumbnail shows the file icon when no cached file exists at the
			// placeholder's path.
			libraryData = new CollectionData();
			libraryData.ChildPermissions.Add(new ChildPermissionsData()
			{
				DigitalItem = new DigitalItemData()
				{
					Name = LibraryRowItem.LoadFailedPlaceholderToken,
					FileKey = LibraryRowItem.LoadFailedPlaceholderToken
				}
			});
			// The reload is posted to the UI thread because this runs from a request callback.
			UiThread.RunOnIdle(() =>
			{
				OnDataReloaded(null);
			});
		}
	}
}
