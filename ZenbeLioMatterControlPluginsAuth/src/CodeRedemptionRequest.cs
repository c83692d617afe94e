/*
 * Builds a redemption request that carries the session token and the activation code to the
 * code/redeem endpoint.
 */
namespace ZenbeLio.MatterControl.Plugins.AuthenticationPlugin
{
    public class CodeRedemptionRequest : RedemptionWebRequestBase
    {
        public CodeRedemptionRequest(string activationCode, string activeSessionKey)
        {
            requestValues["SessionToken"] = activeSessionKey;
            requestValues["ActivationCode"] = activationCode;

            uri = baseUrl + "code/redeem";
        }
    }
}
