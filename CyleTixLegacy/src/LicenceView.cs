/*
 * Turns a licence's state, or the result of an activation attempt, into the text and colour the
 * licence tab shows. From builds a headline, a detail line and a colour from an EffectiveLicense,
 * and ActivationMessage gives one sentence for each activation status.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleTix.Legacy
{
    /// <summary>The licence tab's wording for each state. Besides naming the
    /// state, it says what the user should do next.</summary>
    public sealed class LicenceView
    {
        LicenceView(string headline, string detail, Color colour)
        {
            Headline = headline;
            Detail = detail;
            Colour = colour;
        }

        public string Headline { get; }
        public string Detail { get; }
        public Color Colour { get; }

        /// <summary>
        /// Verification problems are checked before the licence state, so they win. A licensed key
        /// that is over its seat limit shows "Device limit reached", not "Licensed". Only when no
        /// such problem is found do the expiry, licensed and trial branches apply.
        /// </summary>
        public static LicenceView From(EffectiveLicense e)
        {
            // Each optional fragment is either empty or ends in ". ", so the fragments can be
            // joined without extra spacing. For example, SeatsUsed 2 and SeatsTotal 3 give "2 of 3
            // devices. ", while SeatsTotal 0 leaves the fragment out.
            var seats = e.SeatsTotal > 0 ? e.SeatsUsed + " of " + e.SeatsTotal + " devices. " : "";
            var key = e.KeyMasked.Length > 0 ? "Key " + e.KeyMasked + ". " : "";
            // DateTime.MinValue means no expiry date is known, so the "Valid until" fragment is
            // left out.
            var until = e.Expires > DateTime.MinValue ? "Valid until " + e.Expires.ToString("dd MMM yyyy") + ". " : "";
            if (e.Verification == LicenseVerification.SeatLimit)
                return new LicenceView("Device limit reached", seats + "This key is already used on other devices. Deactivate a device in My Account or generate a new key.", Color.Firebrick);
            if (e.Verification == LicenseVerification.CacheInvalid)
                return new LicenceView("Licence needs activating again", "The saved activation was changed or belongs to another PC. Enter your key again.", Color.Firebrick);
            if (e.Verification == LicenseVerification.RecheckRequired)
                return new LicenceView("Check your licence", key + "CyleTix has not reached the server for over " + SubscriptionPolicy.OfflineGraceDays + " days. Connect to the internet to confirm your subscription.", Color.DarkOrange);
            if (e.State == LicenseState.Expired && e.Activated)
                return new LicenceView("Expired", key + "Your subscription has expired. Renew now.", Color.Firebrick);
            // An expired state without an activation is treated as an ended trial. It gets orange
            // instead of red, and no key is shown.
            if (e.State == LicenseState.Expired)
                return new LicenceView("Trial ended", "Activate or buy a licence.", Color.DarkOrange);
            // A licensed state reads "Offline." only under OfflineGrace. Any other verification
            // value that reaches this branch reads "Verified by server."
            if (e.State == LicenseState.Licensed)
                return new LicenceView("Licensed: " + e.DaysRemaining + " days left", key + until + seats + (e.Verification == LicenseVerification.OfflineGrace ? "Offline." : "Verified by server."), Color.ForestGreen);
            // Every state not matched above falls through to the trial wording.
            return new LicenceView("Trial: " + e.DaysRemaining + " days left", until + "Enter a licence key to activate.", Color.DarkOrange);
        }

        /// <summary>The message shown after an activation attempt. Each refusal
        /// has its own wording, so a wrong key or a full key is not mistaken for
        /// a network problem.</summary>
        public static string ActivationMessage(LicenseEntitlement e)
        {
            switch (e.Status)
            {
                case LicenseStatus.Active:
                case LicenseStatus.Trial:
                    // Active and Trial share one message. A missing ExpiryUtc prints "-", and a
                    // present one is converted to local time before it is formatted.
                    return "Activated! Your subscription is active until "
                        + (e.ExpiryUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "-")
                        + " (" + e.SeatsUsed + " of " + e.SeatsTotal + " devices).";
                case LicenseStatus.Expired:
                    return "Your subscription has expired. Renew to scan and get the latest definitions.";
                case LicenseStatus.Blocked:
                    return "This licence is blocked. Please contact CyleTix support.";
                case LicenseStatus.Invalid:
                    return "This licence key is not valid.";
                case LicenseStatus.DeviceLimit:
                    return "Activation failed: device limit reached. This key is already used on another device. Deactivate a device (My Account) or generate a new key.";
                case LicenseStatus.ProductNotAllowed:
                    return "This key is valid but not licensed for CyleTix Total Security.";
                // Any status not listed, including ones added to the enum later, is reported as an
                // unreachable server.
                default:
                    return "Couldn't reach the activation server. Check your internet and try again.";
            }
        }
    }
}
