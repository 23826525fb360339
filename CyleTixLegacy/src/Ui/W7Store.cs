using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CyleTix.Legacy.Ui {
    /// <summary>The user's preferences from the Settings page.</summary>
    internal sealed class W7Settings {
        public bool Notifications { get; set; } = true;
        public bool DoNotDisturb { get; set; }
        public bool UsbAutoScan { get; set; } = true;
        public bool RunAtStartup { get; set; }
        /// <summary>"off", "daily" or "weekly".</summary>
        public string ScheduleFreq { get; set; } = "off";
        /// <summary>"quick" or "full".</summary>
        public string ScheduleType { get; set; } = "quick";
        /// <summary>"HH:mm".</summary>
        public string ScheduleTime { get; set; } = "20:00";
        public List<string> Exclusions { get; set; } = new List<string>();
    }

    /// <summary>One finished scan, as a line of the scan log.</summary>
    internal sealed class ScanLogEntry {
        public string WhenUtc { get; set; }
        public string Type { get; set; }
        public long Files { get; set; }
        public long Threats { get; set; }
        public long Unreadable { get; set; }
        public List<string> Detections { get; set; }
    }

    /// <summary>Settings and the scan log, kept as JSON in the user's data folder.</summary>
    internal static class W7Store {
        public static string SettingsPath => Path.Combine(LegacyPaths.DataDir, "settings.json");
        public static string ScanLogPath => Path.Combine(LegacyPaths.DataDir, "scan-log.jsonl");

        /// <summary>A missing, unreadable or damaged file gives the defaults.</summary>
        public static W7Settings Load() {
            try {
                var settings = new JavaScriptSerializer().Deserialize<W7Settings>(File.ReadAllText(SettingsPath)) ?? new W7Settings();
                if (settings.Exclusions == null) settings.Exclusions = new List<string>();
                return settings;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) {
                return new W7Settings();
            }
        }

        public static void Save(W7Settings settings) {
            Directory.CreateDirectory(LegacyPaths.DataDir);
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(settings));
        }

        /// <summary>
        /// True when the file is an excluded file or lies under an excluded folder. Windows paths
        /// compare case-insensitively, so "C:\Tools" excludes "c:\tools\a.exe" but not "C:\Toolsets\a.exe".
        /// </summary>
        public static bool IsExcluded(string file, List<string> exclusions) {
            foreach (string entry in exclusions) {
                string root = entry.TrimEnd('\\', '/');
                if (string.Equals(file, entry, StringComparison.OrdinalIgnoreCase) || string.Equals(file, root, StringComparison.OrdinalIgnoreCase)) return true;
                if (file.Length > root.Length && file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (file[root.Length] == '\\' || file[root.Length] == '/')) return true;
            }
            return false;
        }

        /// <summary>
        /// Appends one line to the scan log. A log that cannot be written does not fail the scan
        /// that has already run.
        /// </summary>
        public static void AppendScan(ScanLogEntry entry) {
            try {
                Directory.CreateDirectory(LegacyPaths.DataDir);
                File.AppendAllText(ScanLogPath, new JavaScriptSerializer().Serialize(entry) + Environment.NewLine);
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
