using System;

namespace CyleTix.Legacy
{
    /// <summary>Pure definition-age arithmetic and policy. Keeping it here is what lets the
    /// 3/14 thresholds be unit-tested.</summary>
    public static class DefinitionAge
    {
        /// <summary>
        /// A set is amber from day 4 to day 14 inclusive and red from day 15 on.
        /// </summary>
        public const int AmberAfterDays = 3;
        public const int RedAfterDays = 14;

        /// <summary>Whole days since the generation was built. A definitions set dated in the
        /// future (clock correction) is reported as fresh, never as a negative age.</summary>
        public static int Days(DateTimeOffset built, DateTimeOffset now)
            => Math.Max(0, (int)(now - built).TotalDays);

        public static bool IsAmber(int days) => days > AmberAfterDays && days <= RedAfterDays;
        public static bool IsRed(int days) => days > RedAfterDays;

        /// <summary>The user-facing nudge; empty while the set is fresh.</summary>
        public static string Warning(int days)
            => days <= AmberAfterDays ? "" : "Definitions " + days + " days old, connect to internet to update.";
    }
}
