/*
 * Keeps at most one redemption window open through Open, which either creates it or brings the
 * existing one to the front. The window's content switches between an enter-code form and a
 * confirm form. Each switch is deferred to the UI idle loop and recorded, so a theme change
 * rebuilds whichever form is showing. Closing the window unregisters its theme handler.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	using ZenbeLio.VectorMath;

	public class RedemptionFormWindow : SystemWindow
	{
		private static RedemptionFormWindow redemptionWindow;
		private static bool windowIsOpen;

		public static void Open()
		{
			if (!windowIsOpen)
			{
				redemptionWindow = new RedemptionFormWindow();
				windowIsOpen = true;
				// Clearing the flag on close lets the next Open build a fresh window instead of
				// raising a closed one.
				redemptionWindow.Closed += (sender, e) => { windowIsOpen = false; };
			}
			else
			{
				redemptionWindow?.BringToFront();
			}
		}

		public delegate void RunOnRedemptionComplete();

		protected delegate void RunOnThemeChangeDelegate();

		protected RunOnThemeChangeDelegate runOnThemeChange = null;
		public RunOnRedemptionComplete runOnRedemptionComplete = null;
		protected RedemptionFormBase mainWidget;

		protected RedemptionFormWindow()
			: base(500, 250)
		{
			this.Title = "MatterControl: Redeem Code";

			// Completing a redemption closes the window.
			runOnRedemptionComplete += Close;

			ChangeToEnterCode();

			this.AddHandlers();
			this.ShowAsSystemWindow();

			this.MinimumSize = new Vector2(500, 250);
		}

		private event EventHandler unregisterEvents;
		protected void AddHandlers()
		{
			ActiveTheme.Instance.ThemeChanged.RegisterEvent(ThemeChanged, ref unregisterEvents);
		}

		public override void OnClosed(EventArgs e)
		{
			// Unregistering here keeps theme changes from rebuilding forms on a closed window.
			unregisterEvents?.Invoke(this, null);
			base.OnClosed(e);
		}

		public void ThemeChanged(object sender, EventArgs e)
		{
			runOnThemeChange();
		}

		public void ChangeToEnterCode()
		{
			// Remembering the current screen lets ThemeChanged rebuild the same form.
			runOnThemeChange = ChangeToEnterCode;
			UiThread.RunOnIdle(DoChangeToEnterCode);
		}

		private void DoChangeToEnterCode()
		{
			this.mainWidget = new EnterCodeForm(this);
			// Removing the old form first leaves only the new form as the window's child.
			this.RemoveAllChildren();
			AddChild(this.mainWidget);

			this.Invalidate();
		}

		public void ChangeToCodeConfirm()
		{
			runOnThemeChange = ChangeToCodeConfirm;
			UiThread.RunOnIdle(DoChangeToCodeConfirm);
		}

		private void DoChangeToCodeConfirm()
		{
			this.mainWidget = new ConfirmCodeForm(this);
			this.RemoveAllChildren();
			AddChild(this.mainWidget);

			this.Invalidate();
		}
	}
}
