/*
 * PavlicPayload holds licence details as settable properties that default to one seat of one with
 * scanning and updates allowed; PavlicVerifyResult pairs a success flag and reason with a payload
 * and a Kid string.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace CyleTix.Legacy
{
    public sealed class PavlicPayload
    {
        public string ProductCode { get; set; } = "total-security";
        public string LicenceKeyMasked { get; set; } = "";
        public string DeviceFingerprint { get; set; } = "";
        public string OfflineActivationId { get; set; } = "";
        public int Seat { get; set; } = 1;
        public int SeatsTotal { get; set; } = 1;
        /// <summary>
        /// Issue and expiry times are kept as strings rather than DateTime values.
        /// </summary>
        public string IssuedAt { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
        public bool ScanAllowed { get; set; } = true;
        public bool UpdateAllowed { get; set; } = true;
    }

    public sealed record PavlicVerifyResult(
        bool Ok, string Reason, PavlicPayload Payload, string Kid);
}
