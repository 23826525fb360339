/*
 * Three WinForms panels: a folder scanner, a quarantine list and a licence page. ScanPanel runs
 * each scan on a background thread. That thread loads the newest definitions, walks files lazily
 * through LegacyFiles.Enumerate, quarantines each match through Program.QuarantineDetected and
 * posts results to the UI thread with BeginInvoke. QuarantinePanel lists and acts on Win7Vault
 * entries and adds the count of items the service still holds, read through ShieldStatus.
 * LicencePanel checks activation input locally and contacts the activation server on a thread-pool
 * thread. It refreshes its licence text after an activation, an import, a saved request or a
 * background recheck that reached the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CyleTix.Legacy {
    /// <summary>Known-threat scanning of chosen folders.</summary>
    internal sealed class ScanPanel : UserControl {
        /// <summary>
        /// Invoked on the UI thread after each detection has been added to the results list.
        /// </summary>
        private readonly Action _quarantineChanged;
        /// <summary>
        /// Set on the UI thread by Closing and read by the worker thread; volatile so the worker
        /// sees the change and stops between files.
        /// </summary>
        private volatile bool _closing;
        private readonly Label _status = new Label { Dock = DockStyle.Top, Height = 58, Padding = new Padding(8) };
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        private readonly Button _choose = new Button { Text = "Choose a folder to scan...", Dock = DockStyle.Bottom, Height = 34 };

        public ScanPanel(List<string> roots, Action quarantineChanged) {
            _quarantineChanged = quarantineChanged;
            _list.Columns.Add("Threat", 170); _list.Columns.Add("Action", 180); _list.Columns.Add("File", 420);
            Controls.Add(_list); Controls.Add(_status); Controls.Add(_choose);
            // A folder picked here starts a fresh scan of that single path.
            _choose.Click += (_, __) => { using (var d = new FolderBrowserDialog()) if (d.ShowDialog(this) == DialogResult.OK) Start(new List<string> { d.SelectedPath }); };
            // Roots passed to the constructor are scanned as soon as the control loads; with none,
            // only the prompt is shown.
            Load += (_, __) => { if (roots.Count > 0) Start(roots); else _status.Text = "Choose a folder, or right-click any item in Explorer and select Scan with CyleTix."; };
        }
        public void Closing() => _closing = true;

        /// <summary>
        /// Disabling the choose button allows one scan at a time; Scan re-enables it when it
        /// finishes or when the definitions fail to load.
        /// </summary>
        private void Start(List<string> roots) {
            _choose.Enabled = false; _list.Items.Clear(); _status.Text = "Loading definitions...";
            // A background thread does not keep the process alive once the window has closed.
            var worker = new Thread(() => Scan(roots)) { IsBackground = true, Name = "CyleTix-Win7-Scan" };
            worker.Start();
        }

        private void Scan(List<string> roots) {
            LegacyDefinitions defs;
            // Only InvalidDataException and IOException are caught here; either one ends the scan
            // early and re-enables the button.
            try { defs = LegacyDefinitions.LoadNewest(); }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException) {
                Ui(() => { _status.Text = "This scan could not run: no valid definitions were found. Reinstall CyleTix or connect to the internet."; _choose.Enabled = true; });
                return;
            }
            // files counts only files that were scanned without error; unreadable counts both
            // folders the walker could not read and files that failed to scan.
            long files = 0, threats = 0; long unreadable = 0;
            int age = defs.AgeDays(DateTimeOffset.UtcNow);
            string note = DefinitionAge.Warning(age);
            // The space is added only when there is a warning, so the status sentences join
            // cleanly when it is empty.
            if (note.Length > 0) note = " " + note;
            // Red is tested before amber, so an age that matches both gets Firebrick.
            Ui(() => { _status.ForeColor = DefinitionAge.IsRed(age) ? Color.Firebrick : DefinitionAge.IsAmber(age) ? Color.DarkOrange : SystemColors.ControlText; });
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The walk is lazy, so the unreadable callback runs on this worker thread as
            // enumeration advances, and the counter is only touched here.
            foreach (var file in LegacyFiles.Enumerate(roots, () => unreadable++)) {
                // Checked once per file, so closing stops the scan after the current file and
                // posts no final status.
                if (_closing) return;
                try {
                    var threat = defs.Scan(file);
                    files++;
                    if (threat != null) {
                        threats++;
                        // Quarantine runs on the worker thread; only the action text it returns
                        // goes to the UI.
                        string action = Program.QuarantineDetected(file, threat, "on-demand");
                        // The row and the callback run later on the UI thread; threat, action and
                        // file are locals of this iteration, so each callback keeps its own
                        // values.
                        Ui(() => { _list.Items.Add(new ListViewItem(new[] { threat, action, file })); _quarantineChanged(); });
                    }
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { unreadable++; }
                // Limits status updates to about four per second; for example, 10,000 files
                // scanned in one second give about four posts instead of 10,000.
                if (stopwatch.ElapsedMilliseconds > 250) {
                    // f and t copy the counters because the queued lambda runs later, while the
                    // worker keeps changing files and threats.
                    stopwatch.Restart(); long f = files, t = threats;
                    Ui(() => _status.Text = string.Format("Scanning: {0:N0} files, {1:N0} threats.{2}", f, t, note));
                }
            }
            // The same copying applies to the final message, which runs after this method has
            // returned.
            long doneFiles = files, doneThreats = threats, doneUnreadable = unreadable;
            Ui(() => { _status.Text = string.Format("Finished: {0:N0} files, {1:N0} threats, {2:N0} could not be read.{3} Windows 7 scanning matches known threats only.", doneFiles, doneThreats, doneUnreadable, note); _choose.Enabled = true; });
        }

        /// <summary>
        /// Calls are dropped while closing or before the handle exists. InvalidOperationException
        /// from a handle destroyed between the check and BeginInvoke is swallowed. BeginInvoke is
        /// asynchronous, so the worker never waits on the UI thread.
        /// </summary>
        private void Ui(Action action) { try { if (!_closing && IsHandleCreated) BeginInvoke(action); } catch (InvalidOperationException) { } }
    }

    /// <summary>
    /// Each row's Tag holds the vault id that Act passes to the restore or delete action.
    /// </summary>
    internal sealed class QuarantinePanel : UserControl {
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        private readonly Label _note = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8) };
        public QuarantinePanel() {
            _list.Columns.Add("Threat", 170); _list.Columns.Add("Status", 90); _list.Columns.Add("Quarantined", 130); _list.Columns.Add("Original location", 380);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
            var restore = new Button { Text = "Restore", Width = 110, Height = 30 };
            var delete = new Button { Text = "Delete permanently", Width = 150, Height = 30 };
            var refresh = new Button { Text = "Refresh", Width = 90, Height = 30 };
            // Each action creates its own Win7Vault and returns false on failure; the question
            // receives the selection count through {0}.
            restore.Click += (_, __) => Act(id => new Win7Vault().Restore(id), "Restore {0} file(s) to their original location? They were detected as threats.", "could not be restored. A file may already exist at the original location.");
            delete.Click += (_, __) => Act(id => new Win7Vault().Delete(id), "Permanently delete {0} quarantined file(s)?", "could not be deleted.");
            refresh.Click += (_, __) => Reload();
            actions.Controls.Add(restore); actions.Controls.Add(delete); actions.Controls.Add(refresh);
            Controls.Add(_list); Controls.Add(_note); Controls.Add(actions);
            Load += (_, __) => Reload();
        }

        /// <summary>Lists what the vault holds, and how many more items the protection service still holds.</summary>
        public void Reload() {
            _list.Items.Clear();
            try {
                var vault = new Win7Vault();
                // Bring the list up to date with the service before reading it.
                vault.ProcessPendingRemovals();
                // Status shows Restored only for the exact text "restored"; any other value is
                // shown as Quarantined.
                foreach (var r in vault.List())
                    _list.Items.Add(new ListViewItem(new[] { r.DetectionName, r.RestoreStatus == "restored" ? "Restored" : "Quarantined", r.QuarantinedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm"), r.OriginalPath }) { Tag = r.Id });

                // A missing or unreadable status file gives 0, so the extra sentence is left out.
                int held = ShieldStatus.Read().HeldByService;
                _note.Text = "Quarantined files are encrypted and cannot run." +
                    (held > 0 ? " " + held + " more item(s) are held by the protection service: they appear here within seconds, or need an administrator if they belong to another user." : "");
            } catch (Exception ex) when (Win7Vault.IsVaultFailure(ex)) {
                _note.Text = "The quarantine vault could not be opened (" + ex.GetType().Name + ").";
            }
        }

        private void Act(Func<string, bool> action, string question, string failure) {
            // Copied into an array first, because Reload clears the list and its selection.
            var selected = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<ListViewItem>(_list.SelectedItems));
            if (selected.Length == 0) { _note.Text = "Select one or more items first."; return; }
            if (MessageBox.Show(this, string.Format(question, selected.Length), "CyleTix", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Count runs the action on every selected item and does not stop at the first failure;
            // for example, three selected items with one failure give failures = 1.
            int failures = System.Linq.Enumerable.Count(selected, item => !action((string)item.Tag));
            // Reloads before reporting, so the list already shows any partial success.
            Reload();
            if (failures > 0) MessageBox.Show(this, failures + " item(s) " + failure, "CyleTix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Licence and offline activation screen.</summary>
    internal sealed class LicencePanel : UserControl {
        private readonly Label _state = new Label { Left = 12, Top = 10, Width = 760, Height = 24, Font = new Font(SystemFonts.DefaultFont.FontFamily, 11, FontStyle.Bold) };
        private readonly Label _detail = new Label { Left = 12, Top = 36, Width = 760, Height = 40 };
        private readonly TextBox _key = new TextBox { Left = 130, Top = 84, Width = 330, CharacterCasing = CharacterCasing.Upper };
        private readonly TextBox _email = new TextBox { Left = 130, Top = 112, Width = 330 };
        private readonly TextBox _country = new TextBox { Left = 130, Top = 140, Width = 50, Text = "+91" };
        private readonly TextBox _phone = new TextBox { Left = 190, Top = 140, Width = 270 };
        private readonly Button _activate = new Button { Left = 130, Top = 170, Width = 130, Height = 28, Text = "Activate" };
        private readonly Button _renew = new Button { Left = 270, Top = 170, Width = 110, Height = 28, Text = "Renew or buy" };
        private readonly Label _result = new Label { Left = 12, Top = 204, Width = 760, Height = 40 };
        private readonly TextBox _phoneId = new TextBox { Left = 130, Top = 300, Width = 630, ReadOnly = true };
        private readonly TextBox _response = new TextBox { Left = 130, Top = 328, Width = 510 };
        private readonly Button _use = new Button { Left = 650, Top = 326, Width = 110, Height = 25, Text = "Use code" };
        private readonly Button _save = new Button { Left = 130, Top = 268, Width = 150, Height = 26, Text = "Save request file..." };
        private readonly Button _import = new Button { Left = 290, Top = 268, Width = 170, Height = 26, Text = "Import licence (.pavlic)..." };

        public LicencePanel() {
            // Labels to the left of the inputs.
            foreach (var pair in new[] { ("Licence key", 87), ("Email (required)", 115), ("Phone (optional)", 143), ("Offline ID for support", 303), ("Response code", 331) }) {
                // Each label sits three pixels below its input's Top, for example 87 against the
                // key box at 84, so the two line up.
                var label = new Label { Left = 12, Top = pair.Item2, Width = 116, Text = pair.Item1 };
                Controls.Add(label);
            }
            Controls.Add(new Label { Left = 12, Top = 248, Width = 760, Height = 18, Text = "No internet on this PC? Save a request, or read the Offline ID to support, then import what they send.", Font = new Font(System.Drawing.SystemFonts.DefaultFont, FontStyle.Bold) });
            _save.Click += (_, __) => SaveRequest();
            _import.Click += (_, __) => ImportFile();
            // The response code and licence file import share Show, which displays the message and
            // refreshes the page.
            _use.Click += (_, __) => Show(OfflineActivation.ImportPhoneResponse(_response.Text));
            _renew.Click += (_, __) => System.Diagnostics.Process.Start("https://cyletix.example/renew")?.Dispose();
            _activate.Click += (_, __) => Activate();
            Controls.AddRange(new Control[] { _state, _detail, _key, _email, _country, _phone, _activate, _renew, _result, _save, _import, _phoneId, _response, _use });
            // The local state shows at once; the server recheck may refresh it later.
            Load += (_, __) => { Reload(); RecheckInBackground(); };
        }

        public void Reload() {
            var v = LicenceView.From(LicenseStatusResolver.Resolve());
            _state.Text = v.Headline; _state.ForeColor = v.Colour; _detail.Text = v.Detail;
            try { _phoneId.Text = OfflineActivation.GetOrCreatePhoneId(); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { _phoneId.Text = ""; }
        }

        /// <summary>Asks the server quietly when the page opens, and shows the page again when it answered.</summary>
        private void RecheckInBackground() {
            ThreadPool.QueueUserWorkItem(_ => {
                // When the recheck does not reach the server, the page keeps its local state and
                // nothing is posted.
                if (!LicenseManager.Recheck().Online) return;
                // Catches InvalidOperationException from a handle destroyed between the check and
                // BeginInvoke.
                try { if (IsHandleCreated) BeginInvoke(new Action(Reload)); } catch (InvalidOperationException) { }
            });
        }

        private void Activate() {
            // The key is upper-cased and all whitespace is removed before the format check, so
            // pasted keys with spaces or lower case still match.
            string key = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where((_key.Text ?? "").ToUpperInvariant(), c => !char.IsWhiteSpace(c))));
            string email = _email.Text.Trim();
            string digits = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(_phone.Text ?? "", char.IsDigit)));
            // The key needs 29 characters: five groups of five allowed characters joined by four
            // hyphens. The checks run in order and stop at the first failure.
            if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^[23456789ABCDEFGHJKMNPQRSTUVWXY]{5}(-[23456789ABCDEFGHJKMNPQRSTUVWXY]{5}){4}$")) { _result.Text = "That key isn't in the right format (XXXXX-XXXXX-XXXXX-XXXXX-XXXXX)."; return; }
            if (email.Length == 0) { _result.Text = "Email is required to activate. Please enter your email address."; return; }
            // Only a shape check: text without @ or whitespace on each side of one @, with a dot
            // after it.
            if (!System.Text.RegularExpressions.Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")) { _result.Text = "Please enter a valid email address."; return; }
            // The phone is optional: no digits passes; otherwise 6 to 15 digits are needed. For
            // example, "12-34 56" becomes 123456 and passes.
            if (digits.Length > 0 && (digits.Length < 6 || digits.Length > 15)) { _result.Text = "Please enter a valid phone number (6-15 digits) or leave it blank."; return; }
            var request = new ActivationRequest(key, "total-security", "1.0.3.4", HardwareId.Get(), Environment.MachineName, Environment.OSVersion.VersionString, "en", email, _country.Text.Trim(), digits);
            _activate.Enabled = false; _result.Text = "Contacting the activation server...";
            // The network call runs off the UI thread, and the Activate button stays disabled
            // until the reply is shown.
            ThreadPool.QueueUserWorkItem(_ => {
                var response = new LicenseActivationClient().Activate(request);
                bool ok = response.Status == LicenseStatus.Licensed || response.Status == LicenseStatus.TrialLicensed;
                // Only Licensed or TrialLicensed replies are saved. The save happens before the UI
                // callback is queued, so the Reload in that callback runs after it.
                if (ok) SecureLicenseStore.SaveSecure(response, key, DateTime.UtcNow);
                try {
                    // On success the key box shows the masked key instead of the typed key.
                    if (IsHandleCreated) this.BeginInvoke(new Action(() => { _activate.Enabled = true; _result.Text = LicenceView.ActivationMessage(response); if (ok) _key.Text = LicenseActivationClient.MaskKey(key); Reload(); }));
                } catch (InvalidOperationException) { }
            });
        }

        private void SaveRequest() {
            using (var dialog = new SaveFileDialog { Filter = "Activation request (*.pavreq)|*.pavreq", FileName = "CyleTix-Activation-Request.pavreq" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Text that contains a bullet is not sent as a key; an empty key is exported in
                // its place.
                var result = OfflineActivation.ExportRequest(_key.Text.Contains("•") ? "" : _key.Text, dialog.FileName);
                _result.Text = result.Message; Reload();
            }
        }

        private void ImportFile() {
            // Cancelling the dialog does nothing.
            using (var dialog = new OpenFileDialog { Filter = "CyleTix licence (*.pavlic)|*.pavlic" }) if (dialog.ShowDialog(this) == DialogResult.OK) Show(OfflineActivation.ImportLicence(dialog.FileName));
        }

        /// <summary>
        /// Shared by both import paths.
        /// </summary>
        private void Show(OfflineActivation.ImportResult result) { _result.Text = result.Message; Reload(); }
    }
}
