/*
 * Hosts the account forms (login, account creation, password reset, forgot password and two
 * confirmation screens) in one window, which Open keeps to a single instance and which starts on
 * the login form. Each ChangeTo method records itself as the action to repeat when the theme
 * changes. It then defers the swap to a UI idle pass, where a new form is built and replaces all
 * children. The theme subscription made in the constructor is undone when the window closes.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.VectorMath;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.CustomWidgets;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class AuthenticationFormWindow : SystemWindow
	{
		private static AuthenticationFormWindow authenticationWindow;
		/// <summary>
		/// Cleared by the Closed handler attached in Open, so the next Open builds a fresh window
		/// instead of bringing a closed one forward.
		/// </summary>
		private static bool windowIsOpen = false;

		protected AuthenticationFormBase mainWidget;
		protected delegate void RunOnThemeChangeDelegate();
		/// <summary>
		/// Holds whichever ChangeTo method ran last, so ThemeChanged rebuilds the form that is
		/// currently shown; it stays null until some ChangeTo method has run.
		/// </summary>
		protected RunOnThemeChangeDelegate runOnThemeChange;
		public delegate void RunOnLoginComplete();
		/// <summary>
		/// Public so it can be replaced; the constructor sets it to Close, so by default a finished
		/// login closes the window.
		/// </summary>
		public RunOnLoginComplete runOnLoginComplete;

		public static void Open()
		{
			if (!windowIsOpen)
			{
				authenticationWindow = new AuthenticationFormWindow();
				windowIsOpen = true;
				authenticationWindow.Closed += (sender, e) => { windowIsOpen = false; };
			}
			else
			{
				authenticationWindow?.BringToFront();
			}
		}

		protected AuthenticationFormWindow() : base(500, 450)
		{
			Title = "MatterControl: User Account";

			runOnLoginComplete = Close;

			ChangeToAccountLogin();

			// Runs after ChangeToAccountLogin, so runOnThemeChange is already set when the first
			// theme event can reach ThemeChanged.
			AddHandlers();

			ShowAsSystemWindow();

			MinimumSize = new Vector2(500, 300);
		}

		event EventHandler unregisterEvents;

		protected void AddHandlers()
		{
			ActiveTheme.Instance.ThemeChanged.RegisterEvent(ThemeChanged, ref unregisterEvents);
		}

		public override void OnClosed(EventArgs e)
		{
			if (unregisterEvents != null)
			{
				// Invokes the handlers gathered by RegisterEvent, undoing the theme registration
				// so a closed window is no longer rebuilt on theme changes.
				unregisterEvents(this, null);
			}

			base.OnClosed(e);
		}

		public void ThemeChanged(object sender, EventArgs e)
		{
			runOnThemeChange();
		}

		public void ChangeToAccountCreate()
		{
			runOnThemeChange = ChangeToAccountCreate;
			// The form is built and swapped in on a later idle pass rather than during this call,
			// so the caller's widget is still attached when this returns.
			UiThread.RunOnIdle(DoChangeToAccountCreate);
		}

		private void DoChangeToAccountCreate()
		{
			mainWidget = new CreateAccountForm(this);

			// Removing every child before adding the new form leaves exactly one form in the
			// window.
			RemoveAllChildren();
			AddChild(mainWidget);
			Invalidate();
		}

		public void ChangeToAccountLogin()
		{
			runOnThemeChange = ChangeToAccountLogin;
			UiThread.RunOnIdle(DoChangeToAccountLogin);
		}

		private void DoChangeToAccountLogin()
		{
			mainWidget = new LoginToAccountForm(this);

			RemoveAllChildren();
			AddChild(mainWidget);
			Invalidate();
		}

		public void ChangeToPasswordReset()
		{
			runOnThemeChange = ChangeToPasswordReset;
			UiThread.RunOnIdle(DoChangeToPasswordReset);
		}

		private void DoChangeToPasswordReset()
		{
			mainWidget = new ResetPasswordForm(this);

			RemoveAllChildren();
			AddChild(mainWidget);
			Invalidate();
		}

		public void ChangeToForgotPassword()
		{
			runOnThemeChange = ChangeToForgotPassword;
			UiThread.RunOnIdle(DoChangeToForgotPassword);
		}

		private void DoChangeToForgotPassword()
		{
			mainWidget = new ForgotPasswordForm(this);

			RemoveAllChildren();
			AddChild(mainWidget);
			Invalidate();
		}

		public void ChangeToPasswordResetConfirm()
		{
			runOnThemeChange = ChangeToPasswordResetConfirm;
			UiThread.RunOnIdle(DoChangeToPasswordResetConfirm);
		}

		private void DoChangeToPasswordResetConfirm()
		{
			mainWidget = new ConfirmPasswordResetForm(this);

			RemoveAllChildren();
			AddChild(mainWidget);
			Invalidate();
		}

		public void ChangeToCreateAccountConfirm()
		{
			runOnThemeChange = ChangeToCreateAccountConfirm;
			UiThread.RunOnIdle(DoChangeToCreateAccountConfirm);
		}

		private void DoChangeToCreateAccountConfirm()
		{
			mainWidget = new ConfirmAccountCreatedForm(this);

			RemoveAllChildren();
			AddChild(mainWidget);
			Invalidate();
		}
	}
}
