/*
 * Asks the permission service whether a session may use a digital item, and on a positive reply
 * records this as an empty cache file.
 */
using System.IO;
using ZenbeLio.MatterControl.DataStorage;

namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class PermissionCheckRequest : PermissionWebRequestBase
    {
        public PermissionCheckRequest(string digitalItemKey, string sessionToken)
        {
            requestValues["DigitalItemKey"] = digitalItemKey;
            requestValues["SessionToken"] = sessionToken;

            uri = baseUrl + "permission/verify";
        }

        public override void ProcessSuccessResponse(JsonResponseDictionary responseValues)
        {
            try
            {
                string result = responseValues["Status"];

                // The file is created only when Exists is exactly "true"; any other value leaves
                // the disk untouched.
                if (responseValues["Exists"] == "true")
                {
                    string userItemHash = string.Format("{0}:{1}", requestValues["SessionToken"], requestValues["DigitalItemKey"]);
                    // The name is the decimal hash of "token:key"; for example, a hash of -1234
                    // gives the file -1234.bin.
                    string fileSystemSafeName = userItemHash.GetHashCode().ToString();

                    // Create cache file
                    string cacheFilePath = Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "cache", fileSystemSafeName + ".bin");
                    File.Create(cacheFilePath).Dispose();
                }
            }
            catch
            {
                // Any exception while reading the reply or creating the file is reported as error
                // code "99" instead of being thrown.
                errorCode = "99";
            }
        }
    }
}
