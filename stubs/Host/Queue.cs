// Stand-in for the host application's print items and print queue.
using System;
using System.Collections.Generic;
using System.IO;
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.DataStorage;

namespace ZenbeLio.MatterControl.DataStorage
{
	public class PrintItem
	{
		public PrintItem()
		{
		}

		public PrintItem(string name, string fileLocation)
		{
			Name = name;
			FileLocation = fileLocation;
		}

		public string Name { get; set; }

		public string FileLocation { get; set; }

		public bool ReadOnly { get; set; }

		public bool Protected { get; set; }
	}
}

namespace ZenbeLio.MatterControl.PrintQueue
{
	public class PrintItemWrapper
	{
		public static RootedObjectEventHandler FileHasChanged = new RootedObjectEventHandler();

		public PrintItemWrapper(PrintItem printItem, object providerLocator = null)
		{
			PrintItem = printItem;
			ProviderLocator = providerLocator;
		}

		public PrintItem PrintItem { get; private set; }

		public object ProviderLocator { get; private set; }

		public string Name
		{
			get { return PrintItem.Name; }
		}

		public string FileLocation
		{
			get { return PrintItem.FileLocation; }
			set { PrintItem.FileLocation = value; }
		}

		public string GetFileNameWithoutExtension()
		{
			return Path.GetFileNameWithoutExtension(FileLocation);
		}

		public string GetFileExtension()
		{
			return Path.GetExtension(FileLocation);
		}
	}

	public class QueueData
	{
		public static QueueData Instance { get; } = new QueueData();

		private readonly List<PrintItemWrapper> items = new List<PrintItemWrapper>();

		public RootedObjectEventHandler ItemsChanged = new RootedObjectEventHandler();

		public int Count
		{
			get { return items.Count; }
		}

		public List<PrintItemWrapper> Items
		{
			get { return new List<PrintItemWrapper>(items); }
		}

		public void AddItem(PrintItemWrapper item, int indexToInsert = -1)
		{
			if (indexToInsert < 0 || indexToInsert > items.Count)
			{
				indexToInsert = items.Count;
			}
			items.Insert(indexToInsert, item);
			ItemsChanged.CallEvents(this, null);
		}

		public void RemoveAll()
		{
			items.Clear();
			ItemsChanged.CallEvents(this, null);
		}
	}
}
