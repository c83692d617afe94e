/*
 * Hooks into the manual printer controls. Whenever they raise AddPluginControls, a firmware update
 * container is added under the widget named ManualPrinterControls.ControlsContainer, which is
 * searched for in the application tree passed to Initialize.
 */
using System;
using ZenbeLio.Agg.UI;
using ZenbeLio.Agg;
using ZenbeLio.Agg.PlatformAbstract;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.CustomWidgets;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PluginSystem;
using ZenbeLio.MatterControl.PrinterCommunication;

namespace ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin
{
	public class MarlinFirmwareUpdatePlugin : MatterControlPlugin
	{
		public MarlinFirmwareUpdatePlugin()
		{
		}

		GuiWidget mainApplication;

		public override void Initialize(GuiWidget application)
		{
			mainApplication = application;
			ManualPrinterControls.AddPluginControls.RegisterEvent(AddPluginButton, ref unregisterEvents);
		}

        public override string GetPluginInfoJSon()
        {
            // Returns fixed plugin metadata as a JSON string.
            return @"{""Name"": ""Firmware Updater"",""UUID"": ""336afe80-66c4-11e3-949a-0800200c9a67"",""About"": ""A plugin that checks for DraraLin firmware updates."",""Developer"": ""Example Plugin Works, Inc."",""URL"": ""https://www.plugin-vendor.example""}";
        }
		event EventHandler unregisterEvents;
		public void AddPluginButton(object sender, EventArgs e)
		{
			// If no widget with this name is found, nothing is added. An exception from AddChild
			// is caught and ignored.
			GuiWidget frame = FindNamedWidgetRecursive(mainApplication, "ManualPrinterControls.ControlsContainer");

			if (frame != null)
			{
				FirmwareUpdateContainer firmwareUpdater = new FirmwareUpdateContainer();
				try
				{
					frame.AddChild(firmwareUpdater);
				}
				catch { }
			}
		}
	}
}
