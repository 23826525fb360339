using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CyleTix.Legacy.Ui;

namespace CyleTix.Legacy;

/// <summary>Balloons for the detections and blocked processes that the shield service reported.</summary>
internal sealed partial class TrayContext
{
    /// <summary>The shield host appends one JSON line per event to this file in its state folder.</summary>
    internal const string EventFileName = "events.jsonl";

    private void ShowServiceAlerts()
    {
        var alerts = NewServiceAlerts(Path.Combine(ShieldStatus.Folder, EventFileName), ref _eventsRead);
        if (alerts.Count == 0 || !W7Store.Load().Notifications) return;
        foreach (var (title, text) in alerts) _icon.ShowBalloonTip(15000, title, text, ToolTipIcon.Warning);
    }

    /// <summary>
    /// The balloons for the events appended since the last pass. The first pass (<paramref name="eventsRead"/>
    /// at -1) only counts the events already there; an absent or unreadable file gives none.
    /// </summary>
    internal static List<(string Title, string Text)> NewServiceAlerts(string file, ref long eventsRead)
    {
        var alerts = new List<(string, string)>();
        string[] lines;
        // A file the shield has not written yet holds no events, so its first events are new ones.
        try { lines = File.Exists(file) ? File.ReadAllLines(file) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return alerts; }
        long first = eventsRead;
        eventsRead = lines.Length;
        if (first < 0) return alerts;
        var json = new JavaScriptSerializer();
        for (long i = first; i < lines.Length; i++)
        {
            Dictionary<string, object> e;
            try { e = json.Deserialize<Dictionary<string, object>>(lines[i]); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { continue; }
            string Field(string name) => e is not null && e.TryGetValue(name, out object value) ? value as string ?? "" : "";
            string kind = Field("kind");
            if (kind == "Detection" || kind == "ProcessBlocked")
                alerts.Add(((kind == "Detection" ? "Threat found: " : "Process blocked: ") + Field("threat"),
                    Field("path") + " (" + Field("action") + ")"));
        }
        return alerts;
    }
}
