/*
 * Sends requests to the authentication service. Each subclass sets its endpoint and form values in
 * its constructor, and all of them share one Request path in the base. Before sending, the base
 * makes sure a client token is stored in application settings, fetching one with
 * ClientTokenRequest if it is absent. It then adds that token to the request values and hands off
 * to WebRequestBase. Error codes from failed responses are kept in ErrorCode for the forms to
 * inspect, and the session request also stores the returned session.
 */
using System;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
	public class AuthenticationWebRequestBase : WebRequestBase
	{
		/// <summary>
		/// Static, so it is mapped once and shared; each subclass appends its endpoint name to it.
		/// </summary>
		protected static string baseUrl = ServiceAddress.Map("https://auth.example/api/v1/client/");
		protected string errorCode;

		public AuthenticationWebRequestBase()
		{

		}

		public string ErrorCode { get { return errorCode;} }

		public override void Request()
		{
			// Cleared so that a request sent again does not report an earlier error.
			errorCode = null;
			if (ApplicationSettings.Instance.get("ClientToken") == null)
			{
				WebRequestBase clientTokenRequest = new ClientTokenRequest();
				clientTokenRequest.RequestSucceeded += onRequestSucceeded;
				// When fetching the token fails, this request takes the token request's error code
				// as its own and raises its own failed and complete events, so callers listen to
				// this object alone.
				clientTokenRequest.RequestFailed += (s, e) => { ProcessErrorResponse(e.ResponseValues); OnRequestFailed(e.ResponseValues); OnRequestComplete(); };
				clientTokenRequest.Request();
			}
			else
			{
				onClientTokenReady();
			}
		}

		void onRequestSucceeded(object sender, EventArgs e)
		{
			onClientTokenReady();
		}

		/// <summary>
		/// Sends only when a token is present; if the setting is still null here, nothing is sent.
		/// </summary>
		public void onClientTokenReady()
		{
			string clientToken = ApplicationSettings.Instance.get("ClientToken");
			requestValues["ClientToken"] = clientToken;

			if (clientToken != null)
			{
				base.Request();
			}
		}

		public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
		}

		public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			// ResetPasswordForm branches on the value stored here.
			errorCode = responseValues.get("ErrorCode");
		}
	}

	public class AuthenticationSessionRequest : AuthenticationWebRequestBase
	{
		public AuthenticationSessionRequest(string userNameOrEmail, string userPassword)
			: base()
		{
			requestValues["UserEmail"] = userNameOrEmail;
			requestValues["UserPassword"] = userPassword;
			uri = baseUrl + "request-session";
		}

		/// <summary>
		/// If any of the three session fields cannot be read or stored, the exception is swallowed
		/// and ErrorCode becomes "99", so a success event can still carry an error code.
		/// </summary>
		override public void ProcessSuccessResponse(JsonResponseDictionary responseValues)
		{
			try
			{
				AuthenticationData.Instance.SetActiveSession(responseValues["SessionUsername"], responseValues["SessionEmail"], responseValues["SessionToken"]);
			}
			catch
			{
				errorCode = "99";
			}
		}
	}

	public class CreateAccountRequest : AuthenticationWebRequestBase
	{
		public CreateAccountRequest(string userName, string userEmail, string userPassword) : base()
		{
			requestValues["UserName"] = userName;
			requestValues["UserEmail"] = userEmail;
			requestValues["UserPassword"] = userPassword;
			uri = baseUrl + "user-create";
		}
	}

	public class PasswordResetRequest : AuthenticationWebRequestBase
	{
		public PasswordResetRequest(string userEmail)
			: base()
		{
			requestValues["UserEmail"] = userEmail;
			uri = baseUrl + "user-password-reset";
		}
	}

	public class PasswordChangeRequest : AuthenticationWebRequestBase
	{
		public PasswordChangeRequest(string resetCode, string userPassword) : base()
		{
			requestValues["ResetCode"] = resetCode;
			requestValues["UserPassword"] = userPassword;
			uri = baseUrl + "user-password-change";
		}
	}
}
