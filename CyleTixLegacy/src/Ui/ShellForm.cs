using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CyleTix.Legacy.Ui {
    /// <summary>The main window: a navigation bar down the left and the current page beside it.</summary>
    internal sealed class ShellForm : Form {
        /// <summary>Page names in index order; Program and the Dashboard's buttons navigate by these indexes.</summary>
        private static readonly string[] Pages = { "Dashboard", "Scan", "Protection", "Update", "Quarantine", "Settings", "Licence" };
        private const int NavTop = 96, NavItem = 44;

        private readonly Panel _nav = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = W7Theme.HeroNavy };
        private readonly Panel _host = new Panel { Dock = DockStyle.Fill, BackColor = W7Theme.AppBackground };
        private List<string> _targets;
        private int _page = -1;

        public ShellForm(List<string> targets, int page) {
            Text = "CyleTix (Windows 7)";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(1180, 740);
            MinimumSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = W7Theme.AppBackground;
            _targets = targets;
            W7Theme.EnableDoubleBuffer(_nav);
            _nav.Paint += PaintNav;
            _nav.MouseClick += (s, e) => {
                int index = (e.Y - NavTop) / NavItem;
                if (e.Y >= NavTop && index < Pages.Length) ShowPage(index);
            };
            // The fill host is added first so the left-docked bar takes its width before the host fills the rest.
            Controls.Add(_host);
            Controls.Add(_nav);
            ShowPage(page);
        }

        /// <summary>
        /// Builds the page anew each time it is shown, so its figures are current. The Explorer
        /// targets go to the first Scan page only, so returning to Scan does not scan them again.
        /// </summary>
        private void ShowPage(int page) {
            Control next;
            switch (page) {
                case 0: next = new DashboardScreen(ShowPage); break;
                case 1: next = new ScanScreen(_targets); _targets = null; break;
                case 2: next = new ProtectionScreen(); break;
                case 3: next = new UpdateScreen(); break;
                case 4: next = new VaultScreen(); break;
                case 5: next = new SettingsScreen(); break;
                default: next = new LicencePanel { Dock = DockStyle.Fill, BackColor = W7Theme.Card }; page = 6; break;
            }
            _page = page;
            _host.SuspendLayout();
            foreach (Control old in _host.Controls) old.Dispose();
            _host.Controls.Clear();
            _host.Controls.Add(next);
            _host.ResumeLayout();
            _nav.Invalidate();
        }

        private void PaintNav(object sender, PaintEventArgs e) {
            var g = e.Graphics;
            W7Theme.Shield(g, new RectangleF(22, 26, 26, 31), W7Theme.NavActiveBar, W7Theme.HeroNavy);
            TextRenderer.DrawText(g, "CyleTix", W7Theme.Heading, new Point(58, 24), W7Theme.TextOnDark);
            TextRenderer.DrawText(g, "Windows 7 edition", W7Theme.Small, new Point(59, 44), W7Theme.TextOnDarkDim);
            for (int i = 0; i < Pages.Length; i++) {
                var row = new Rectangle(0, NavTop + i * NavItem, _nav.Width, NavItem);
                if (i == _page) {
                    using (var active = new SolidBrush(W7Theme.C("#143A66"))) g.FillRectangle(active, row);
                    using (var bar = new SolidBrush(W7Theme.NavActiveBar)) g.FillRectangle(bar, 0, row.Y + 8, 4, NavItem - 16);
                }
                TextRenderer.DrawText(g, Pages[i], i == _page ? W7Theme.BodyBold : W7Theme.Body, new Rectangle(26, row.Y, row.Width - 26, row.Height),
                    i == _page ? W7Theme.TextOnDark : W7Theme.TextOnDarkDim, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>The newest definitions set that loads, or null when none does.</summary>
        public static LegacyDefinitions TryDefs() {
            try { return LegacyDefinitions.LoadNewest(); }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException) { return null; }
        }

        public static bool ShieldRunning() => ShieldStatus.ServiceRunning();

        /// <summary>The user's quarantine count; 0 when the vault cannot be opened.</summary>
        public static int VaultCount() {
            try { return new Win7Vault(null, DataProtectionScope.CurrentUser, true, false).Count; }
            catch (Exception ex) when (Win7Vault.IsVaultFailure(ex)) { return 0; }
        }

        /// <summary>A rounded state label.</summary>
        public static void Pill(Graphics g, Rectangle r, string text, Color fg, Color bg) {
            W7Theme.FillRound(g, r, r.Height / 2, bg);
            TextRenderer.DrawText(g, text, W7Theme.Small, r, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Shows each page in turn with no user present and saves it to the folder as
        /// "NN-name.png". Returns 0, or 1 with a message when the pictures cannot be made.
        /// </summary>
        public static int RenderScreenshots(string folder) {
            try {
                Directory.CreateDirectory(folder);
                using (var form = new ShellForm(new List<string>(), 0) { StartPosition = FormStartPosition.Manual, Location = Point.Empty, ShowInTaskbar = false }) {
                    form.Show();
                    // The pages are copied from the screen, so the whole window must be on it.
                    if (!Screen.PrimaryScreen.Bounds.Contains(form.RectangleToScreen(form.ClientRectangle))) {
                        Console.Error.WriteLine("Screenshots need a screen of at least " + form.Width + "x" + form.Height + "; this one is " + Screen.PrimaryScreen.Bounds.Width + "x" + Screen.PrimaryScreen.Bounds.Height + ".");
                        return 1;
                    }
                    for (int i = 0; i < Pages.Length; i++) {
                        form.ShowPage(i);
                        form.Refresh();
                        Application.DoEvents();
                        // The page is copied from the screen as shown: Mono's DrawToBitmap leaves child controls out.
                        using (var picture = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                        using (var g = Graphics.FromImage(picture)) {
                            g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, form.ClientSize);
                            picture.Save(Path.Combine(folder, string.Format("{0:00}-{1}.png", i, Pages[i].ToLowerInvariant())), ImageFormat.Png);
                        }
                    }
                }
                return 0;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is System.Runtime.InteropServices.ExternalException) {
                Console.Error.WriteLine("Screenshots could not be saved: " + ex.Message);
                return 1;
            }
        }
    }
}
