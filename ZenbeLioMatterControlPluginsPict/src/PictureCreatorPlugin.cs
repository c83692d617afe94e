/*
 * Registers the image converter as a creator plugin and decides whether the current user may use
 * it. Access counts as granted when a cache file exists under the user data folder, named from the
 * hash of the active session key joined to the permission key. Otherwise, when a session key
 * exists, a PermissionCheckRequest is sent to the server. A successful request or a session update
 * fires the static onUnlockEvent, which open PictureCreatorMainWindow instances subscribe to
 * through RegisterForUnlockEvent. Initialize must run before the static members are used, because
 * it sets both keys.
 */
using System;
using System.IO;

using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.Localizations;

using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.CreatorPlugins;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PluginSystem;
using ZenbeLio.MatterControl.PrinterCommunication;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.VectorMath;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.MatterControl.Plugins.PictureCreator
{
    public class PictureCreatorPlugin : MatterControlPlugin
    {
        static string productKey;
        static string permissionKey;

        GuiWidget mainApplication;
        /// <summary>
        /// Static so that every window and the static members share one unlock event, whichever
        /// plugin instance raised it.
        /// </summary>
        static RootedObjectEventHandler onUnlockEvent = new RootedObjectEventHandler();
        public PictureCreatorPlugin()
        {
        }

        event EventHandler unregisterEvents;

        public override void Initialize(GuiWidget application)
        {
            productKey = "YOUR_PRODUCT_KEY";
            permissionKey = "YOUR_PERMISSION_KEY";
            // The creator entry hands the host's creator list the launcher, the icon, the
            // localized name, and the unlock, permission and unlock-registration callbacks.
            CreatorInformation pictureCreatorCreatorInformation = new CreatorInformation(LaunchNewPictureCreator,
                "IC_32x32.png",
                "Image Converter".Localize(),
                true,
                new CreatorInformation.UnlockFunction(UnlockFunction),
                new CreatorInformation.PermissionFunction(PermissionFunction),
                new CreatorInformation.UnlockRegisterFunction(RegisterForUnlockEvent));
            RegisteredCreators.Instance.RegisterLaunchFunction(pictureCreatorCreatorInformation);

            mainApplication = application;
            // register with the session is updated
            AuthenticationData.Instance.SessionUpdateTrigger.RegisterEvent(CheckPermission, ref unregisterEvents);
            // Both handlers fire on each session update: one re-checks permission, and the other
            // notifies unlock subscribers straight away so window titles refresh.
            AuthenticationData.Instance.SessionUpdateTrigger.RegisterEvent(request_RequestSucceeded, ref unregisterEvents);

            // now do an initial check as we may have a cached session
            CheckPermission(null, null);
        }

        public static void RegisterForUnlockEvent(EventHandler functionToCallOnEvent, ref EventHandler functionThatWillBeCalledToUnregisterEvent)
        {
            onUnlockEvent.RegisterEvent(functionToCallOnEvent, ref functionThatWillBeCalledToUnregisterEvent);
        }
        
        public static void UnlockFunction()
        {
            // start our unlock procedure
            CheckoutWindow.StartCheckout(productKey);
        }

        public void CheckPermission(object sender, EventArgs e)
        {
            // A cached grant skips the server round trip entirely.
            if (!PermissionFunction())
            {
                // if not cached check on server
                //see if we can get the active user that is logged in
                string userKey = AuthenticationData.Instance.get("ActiveSessionKey");
                // Without a logged-in session there is nothing to check, so the user stays in demo
                // mode and no request is made.
                if (userKey != null)
                {
                    PermissionCheckRequest permissionRequest = new PermissionCheckRequest(permissionKey, userKey);
                    permissionRequest.RequestSucceeded += request_RequestSucceeded;
                    permissionRequest.Request();
                }
            }
        }

        void request_RequestSucceeded(object sender, EventArgs e)
        {
            if (onUnlockEvent != null)
            {
                onUnlockEvent.CallEvents(this, e);
            }
        }

        public static bool PermissionFunction()
        {
            bool permission = false;

            string userKey = AuthenticationData.Instance.get("ActiveSessionKey");
            if (userKey != null)
            {
                // For example, session key K and permission key P give the text "K:P", and the
                // cache file name is that string's hash code followed by ".bin".
                int hashCode = string.Format("{0}:{1}", userKey, permissionKey).GetHashCode();
                permission = File.Exists(Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "cache", string.Format("{0}.bin", hashCode.ToString())));
            }

            return permission;
        }
        
        public override string GetPluginInfoJSon()
        {
            return "{\"Name\": \"Image Converter\",\"UUID\": \"62dcb3ba-4aa1-4597-9f4e-fd28960264df\",\"About\": \"A Creator that allows you to load images and have them turned into printable parts.\",\"Developer\": \"Example Developer, Inc.\",\"URL\": \"https://www.developer.example\"}";
        }

		public void LaunchNewPictureCreator(object sender, EventArgs e)
		{
			// The window shows itself in its constructor, so no reference to it needs to be kept.
			new PictureCreatorMainWindow();
		}
    }
}
