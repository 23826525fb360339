/*
 * Reads what the Win7 shield reports: a held-item count from status.json under the common
 * application data folder, and whether its Windows service is running. The listed read, parse and
 * service errors map to defaults, 0 and false, instead of reaching callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace CyleTix.Legacy {
    /// <summary>The status the Win7 shield writes about itself.</summary>
    internal sealed class ShieldStatus {
        public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix", "Win7Shield"); } }

        public int HeldByService { get; private set; }

        public static ShieldStatus Read() {
            var status = new ShieldStatus();
            try {
                var raw = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Folder, "status.json")));
                object held;
                // Only a value deserialized as int is used; for example, 3 gives 3, while a string
                // or a fractional number leaves 0.
                if (raw.TryGetValue("heldByService", out held) && held is int) status.HeldByService = (int)held;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
            return status;
        }

        /// <summary>True only when the shield's service is actually running.</summary>
        public static bool ServiceRunning() {
            try {
                // Any state other than Running, such as Stopped or Paused, gives false; the caught
                // errors, such as a service that is not installed, also give false.
                using (var c = new ServiceController("CyleTixWin7Shield")) return c.Status == ServiceControllerStatus.Running;
            } catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is NotImplementedException) { return false; }
        }
    }
}
