/*
 * Builds two Windows 7 screens and a progress strip: a dashboard that reads definition, shield,
 * quarantine and firewall state once at construction and paints a score, stat cards and a
 * checklist from those snapshots, and a scan screen that walks chosen roots on a background
 * thread. The scan worker loads definitions and settings, scans and quarantines each file, and
 * reports back only through BeginInvoke via Ui, which a volatile closing flag silences once the
 * handle is destroyed. A single volatile running flag blocks a second scan until the finish
 * callback on the UI thread clears it. The strip's timer animates a sliding segment only while its
 * Running flag is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CyleTix.Legacy.Ui {
    // ------------------------------------------------------------------ Dashboard --
    internal sealed class DashboardScreen : ScreenBase {
        public DashboardScreen(Action<int> navigate) {
            // All state is sampled once here; the screen does not refresh itself, so the painted
            // values stay as they were when it was built.
            var defs = ShellForm.TryDefs();
            bool shield = ShellForm.ShieldRunning();
            int vault = ShellForm.VaultCount();
            // Without definitions, age is -1, which skips both age penalties in Score and shows a
            // dash on the stat card.
            int age = defs != null ? defs.AgeDays(DateTimeOffset.UtcNow) : -1;

            int score = Score(defs != null, shield, age);

            var hero = BuildHero(defs, shield, score, navigate);
            var stats = BuildStats(defs, shield, vault, age);
            var checkup = BuildCheckup(defs, shield, vault, age);

            Controls.Add(Stack(new (Control, int)[] {
                (Header("Dashboard", "Your Windows 7 protection at a glance"), 70),
                (hero, 176),
                (stats, 140),
                (checkup, -1)}));
        }

        /// <summary>
        /// Deducts from 100: 60 for missing definitions, 25 for no shield, then 15 past the red age
        /// threshold or 5 past amber. Example: definitions loaded, shield off, age between amber
        /// and red gives 100 - 25 - 5 = 70. The result is clamped to 0..100.
        /// </summary>
        private static int Score(bool defsLoaded, bool shield, int age) {
            int s = 100;
            if (!defsLoaded) s -= 60;
            if (!shield) s -= 25;
            if (age > DefinitionAge.RedAfterDays) s -= 15; else if (age > DefinitionAge.AmberAfterDays) s -= 5;
            return Math.Max(0, Math.Min(100, s));
        }

        private Card BuildHero(LegacyDefinitions defs, bool shield, int score, Action<int> navigate) {
            var hero = new Card { Fill = W7Theme.HeroNavy, BorderColor = W7Theme.HeroNavy };
            // Bands: 85 and up is green, 60 to 84 uses the nav bar colour, below 60 is amber. The
            // 70 from the Score example lands in the middle band.
            bool good = score >= 85, mid = score >= 60;
            Color ring = good ? W7Theme.Green : mid ? W7Theme.NavActiveBar : W7Theme.Amber;
            string word = good ? "You're protected" : mid ? "Protection is on" : "Needs attention";
            string line = defs != null ? "Definitions active · " + (shield ? "real-time shield on" : "real-time shield off") : "Definitions could not be loaded — reinstall or update.";

            hero.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                int cx = 92, cy = hero.Height / 2, r = 54;
                using (var track = new Pen(W7Theme.C("#123A64"), 10)) g.DrawEllipse(track, cx - r, cy - r, r * 2, r * 2);
                using (var arc = new Pen(ring, 10) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    g.DrawArc(arc, cx - r, cy - r, r * 2, r * 2, -90, (int)(360 * (score / 100f)));
                TextRenderer.DrawText(g, score.ToString(), W7Theme.Big, new Rectangle(cx - r, cy - 26, r * 2, 40), W7Theme.TextOnDark, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, "SECURITY SCORE", W7Theme.Small, new Rectangle(cx - r, cy + 16, r * 2, 18), W7Theme.TextOnDarkDim, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, word, W7Theme.Title, new Point(186, cy - 34), W7Theme.TextOnDark);
                TextRenderer.DrawText(g, line, W7Theme.Body, new Point(188, cy - 4), W7Theme.TextOnDarkDim);
            };

            // The buttons call navigate with 1 and 2; the receiver maps those indices to screens.
            var scan = new FlatBtn { Text = "Run Quick Scan", Back = W7Theme.Green, Width = 160, Height = 40 };
            scan.Click += (s, e) => navigate(1);
            var protBtn = new FlatBtn { Text = "View protection", Outline = true, Width = 150, Height = 40 };
            protBtn.Click += (s, e) => navigate(2);
            hero.Controls.Add(scan);
            hero.Controls.Add(protBtn);
            // Buttons are placed from half the card height, the same centre that Paint uses for
            // the ring, so they stay under the text lines when the card is resized.
            hero.Resize += (s, e) => {
                scan.Location = new Point(188, hero.Height / 2 + 26);
                protBtn.Location = new Point(360, hero.Height / 2 + 26);
            };
            return hero;
        }

        private TableLayoutPanel BuildStats(LegacyDefinitions defs, bool shield, int vault, int age) {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = W7Theme.AppBackground };
            for (int i = 0; i < 4; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            table.Controls.Add(StatCard("Definitions", defs != null ? "v" + string.Join(".", defs.Version.Split('.').Take(3)) : "—", defs != null ? string.Format("{0:N0} records", defs.RecordCount) : "not loaded", defs != null ? W7Theme.Green : W7Theme.Red), 0, 0);
            table.Controls.Add(StatCard("Real-time shield", shield ? "On" : "Off", shield ? "user-mode, active" : "not running", shield ? W7Theme.Green : W7Theme.Amber), 1, 0);
            // Only the red threshold matters here: an age past amber but not past red still reads
            // "up to date" in green. A negative age means no definitions and is shown in red.
            table.Controls.Add(StatCard("Definitions age", age < 0 ? "—" : age.ToString() + (age == 1 ? " day" : " days"), age < 0 ? "—" : age <= DefinitionAge.RedAfterDays ? "up to date" : "update recommended", age < 0 ? W7Theme.Red : age <= DefinitionAge.RedAfterDays ? W7Theme.Green : W7Theme.Amber), 2, 0);
            table.Controls.Add(StatCard("Quarantine", vault.ToString(), vault == 1 ? "item" : "items", vault > 0 ? W7Theme.Amber : W7Theme.Green), 3, 0);
            return table;
        }

        /// <summary>
        /// The accent colour, title, big value and subtitle are captured by the paint handler, so
        /// the card cannot be updated after creation.
        /// </summary>
        private Card StatCard(string title, string big, string sub, Color accent) {
            var card = new Card { Margin = new Padding(0, 0, 14, 0) };
            card.Paint += (s, e) => {
                var g = e.Graphics;
                using (var dot = new SolidBrush(accent)) {
                    g.FillEllipse(dot, 18, 20, 10, 10);
                    TextRenderer.DrawText(g, title, W7Theme.Small, new Point(34, 16), W7Theme.TextMuted);
                    TextRenderer.DrawText(g, big, W7Theme.Title, new Point(16, 40), W7Theme.TextDark);
                    TextRenderer.DrawText(g, sub, W7Theme.Small, new Point(18, 72), W7Theme.TextMuted);
                }
            };
            return card;
        }

        private Card BuildCheckup(LegacyDefinitions defs, bool shield, int vault, int age) {
            bool? fw = ReadFirewall();
            // Each row is (label, status text, level): 0 draws green with a tick, 1 amber, 2 muted
            // grey. An unknown firewall state maps to 2, and the update row is always
            // informational.
            var rows = new[] {
                Tuple.Create("Virus definitions", defs == null ? "Not loaded" : age <= DefinitionAge.RedAfterDays ? "Loaded, up to date" : "Update recommended", defs == null || age > DefinitionAge.RedAfterDays ? 1 : 0),
                Tuple.Create("Real-time shield", shield ? "On (user-mode)" : "Off", shield ? 0 : 1),
                Tuple.Create("Windows Firewall", fw.HasValue ? (fw.Value ? "On" : "Off") : "Unknown", fw == true ? 0 : (fw == false ? 1 : 2)),
                Tuple.Create("Automatic definition updates", "Every 2 hours (scheduled)", 2),
                Tuple.Create("Quarantine", vault == 0 ? "Clean" : vault + " item(s) held", vault == 0 ? 0 : 2)
            };
            var card = new Card();
            card.Paint += (s, e) => {
                var g = e.Graphics;
                TextRenderer.DrawText(g, "Security checkup", W7Theme.Heading, new Point(18, 16), W7Theme.TextDark);
                TextRenderer.DrawText(g, "Live checks on this Windows 7 PC", W7Theme.Small, new Point(20, 36), W7Theme.TextMuted);
                int y = 60;
                foreach (var row in rows) {
                    Color c = row.Item3 == 0 ? W7Theme.Green : row.Item3 == 1 ? W7Theme.Amber : W7Theme.TextMuted;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var dot = new SolidBrush(c)) g.FillEllipse(dot, 20, y + 3, 11, 11);
                    if (row.Item3 == 0) using (var tick = new Pen(Color.White, 1.6f)) g.DrawLines(tick, new[] { new PointF(23, y + 8.5f), new PointF(25, y + 10.5f), new PointF(28.5f, y + 6) });
                    TextRenderer.DrawText(g, row.Item1, W7Theme.Body, new Point(42, y), W7Theme.TextDark, TextFormatFlags.NoPrefix);
                    // Status text is right-aligned in a 300-pixel box measured from the card's
                    // current width, so it follows resizes on each repaint.
                    TextRenderer.DrawText(g, row.Item2, W7Theme.BodyBold, new Rectangle(card.Width - 320, y, 300, 18), c, TextFormatFlags.NoPrefix | TextFormatFlags.Right);
                    y += 26;
                }
                // The note is positioned below the last row, so adding rows pushes it down.
                TextRenderer.DrawText(g, "Not available on Windows 7: kernel pre-execution blocking, YARA / heuristics, and web / firewall / IPS enforcement — these need a signed driver and the .NET 10 engine.", W7Theme.Small, new Rectangle(20, y + 8, card.Width - 40, 36), W7Theme.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            };
            return card;
        }

        /// <summary>
        /// Returns true when the standard-profile EnableFirewall value is non-zero and false when
        /// it is zero. A missing key, a missing value or any exception yields null, which the
        /// checkup shows as "Unknown".
        /// </summary>
        private static bool? ReadFirewall() {
            try {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile")) {
                    object v = k != null ? k.GetValue("EnableFirewall") : null;
                    if (v != null) return Convert.ToInt32(v) != 0;
                }
            } catch { }
            return null;
        }
    }

    // ----------------------------------------------------------------------- Scan --
    internal sealed class ScanScreen : ScreenBase {
        /// <summary>
        /// Set when the handle is destroyed; the worker polls it to stop, and Ui checks it to stop
        /// posting.
        /// </summary>
        private volatile bool _closing;
        /// <summary>
        /// Guards against starting a second scan. Start sets it on the UI thread, and only the
        /// posted finish or no-definitions callbacks clear it.
        /// </summary>
        private volatile bool _running;
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = W7Theme.Body };
        private readonly Label _status = new Label { Dock = DockStyle.Top, Height = 28, Font = W7Theme.Body, ForeColor = W7Theme.TextMuted, Padding = new Padding(4, 6, 0, 0) };
        private readonly FlatBtn _quarantine = new FlatBtn { Text = "Quarantine all threats", Back = W7Theme.Red, Width = 190, Enabled = false };
        private readonly ProgressStrip _bar = new ProgressStrip { Dock = DockStyle.Top, Height = 6 };

        public ScanScreen(List<string> roots) {
            _list.Columns.Add("Threat", 190);
            _list.Columns.Add("Action", 180);
            _list.Columns.Add("File", 520);

            var options = BuildOptions();
            var results = new Card();
            // Docked controls are laid out from the last added to the first, so heading, status
            // and bar stack at the top in that order and the list fills the rest; changing the Add
            // order changes the layout.
            var resultsInner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 14), BackColor = W7Theme.Card };
            var heading = new Label { Dock = DockStyle.Top, Height = 24, Text = "Results", Font = W7Theme.Heading, ForeColor = W7Theme.TextDark };
            _list.BackColor = W7Theme.Card;
            resultsInner.Controls.Add(_list);
            resultsInner.Controls.Add(_bar);
            resultsInner.Controls.Add(_status);
            resultsInner.Controls.Add(heading);
            results.Controls.Add(resultsInner);

            var footer = new Panel { Dock = DockStyle.Fill, BackColor = W7Theme.AppBackground };
            _quarantine.Location = new Point(2, 6);
            _quarantine.Click += (s, e) => QuarantineAll();
            footer.Controls.Add(_quarantine);

            Controls.Add(Stack(new (Control, int)[] { (Header("Scan", "Check this PC for known threats"), 70), (options, 120), (results, -1), (footer, 48) }));

            _status.Text = "Choose a scan type above, or right-click any item in Explorer and select Scan with CyleTix.";
            // Roots passed in (for example from an Explorer selection) start a scan straight from
            // the constructor, before the screen has a window handle.
            if (roots != null && roots.Count > 0) Start(roots, "selected items");
        }

        private TableLayoutPanel BuildOptions() {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = W7Theme.AppBackground };
            for (int i = 0; i < 4; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            table.Controls.Add(Option("Quick scan", "Downloads, Desktop, Temp", () => Start(QuickRoots(), "quick scan")), 0, 0);
            table.Controls.Add(Option("Full scan", "All fixed drives", () => Start(FixedRoots(), "full scan")), 1, 0);
            table.Controls.Add(Option("Custom folder", "Pick a folder to scan", () => ChooseFolder()), 2, 0);
            table.Controls.Add(Option("USB / removable", "Scan a connected drive", () => Start(UsbRoots(), "USB scan")), 3, 0);
            return table;
        }

        private Card Option(string title, string sub, Action onClick) {
            var card = new Card { Margin = new Padding(0, 0, 14, 0), Cursor = Cursors.Hand };
            card.Paint += (s, e) => {
                var g = e.Graphics;
                W7Theme.Shield(g, new RectangleF(18, 18, 22, 26), W7Theme.Primary, W7Theme.Card);
                TextRenderer.DrawText(g, title, W7Theme.BodyBold, new Point(50, 20), W7Theme.TextDark);
                TextRenderer.DrawText(g, sub, W7Theme.Small, new Point(20, 58), W7Theme.TextMuted);
            };
            // Clicks are ignored while a scan is running, in addition to the guard inside Start.
            card.Click += (s, e) => { if (!_running) onClick(); };
            return card;
        }

        private static List<string> QuickRoots() {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var values = new List<string>();
            foreach (string folder in new[] { "Downloads", "Desktop" }) {
                string path = Path.Combine(user, folder);
                if (Directory.Exists(path)) values.Add(path);
            }
            // The temp folder is added without an existence check; any exception from resolving it
            // just leaves it out.
            try { values.Add(Path.GetTempPath()); } catch { }
            return values;
        }

        private static List<string> FixedRoots() {
            // A drive that throws while being queried (for example, not ready) is skipped instead
            // of failing the whole list.
            return DriveInfo.GetDrives().Where(d => { try { return d.IsReady && d.DriveType == DriveType.Fixed; } catch { return false; } }).Select(d => d.RootDirectory.FullName).ToList();
        }

        private static List<string> UsbRoots() {
            // The first filter excludes the system drive; the second then narrows the result to
            // removable drives, so only ready removable drives other than the system root are
            // returned.
            return DriveInfo.GetDrives()
                .Where(d => { try { return d.IsReady && (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Fixed) && !string.Equals(d.RootDirectory.FullName, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase); } catch { return false; } })
                .Where(d => d.DriveType == DriveType.Removable)
                .Select(d => d.RootDirectory.FullName)
                .ToList();
        }

        private void ChooseFolder() {
            using (var dialog = new FolderBrowserDialog()) {
                if (dialog.ShowDialog(this) == DialogResult.OK) Start(new List<string> { dialog.SelectedPath }, dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Must run on the UI thread: it touches controls directly and then hands the roots to a
        /// background thread. An empty or null root list only updates the status text and leaves
        /// _running false.
        /// </summary>
        private void Start(List<string> roots, string label) {
            if (_running) return;
            if (roots == null || roots.Count == 0) { _status.Text = "Nothing to scan for " + label + " (no matching drive or folder was found)."; return; }
            _running = true;
            _list.Items.Clear();
            _quarantine.Enabled = false;
            _bar.Running = true;
            _bar.Invalidate();
            _status.Text = "Loading definitions for " + label + "...";
            var worker = new Thread(() => Scan(roots, label));
            // As a background thread, the worker does not keep the process alive after the window
            // closes.
            worker.IsBackground = true;
            worker.Name = "CyleTix-Win7-Scan";
            worker.Start();
        }

        // ---- background worker: no lock is held here, only feedback is marshalled back to the UI thread ----

        private void Scan(List<string> roots, string label) {
            // Definitions are loaded on the worker so the UI stays responsive; on failure the
            // running state is reset through Ui and nothing is logged.
            LegacyDefinitions defs = ShellForm.TryDefs();
            if (defs == null) { Ui(() => { _status.Text = "This scan could not run: no valid definitions. Reinstall CyleTix or connect to the internet."; _running = false; _bar.Running = false; _bar.Invalidate(); }); return; }

            // Snapshot settings once per scan, off the UI thread.
            W7Settings settings = W7Store.Load();
            var detections = new List<string>();
            long files = 0, threats = 0, unreadable = 0, excluded = 0;
            var throttle = Stopwatch.StartNew();

            // The enumerator reports directories it cannot read through the callback, which runs
            // on this worker thread, so the plain increment is not shared with the UI.
            foreach (string file in LegacyFiles.Enumerate(roots, () => unreadable++)) {
                // Leaving here also skips the scan log entry, so a scan interrupted by closing is
                // not recorded.
                if (_closing) return;                                  // form going away: stop doing work
                // Excluded files are counted separately and not added to files; only the finish
                // message reports them, not the log entry.
                if (settings.Exclusions.Count > 0 && W7Store.IsExcluded(file, settings.Exclusions)) { excluded++; continue; }
                try {
                    string threat = defs.Scan(file);
                    // Incremented only after Scan returns, so files that throw IO or access errors
                    // count as unreadable, not checked.
                    files++;
                    if (threat != null) {
                        threats++;
                        detections.Add(threat + "  " + file);
                        // The on-demand scan quarantines everything it detects.
                        string action = Program.QuarantineDetected(file, threat, "on-demand");
                        Ui(() => _list.Items.Add(new ListViewItem(new[] { threat, action, file })));
                    }
                } catch (IOException) { unreadable++; }
                catch (UnauthorizedAccessException) { unreadable++; }
                // Status updates are limited to about one every 200 ms so the UI queue is not
                // flooded on large trees.
                if (throttle.ElapsedMilliseconds > 200) {
                    throttle.Restart();
                    // Copies are taken because the posted lambda runs later; capturing files and
                    // threats directly would show whatever the counters held at that moment.
                    long checkedFiles = files, foundThreats = threats;
                    Ui(() => _status.Text = string.Format("Scanning {0}: {1:N0} files checked, {2:N0} threats.", label, checkedFiles, foundThreats));
                }
            }

            W7Store.AppendScan(new ScanLogEntry {
                WhenUtc = DateTime.UtcNow.ToString("o"),
                Type = label,
                Files = files,
                Threats = threats,
                Unreadable = unreadable,
                Detections = detections
            });

            // The finish callback re-enables controls and clears _running on the UI thread; the
            // bulk button is enabled whenever any detection rows exist, even if they were all
            // quarantined already.
            Ui(() => {
                _status.Text = string.Format("Finished {0}: {1:N0} files, {2:N0} threats, {3:N0} unreadable{4}. Exact-match detection (Windows 7).", label, files, threats, unreadable, excluded > 0 ? ", " + excluded.ToString("N0") + " excluded" : "");
                _quarantine.Enabled = _list.Items.Count > 0;
                _running = false;
                _bar.Running = false;
                _bar.Invalidate();
            });
        }

        /// <summary>
        /// Runs on the UI thread and retries only rows whose action text does not start with
        /// "Quarantined"; rows already quarantined count as moved without another call. Example:
        /// three rows, one already quarantined and one retry failing, report 2 moved and 1 failed.
        /// </summary>
        private void QuarantineAll() {
            int moved = 0, failed = 0;
            foreach (ListViewItem item in _list.Items) {
                if (item.SubItems[1].Text.StartsWith("Quarantined", StringComparison.OrdinalIgnoreCase)) { moved++; continue; }
                string action = Program.QuarantineDetected(item.SubItems[2].Text, item.SubItems[0].Text, "on-demand");
                item.SubItems[1].Text = action;
                if (action.StartsWith("Quarantined", StringComparison.OrdinalIgnoreCase)) moved++; else failed++;
            }
            _status.Text = string.Format("Quarantined {0}, could not quarantine {1}. Detected threats are moved to the encrypted vault.", moved, failed);
        }

        /// <summary>
        /// Posts asynchronously with BeginInvoke. Actions are dropped while the handle does not
        /// exist yet or after closing starts, and an InvalidOperationException from a handle torn
        /// down mid-call is swallowed.
        /// </summary>
        private void Ui(Action action) {
            try { if (!_closing && IsHandleCreated) BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        protected override void OnHandleDestroyed(EventArgs e) {
            // Setting the flag before the base call makes the worker stop enumerating and Ui stop
            // posting to a handle that is going away.
            _closing = true;
            base.OnHandleDestroyed(e);
        }
    }

    internal sealed class ProgressStrip : Control {
        /// <summary>
        /// Plain field, read by the timer tick and OnPaint, both on the UI thread; callers must
        /// Invalidate after changing it to redraw at once.
        /// </summary>
        public bool Running;
        private readonly System.Windows.Forms.Timer _timer;
        public ProgressStrip() {
            W7Theme.EnableDoubleBuffer(this);
            // The Windows Forms timer ticks on the UI thread, so the tick handler can touch _x and
            // Invalidate without marshalling. It runs for the life of the control, even when the
            // strip is idle.
            _timer = new System.Windows.Forms.Timer { Interval = 30 };
            _timer.Tick += (s, e) => {
                if (Running) {
                    // The position wraps at Width + 120 so the 120-pixel segment fully leaves the
                    // right edge before reappearing at the left. Example: width 400 wraps at 520
                    // in steps of 8; Math.Max keeps the modulus positive while the width is zero.
                    _x = (_x + 8) % (Math.Max(1, Width) + 120);
                    Invalidate();
                }
            };
            _timer.Start();
        }

        private int _x;

        /// <summary>The running timer keeps the strip alive, so it is released with the strip.</summary>
        protected override void Dispose(bool disposing) {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(W7Theme.Card);
            W7Theme.FillRound(e.Graphics, new Rectangle(0, 1, Width, 4), 2, W7Theme.CardBorder);
            // The segment is drawn from _x - 120, so at _x = 0 it is entirely off the left edge
            // and slides in as _x grows.
            if (Running) W7Theme.FillRound(e.Graphics, new Rectangle(_x - 120, 1, 120, 4), 2, W7Theme.Primary);
        }
    }
}
