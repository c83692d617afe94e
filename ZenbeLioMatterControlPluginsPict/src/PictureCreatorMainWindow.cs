/*
 * Opens the image converter as its own window holding a single View3DPictureCreator sized from the
 * active printer's bed and build height. The title shows whether
 * PictureCreatorPlugin.PermissionFunction currently grants access, and it is recomputed whenever
 * the plugin raises its unlock event. Theme and unlock subscriptions are gathered in
 * unregisterEvents and released in OnClosed. Closing the inner view also closes the window.
 */
using System;

using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.PictureCreator
{
    public class PictureCreatorMainWindow : SystemWindow
    {
        View3DPictureCreator part3DView;
        bool hasPermission;

        public PictureCreatorMainWindow()
            : base(720, 540)
        {
            BackgroundColor = ActiveTheme.Instance.PrimaryBackgroundColor;

            double buildHeight = ActiveSliceSettings.Instance.BuildHeight;
            // The view's volume takes X and Y from the bed size and Z from the build height.
            part3DView = new View3DPictureCreator(new Vector3(ActiveSliceSettings.Instance.BedSize, buildHeight),
                ActiveSliceSettings.Instance.BedCenter,
                ActiveSliceSettings.Instance.BedShape);
            AddChild(part3DView);
            AnchorAll();

            AddHandlers();
            SetTitle(null, null);

            ShowAsSystemWindow();
            MinimumSize = new Vector2(400, 300);

            // unregisterEvents now also holds this unlock registration, so OnClosed drops it
            // together with the theme handler.
            PictureCreatorPlugin.RegisterForUnlockEvent(SetTitle, ref unregisterEvents);
        }

        event EventHandler unregisterEvents;

        void SetTitle(object sender, EventArgs e)
        {
            hasPermission = PictureCreatorPlugin.PermissionFunction();
            if (hasPermission)
            {
                Title = "MatterControl: Image Converter";
                return;
            }

            Title = "MatterControl: Image Converter (" + "demo".Localize() + ")";
        }

        void AddHandlers()
        {
            ActiveTheme.Instance.ThemeChanged.RegisterEvent(ThemeChanged, ref unregisterEvents);
            part3DView.Closed += (sender, e) => { Close(); };
        }

        public override void OnClosed(EventArgs e)
        {
            if (unregisterEvents != null)
            {
                unregisterEvents(this, null);
            }

            base.OnClosed(e);
        }

        public void ThemeChanged(object sender, EventArgs e)
        {
            Invalidate();
        }
    }
}
