/*
 * Holds a user's cloud storage figures (bytes available, used and allowed, and the file count) as
 * plain settable properties, with no logic.
 */
using ZenbeLio.MatterControl.VersionManagement;
using Newtonsoft.Json;
using ZenbeLio.Agg;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;

namespace ZenbeLio.MatterControl.Plugins.CloudServices.CloudLibrary
{
	public class CloudUserData
	{
		public long BytesAvailable { get; set; }
		public long BytesUsed { get; set; }
		public long BytesAllowed { get; set; }
		public int FileCount { get; set; }
	}
}
