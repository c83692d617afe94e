// Stand-in for the host application's controller, plug-in frame, creators and the hooks the
// plug-ins attach to in its main window.
using System;
using System.Collections.Generic;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.PluginSystem
{
	public class MatterControlPlugin
	{
		public virtual void Initialize(GuiWidget application)
		{
		}

		public virtual string GetPluginInfoJSon()
		{
			return "";
		}

		public static GuiWidget FindNamedWidgetRecursive(GuiWidget root, string name)
		{
			return GuiWidget.FindNamedWidgetRecursive(root, name);
		}
	}
}

namespace ZenbeLio.MatterControl.CreatorPlugins
{
	public class CreatorInformation
	{
		public delegate void UnlockFunction();
		public delegate bool PermissionFunction();
		public delegate void UnlockRegisterFunction(EventHandler functionToCallOnEvent, ref EventHandler functionThatWillBeCalledToUnregisterEvent);

		public CreatorInformation(EventHandler functionToLaunchCreator, string iconPath, string description, bool paidAddOnFlag = false,
			UnlockFunction unlockFunction = null, PermissionFunction permissionFunction = null, UnlockRegisterFunction unlockRegisterFunction = null)
		{
			this.functionToLaunchCreator = functionToLaunchCreator;
			this.iconPath = iconPath;
			this.description = description;
			this.paidAddOnFlag = paidAddOnFlag;
			this.unlockFunction = unlockFunction;
			this.permissionFunction = permissionFunction;
			this.unlockRegisterFunction = unlockRegisterFunction;
		}

		public EventHandler functionToLaunchCreator;
		public string iconPath;
		public string description;
		public bool paidAddOnFlag;
		public UnlockFunction unlockFunction;
		public PermissionFunction permissionFunction;
		public UnlockRegisterFunction unlockRegisterFunction;
	}

	public class RegisteredCreators
	{
		public static RegisteredCreators Instance { get; } = new RegisteredCreators();

		public List<CreatorInformation> Creators = new List<CreatorInformation>();

		public void RegisterLaunchFunction(CreatorInformation creatorInformation)
		{
			Creators.Add(creatorInformation);
		}
	}
}

namespace ZenbeLio.MatterControl
{
	public class ApplicationController
	{
		public class CloudSyncEventArgs : EventArgs
		{
			public bool IsAuthenticated { get; set; }
		}

		public static ApplicationController Instance { get; } = new ApplicationController();

		public RootedObjectEventHandler CloudSyncStatusChanged = new RootedObjectEventHandler();

		public event EventHandler ApplicationClosed;

		/// <summary>Raised when the main window is to be built again (the host's main window listens).</summary>
		public event EventHandler ReloadAllRequested;

		/// <summary>Raised when the library is to show the Purchased collection.</summary>
		public event EventHandler SwitchToPurchasedLibraryRequested;

		public void ReloadAll(object sender, EventArgs e)
		{
			UiThread.RunOnIdle(() => ReloadAllRequested?.Invoke(this, null));
		}

		public void SwitchToPurchasedLibrary()
		{
			SwitchToPurchasedLibraryRequested?.Invoke(this, null);
		}

		public void OnApplicationClosed()
		{
			ApplicationClosed?.Invoke(this, null);
		}
	}

	public class MatterControlApplication : SystemWindow
	{
		public static bool CameraPreviewActive = false;

		public static MatterControlApplication Instance { get; set; }

		public MatterControlApplication(double width, double height)
			: base(width, height)
		{
		}

		/// <summary>There is no browser: the address it would open is printed.</summary>
		public void LaunchBrowser(string targetUri)
		{
			Console.WriteLine("Browser: " + targetUri);
		}
	}

	public class ApplicationMenuRow
	{
		public delegate void AddRightElementDelegate(GuiWidget iconContainer);

		public static event AddRightElementDelegate AddRightElement;

		public static void CallAddRightElement(GuiWidget iconContainer)
		{
			AddRightElement?.Invoke(iconContainer);
		}
	}

	public class MenuOptionFile
	{
		public static MenuOptionFile CurrentMenuOptionFile = new MenuOptionFile();

		public EventHandler RedeemDesignCode;
		public EventHandler EnterShareCode;
	}

	public class StyledMessageBox : SystemWindow
	{
		public enum MessageType { OK, YES_NO }

		private StyledMessageBox(string message, string caption)
			: base(400, 300)
		{
			Title = caption;
			var column = new FlowLayoutWidget(FlowDirection.TopToBottom);
			column.AddChild(new TextWidget(message));
			var okButton = new Button() { Text = "OK", Name = "OK" };
			okButton.Click += (s, e) => UiThread.RunOnIdle(Close);
			column.AddChild(okButton);
			AddChild(column);
		}

		/// <summary>
		/// In this stub messageType is ignored: only an OK button is shown, and the callback gets
		/// true however the box is closed. The host's box instead offers Yes and No for YES_NO and
		/// passes the choice.
		/// </summary>
		public static void ShowMessageBox(Action<bool> callback, string message, string caption, MessageType messageType = MessageType.OK)
		{
			var messageBox = new StyledMessageBox(message, caption);
			messageBox.Closed += (s, e) => callback?.Invoke(true);
			messageBox.ShowAsSystemWindow();
		}
	}
}

namespace ZenbeLio.MatterControl.PrintQueue
{
	public class QueueDataWidget
	{
		public delegate void SendButtonAction(object state, List<PrintItemWrapper> sendItems);

		public static event SendButtonAction sendButtonFunction;

		public static bool CallSendButtonFunction(List<PrintItemWrapper> sendItems)
		{
			sendButtonFunction?.Invoke(null, sendItems);
			return sendButtonFunction != null;
		}
	}
}

namespace ZenbeLio.MatterControl
{
	public class ManualPrinterControls
	{
		public static RootedObjectEventHandler AddPluginControls = new RootedObjectEventHandler();
	}
}

namespace ZenbeLio.MatterControl.ConfigurationPage
{
	public class CloudSettingsWidget
	{
		public static Action openUserDashBoardFunction;
	}
}

namespace ZenbeLio.MatterControl.SlicerConfiguration
{
	public enum BedShape { Rectangular, Circular }

	public class ActiveSliceSettings
	{
		public static ActiveSliceSettings Instance { get; } = new ActiveSliceSettings();

		/// <summary>
		/// These are fixed values here, whatever printer is chosen; the host takes the bed size,
		/// centre, shape and build height from the active printer's settings.
		/// </summary>
		public Vector2 BedSize { get; } = new Vector2(200, 200);

		public Vector2 BedCenter { get; } = new Vector2(100, 100);

		public BedShape BedShape { get; } = BedShape.Rectangular;

		public double BuildHeight { get; } = 200;
	}
}
