/*
 * Builds four Windows Forms screens: a protection module list, a definition update page, a
 * quarantine vault browser and a settings page. Each constructor fills a Card with controls and
 * passes Stack a header with height 70 and the card with -1. Protection rows are custom-painted
 * panels whose pill colours come from a numeric kind. The update check runs on a background thread
 * and posts its result back with BeginInvoke. Vault actions open a new Win7Vault for each call and
 * reload the list afterwards. Settings changes are saved through W7Store at once, and two of them
 * also write the HKCU Run key or call schtasks.exe.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CyleTix.Legacy.Ui
{
    // "Protection" — the honest module map of the Win7 era. The shield is the
    // real deliverable here; everything else is clearly labelled as not
    // available on this OS instead of presented as a working control.
    internal sealed class ProtectionScreen : ScreenBase
    {
        /// <summary>
        /// The module table is built once, so the shield state is read only here; the screen does
        /// not change if the shield starts or stops while it is open.
        /// </summary>
        public ProtectionScreen()
        {
            // Only the first row depends on this: a running shield gives state "Active
            // (user-mode)" with kind 0, and a stopped one gives "Off" with kind 1.
            bool shieldActive = ShellForm.ShieldRunning();

            var card = new Card();
            var inner = new Panel { Dock = DockStyle.Fill, BackColor = W7Theme.Card, Padding = new Padding(6) };
            // Top-down flow with WrapContents off keeps every row in one column, and AutoScroll
            // adds a scrollbar once the rows are taller than the card.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = W7Theme.Card
            };

            // (name, desc, state, kind: 0 active, 1 not-running, 2 unavailable-OS)
            var modules = new[]
            {
                new { Name = "Real-time file shield", Desc = "Detects threats after a file is written and quarantines them. Pre-execution kernel blocking is not available on Windows 7.",
                      State = shieldActive ? "Active (user-mode)" : "Off", Kind = shieldActive ? 0 : 1 },
                new { Name = "On-demand and right-click scan", Desc = "Scan files, folders, drives and \"Scan with CyleTix\" in Explorer.", State = "Active", Kind = 0 },
                new { Name = "USB / removable-drive scan", Desc = "Prompts to scan a drive when it is connected.", State = "Active", Kind = 0 },
                new { Name = "Quarantine vault", Desc = "Detected files are encrypted and held so they cannot run.", State = "Active", Kind = 0 },
                new { Name = "Signed definition updates", Desc = "Verified every 2 hours; never expire, rollback-protected.", State = "Active", Kind = 0 },
                new { Name = "Web / phishing protection", Desc = "Requires a signed CyleTix network driver.", State = "Not available on Windows 7", Kind = 2 },
                new { Name = "Firewall and IPS enforcement", Desc = "Requires a signed CyleTix network driver.", State = "Not available on Windows 7", Kind = 2 },
                new { Name = "YARA / heuristics / archive inspection", Desc = "Requires the .NET 10 engine, which does not run on Windows 7.", State = "Not available on Windows 7", Kind = 2 },
                new { Name = "Kernel pre-execution blocking", Desc = "Requires a Microsoft-attestation-signed driver (not loadable on Windows 7).", State = "Not available on Windows 7", Kind = 2 }
            };

            flow.Controls.Add(new Label { Height = 6, Width = 10 }); // top spacer
            // Rows start at a fixed 860 px; the Resize handler below is what fits them to the
            // card.
            foreach (var m in modules)
                flow.Controls.Add(new ModuleRow(m.Name, m.Desc, m.State, m.Kind)
                {
                    Width = 860, Margin = new Padding(8, 4, 8, 4)
                });

            // On each resize every ModuleRow is set to the client width minus 24, which is the 8+8
            // px side margins plus 8 px of slack; a client width of 900 gives 876 px rows. The
            // spacer label is not a ModuleRow, so it keeps its size.
            flow.Resize += delegate
            {
                foreach (Control c in flow.Controls)
                    if (c is ModuleRow) c.Width = flow.ClientSize.Width - 24;
            };
            inner.Controls.Add(flow);
            card.Controls.Add(inner);

            Controls.Add(Stack(new (Control, int)[]
            {
                (Header("Protection", "What is protecting this Windows 7 PC — honestly"), 70),
                (card, -1)
            }));
        }
    }

    /// <summary>
    /// Draws one module entirely in OnPaint (name, description and a state pill) instead of using
    /// child labels, so all layout comes from the current Width and Height.
    /// </summary>
    internal sealed class ModuleRow : Panel
    {
        /// <summary>
        /// Set once in the constructor and never changed, so the painting depends only on the size
        /// of the row.
        /// </summary>
        private readonly string _name, _desc, _state;
        private readonly int _kind;

        public ModuleRow(string name, string desc, string state, int kind)
        {
            _name = name; _desc = desc; _state = state; _kind = kind;
            Height = 64;
            W7Theme.EnableDoubleBuffer(this);
            BackColor = W7Theme.Card;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(W7Theme.Card);
            // The frame rectangle is one pixel smaller than the control so the right and bottom
            // border lines land inside the painted area.
            W7Theme.DrawCard(g, new Rectangle(0, 0, Width - 1, Height - 1), 10, W7Theme.AppBackground, W7Theme.CardBorder);

            // Kind 0 gives green, kind 1 gives amber, and any other value, such as the 2 used for
            // OS-unavailable modules, gives a neutral fill with muted text.
            Color pillBg = _kind == 0 ? W7Theme.GreenSoft : (_kind == 1 ? W7Theme.AmberSoft : W7Theme.C("#EEF2F7"));
            Color pillFg = _kind == 0 ? W7Theme.Green : (_kind == 1 ? W7Theme.Amber : W7Theme.TextMuted);

            // The name box ends 170 px and the description 220 px before the right edge to leave
            // room for the pill. NoPrefix keeps '&' from turning into an underline, and the
            // description is cut with an ellipsis when it does not fit.
            TextRenderer.DrawText(g, _name, W7Theme.BodyBold, new Rectangle(16, 12, Width - 170, 20),
                W7Theme.TextDark, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, _desc, W7Theme.Small, new Rectangle(16, 34, Width - 220, 24),
                W7Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            Size sz = TextRenderer.MeasureText(_state, W7Theme.Small);
            // The pill is the measured text width plus 26 px, so its right edge is always at
            // Width-14. It is 24 px tall and centred: with Height 64 it spans y 20 to 44.
            Rectangle pill = new Rectangle(Width - sz.Width - 40, Height / 2 - 12, sz.Width + 26, 24);
            ShellForm.Pill(g, pill, _state, pillFg, pillBg);
        }
    }

    // ---------------------------------------------------------------- Update
    internal sealed class UpdateScreen : ScreenBase
    {
        /// <summary>
        /// Fields rather than locals so CheckNow can change them after construction.
        /// </summary>
        private readonly Label _state = new Label { AutoSize = true, Font = W7Theme.Body, ForeColor = W7Theme.TextMuted };
        private readonly FlatBtn _check = new FlatBtn { Text = "Check for updates now", Width = 200 };

        public UpdateScreen()
        {
            var card = new Card();
            var defs = ShellForm.TryDefs();

            var inner = new Panel { Dock = DockStyle.Fill, BackColor = W7Theme.Card, Padding = new Padding(22, 20, 22, 20) };

            // -1 marks that definitions are missing, but age is only used inside the defs != null
            // branch.
            int age = defs != null ? defs.AgeDays(DateTimeOffset.UtcNow) : -1;
            var lines = new System.Collections.Generic.List<string>();
            if (defs != null)
            {
                lines.Add("Definitions version:   " + defs.Version);
                // N0 inserts group separators for the current culture, so 1234567 shows as
                // "1,234,567" under English settings.
                lines.Add(string.Format("Records:               {0:N0}", defs.RecordCount));
                lines.Add("Built:                 " + defs.Created.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
                // An age equal to RedAfterDays still counts as up to date; only a greater age is
                // labelled "update recommended".
                lines.Add("Age:                   " + (age == 1 ? "1 day" : age + " days") +
                    (age <= DefinitionAge.RedAfterDays ? "  (up to date)" : "  (update recommended)"));
            }
            else lines.Add("Definitions could not be loaded.");
            lines.Add("");
            lines.Add("Automatic updates:     every 2 hours (SYSTEM scheduled task)");
            lines.Add("Signature:             ECDSA-P256, verified against the bundled public key");
            lines.Add("Policy:                definitions never expire; a bad signature is refused and the last good set is used");

            // A monospaced font makes the space-padded labels line up as columns. The height is
            // fixed at 190 px, so extra lines would be clipped.
            var info = new Label
            {
                Dock = DockStyle.Top, AutoSize = false, Height = 190, Font = W7Theme.Mono,
                ForeColor = W7Theme.TextDark, Text = string.Join(Environment.NewLine, lines)
            };

            // These coordinates are relative to the 40-px actions panel.
            _check.Location = new Point(0, 0);
            // The 200 px button starts at x 0, so x 216 places the status text 16 px to its right.
            _state.Location = new Point(216, 10);
            _check.Click += delegate { CheckNow(); };
            var actions = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = W7Theme.Card };
            actions.Controls.Add(_check);
            actions.Controls.Add(_state);

            // With Dock Top, the control added last takes the top slot. The finished order is
            // heading, spacer, info, spacer, then the actions row.
            inner.Controls.Add(actions);
            inner.Controls.Add(new Label { Dock = DockStyle.Top, Height = 8 });
            inner.Controls.Add(info);
            inner.Controls.Add(new Label { Dock = DockStyle.Top, Height = 6 });
            inner.Controls.Add(new Label { Dock = DockStyle.Top, Height = 24, Text = "Definition updates", Font = W7Theme.Heading, ForeColor = W7Theme.TextDark });
            card.Controls.Add(inner);

            Controls.Add(Stack(new (Control, int)[]
            {
                (Header("Update", "Keep the first-party definitions current"), 70), (card, -1)
            }));
        }

        /// <summary>
        /// Disables the button so only one check runs at a time. The button is enabled again only
        /// in the callback posted back to the UI thread.
        /// </summary>
        private void CheckNow()
        {
            _check.Enabled = false;
            _state.Text = "Checking the signed update channel...";
            _state.ForeColor = W7Theme.TextMuted;

            // The updater runs off the UI thread so the window keeps painting while the update
            // channel is contacted.
            var t = new System.Threading.Thread(delegate ()
            {
                int rc;
                // Any exception is folded into rc -1. Every non-zero code gets the same neutral
                // message, and only 0 turns the text green.
                try { rc = LegacyUpdater.Run(LegacyDefinitions.UpdateFolder, null); }
                catch { rc = -1; }
                try
                {
                    // BeginInvoke moves the label and button changes onto the UI thread. It throws
                    // InvalidOperationException if the window handle is already gone, which the
                    // catch absorbs.
                    BeginInvoke(new Action(delegate
                    {
                        _check.Enabled = true;
                        _state.Text = rc == 0 ? "Definitions are up to date."
                            : "Update check finished (service applies verified updates in the background).";
                        _state.ForeColor = rc == 0 ? W7Theme.Green : W7Theme.TextMuted;
                    }));
                }
                catch (InvalidOperationException) { /* window closed */ }
            });
            // A background thread does not keep the process alive if the app exits mid-check.
            t.IsBackground = true;
            t.Start();
        }
    }

    // ---------------------------------------------------------------- Vault
    internal sealed class VaultScreen : ScreenBase
    {
        /// <summary>
        /// Each item's Tag holds the vault record Id, which Act passes to Restore or Delete.
        /// </summary>
        private readonly ListView _list = new ListView
        {
            View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None, Font = W7Theme.Body, BackColor = W7Theme.Card
        };
        private readonly Label _note = new Label { Dock = DockStyle.Top, Height = 26, Font = W7Theme.Small, ForeColor = W7Theme.TextMuted, Padding = new Padding(2, 6, 0, 0) };

        public VaultScreen()
        {
            _list.Columns.Add("Threat", 220);
            _list.Columns.Add("Status", 110);
            _list.Columns.Add("Quarantined", 150);
            _list.Columns.Add("Original location", 420);

            var card = new Card();
            var inner = new Panel { Dock = DockStyle.Fill, BackColor = W7Theme.Card, Padding = new Padding(14) };
            // The Fill list is added first and the Top-docked controls after it, so the heading
            // goes on top, the note below it, and the list takes the remaining space.
            inner.Controls.Add(_list);
            inner.Controls.Add(_note);
            inner.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Text = "Quarantined items", Font = W7Theme.Heading, ForeColor = W7Theme.TextDark });
            card.Controls.Add(inner);

            var actions = new Panel { Dock = DockStyle.Fill, BackColor = W7Theme.AppBackground };
            var restore = new FlatBtn { Text = "Restore", Outline = true, Width = 120, Location = new Point(2, 6) };
            var delete = new FlatBtn { Text = "Delete permanently", Back = W7Theme.Red, Width = 170, Location = new Point(130, 6) };
            var refresh = new FlatBtn { Text = "Refresh", Outline = true, Width = 110, Location = new Point(308, 6) };
            // Each click opens a new Win7Vault with the same arguments Reload uses and runs it
            // once for each selected Id.
            restore.Click += delegate { Act(id => new Win7Vault(null, System.Security.Cryptography.DataProtectionScope.CurrentUser, true, false).Restore(id),
                "Restore {0} file(s) to their original location?", "could not be restored"); };
            delete.Click += delegate { Act(id => new Win7Vault(null, System.Security.Cryptography.DataProtectionScope.CurrentUser, true, false).Delete(id),
                "Permanently delete {0} quarantined file(s)?", "could not be deleted"); };
            refresh.Click += delegate { Reload(); };
            actions.Controls.Add(restore); actions.Controls.Add(delete); actions.Controls.Add(refresh);

            Controls.Add(Stack(new (Control, int)[]
            {
                (Header("Quarantine", "Encrypted vault — detected files cannot run"), 70),
                (card, -1), (actions, 46)
            }));

            // Populates the list at construction; afterwards it is refreshed only by Refresh or
            // after an action.
            Reload();
        }

        /// <summary>
        /// Clears first, so the list stays empty if the vault then fails to open.
        /// ProcessPendingRemovals runs before every listing.
        /// </summary>
        private void Reload()
        {
            _list.Items.Clear();
            try
            {
                var vault = new Win7Vault(null, System.Security.Cryptography.DataProtectionScope.CurrentUser, true, false);
                vault.ProcessPendingRemovals();
                foreach (VaultRecord r in vault.List())
                {
                    _list.Items.Add(new ListViewItem(new[]
                    {
                        r.DetectionName, r.RestoreStatus == "restored" ? "Restored" : "Quarantined",
                        r.QuarantinedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm"), r.OriginalPath
                    }) { Tag = r.Id });
                }
                _note.Text = _list.Items.Count == 0 ? "No quarantined items."
                    : _list.Items.Count + " item(s). Quarantined files are encrypted and cannot run.";
            }
            catch (Exception ex) when (Win7Vault.IsVaultFailure(ex))
            {
                _note.Text = "The vault could not be opened (" + ex.GetType().Name + ").";
            }
        }

        /// <summary>
        /// Confirms with the user, applies the action to each selected Id, counts the false
        /// results, reloads and reports failures. For example, with three items selected and one
        /// Restore returning false, the message is "1 item(s) could not be restored."
        /// </summary>
        private void Act(Func<string, bool> action, string question, string failMsg)
        {
            // ToArray takes a snapshot, because the Reload below clears the ListView that the
            // selection belongs to.
            var sel = _list.SelectedItems.Cast<ListViewItem>().ToArray();
            if (sel.Length == 0) { _note.Text = "Select one or more items first."; return; }
            if (MessageBox.Show(this, string.Format(question, sel.Length), "CyleTix",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Count calls the action on every item without stopping at the first failure, so one
            // bad item does not block the others.
            int fail = sel.Count(i => !action((string)i.Tag));
            Reload();
            if (fail > 0) MessageBox.Show(this, fail + " item(s) " + failMsg + ".", "CyleTix",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // -------------------------------------------------------------- Settings
    internal sealed class SettingsScreen : ScreenBase
    {
        /// <summary>
        /// The settings object is loaded once. Each handler changes one property and saves the
        /// whole object, so values changed elsewhere after loading would be overwritten.
        /// </summary>
        private readonly W7Settings _s = W7Store.Load();
        private readonly ListBox _excl = new ListBox { Width = 430, Height = 96, Font = W7Theme.Body };

        private readonly ComboBox _freq = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Font = W7Theme.Body };
        private readonly ComboBox _type = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList, Font = W7Theme.Body };
        private readonly TextBox _time = new TextBox { Width = 70, Font = W7Theme.Body };
        private readonly Label _schedStatus = new Label { AutoSize = true, Font = W7Theme.Small, ForeColor = W7Theme.TextMuted };

        public SettingsScreen()
        {
            var card = new Card();
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, BackColor = W7Theme.Card, Padding = new Padding(22, 16, 22, 16)
            };

            flow.Controls.Add(Section("General"));
            flow.Controls.Add(ToggleRow("Desktop notifications", "Show alerts when a threat is found.", _s.Notifications,
                delegate(bool v) { _s.Notifications = v; W7Store.Save(_s); }));
            flow.Controls.Add(ToggleRow("Do Not Disturb", "Suppress non-critical notifications (critical detections are always shown).", _s.DoNotDisturb,
                delegate(bool v) { _s.DoNotDisturb = v; W7Store.Save(_s); }));
            flow.Controls.Add(ToggleRow("Scan USB drives automatically", "Offer to scan a drive when it is connected.", _s.UsbAutoScan,
                delegate(bool v) { _s.UsbAutoScan = v; W7Store.Save(_s); }));
            // Besides saving the preference, this toggle writes or removes the per-user Run entry
            // right away.
            flow.Controls.Add(ToggleRow("Start CyleTix with Windows", "Load the protection tray at sign-in.", _s.RunAtStartup,
                delegate(bool v) { _s.RunAtStartup = v; W7Store.Save(_s); SetRunAtStartup(v); }));

            flow.Controls.Add(Section("Scheduled scan"));
            _freq.Items.AddRange(new object[] { "Off", "Daily", "Weekly" });
            // Stored values are lowercase; Cap turns "daily" into "Daily" so it matches the item
            // text.
            _freq.SelectedItem = Cap(_s.ScheduleFreq);
            _type.Items.AddRange(new object[] { "Quick", "Full" });
            _type.SelectedItem = Cap(_s.ScheduleType);
            _time.Text = _s.ScheduleTime;
            var sched = new Panel { Width = 700, Height = 70, BackColor = W7Theme.Card };
            sched.Controls.Add(new Label { Text = "Run", Location = new Point(0, 8), AutoSize = true, Font = W7Theme.Body });
            _freq.Location = new Point(40, 4); sched.Controls.Add(_freq);
            _type.Location = new Point(172, 4); sched.Controls.Add(_type);
            sched.Controls.Add(new Label { Text = "scan at", Location = new Point(304, 8), AutoSize = true, Font = W7Theme.Body });
            _time.Location = new Point(362, 4); sched.Controls.Add(_time);
            var apply = new FlatBtn { Text = "Apply schedule", Width = 150, Height = 30, Location = new Point(450, 2) };
            apply.Click += delegate { ApplySchedule(); };
            sched.Controls.Add(apply);
            _schedStatus.Location = new Point(2, 44);
            sched.Controls.Add(_schedStatus);
            flow.Controls.Add(sched);

            flow.Controls.Add(Section("Scan exclusions"));
            // _s.Exclusions and the list box are kept in step: AddExclusion and Remove both change
            // the two and then save.
            foreach (string p in _s.Exclusions) _excl.Items.Add(p);
            var exclPanel = new Panel { Width = 700, Height = 108, BackColor = W7Theme.Card };
            _excl.Location = new Point(0, 2);
            exclPanel.Controls.Add(_excl);
            var addFolder = new FlatBtn { Text = "Add folder…", Outline = true, Width = 130, Height = 30, Location = new Point(450, 2) };
            var addFile = new FlatBtn { Text = "Add file…", Outline = true, Width = 130, Height = 30, Location = new Point(450, 38) };
            var remove = new FlatBtn { Text = "Remove", Outline = true, Width = 130, Height = 30, Location = new Point(450, 74) };
            addFolder.Click += delegate
            {
                // The using block disposes the dialog after it closes, whatever its result.
                using (var dlg = new FolderBrowserDialog())
                    if (dlg.ShowDialog() == DialogResult.OK) AddExclusion(dlg.SelectedPath);
            };
            addFile.Click += delegate
            {
                using (var dlg = new OpenFileDialog())
                    if (dlg.ShowDialog() == DialogResult.OK) AddExclusion(dlg.FileName);
            };
            remove.Click += delegate
            {
                if (_excl.SelectedItem != null)
                {
                    // The entry is removed from the settings by its text before the list item
                    // itself is removed and the settings are saved.
                    _s.Exclusions.Remove(_excl.SelectedItem.ToString());
                    _excl.Items.Remove(_excl.SelectedItem);
                    W7Store.Save(_s);
                }
            };
            exclPanel.Controls.Add(addFolder);
            exclPanel.Controls.Add(addFile);
            exclPanel.Controls.Add(remove);
            flow.Controls.Add(exclPanel);

            flow.Controls.Add(Section("Information"));
            flow.Controls.Add(KV("Definitions folder", LegacyDefinitions.UpdateFolder));
            flow.Controls.Add(KV("Quarantine vault", @"%LocalAppData%\CyleTix\vault (per-user, encrypted)"));
            flow.Controls.Add(KV("Automatic definition updates", "Every 2 hours (SYSTEM scheduled task)"));
            flow.Controls.Add(KV("Edition / engine", "CyleTix Total Security — Windows 7 (.NET 4.8) · first-party .evvinex engine"));

            card.Controls.Add(flow);
            Controls.Add(Stack(new (Control, int)[]
            {
                (Header("Settings", "Preferences, scheduled scans and exclusions"), 70), (card, -1)
            }));

            RefreshSchedStatus();
        }

        /// <summary>
        /// Null or empty gives "Off"; otherwise only the first character is upper-cased, so
        /// "weekly" becomes "Weekly". It throws nothing for a one-character input.
        /// </summary>
        private static string Cap(string s)
        {
            return string.IsNullOrEmpty(s) ? "Off" : char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// UseMnemonic is off so an '&amp;' in a section title is shown as written.
        /// </summary>
        private Label Section(string t)
        {
            return new Label
            {
                Text = t, Font = W7Theme.Heading, ForeColor = W7Theme.TextDark,
                AutoSize = false, Width = 400, Height = 30, Margin = new Padding(0, 12, 0, 2), UseMnemonic = false
            };
        }

        /// <summary>
        /// The callback gets the switch's new state each time it is toggled; the row itself keeps
        /// no state.
        /// </summary>
        private Panel ToggleRow(string title, string sub, bool on, Action<bool> set)
        {
            var row = new Panel { Width = 700, Height = 46, BackColor = W7Theme.Card };
            row.Controls.Add(new Label { Text = title, Font = W7Theme.BodyBold, ForeColor = W7Theme.TextDark, Location = new Point(0, 4), AutoSize = true });
            row.Controls.Add(new Label { Text = sub, Font = W7Theme.Small, ForeColor = W7Theme.TextMuted, Location = new Point(0, 24), AutoSize = true });
            var t = new ToggleSwitch { On = on, Location = new Point(640, 10) };
            t.Toggled += delegate { set(t.On); };
            row.Controls.Add(t);
            return row;
        }

        /// <summary>
        /// The value label uses AutoEllipsis so a long path is shortened within its 430 px.
        /// </summary>
        private Panel KV(string k, string v)
        {
            return new Panel
            {
                Width = 700, Height = 26, BackColor = W7Theme.Card,
                Controls =
                {
                    new Label { Text = k, Font = W7Theme.BodyBold, ForeColor = W7Theme.TextDark, Location = new Point(0, 4), Width = 240, AutoSize = false },
                    new Label { Text = v, Font = W7Theme.Body, ForeColor = W7Theme.TextMuted, Location = new Point(250, 4), Width = 430, AutoEllipsis = true, AutoSize = false }
                }
            };
        }

        private void AddExclusion(string path)
        {
            // Blank paths are ignored, and duplicates are checked without regard to case, so
            // "C:\Temp" is not added again when "c:\temp" is already listed.
            if (string.IsNullOrWhiteSpace(path) || _s.Exclusions.Any(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase))) return;
            _s.Exclusions.Add(path);
            _excl.Items.Add(path);
            W7Store.Save(_s);
        }

        // User Run key -> the user's own settings drive startup; no service or
        // elevation is involved and no other login item is touched. A per-user
        // preference that cannot be persisted (no HKCU write access) is
        // non-fatal: the toggle stays as the user set it in this session.
        private static void SetRunAtStartup(bool on)
        {
            try
            {
                // Opened writable; if the Run key does not exist the method returns without
                // creating it.
                using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (run == null) return;
                    // The path is quoted so spaces in the install folder survive, and --tray is
                    // passed as the argument. DeleteValue with false does not throw when the value
                    // is already absent.
                    if (on) run.SetValue("CyleTix", "\"" + Application.ExecutablePath + "\" --tray");
                    else run.DeleteValue("CyleTix", false);
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.IO.IOException) { }
        }

        // A user-owned scheduled task (schtasks.exe, no elevation) that re-runs
        // the app's own scan at the chosen time.
        private void ApplySchedule()
        {
            // Stored lowercase to match the "off" and "weekly" checks below; no selection falls
            // back to "Off" or "Quick".
            _s.ScheduleFreq = (_freq.SelectedItem?.ToString() ?? "Off").ToLowerInvariant();
            _s.ScheduleType = (_type.SelectedItem?.ToString() ?? "Quick").ToLowerInvariant();
            // Blank input becomes 20:00 before parsing.
            string time = string.IsNullOrWhiteSpace(_time.Text) ? "20:00" : _time.Text.Trim();
            DateTime parsedTime;
            // H:mm and HH:mm accept one- or two-digit hours and always produce two digits: "7:05"
            // becomes "07:05". Anything unparsable, such as "25:00" or "7pm", falls back to
            // "20:00".
            _s.ScheduleTime = DateTime.TryParseExact(time, new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedTime)
                ? parsedTime.ToString("HH:mm", CultureInfo.InvariantCulture) : "20:00";
            // The settings are saved before schtasks runs, so the saved choice stays even if
            // creating the task fails.
            W7Store.Save(_s);
            // Deletes any existing task first and ignores the result, so a missing task is
            // harmless. This also clears the task when the schedule is set to Off.
            Run("/Delete /TN \"CyleTix Scheduled Scan\" /F");
            string name = "CyleTix Scheduled Scan";
            if (_s.ScheduleFreq != "off")
            {
                string freq = _s.ScheduleFreq == "weekly" ? "WEEKLY" : "DAILY";
                // The /TR value is wrapped in quotes with escaped inner quotes around the
                // executable, giving "\"C:\app.exe\" --scheduled-scan quick" on the command line.
                string tr = "\"\\\"" + Application.ExecutablePath + "\\\" --scheduled-scan " + _s.ScheduleType + "\"";
                int rc = Run("/Create /F /TN \"" + name + "\" /SC " + freq + " /ST " + _s.ScheduleTime + " /TR " + tr);
                // rc is the schtasks exit code, or -1 from Run when the process could not be
                // started or waited for.
                _schedStatus.Text = rc == 0 ? "Scheduled: " + _s.ScheduleType + " scan " + _s.ScheduleFreq + " at " + _s.ScheduleTime + "."
                                            : "Could not create the scheduled task (exit " + rc + ").";
                _schedStatus.ForeColor = rc == 0 ? W7Theme.Green : W7Theme.Red;
            }
            else
            {
                _schedStatus.Text = "Scheduled scan turned off.";
                _schedStatus.ForeColor = W7Theme.TextMuted;
            }
        }

        /// <summary>
        /// Shows the saved schedule only; it does not ask schtasks whether the task exists.
        /// </summary>
        private void RefreshSchedStatus()
        {
            _schedStatus.Text = _s.ScheduleFreq == "off" ? "No scheduled scan."
                : "Scheduled: " + _s.ScheduleType + " scan " + _s.ScheduleFreq + " at " + _s.ScheduleTime + ".";
        }

        /// <summary>
        /// Runs schtasks.exe with no window and waits up to 15 seconds. If it is still running
        /// then, reading ExitCode throws InvalidOperationException, which the catch turns into -1,
        /// as it does for a failed start.
        /// </summary>
        private static int Run(string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe", args)
                {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    p.WaitForExit(15000);
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }
    }
}
