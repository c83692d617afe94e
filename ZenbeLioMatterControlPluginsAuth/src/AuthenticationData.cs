using System;
using ZenbeLio.Agg;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	/// <summary>
	/// The signed-in session, kept in the data folder so that it survives a restart. A change of
	/// session raises SessionUpdateTrigger and the host's CloudSyncStatusChanged.
	/// </summary>
	public class AuthenticationData : SettingsFile
	{
		public static AuthenticationData Instance { get; } = new AuthenticationData();

		public RootedObjectEventHandler SessionUpdateTrigger = new RootedObjectEventHandler();

		private AuthenticationData()
			: base("authentication.json")
		{
		}

		public void SetActiveSession(string userName, string userEmail, string sessionKey)
		{
			set("ActiveSessionKey", sessionKey);
			set("ActiveSessionUsername", userName);
			set("ActiveSessionEmail", userEmail);
			set("LastSessionUsername", userName);
			SessionChanged(true);
		}

		public void ClearActiveSession()
		{
			set("ActiveSessionKey", null);
			set("ActiveSessionUsername", null);
			set("ActiveSessionEmail", null);
			SessionChanged(false);
		}

		public void SessionRefresh()
		{
			SessionChanged(get("ActiveSessionKey") != null);
		}

		private void SessionChanged(bool isAuthenticated)
		{
			SessionUpdateTrigger.CallEvents(this, null);
			ApplicationController.Instance.CloudSyncStatusChanged.CallEvents(this, new ApplicationController.CloudSyncEventArgs() { IsAuthenticated = isAuthenticated });
		}
	}
}
