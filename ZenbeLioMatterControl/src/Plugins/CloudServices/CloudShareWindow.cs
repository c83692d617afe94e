/*
 * Shows one shared window for sharing a library item, built around a CloudShareForm. Open creates
 * it on the first call and afterwards only brings it to front, using a static flag that closing
 * clears. The form is built on the next UI idle and rebuilt the same way whenever the theme
 * changes, through the method stored in runOnThemeChange.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.VectorMath;

using Newtonsoft.Json;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    public class CloudShareWindow : SystemWindow
    {
        protected delegate void RunOnThemeChangeDelegate();
        protected RunOnThemeChangeDelegate runOnThemeChange;

        private static CloudShareWindow cloudShareWindow;
        /// <summary>
        /// Static, so only one share window exists across callers; it is reset in OnClosed and by
        /// the Closed handler added in Open.
        /// </summary>
        private static bool windowIsOpen = false;

        protected CloudShareForm mainWidget;

        public delegate void RunOnLoginComplete();

        public string ShareItem;
        public string SelectedDeviceToken { get; set; }
        public string SelectedDeviceName { get; set; }
        public bool SendFilesPresliced { get; set; }

        public static void Open(string shareItem)
        {
            if (!windowIsOpen)
            {
                windowIsOpen = true;

                cloudShareWindow = new CloudShareWindow(shareItem);
                cloudShareWindow.Closed += (sender, e) =>
                {
                    windowIsOpen = false;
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

        protected CloudShareWindow(string shareItem)
            : base(500, 450)
        {
            Title = "MatterControl: " + "Share Library Item".Localize();
            ShareItem = shareItem;
            // Called before AddHandlers, so a theme event never finds runOnThemeChange unset.
            ChangeToShareForm();

            AddHandlers();

            ShowAsSystemWindow();
            MinimumSize = new Vector2(500, 300);
        }


        event EventHandler unregisterEvents;
        protected void AddHandlers()
        {
            ActiveTheme.Instance.ThemeChanged.RegisterEvent(ThemeChanged, ref unregisterEvents);
        }

        /// <summary>
        /// Detaches ThemeChanged from the shared theme through unregisterEvents before the base
        /// class handles closing.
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
            runOnThemeChange();
        }

        public void ChangeToShareForm()
        {
            runOnThemeChange = ChangeToShareForm;

            UiThread.RunOnIdle(DoChangeToShareForm);

            return;
        }

        /// <summary>
        /// Each call replaces the whole content with a new form whose title uses the localized
        /// share text.
        /// </summary>
        void DoChangeToShareForm()
        {
            mainWidget = new CloudShareForm("Library - " + "Share Options".Localize(), this);

            RemoveAllChildren();
            AddChild(mainWidget);
            Invalidate();
        }

    }
}
