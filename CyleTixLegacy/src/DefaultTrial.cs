using System;
using System.Web.Script.Serialization;

namespace CyleTix.Legacy
{
    public static partial class DefaultTrial
    {
        /// <summary>
        /// Posts this device to the trial endpoint. Only an answer that confirms the trial with the
        /// server's own time re-evaluates and saves the stored trial; a refusal, an unreadable
        /// answer or a network failure leaves it as it is.
        /// </summary>
        private static void CheckServer(string hwId)
        {
            LicenseEntitlement answer;
            try
            {
                string json = new JavaScriptSerializer().Serialize(new { hwid = hwId, device_name = Environment.MachineName, product_id = "total-security", app_version = "1.0.3.4" });
                answer = LicenseActivationClient.ParseResponse(LegacyHttp.PostJson(LegacyEndpoints.TrialUrl(), json, 15000), "");
            }
            catch (Exception ex) when (LegacyHttp.IsNetworkFailure(ex))
            {
                return;
            }
            if (answer.Status != LicenseStatus.Trial || answer.ServerTimeUtc <= DateTime.MinValue)
                return;
            lock (Gate)
            {
                var (_, updated) = TrialGuard.Evaluate(Load(), DateTime.UtcNow, hwId,
                    serverVerified: true, serverNowUtc: answer.ServerTimeUtc);
                Save(updated);
            }
        }
    }
}
