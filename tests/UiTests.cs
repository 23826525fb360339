/*
 * Drives the desktop program's windows and its settings store, exclusion matching and scan log
 * from xUnit tests. Each test instance gets its own temp folder and sets environment variables for
 * it: the data directory points inside the folder, and the activation address points at a port
 * with no listener. Dispose undoes those variables and restores PATH. Window tests run on a fresh
 * STA thread: RunWindow invokes the assembly's entry point and inspects the open ShellForm from an
 * Application.Idle handler. Controls are reached by walking the control tree and are clicked by
 * reflecting into protected handlers. The "env" collection keeps these tests from running in
 * parallel with others that share the process environment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyleTix.Legacy;
using CyleTix.Legacy.Ui;
using Xunit;

namespace CyleTix.Tests;

// Opens windows: run under Xvfb with a screen of at least 1280x800x24.
[Collection("env")]
public sealed class UiTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder name.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "cyletix-ui-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured so that Dispose can put PATH back after the settings test puts the stubs folder in
    /// front of it.
    /// </summary>
    readonly string _path = Environment.GetEnvironmentVariable("PATH");

    public UiTests()
    {
        Directory.CreateDirectory(_dir);
        // The data folder sits under this test's directory, which is why the store tests see
        // defaults and no scan log at start.
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", Path.Combine(_dir, "data"));
        // Nothing listens there: the Licence page's background re-check fails at once.
        Environment.SetEnvironmentVariable("CYLETIX_ACTIVATION_URL", "http://127.0.0.1:9/api/activate.php");
    }

    public void Dispose()
    {
        // Setting a variable to null removes it from the process, so later tests do not inherit
        // these values.
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", null);
        Environment.SetEnvironmentVariable("CYLETIX_ACTIVATION_URL", null);
        Environment.SetEnvironmentVariable("SCHTASKS_FILE", null);
        Environment.SetEnvironmentVariable("PATH", _path);
        // The delete is recursive, and an IOException during cleanup is swallowed so that a file
        // still held open cannot fail a test that passed.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Depth-first walk that yields each child before its own descendants; the root itself is not
    /// included.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    /// <summary>
    /// First throws when nothing matches, so a missing button or label fails the test at this
    /// point.
    /// </summary>
    static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text == text);
    /// <summary>
    /// OnClick is protected, so it is raised through reflection; the control does not need to be
    /// shown or to get a real mouse message.
    /// </summary>
    static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, [EventArgs.Empty]);
    /// <summary>
    /// Passes args as the single string[] parameter of the entry point and expects an int exit code
    /// back.
    /// </summary>
    static int RunDesktop(params string[] args) => (int)typeof(ShellForm).Assembly.EntryPoint.Invoke(null, [args]);

    /// <summary>
    /// WinForms needs an STA thread. Exceptions are caught on that thread and rethrown wrapped
    /// after Join, because an unhandled exception on a worker thread would end the whole test
    /// process.
    /// </summary>
    static void OnUiThread(Action action)
    {
        Exception error = null;
        var thread = new Thread(() => { try { action(); } catch (Exception ex) { error = ex; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) throw new Exception("UI thread failed", error);
    }

    /// <summary>Runs Program.Main and, once its window is up, calls inspect while the loop runs until it answers true (or 20 s pass), then closes the window.</summary>
    static void RunWindow(string[] args, Func<ShellForm, bool> inspect)
    {
        OnUiThread(() =>
        {
            // Kept so the idle handler acts only when it runs on the thread that owns this message
            // loop.
            var ui = Thread.CurrentThread;
            var until = DateTime.UtcNow.AddSeconds(20);
            Exception error = null;
            EventHandler idle = null;
            // Runs each time the loop goes idle. It returns early until a ShellForm exists and
            // inspect answers true. It stops on true, on timeout or on an exception.
            idle = (s, e) =>
            {
                var form = Application.OpenForms.OfType<ShellForm>().FirstOrDefault();
                if (Thread.CurrentThread != ui || form == null) return;
                // An exception from inspect is stored instead of thrown inside the message loop,
                // and is rethrown once Main has returned.
                try { if (!inspect(form) && DateTime.UtcNow < until) return; }
                catch (Exception ex) { error = ex; }
                // Unsubscribing before Close stops the handler from running again while the form
                // shuts down; closing the form lets Main return.
                Application.Idle -= idle;
                form.Close();
            };
            Application.Idle += idle;
            // A normal close is expected to give exit code 0. The finally block unhandles the
            // event even if Main throws.
            try { Assert.Equal(0, RunDesktop(args)); }
            finally { Application.Idle -= idle; }
            if (error != null) throw error;
        });
    }

    /// <summary>
    /// Each row pairs a command line with the one page type the window should show for it.
    /// </summary>
    public static TheoryData<string[], Type> Pages => new()
    {
        { [], typeof(DashboardScreen) },
        { [Program.QuarantineArgument], typeof(VaultScreen) },
        { [Program.LicenceArgument], typeof(LicencePanel) },
        { ["--scan-target", "."], typeof(ScanScreen) },
    };

    [Theory, MemberData(nameof(Pages))]
    public void WindowOpensOnThePageTheArgumentsAskFor(string[] args, Type page)
    {
        string status = null;
        RunWindow(args, form =>
        {
            Assert.Equal("CyleTix (Windows 7)", form.Text);
            Assert.Single(All(form), c => c.GetType() == page);
            // An Explorer request starts its scan at once; here it ends at the definitions gate.
            status = All(form).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.StartsWith("This scan could not run"));
            // Pages other than the scan page pass on the first idle tick. The scan page waits
            // until its status label appears or the 20 s run out.
            return page != typeof(ScanScreen) || status != null;
        });
        // Checked after the window closes: on timeout status is still null, and this assertion
        // reports it.
        if (page == typeof(ScanScreen)) Assert.Equal("This scan could not run: no valid definitions. Reinstall CyleTix or connect to the internet.", status);
    }

    [Fact]
    public void DashboardButtonsNavigateAndTheBarComesBack()
    {
        RunWindow([], form =>
        {
            Click(Find<FlatBtn>(form, "Run Quick Scan"));
            Assert.Single(All(form).OfType<ScanScreen>());
            Assert.Empty(All(form).OfType<DashboardScreen>());
            // Single throws unless exactly one child is docked left, which identifies the
            // navigation bar.
            var nav = form.Controls.Cast<Control>().Single(c => c.Dock == DockStyle.Left);
            // A left click at point (40, 110) in the bar's own coordinates. The Find below throws
            // unless the dashboard's button is present again.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(nav, [new MouseEventArgs(MouseButtons.Left, 1, 40, 110, 0)]);
            Click(Find<FlatBtn>(form, "View protection"));
            Assert.Single(All(form).OfType<ProtectionScreen>());
            return true;
        });
    }

    [Fact]
    public void UpdateCheckButtonAndItsStateShowInsideTheActionsPanel()
    {
        OnUiThread(() =>
        {
            // The screen is built but never shown, so the check covers the layout set up by its
            // constructor.
            var check = Find<FlatBtn>(new UpdateScreen(), "Check for updates now");
            // Every sibling of the button must end between 1 and the parent's height, so nothing
            // is zero-height at the top or spills below the panel.
            foreach (Control shown in check.Parent.Controls) Assert.InRange(shown.Bottom, 1, check.Parent.Height);
        });
    }

    [Fact]
    public void DetectedFileIsQuarantinedAndListedOnTheQuarantinePage()
    {
        var file = Path.Combine(_dir, "invoice.exe");
        File.WriteAllText(file, "payload");
        // The call returns a status string, and the source file must be gone afterwards.
        Assert.Equal("Quarantined", Program.QuarantineDetected(file, "EICAR-Test-File", "test"));
        Assert.False(File.Exists(file));
        RunWindow([Program.QuarantineArgument], form =>
        {
            var row = All(form).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
            // Column 0 holds the detection name, column 1 the status and column 3 the original
            // path.
            Assert.Equal(["EICAR-Test-File", "Quarantined"], new[] { row.SubItems[0].Text, row.SubItems[1].Text });
            Assert.Equal(file, row.SubItems[3].Text);
            return true;
        });
    }

    [Fact]
    public void ScreenshotWritesOneDrawnPicturePerPage()
    {
        var folder = Path.Combine(_dir, "shots");
        OnUiThread(() => Assert.Equal(0, RunDesktop("--screenshot", folder)));
        // Sorted by name so that the comparison does not depend on the order the file system lists
        // files in.
        var names = Directory.GetFiles(folder, "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        Assert.Equal(["00-dashboard.png", "01-scan.png", "02-protection.png", "03-update.png", "04-quarantine.png", "05-settings.png", "06-licence.png"], names);
        foreach (var name in names)
            using (var picture = new Bitmap(Path.Combine(folder, name)))
            {
                // The navigation bar is navy and the page's top lines hold text: a blank or undrawn window has neither.
                Assert.Equal(W7Theme.HeroNavy.ToArgb(), picture.GetPixel(100, picture.Height - 20).ToArgb());
                // Samples x 220–619 and y 10–59 and needs more than two distinct colours. GetPixel
                // throws if a picture is smaller than 620×60.
                Assert.True(Enumerable.Range(220, 400).SelectMany(x => Enumerable.Range(10, 50).Select(y => picture.GetPixel(x, y))).Distinct().Count() > 2, name);
            }
    }

    [Fact]
    public void SettingsToggleScheduleAndExclusionsPersist()
    {
        // Four levels up from the test output folder. Putting it first on PATH means a command
        // found there wins over the system one.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));
        var tasks = Path.Combine(_dir, "tasks.tsv");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + _path);
        // The tasks file is where the test reads the scheduled-task lines back from.
        Environment.SetEnvironmentVariable("SCHTASKS_FILE", tasks);
        OnUiThread(() =>
        {
            var screen = new SettingsScreen();
            // The second toggle is the one the assertions tie to DoNotDisturb. A new
            // SettingsScreen must read the saved value back.
            Click(All(screen).OfType<ToggleSwitch>().ElementAt(1));
            Assert.True(W7Store.Load().DoNotDisturb);
            Assert.True(All(new SettingsScreen()).OfType<ToggleSwitch>().ElementAt(1).On);

            All(screen).OfType<ComboBox>().First().SelectedItem = "Weekly";
            // Entered as "7:05"; the expected label and task line show it padded to "07:05".
            All(screen).OfType<TextBox>().First().Text = "7:05";
            Click(Find<FlatBtn>(screen, "Apply schedule"));
            Assert.Contains(All(screen).OfType<Label>(), l => l.Text == "Scheduled: quick scan weekly at 07:05.");
            // Expects exactly one line with tab-separated fields: name, WEEKLY, time, and the
            // quoted program path with its arguments.
            Assert.Matches("^CyleTix Scheduled Scan\tWEEKLY\t07:05\t\".+\" --scheduled-scan quick\n$", File.ReadAllText(tasks));
            All(screen).OfType<ComboBox>().First().SelectedItem = "Off";
            Click(Find<FlatBtn>(screen, "Apply schedule"));
            // Choosing Off must remove the task line, leaving the file empty rather than deleted.
            Assert.Equal("", File.ReadAllText(tasks));

            // AddExclusion is private, so it is invoked through reflection with the test directory
            // instead of going through the screen's own input.
            typeof(SettingsScreen).GetMethod("AddExclusion", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(screen, [_dir]);
            Assert.Equal([_dir], W7Store.Load().Exclusions);
            // Selecting the only entry gives Remove something to act on.
            All(screen).OfType<ListBox>().Single().SelectedIndex = 0;
            Click(Find<FlatBtn>(screen, "Remove"));
            Assert.Empty(W7Store.Load().Exclusions);
        });
    }

    [Fact]
    public void StoreRoundTripsAndFallsBackToDefaults()
    {
        var defaults = W7Store.Load();
        Assert.True(defaults.Notifications && defaults.UsbAutoScan && !defaults.DoNotDisturb);
        Assert.Equal(("off", "quick", "20:00"), (defaults.ScheduleFreq, defaults.ScheduleType, defaults.ScheduleTime));
        W7Store.Save(new W7Settings { Notifications = false, ScheduleFreq = "daily", ScheduleTime = "06:30", Exclusions = ["C:\\Tools"] });
        var saved = W7Store.Load();
        Assert.Equal((false, "daily", "06:30", "C:\\Tools"), (saved.Notifications, saved.ScheduleFreq, saved.ScheduleTime, saved.Exclusions.Single()));
        // Truncated JSON must not throw; Load returns defaults, so Notifications is true again.
        File.WriteAllText(W7Store.SettingsPath, "{\"Notifications\": fals");
        Assert.True(W7Store.Load().Notifications);
        // A null list in the file must come back as an empty list, not null.
        File.WriteAllText(W7Store.SettingsPath, "{\"Exclusions\": null}");
        Assert.Empty(W7Store.Load().Exclusions);
    }

    [Fact]
    public void ExclusionsCoverTheFileAndWhatLiesUnderAFolderInAnyCase()
    {
        // Covers a folder with a trailing backslash, a single file, and a folder written with
        // forward slashes.
        List<string> exclusions = ["C:\\Tools\\", "D:\\keep.exe", "/srv/data"];
        Assert.True(W7Store.IsExcluded("c:\\tools\\sub\\a.exe", exclusions));
        Assert.True(W7Store.IsExcluded("C:\\Tools", exclusions));
        Assert.True(W7Store.IsExcluded("d:\\KEEP.EXE", exclusions));
        Assert.True(W7Store.IsExcluded("/srv/data/x", exclusions));
        // A shared prefix without a separator boundary does not count: "C:\Toolsets" is not under
        // "C:\Tools\".
        Assert.False(W7Store.IsExcluded("C:\\Toolsets\\a.exe", exclusions));
        // A file exclusion matches only that exact path, ignoring case, and not longer names that
        // start with it.
        Assert.False(W7Store.IsExcluded("D:\\keep.exe.bak", exclusions));
        Assert.False(W7Store.IsExcluded("C:\\other.exe", exclusions));
    }

    [Fact]
    public void ScheduledScanStopsAtTheDefinitionsGateAndTheLogGainsEachFinishedScan()
    {
        // Here no definitions load (HOST.md): the scheduled scan exits 2 before it logs anything.
        Assert.Equal(2, RunDesktop("--scheduled-scan", "quick"));
        Assert.False(File.Exists(W7Store.ScanLogPath));
        W7Store.AppendScan(new ScanLogEntry { WhenUtc = "2026-01-01T00:00:00Z", Type = "quick scan (scheduled)", Files = 3, Detections = [] });
        W7Store.AppendScan(new ScanLogEntry { WhenUtc = "2026-01-02T00:00:00Z", Type = "full scan", Threats = 1, Detections = ["EICAR  C:\\x"] });
        // Each AppendScan adds one line, so two calls give two lines, in call order.
        var lines = File.ReadAllLines(W7Store.ScanLogPath);
        Assert.Equal(2, lines.Length);
        // The entry is written as compact JSON, with no space after the colon.
        Assert.Contains("\"Type\":\"full scan\"", lines[1]);
    }
}
