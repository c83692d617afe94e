// Stand-in for the host application's main window: the menu row, the creators, the printer and
// its manual controls, the queue and the library, built from what the plug-ins hook in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.CreatorPlugins;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrinterCommunication;
using ZenbeLio.MatterControl.PrintLibrary.Provider;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.ConfigurationPage;

namespace ZenbeLio.MatterControl
{
	/// <summary>
	/// Unlike the real MatterControl window, with its tabbed queue, library and history views, this
	/// one is a single column of plain buttons and text. Build tears the column down and rebuilds
	/// it on each reload, connection, firmware or queue event, so plug-in hooks run again each
	/// time.
	/// </summary>
	public class MainWindow : MatterControlApplication
	{
		private List<LibraryProviderPlugin> libraryPlugins;
		private readonly FlowLayoutWidget libraryView = new FlowLayoutWidget(FlowDirection.TopToBottom) { Name = "Library" };
		private readonly TextEditWidget nameField = new TextEditWidget() { Name = "Name" };
		private LibraryProvider currentProvider;
		private readonly LibraryProviderSelector selector;
		private List<LibraryProvider> rootProviders = new List<LibraryProvider>();

		public MainWindow(List<LibraryProviderPlugin> libraryPlugins)
			: base(1024, 768)
		{
			this.libraryPlugins = libraryPlugins;
			selector = new LibraryProviderSelector(SetCurrentProvider);
			Title = "MatterControl";
			Instance = this;
			ApplicationController.Instance.ReloadAllRequested += (s, e) =>
			{
				// A reload makes the library selector anew, at its root.
				RenewLibraryPlugins();
				currentProvider = null;
				Build();
			};
			LibraryProviderSelector.LibraryRootNotice.RegisterEvent((s, e) => UiThread.RunOnIdle(RenewLibraryPlugins), ref unregisterEvents);
			ApplicationController.Instance.SwitchToPurchasedLibraryRequested += (s, e) => OpenRootProvider("LibraryProviderPurchasedKey");
			PrinterConnectionAndCommunication.Instance.CommunicationStateChanged.RegisterEvent((s, e) => UiThread.RunOnIdle(Build), ref unregisterEvents);
			PrinterConnectionAndCommunication.Instance.FirmwareVersionRead.RegisterEvent((s, e) => UiThread.RunOnIdle(Build), ref unregisterEvents);
			QueueData.Instance.ItemsChanged.RegisterEvent((s, e) => UiThread.RunOnIdle(Build), ref unregisterEvents);
			// The library root is made anew (its providers reload) when the socket channel says it changed.
			LibraryProviderSelector.LibraryRootNotice.RegisterEvent((s, e) => UiThread.RunOnIdle(() => { if (currentProvider == null) BuildLibrary(); }), ref unregisterEvents);
		}

		private event EventHandler unregisterEvents;

		/// <summary>Builds the window anew; the plug-ins' hooks run again.</summary>
		public void Build()
		{
			RemoveAllChildren();
			var column = new FlowLayoutWidget(FlowDirection.TopToBottom);

			var menuRow = new FlowLayoutWidget() { Name = "ApplicationMenuRow" };
			menuRow.AddChild(MakeButton("Redeem Design Code", () => MenuOptionFile.CurrentMenuOptionFile.RedeemDesignCode?.Invoke(this, null)));
			menuRow.AddChild(MakeButton("Enter Share Code", () => MenuOptionFile.CurrentMenuOptionFile.EnterShareCode?.Invoke(this, null)));
			menuRow.AddChild(MakeButton("Settings", () => CloudSettingsWidget.openUserDashBoardFunction?.Invoke()));
			var rightElements = new FlowLayoutWidget() { Name = "Right Elements" };
			menuRow.AddChild(rightElements);
			ApplicationMenuRow.CallAddRightElement(rightElements);
			column.AddChild(menuRow);

			column.AddChild(new TextWidget("Creators:"));
			foreach (CreatorInformation creator in RegisteredCreators.Instance.Creators)
			{
				var row = new FlowLayoutWidget();
				row.AddChild(MakeButton(creator.description, () => creator.functionToLaunchCreator?.Invoke(this, null)));
				if (creator.paidAddOnFlag && creator.permissionFunction != null && !creator.permissionFunction())
				{
					row.AddChild(MakeButton("Unlock", () => creator.unlockFunction?.Invoke()));
				}
				column.AddChild(row);
			}

			column.AddChild(BuildPrinter());
			column.AddChild(BuildQueue());
			libraryView.Parent?.RemoveChild(libraryView);
			column.AddChild(libraryView);
			BuildLibrary();
			AddChild(column);
			Invalidate();
		}

		private GuiWidget BuildPrinter()
		{
			var printer = new FlowLayoutWidget(FlowDirection.TopToBottom);
			var connection = PrinterConnectionAndCommunication.Instance;
			var profiles = new DropDownList("- none -", RGBA_Bytes.Black, RGBA_Bytes.Black) { Name = "Printer" };
			List<Printer> printers = Printer.LoadAll();
			printers.ForEach(p => profiles.AddItem(p.Name, p.Id.ToString()));
			profiles.SelectedValue = ActivePrinterProfile.Instance.ActivePrinter?.Id.ToString();
			profiles.SelectionChanged += (s, e) => UiThread.RunOnIdle(() =>
			{
				ActivePrinterProfile.Instance.ActivePrinter = printers.FirstOrDefault(p => p.Id.ToString() == profiles.SelectedValue);
				Build();
			});
			printer.AddChild(profiles);
			printer.AddChild(new TextWidget("Printer state: " + connection.CommunicationState
				+ (connection.ActivePrintItem != null && connection.PrinterIsPrinting ? " " + connection.ActivePrintItem.Name + " layer " + connection.CurrentlyPrintingLayer + " of " + connection.TotalLayersInPrint : "")));
			var buttons = new FlowLayoutWidget();
			buttons.AddChild(MakeButton("Connect", connection.ConnectToActivePrinter));
			buttons.AddChild(MakeButton("Disconnect", connection.Disable));
			buttons.AddChild(MakeButton("Print", connection.PrintActivePartIfPossible));
			buttons.AddChild(MakeButton("Pause", connection.RequestPause));
			buttons.AddChild(MakeButton("Cancel Print", connection.CancelPrint));
			printer.AddChild(buttons);

			var controls = new FlowLayoutWidget(FlowDirection.TopToBottom) { Name = "ManualPrinterControls.ControlsContainer" };
			printer.AddChild(controls);
			UiThread.RunOnIdle(() =>
			{
				// only for the window's latest build: an earlier one's call would add the controls twice
				if (printer.Parent?.Parent == this)
				{
					ManualPrinterControls.AddPluginControls.CallEvents(this, null);
				}
			});
			return printer;
		}

		private GuiWidget BuildQueue()
		{
			var queue = new FlowLayoutWidget(FlowDirection.TopToBottom) { Name = "Queue" };
			queue.AddChild(new TextWidget("Queue:"));
			foreach (PrintItemWrapper item in QueueData.Instance.Items)
			{
				queue.AddChild(new TextWidget("  " + item.Name + " (" + item.FileLocation + ")"));
			}
			var buttons = new FlowLayoutWidget();
			buttons.AddChild(MakeButton("Add File to Queue", () => OpenFile(path => QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem(Path.GetFileNameWithoutExtension(path), path))))));
			buttons.AddChild(MakeButton("Send", () => QueueDataWidget.CallSendButtonFunction(QueueData.Instance.Items)));
			queue.AddChild(buttons);
			return queue;
		}

		// New plug-ins check again what they show (a change asks for a reload).
		private void RenewLibraryPlugins()
		{
			libraryPlugins = libraryPlugins.Select(p => (LibraryProviderPlugin)Activator.CreateInstance(p.GetType())).ToList();
		}

		private void OpenRootProvider(string providerKey)
		{
			LibraryProviderPlugin plugin = libraryPlugins.FirstOrDefault(p => p.ProviderKey == providerKey);
			if (plugin != null)
			{
				SetCurrentProvider(plugin.CreateLibraryProvider(selector, SetCurrentProvider));
			}
		}

		private void SetCurrentProvider(LibraryProvider provider)
		{
			provider = provider == selector ? null : provider;
			if (currentProvider != null && currentProvider != provider && !rootProviders.Contains(currentProvider))
			{
				currentProvider.DataReloaded -= ProviderDataReloaded;
				if (!currentProvider.IsAncestorOf(provider))
				{
					currentProvider.Dispose();
				}
			}
			currentProvider = provider;
			if (provider != null)
			{
				provider.DataReloaded += ProviderDataReloaded;
				// the view hands the provider the search its field shows for it
				provider.KeywordFilter = provider.KeywordFilter ?? "";
			}
			BuildLibrary();
		}

		private void ProviderDataReloaded(object sender, EventArgs e)
		{
			if (sender == currentProvider)
			{
				UiThread.RunOnIdle(BuildLibrary);
			}
		}

		private void BuildLibrary()
		{
			libraryView.RemoveAllChildren();
			if (currentProvider == null)
			{
				libraryView.AddChild(new TextWidget("Library:"));
				rootProviders.ForEach(p => p.Dispose());
				rootProviders = libraryPlugins.Where(p => p.ShouldBeShown()).Select(p => p.CreateLibraryProvider(selector, SetCurrentProvider)).ToList();
				foreach (LibraryProvider rootProvider in rootProviders)
				{
					libraryView.AddChild(MakeButton("Open " + rootProvider.Name, () => SetCurrentProvider(rootProvider)));
				}
				return;
			}

			LibraryProvider provider = currentProvider;
			libraryView.AddChild(new TextWidget("Library: " + provider.Name));
			var tools = new FlowLayoutWidget();
			tools.AddChild(MakeButton("Up", () => SetCurrentProvider(provider.ParentLibraryProvider)));
			tools.AddChild(MakeButton("Add File to Library", () => OpenFile(path => provider.AddItem(new PrintItemWrapper(new PrintItem(Path.GetFileNameWithoutExtension(path), path))))));
			nameField.Parent?.RemoveChild(nameField);
			tools.AddChild(nameField);
			tools.AddChild(MakeButton("New Folder", () => provider.AddCollectionToLibrary(nameField.Text)));
			var searchField = new TextEditWidget(provider.KeywordFilter ?? "") { Name = "Search" };
			searchField.EnterPressed += (s, e) => provider.KeywordFilter = searchField.Text;
			tools.AddChild(searchField);
			libraryView.AddChild(tools);

			int collectionCount = provider.CollectionCount;
			for (int i = 0; i < collectionCount; i++)
			{
				int index = i;
				PrintItemCollection collection = provider.GetCollectionItem(index);
				var row = new FlowLayoutWidget();
				row.AddChild(new TextWidget("folder " + collection.Name));
				row.AddChild(MakeButton("Open " + collection.Name, () => SetCurrentProvider(provider.GetProviderForCollection(collection))));
				row.AddChild(MakeButton("Rename " + collection.Name, () => provider.RenameCollection(index, nameField.Text)));
				row.AddChild(MakeButton("Remove " + collection.Name, () => provider.RemoveCollection(index)));
				libraryView.AddChild(row);
			}
			for (int i = 0; i < provider.ItemCount; i++)
			{
				int index = i;
				string name = provider.GetPrintItemName(index);
				var row = new FlowLayoutWidget();
				row.AddChild(new TextWidget("item " + name));
				row.AddChild(provider.GetItemThumbnail(index));
				row.AddChild(MakeButton("Add " + name + " to Queue", async () => QueueData.Instance.AddItem(await provider.GetPrintItemWrapperAsync(index))));
				row.AddChild(MakeButton("Rename " + name, () => provider.RenameItem(index, nameField.Text)));
				row.AddChild(MakeButton("Remove " + name, () => provider.RemoveItem(index)));
				if (provider.CanShare)
				{
					row.AddChild(MakeButton("Share " + name, () => provider.ShareItem(index)));
				}
				libraryView.AddChild(row);
			}
			libraryView.AddChild(new TextWidget(provider.StatusMessage));
		}

		/// <summary>The host's file dialog: a window with a path field.</summary>
		public static bool ShowOpenFileDialog(OpenFileDialogParams openParams, Action<OpenFileDialogParams> callback)
		{
			// Unlike a native open-file dialog, this window lists no files and takes a typed path.
			// It returns true at once, and Cancel closes it without calling the callback, so
			// OpenFile's File.Exists check is what drops a wrong path.
			var window = new SystemWindow(400, 200) { Title = openParams.Title ?? "Open File" };
			var column = new FlowLayoutWidget(FlowDirection.TopToBottom);
			column.AddChild(new TextWidget("Files: " + openParams.Filter));
			var pathField = new TextEditWidget() { Name = "File Path" };
			Action open = () =>
			{
				openParams.FileName = pathField.Text;
				window.Close();
				callback(openParams);
			};
			pathField.EnterPressed += (s, e) => UiThread.RunOnIdle(open);
			column.AddChild(pathField);
			column.AddChild(MakeButton("Open", open));
			column.AddChild(MakeButton("Cancel", window.Close));
			window.AddChild(column);
			window.ShowAsSystemWindow();
			return true;
		}

		private static void OpenFile(Action<string> fileChosen)
		{
			FileDialog.OpenFileDialog(new OpenFileDialogParams("All Files|*.*"), openParams =>
			{
				if (File.Exists(openParams.FileName))
				{
					fileChosen(openParams.FileName);
				}
			});
		}

		private static Button MakeButton(string text, Action action)
		{
			var button = new Button() { Text = text, Name = text };
			button.Click += (s, e) => UiThread.RunOnIdle(action);
			return button;
		}

		public override void OnClosed(EventArgs e)
		{
			unregisterEvents?.Invoke(this, null);
			base.OnClosed(e);
		}
	}
}
