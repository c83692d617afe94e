/*
 * Shows the share-code form in its own system window, using the static windowIsOpen flag and
 * cloudShareWindow reference so Open does not create a second window while one is open. Open
 * either creates the window or brings the existing one to the front. Closing clears the flag and
 * switches the app to the purchased library. The form is built on the UI idle loop and rebuilt the
 * same way when the theme changes.
 */
using System;
using Newtonsoft.Json;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.VectorMath;
using ZenbeLio.Agg.Font;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.Plugins;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudShareRedeemWindow : SystemWindow
	{
		protected delegate void RunOnThemeChangeDelegate();
		protected RunOnThemeChangeDelegate runOnThemeChange;

		public delegate void RunOnLoginComplete();

		protected CloudShareRedeemForm mainWidget;
        private static CloudShareRedeemWindow cloudShareWindow;
		private static bool windowIsOpen = false;
		public string ShareItem;

		public static void Open()
		{
			if (!windowIsOpen)
			{
				windowIsOpen = true;
				// The flag is set before construction. The Closed handler clears it and then
				// switches to the purchased library.
				cloudShareWindow = new CloudShareRedeemWindow();
                cloudShareWindow.Closed += (sender, e) => 
                {
                    windowIsOpen = false;
					ApplicationController.Instance.SwitchToPurchasedLibrary();
                };
			}
			else
			{
				if (cloudShareWindow != null)
				{
					cloudShareWindow.BringToFront();
				}
			}
		}

		/// <summary>
		/// The window opens at 500 by 250 and then gets a minimum size of 500 by 300.
		/// </summary>
		protected CloudShareRedeemWindow()
            : base(500, 250)
		{
			Title = "MatterControl: " + "Enter Share Code".Localize();

			ChangeToShareForm ();
			AddHandlers();

			ShowAsSystemWindow();
			this.MinimumSize = new Vector2(500, 300);
		}

		private event EventHandler unregisterEvents;
		protected void AddHandlers()
		{
			ActiveTheme.Instance.ThemeChanged.RegisterEvent(ThemeChanged, ref unregisterEvents);
		}

		/// <summary>
		/// Clears the open flag and unregisters the theme listener, so a closed window no longer
		/// reacts to theme changes.
		/// </summary>
		public override void OnClosed(EventArgs e)
		{
			windowIsOpen = false;
			if (unregisterEvents != null)
			{
				unregisterEvents(this, null);
			}
			base.OnClosed(e);
		}

		public void ThemeChanged(object sender, EventArgs e)
		{
			runOnThemeChange ();
		}

        public void ChangeToShareForm()
        {
			// Storing this method lets ThemeChanged rebuild the whole form, so new widgets are
			// created under the new theme.
			runOnThemeChange = ChangeToShareForm;
			UiThread.RunOnIdle(DoChangeToShareForm);
        }

		private void DoChangeToShareForm()
        {
			mainWidget = new CloudShareRedeemForm("Library - " + "Enter Share Code".Localize(), this);

			this.RemoveAllChildren();
			this.AddChild(mainWidget);
			this.Invalidate();
		}

	}
}
