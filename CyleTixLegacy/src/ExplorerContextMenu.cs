using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;

/// <summary>The "Scan with CyleTix" verb on This PC, registered for the current user.</summary>
internal static class ExplorerContextMenu
{
    /// <summary>This PC's shell folder, under the user's own classes.</summary>
    internal const string ThisPcVerbKey = @"Software\Classes\CLSID\{20D04FE0-3AEA-1069-A2D8-08002B30309D}\shell\CyleTix.Scan";

    /// <summary>Points the verb at <paramref name="exePath"/>; a verb that already does is left untouched.</summary>
    public static void EnsureThisPcVerb(string exePath)
    {
        string command = "\"" + exePath + "\" --scan-target " + ExplorerScanRequest.Computer;
        using (var verb = Registry.CurrentUser.CreateSubKey(ThisPcVerbKey))
        using (var commandKey = verb.CreateSubKey("command"))
        {
            if (verb.GetValue(null) as string != "Scan with CyleTix") verb.SetValue(null, "Scan with CyleTix");
            if (commandKey.GetValue(null) as string != command) commandKey.SetValue(null, command);
        }
    }
}
