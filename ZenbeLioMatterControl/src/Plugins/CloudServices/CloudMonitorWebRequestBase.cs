/*
 * Base for requests to the address in baseUrl. Request first makes sure ApplicationSettings holds
 * a client token, fetching one with ClientTokenRequest when it is missing. onClientTokenReady then
 * adds the token to requestValues before WebRequestBase.Request sends.
 */
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.VersionManagement;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class CloudMonitorWebRequestBase : WebRequestBase
	{
		public CloudMonitorWebRequestBase()
		{
		}

		protected string errorCode;

		protected static string baseUrl = ServiceAddress.Map("https://cloud-monitor.example/api/v1/device/");

		protected int SyncFeatureSet
		{
			get
			{
				return 2;
			}
		}

		public string ErrorCode
		{
			get { return errorCode; }
		}

		public override void Request()
		{
			// Reset on each call so that ErrorCode belongs to this attempt only.
			errorCode = null;
			if (ApplicationSettings.Instance.get("ClientToken") == null)
			{
				var gettingToken = new ClientTokenRequest();
				gettingToken.RequestSucceeded += onRequestSucceeded;
				// If the token fetch fails, this request fails with it: the token reply's
				// ErrorCode is kept, and the failure and completion events are raised on this
				// request.
				gettingToken.RequestFailed += (s, e) => { ProcessErrorResponse(e.ResponseValues); OnRequestFailed(e.ResponseValues); OnRequestComplete(); };
				gettingToken.Request();
			}
			else
			{
				onClientTokenReady();
			}
		}

		private void onRequestSucceeded(object sender, System.EventArgs e)
		{
			onClientTokenReady();
		}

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
			// don't do anything
		}

		public override void ProcessErrorResponse(JsonResponseDictionary responseValues)
		{
			errorCode = responseValues.get("ErrorCode");
		}
	}
}
