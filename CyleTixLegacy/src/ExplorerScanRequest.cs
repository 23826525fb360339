namespace CyleTix.ModernUI.Engine;

/// <summary>The scan target an Explorer verb passes as <c>--scan-target &lt;path&gt;</c>.</summary>
internal static class ExplorerScanRequest
{
    public const string Computer = "::computer";

    /// <summary>The requested path, <see cref="Computer"/> for every fixed drive, or null when the
    /// arguments are no scan request.</summary>
    public static string? Parse(string[] args)
    {
        if (args.Length != 2 || args[0] != "--scan-target" || string.IsNullOrWhiteSpace(args[1])) return null;
        string target = args[1];
        // A drive root arrives without its trailing backslash ("E:"), which would otherwise mean
        // that drive's current folder.
        return target.Length == 2 && target[1] == ':' && char.IsLetter(target[0]) ? target + "\\" : target;
    }
}
