using System.Security.Cryptography;

namespace CyleTix.Legacy;

/// <summary>Data sent to activate a licence key.</summary>
public sealed record ActivationRequest(string LicenseKey, string ProductId, string AppVersion, string HwId, string DeviceName, string OsVersion, string Locale, string CustomerEmail = "", string CountryCode = "", string Phone = "");
