// Stand-in for the host application's library: provider base classes and their plug-in frame.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.MatterControl.PrintQueue;

namespace ZenbeLio.MatterControl
{
	public delegate void ReportProgressRatio(double progress0To1, string processingState, out bool continueProcessing);
}

namespace ZenbeLio.MatterControl.PrintLibrary
{
	public static class LibraryRowItem
	{
		public static readonly string LoadingPlaceholderToken = "!Placeholder_ItemToken!";
		public static readonly string LoadFailedPlaceholderToken = "!Load_Failed_ItemToken!";
	}
}

namespace ZenbeLio.MatterControl.PrintLibrary.Provider
{
	public class PrintItemCollection
	{
		public PrintItemCollection(string name, string key)
		{
			Name = name;
			Key = key;
		}

		public string Name { get; set; }

		public string Key { get; set; }
	}

	public class ProgressPlug
	{
		public double Ratio { get; private set; }

		public string State { get; private set; }

		public void ProgressInput(double progress0To1, string processingState, out bool continueProcessing)
		{
			Ratio = progress0To1;
			State = processingState;
			continueProcessing = true;
		}
	}

	public class ProgressPlugs : Dictionary<int, ProgressPlug>
	{
		public new ProgressPlug this[int index]
		{
			get
			{
				ProgressPlug plug;
				return TryGetValue(index, out plug) ? plug : null;
			}
			set
			{
				base[index] = value;
			}
		}
	}

	/// <summary>The library's root: the providers of the plug-ins hang below it.</summary>
	public class LibraryProviderSelector : LibraryProvider
	{
		public static RootedObjectEventHandler LibraryRootNotice = new RootedObjectEventHandler();

		public LibraryProviderSelector(Action<LibraryProvider> setCurrentLibraryProvider)
			: base(null, setCurrentLibraryProvider)
		{
			Name = "Library";
		}

		/// <summary>
		/// This stub's root is empty: both counts are zero, lookups give null or an empty name, and
		/// changes are ignored. The host's selector instead lists the library providers, those of
		/// the plug-ins included, as collections that open them.
		/// </summary>
		public override int CollectionCount
		{
			get { return 0; }
		}

		public override int ItemCount
		{
			get { return 0; }
		}

		public override string ProviderKey
		{
			get { return "ProviderSelectorKey"; }
		}

		public override void AddCollectionToLibrary(string collectionName)
		{
		}

		public override void AddItem(PrintItemWrapper itemToAdd)
		{
		}

		public override PrintItemCollection GetCollectionItem(int collectionIndex)
		{
			return null;
		}

		public override Task<PrintItemWrapper> GetPrintItemWrapperAsync(int itemIndex)
		{
			return Task.FromResult<PrintItemWrapper>(null);
		}

		public override string GetPrintItemName(int itemIndex)
		{
			return "";
		}

		public override LibraryProvider GetProviderForCollection(PrintItemCollection collection)
		{
			return null;
		}

		public override void RemoveCollection(int collectionIndexToRemove)
		{
		}

		public override void RemoveItem(int printItemIndexToRemove)
		{
		}

		public override void RenameCollection(int collectionIndexToRename, string newName)
		{
		}

		public override void RenameItem(int itemIndexToRename, string newName)
		{
		}
	}

	public abstract class LibraryProvider : IDisposable
	{
		protected ProgressPlugs itemReportProgressHandlers = new ProgressPlugs();

		public LibraryProvider(LibraryProvider parentLibraryProvider, Action<LibraryProvider> setCurrentLibraryProvider)
		{
			ParentLibraryProvider = parentLibraryProvider;
			SetCurrentLibraryProvider = setCurrentLibraryProvider;
		}

		public event EventHandler DataReloaded;

		public LibraryProvider ParentLibraryProvider { get; private set; }

		public Action<LibraryProvider> SetCurrentLibraryProvider { get; private set; }

		public string Name { get; set; }

		public virtual bool CanShare
		{
			get { return false; }
		}

		public abstract int CollectionCount { get; }

		public abstract int ItemCount { get; }

		public virtual string KeywordFilter { get; set; }

		public abstract string ProviderKey { get; }

		public virtual string StatusMessage
		{
			get { return ""; }
		}

		public virtual bool IsProtected()
		{
			return false;
		}

		public abstract void AddCollectionToLibrary(string collectionName);

		public abstract void AddItem(PrintItemWrapper itemToAdd);

		public virtual void Dispose()
		{
		}

		public abstract PrintItemCollection GetCollectionItem(int collectionIndex);

		public virtual int GetCollectionChildCollectionCount(int collectionIndex)
		{
			return 0;
		}

		public virtual int GetCollectionItemCount(int collectionIndex)
		{
			return 0;
		}

		public virtual GuiWidget GetItemThumbnail(int printItemIndex)
		{
			return new GuiWidget();
		}

		public ProgressPlug GetItemProgressPlug(int itemIndex)
		{
			if (itemReportProgressHandlers[itemIndex] == null)
			{
				itemReportProgressHandlers[itemIndex] = new ProgressPlug();
			}
			return itemReportProgressHandlers[itemIndex];
		}

		public abstract Task<PrintItemWrapper> GetPrintItemWrapperAsync(int itemIndex);

		public abstract string GetPrintItemName(int itemIndex);

		public abstract LibraryProvider GetProviderForCollection(PrintItemCollection collection);

		public List<string> GetProviderLocator()
		{
			var locator = new List<string>();
			for (LibraryProvider provider = this; provider != null; provider = provider.ParentLibraryProvider)
			{
				locator.Insert(0, provider.ProviderKey);
			}
			return locator;
		}

		public virtual bool IsItemProtected(int itemIndex)
		{
			return false;
		}

		public virtual bool IsItemReadOnly(int itemIndex)
		{
			return false;
		}

		public abstract void RemoveCollection(int collectionIndexToRemove);

		public abstract void RemoveItem(int printItemIndexToRemove);

		public virtual void RemoveItems(int[] indexes)
		{
			Array.Sort(indexes);
			for (int i = indexes.Length - 1; i >= 0; i--)
			{
				RemoveItem(indexes[i]);
			}
		}

		public abstract void RenameCollection(int collectionIndexToRename, string newName);

		public abstract void RenameItem(int itemIndexToRename, string newName);

		public virtual void ShareItem(int itemIndexToShare)
		{
		}

		public bool IsAncestorOf(LibraryProvider provider)
		{
			for (; provider != null; provider = provider.ParentLibraryProvider)
			{
				if (provider.ParentLibraryProvider == this)
				{
					return true;
				}
			}
			return false;
		}

		public void OnDataReloaded(EventArgs eventArgs)
		{
			DataReloaded?.Invoke(this, eventArgs);
		}
	}

	public abstract class LibraryProviderPlugin
	{
		public abstract string ProviderKey { get; }

		public abstract LibraryProvider CreateLibraryProvider(LibraryProvider parentLibraryProvider, Action<LibraryProvider> setCurrentLibraryProvider);

		public virtual ImageBuffer GetFolderImage()
		{
			return new ImageBuffer();
		}

		public virtual void ForceVisible()
		{
		}

		public virtual bool ShouldBeShown()
		{
			return true;
		}
	}
}
