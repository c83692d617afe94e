/*
 * Shows one shared send-to-device window at a time and swaps its content between a device picker
 * and a send-progress form. Open creates the window on the first call and later only brings it to
 * front, guarded by a static flag that closing clears. Each ChangeTo method records itself in
 * runOnThemeChange and builds its form on the next UI idle, so a theme change rebuilds whichever
 * view is current.
 */
using System;
using System.Collections.Generic;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    public class CloudSenderWindow : SystemWindow
    {
        protected delegate void RunOnThemeChangeDelegate();
        /// <summary>
        /// Holds the ChangeTo method that ran last; ThemeChanged calls it to rebuild the current
        /// view.
        /// </summary>
        protected RunOnThemeChangeDelegate runOnThemeChange;

        private static CloudSenderWindow cloudSenderWindow;
        /// <summary>
        /// Static, so the single-window rule spans all callers; it is cleared both in OnClosed and
        /// by the Closed handler added in Open.
        /// </summary>
        private static bool windowIsOpen = false;

        protected CloudSenderFormBase mainWidget;

        public delegate void RunOnLoginComplete();

        public string SelectedDeviceToken { get; set; }
        public string SelectedDeviceName { get; set; }
        public List<PrintItemWrapper> SendItems;
        public bool SendFilesPresliced { get; set; }

        public static void Open(List<PrintItemWrapper> sendItems)
        {
            if (!windowIsOpen)
            {
                windowIsOpen = true;

                cloudSenderWindow = new CloudSenderWindow(sendItems);
                cloudSenderWindow.Closed += (sender, e) =>
                {
                    windowIsOpen = false;
                };
            }
            else
            {
                if (cloudSenderWindow != null)
                {
                    cloudSenderWindow.BringToFront();
                }
            }
        }

        protected CloudSenderWindow(List<PrintItemWrapper> sendItems)
            : base(500, 450)
        {
            Title = "MatterControl: " + "Send to Remote Device".Localize();
            SendItems = sendItems;
            // Runs before AddHandlers, so runOnThemeChange is already set before any theme event
            // can call it.
            ChangeToDeviceSelect();

            AddHandlers();

            ShowAsSystemWindow();
            MinimumSize = new Vector2(500, 300);
        }

        /// <summary>
        /// RegisterEvent fills this with the unregister action; OnClosed invokes it to detach
        /// ThemeChanged from the shared theme.
        /// </summary>
        event EventHandler unregisterEvents;
        protected void AddHandlers()
        {
            ActiveTheme.Instance.ThemeChanged.RegisterEvent(ThemeChanged, ref unregisterEvents);
        }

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

        public void ChangeToDeviceSelect()
        {
            runOnThemeChange = ChangeToDeviceSelect;

            // Building the form waits for the UI thread's idle time, so a call from a form's own
            // handler does not replace that form while the handler is still running.
            UiThread.RunOnIdle(DoChangeToDeviceSelect);

            return;
        }

        void DoChangeToDeviceSelect()
        {
            // A new form is created on each switch, and RemoveAllChildren discards the previous
            // one.
            mainWidget = new SelectDeviceForm(this);

            RemoveAllChildren();
            AddChild(mainWidget);
            Invalidate();
        }

        public void ChangeToSendProcess()
        {
            runOnThemeChange = ChangeToSendProcess;

            UiThread.RunOnIdle(DoChangeToSendProcess);

            return;
        }

        void DoChangeToSendProcess()
        {
            // SendFilesPresliced true picks SlicingMessage with CONVERT_MESH_TO_GCODE; false picks
            // SendingMessage with no preprocessing.
            if (SendFilesPresliced)
            {
                mainWidget = new ProcessSendForm(this, ProcessSendForm.SlicingMessage, ProcessSendForm.Preprocess.CONVERT_MESH_TO_GCODE);
            }
            else
            {
                mainWidget = new ProcessSendForm(this, ProcessSendForm.SendingMessage, ProcessSendForm.Preprocess.NONE);
            }
            RemoveAllChildren();
            AddChild(mainWidget);
            Invalidate();
        }

    }
}
