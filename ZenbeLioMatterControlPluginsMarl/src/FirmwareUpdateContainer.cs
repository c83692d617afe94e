/*
 * Wraps the firmware update controls in a widget whose enabled state follows whether a printer
 * profile is active. It rechecks that state on every active-printer change and drops the
 * subscription when the widget closes.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.CustomWidgets;

namespace ZenbeLio.MatterControl.Plugins.MarlinFirmwareUpdatePlugin
{
	public class FirmwareUpdateContainer : DisableableWidget
	{
		public FirmwareUpdateContainer()
		{
			FirmwareUpdateControls firmwareUpdate = new FirmwareUpdateControls();

			this.AddChild(firmwareUpdate);

			ActivePrinterProfile.Instance.ActivePrinterChanged.RegisterEvent(SetDisabledStatus, ref unregisterEvents);
			// Applies the current state at once, because the event only fires on later changes.
			SetDisabledStatus (null, null);
		}

		event EventHandler unregisterEvents;
		public void SetDisabledStatus(object sender, EventArgs e)
		{
			if (ActivePrinterProfile.Instance.ActivePrinter != null)
			{
				SetEnableLevel(EnableLevel.Enabled);
			}
			else
			{
				SetEnableLevel(EnableLevel.Disabled);
			}
		}

		public override void OnClosed(EventArgs e)
		{
			if (unregisterEvents != null)
			{
				unregisterEvents(this, null);
			}
			base.OnClosed(e);
		}

	}
}
