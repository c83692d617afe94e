/*
 * Puts an account area in the application menu row: a sign-in link when no session key is stored,
 * and otherwise a status indicator, the username link and a sign-out link. Initialize clears the
 * invalid-credentials flag, registers the menu-row callback and subscribes to cloud sync status
 * changes. Those changes read the flag to switch the status widget between its online and offline
 * marks. The redeem-design-code menu entry is pointed at a handler that opens the redemption form
 * only when a session key exists. Signing out clears the session and then asks the application
 * controller to reload everything.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl.ConfigurationPage;
using ZenbeLio.MatterControl.PluginSystem;
using ZenbeLio.Localizations;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class AuthenticationPlugin : MatterControlPlugin
	{
		private TextImageButtonFactory textImageButtonFactory = new TextImageButtonFactory();

		public AuthenticationPlugin()
		{

		}

		public override void Initialize(GuiWidget application)
		{
			// Starts with the flag cleared, so RefreshConnectedStatus reports connected until
			// something sets the flag to "true".
			UserSettings.Instance.set("CredentialsInvalid", "false");
			ApplicationMenuRow.AddRightElement += new ApplicationMenuRow.AddRightElementDelegate(AddAuthenticationWidget);
			ApplicationController.Instance.CloudSyncStatusChanged.RegisterEvent(RefreshConnectedStatus, ref unregisterEvents);
			CloudSettingsWidget.openUserDashBoardFunction = () => OpenUserDashBoard();
		}


		/// <summary>
		/// Assigned only when AddAuthenticationWidget builds the signed-in layout, and stays null
		/// while signed out; RefreshConnectedStatus checks for that.
		/// </summary>
		private AuthStatusWidget authStatusWidget;
		private event EventHandler unregisterEvents;
		/// <summary>
		/// Only the exact string "true" means disconnected; any other value, null included, sets
		/// Connected to true.
		/// </summary>
		private void RefreshConnectedStatus(object sender, EventArgs e)
		{
			if (authStatusWidget == null)
			{
				return;
			}

			if (UserSettings.Instance.get("CredentialsInvalid") == "true")
			{
				authStatusWidget.Connected = false;
			}
			else
			{
				authStatusWidget.Connected = true;
			}
		}

		/// <summary>
		/// Holds two indicators in a widget that fits its children: a small 8 by 8 accent-colored
		/// square for online and a notification mark for offline. The offline mark starts hidden.
		/// </summary>
		private class AuthStatusWidget : GuiWidget
		{
			GuiWidget onlineIndicator;
			GuiWidget offlineIndicator;
			bool connected;

			public AuthStatusWidget() : base(HAnchor.None, VAnchor.None)
			{
				HAnchor = HAnchor.FitToChildren;
				VAnchor = VAnchor.ParentBottomTop;
				onlineIndicator = new GuiWidget(HAnchor.None, VAnchor.None)
				{
					BackgroundColor = ActiveTheme.Instance.PrimaryAccentColor,
					Height = 8,
					Width = 8,
					Margin = new BorderDouble(0, 0, 0, 1),
					VAnchor = VAnchor.ParentCenter
				};
				offlineIndicator = new UpdateNotificationMark();
				offlineIndicator.Margin = new BorderDouble(0, 0, 1, 2);
				offlineIndicator.VAnchor = VAnchor.ParentTop;
				offlineIndicator.Visible = false;
				offlineIndicator.MouseUp += (s, e) =>
				{
					Console.WriteLine("offlinestatus");
				};
				AddChild(onlineIndicator);
				AddChild(offlineIndicator);
			}

			/// <summary>
			/// Setting the value shows one indicator and hides the other, then invalidates the
			/// widget so the change is redrawn.
			/// </summary>
			public bool Connected
			{
				get
				{
					return connected;
				}
				set
				{
					connected = value;
					onlineIndicator.Visible = connected;
					offlineIndicator.Visible = !connected;
					Invalidate();
				}
			}
		}

		/// <summary>
		/// The stored session key picks the path: with a key the redemption form opens, and without
		/// one a sign-in prompt appears. Both are queued with UiThread.RunOnIdle rather than run
		/// inside the click handler.
		/// </summary>
		private void OnRedemptionMenue_Click(object sender, EventArgs e)
		{
			if (AuthenticationData.Instance.get("ActiveSessionKey") != null)
			{
				UiThread.RunOnIdle(RedemptionFormWindow.Open);
			}
			else
			{
				UiThread.RunOnIdle(ShowSignInMessage);
			}
		}

		static void ShowSignInMessage()
		{
			StyledMessageBox.ShowMessageBox(null, LocalizedString.Localize("Oops! Please sign in to continue."), LocalizedString.Localize("Login Required"), StyledMessageBox.MessageType.OK);
		}

		/// <summary>
		/// Called by the menu row with its icon container. The session key is read once, while the
		/// row is built, so which links appear reflects the state at that moment.
		/// </summary>
		private void AddAuthenticationWidget(GuiWidget iconContainer)
		{
			LinkButtonFactory linkButtonFactory = new LinkButtonFactory();
			linkButtonFactory.textColor = ActiveTheme.Instance.PrimaryTextColor;
			linkButtonFactory.fontSize = 10;

			LinkButtonFactory signInOutButtonFactory = new LinkButtonFactory();
			signInOutButtonFactory.textColor = ActiveTheme.Instance.PrimaryTextColor;
			signInOutButtonFactory.fontSize = 8;

			// Reassigned every time the row asks for its widget, pointing the menu entry at this
			// instance's handler.
			MenuOptionFile.CurrentMenuOptionFile.RedeemDesignCode = OnRedemptionMenue_Click;

			GuiWidget leftToRightLayout = new FlowLayoutWidget(FlowDirection.LeftToRight, HAnchor.FitToChildren, VAnchor.FitToChildren)
			{
				VAnchor = VAnchor.ParentBottomTop | VAnchor.FitToChildren,
				HAnchor = HAnchor.ParentLeftRight | HAnchor.FitToChildren,
				Padding = new BorderDouble(6, 3)
			};

			Button connectionStatus;

			if (AuthenticationData.Instance.get("ActiveSessionKey") == null)
			{
				connectionStatus = signInOutButtonFactory.Generate("(" + LocalizedString.Localize("sign in") + ")");
				connectionStatus.Name = "Authentication Sign In";
				connectionStatus.ToolTipText = LocalizedString.Localize("Sign in to your MatterControl account");
				connectionStatus.VAnchor = VAnchor.ParentCenter;
				connectionStatus.Margin = new BorderDouble(0, 0, 0, 0);
				connectionStatus.Click += (sender, mouseEvent) =>
				{
					AuthenticationFormWindow.Open();
				};

				iconContainer.AddChild(connectionStatus);
			}
			else
			{
				Button connectionName = linkButtonFactory.Generate(AuthenticationData.Instance.get("ActiveSessionUsername"));
				connectionName.ToolTipText = LocalizedString.Localize("Open your dashboard in a web browser");
				connectionName.VAnchor = VAnchor.ParentCenter;
				connectionName.Click += (s, e) => MatterControlApplication.Instance.LaunchBrowser("http://sync.example/my/devices");
				connectionName.Margin = new BorderDouble(6, 0, 6, 0);

				Button connectionLogout = signInOutButtonFactory.Generate(String.Format("({0})", LocalizedString.Localize("sign out")));
				connectionLogout.ToolTipText = LocalizedString.Localize("Sign out of your MatterControl account");
				connectionLogout.VAnchor = VAnchor.ParentCenter;
				connectionLogout.Margin = new BorderDouble(0, 0, 0, 0);
				connectionLogout.Click += (sender, mouseEvent) =>
				{
					Signout();
				};

				// Created only in the signed-in branch, giving RefreshConnectedStatus a widget to
				// update.
				authStatusWidget = new AuthStatusWidget();

				leftToRightLayout.AddChild(authStatusWidget);
				leftToRightLayout.AddChild(connectionName);
				leftToRightLayout.AddChild(connectionLogout);

				iconContainer.AddChild(leftToRightLayout);
			}
		}

		private void OpenUserDashBoard()
		{
			MatterControlApplication.Instance.LaunchBrowser("http://sync.example/my/devices");
		}

		/// <summary>
		/// The session is cleared before the reload, so the reload starts with no active session
		/// key.
		/// </summary>
		static void Signout()
		{
			AuthenticationData.Instance.ClearActiveSession();
			ApplicationController.Instance.ReloadAll(null, null);
		}

		/// <summary>
		/// Returns a fixed JSON literal describing the plugin.
		/// </summary>
		public override string GetPluginInfoJSon()
		{
			return "{\"Name\": \"MatterControl Authentication\",\"UUID\": \"336afe80-66c4-12e3-949a-0801400c7a66\",\"About\": \"A plugin that allows the client application to authenticate a session.\",\"Developer\": \"ZenbeLio, Inc.\",\"URL\": \"https://www.vendor.example\"}";
		}
	}
}
