/*
 * Plain data holder for the Status, ErrorCode and ErrorMessage strings of a share-invite reply; it
 * has no behaviour.
 */
using Newtonsoft.Json;
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.VersionManagement;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
	public class ShareInviteResponse
	{
		public string Status { get; set; }
		public string ErrorCode {get;set;}
		public string ErrorMessage {get;set;}
	}
}
