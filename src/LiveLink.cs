using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using SidaRhino.Commands;

namespace SidaRhino;

/// <summary>
/// The Rhino half of the Sida live connection. It checks the panel's bridge
/// every half second, and only builds a report when something in the document
/// actually changed.
///
/// Changes to the document are made only on Rhino's main thread, only while no
/// command is running, and only when the panel asks for them.
/// </summary>
public static class LiveLink
{
    private const int AskEveryMs = 500;
    private const int WhenDownMs = 3000;
    private const int ReportEveryMs = 700;
    private const int MaxNamedViews = 100;
    private const int MaxSelected = 200;
    private const int ViewLongEdge = 1024;

    /// <summary>
    /// The id is derived from the process id, so two Rhino instances on one machine report as
    /// different documents.
    /// </summary>
    public static string DocId { get; } = $"rhino-{Compat.ProcessId}";

    private static readonly SidaClient Client = new();

    private static CancellationTokenSource? _stop;
    private static HashSet<string>? _built;
    private static long _done; // id of the last command handled, sent back to the panel
    private static long _queued; // highest command id handed to the main thread
    private static int _misses;
    private static volatile bool _dirty = true; // something changed: report now
    private static volatile bool _sending;
    private static volatile bool _pumping;
    private static DateTime _lastReport = DateTime.MinValue;
    private static volatile string _busy = "";
    private static volatile bool _pushOnIdle;

    /// <summary>True while the panel is answering.</summary>
    public static bool Up { get; private set; }
    /// <summary>Why we could not connect, when it is not just "not running yet".</summary>
    public static string? Problem { get; private set; }

    /// <summary>Commands the panel asked for, waiting for the right moment on the main thread.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<JsonElement> Waiting = new();

    /// <summary>
    /// Measurements kept per layer id between reports, so reporting a document
    /// does not work them out again on every pass. Cleared when the document changes.
    /// </summary>
    private static readonly Dictionary<Guid, SnapshotBuilder.Measured> Cache = new();
    private static readonly object Gate = new();
    private static Notice? _notice;
    /// <summary>What the panel refused, so a person holding one file open is told once and not every half second.</summary>
    private static string? _refused;
    private static volatile Pulled? _pulled;

    private sealed record Pulled(string Project, byte[]? File, string? Error);
    private sealed record Notice(string Text, bool Ok);

    /// <summary>
    /// Starts the link once: hooks the document events that make the report
    /// stale, and starts asking the panel in the background.
    /// </summary>
    public static void Ensure()
    {
        lock (Gate)
        {
            // Ensure can be called many times, but the events are hooked and the loop started only
            // once, because a second call finds _stop already set.
            if (_stop != null) return;
            _stop = new CancellationTokenSource();

            RhinoDoc.AddRhinoObject += (_, _) => _dirty = true;
            RhinoDoc.DeleteRhinoObject += (_, _) => _dirty = true;
            RhinoDoc.UndeleteRhinoObject += (_, _) => _dirty = true;
            RhinoDoc.ReplaceRhinoObject += (_, _) => _dirty = true;
            RhinoDoc.ModifyObjectAttributes += (_, _) => _dirty = true;
            RhinoDoc.LayerTableEvent += (_, _) => _dirty = true;
            RhinoDoc.DocumentPropertiesChanged += (_, _) => _dirty = true;
            RhinoDoc.SelectObjects += (_, _) => _dirty = true;
            RhinoDoc.DeselectObjects += (_, _) => _dirty = true;
            RhinoDoc.DeselectAllObjects += (_, _) => _dirty = true;
            // A different document is a different panel file.
            RhinoDoc.EndOpenDocument += (_, _) => Reset();
            RhinoDoc.NewDocument += (_, _) => Reset();
            RhinoDoc.ActiveDocumentChanged += (_, _) => Reset();
            // With autosync on and a project chosen, a save pushes the document to
            // the panel once Rhino is idle. Exporting only the selection does not count.
            RhinoDoc.EndSaveDocument += (_, e) =>
            {
                _dirty = true;
                // The save event may concern a document other than the active one, so that
                // document is looked up by its serial number.
                RhinoDoc? saved = RhinoDoc.FromRuntimeSerialNumber(e.DocumentSerialNumber);
                if (saved != null && !e.ExportSelected && Meanings.Autosync(saved) && Meanings.Project(saved) != null)
                    _pushOnIdle = true;
            };

            CancellationToken token = _stop.Token;
            Task.Run(() => Loop(token), token);
        }
    }

    public static void OpenInBrowser()
    {
        try
        {
            Process.Start(new ProcessStartInfo(PanelUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Sida: 브라우저를 열지 못했습니다 ({ex.Message}). 주소: {PanelUrl}");
        }
    }

    /// <summary>
    /// Something Sida did, and why it could not do more - said both on the
    /// command line and in the panel, where Rhino's line is off-screen.
    /// </summary>
    public static void Say(string text, bool ok = true)
    {
        RhinoApp.WriteLine($"Sida: {text}");
        _notice = new Notice(text, ok);
        _dirty = true;
    }

    public static void Touch()
    {
        _dirty = true;
    }

    /// <summary>
    /// DocId is escaped because it is put into a query string.
    /// </summary>
    public static string PanelUrl => Client.BaseUrl + "/app/rhino.html?doc=" + Uri.EscapeDataString(DocId);

    private static void Reset()
    {
        // Cache is locked here because Report reads and fills it under the same lock.
        lock (Cache) Cache.Clear();
        _dirty = true;
    }

    private static async Task Loop(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            int wait = AskEveryMs;
            try
            {
                // Learn which Meanings the panel knows before asking for commands.
                if (_built is null && Client.Hello() is { } meanings) _built = Meanings.Built(meanings);

                if (_built is null)
                {
                    Up = false;
                    Problem = null;
                    wait = WhenDownMs;
                }
                else
                {
                    using JsonDocument doc = Client.Pending(DocId, Interlocked.Read(ref _done));
                    Up = true;
                    Problem = null;
                    _misses = 0;

                    // A panel that does not know this document yet (after a restart,
                    // say) needs a full report, unless it refused the last one.
                    JsonElement root = doc.RootElement;
                    // When the panel does not know this document, a full report is forced, but not
                    // while the last one is still refused. This keeps a refused document from
                    // being re-sent every poll.
                    if (!root.GetProperty("known").GetBoolean() && _refused is null) _dirty = true;

                    // Queue what is new, in order; the main thread runs the
                    // commands one at a time.
                    foreach (JsonElement command in root.GetProperty("commands").EnumerateArray())
                    {
                        long id = command.GetProperty("id").GetInt64();
                        // The panel keeps listing a command until _done reaches its id, so the
                        // same command comes back on several polls. Command ids are taken as
                        // rising, so anything at or below _queued is already waiting or done and
                        // is not queued twice.
                        if (id > _queued)
                        {
                            _queued = id;
                            Waiting.Enqueue(command.Clone());
                        }
                    }

                    // _pumping allows only one Pump invocation waiting on the main thread at a
                    // time, so a slow main thread does not pile up invocations every half second.
                    if ((!Waiting.IsEmpty || _dirty || _pushOnIdle || _pulled != null) && !_pumping)
                    {
                        _pumping = true;
                        RhinoApp.InvokeOnUiThread((Action)Pump);
                    }
                }
            }
            catch (Exception ex) when (ex is SidaException or HttpRequestException
                or TaskCanceledException or JsonException or KeyNotFoundException)
            {
                // Before the hello succeeds, every failure counts as down. After it, one failed
                // poll is tolerated and the second in a row marks the link down. Dropping _built
                // then makes the next pass ask for the hello again.
                if (_built is null || ++_misses >= 2)
                {
                    Up = false;
                    // Only a refusal the panel explained during the hello is shown as a problem. A
                    // bridge that is simply not running leaves Problem empty.
                    Problem = _built is null && ex is SidaException ? ex.Message : null;
                    _built = null;
                    wait = WhenDownMs;
                }
            }

            try { await Task.Delay(wait, stop).ConfigureAwait(false); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>Everything that needs Rhino's main thread: changes to the document, reports.</summary>
    private static void Pump()
    {
        try
        {
            // Returning here leaves the queue and the pending pull untouched. _pumping is cleared
            // in finally, so the next poll invokes Pump again and the work runs once the command
            // ends.
            if (Rhino.Commands.Command.InCommand()) return; // never change anything while a command is running
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc is null) return;

            while (Waiting.TryDequeue(out JsonElement command))
            {
                try { Do(doc, command); }
                catch (Exception ex) { Say($"패널이 부탁한 일을 하지 못했습니다: {ex.Message}", ok: false); }
                // _done moves on even when Do threw, so a command that failed is acknowledged and
                // not handed back by the panel over and over.
                Interlocked.Exchange(ref _done, command.GetProperty("id").GetInt64());
            }

            Pulled? pulled = _pulled;
            if (pulled != null)
            {
                // The result is cleared before it is put in, so a failing import is not retried on
                // every pass. Clearing _busy lets the next pull start.
                _pulled = null;
                _busy = "";
                PutIn(doc, pulled);
            }

            if (_pushOnIdle)
            {
                _pushOnIdle = false;
                // The push after a save waits for this point, so it never runs while a command is
                // active.
                RhinoApp.RunScript("_SidaPush", echo: false);
            }

            HashSet<string>? built = _built;
            // Reports go out at most once per ReportEveryMs, and only one at a time. A change made
            // in between keeps _dirty set, so it is picked up by a later pass.
            if (_dirty && built != null && !_sending && (DateTime.UtcNow - _lastReport).TotalMilliseconds >= ReportEveryMs)
            {
                // The flag is cleared before the report is built, so a change made while it is
                // built or sent sets it again and is reported next time.
                _dirty = false;
                _lastReport = DateTime.UtcNow;
                // The notice is taken out here so it is shown once. The send failure paths put it
                // back only if no newer notice has arrived since.
                Notice? notice = _notice;
                _notice = null;
                var report = Report(doc, built, notice);
                _sending = true;
                Task.Run(() =>
                {
                    try
                    {
                        Client.Report(report);
                        // After an accepted report, the same refusal text would be written to the
                        // command line again.
                        _refused = null; // it was accepted: a new refusal is news again
                    }
                    catch (SidaException ex)
                    {
                        // Refused, not lost: keep the note for the next report, and
                        // say why only once. Retrying every half second and writing a
                        // line each time just makes Rhino's command line unreadable.
                        if (_notice is null) _notice = notice;
                        if (_refused != ex.Message)
                        {
                            _refused = ex.Message;
                            RhinoApp.WriteLine($"Sida: 이 문서를 패널에 보여 줄 수 없습니다. {ex.Message}");
                        }
                    }
                    catch (Exception)
                    {
                        if (_notice is null) _notice = notice;
                        // A failure to deliver, as opposed to a refusal, sets _dirty again so the
                        // report is retried on a later pass.
                        _dirty = true; // not delivered: report again
                    }
                    finally { _sending = false; }
                });
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Sida: 패널과 연결하는 중 문제가 생겼습니다: {ex.Message}");
        }
        finally
        {
            _pumping = false;
        }
    }

    private static Dictionary<string, object?> Report(RhinoDoc doc, HashSet<string> built, Notice? notice)
    {
        Dictionary<string, object?> snapshot;
        lock (Cache) { snapshot = SnapshotBuilder.Build(doc, built, withMeshes: false, Cache); }

        var report = new Dictionary<string, object?>
        {
            ["doc"] = DocId,
            ["file"] = string.IsNullOrEmpty(doc.Name) ? "" : doc.Name,
            ["units"] = doc.ModelUnitSystem.ToString(),
            ["project"] = Meanings.Project(doc) ?? "",
            ["autosync"] = Meanings.Autosync(doc),
            ["busy"] = _busy,
            ["snapshot"] = snapshot,
        };

        var sel = new List<string>();
        int n = 0;
        foreach (RhinoObject ro in doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false))
        {
            n++;
            // Only the first MaxSelected ids are sent, but selected_count counts every selected
            // object.
            if (sel.Count < MaxSelected) sel.Add(ro.Id.ToString());
        }
        report["selected"] = sel;
        report["selected_count"] = n;

        // Unnamed views are skipped, and at most MaxNamedViews names are sent.
        report["named_views"] = doc.NamedViews
            .Select(named => named.Name ?? "")
            .Where(name => name.Length > 0)
            .Take(MaxNamedViews)
            .ToList();

        if (notice != null) report["notice"] = new Dictionary<string, object?> { ["text"] = notice.Text, ["ok"] = notice.Ok };

        return report;
    }

    /// <summary>
    /// A pull downloads the project's file off the main thread, so Rhino stays
    /// usable; the file is put into the document afterwards as one undoable step.
    /// </summary>
    private static void BeginPull(RhinoDoc doc)
    {
        string? project = Meanings.Project(doc);
        if (project is null)
        {
            Say("먼저 이 문서의 Sida 프로젝트를 고르세요.", ok: false);
            return;
        }
        // Only one pull runs at a time. _busy is also sent in the report, which lets the panel
        // show that a pull is under way.
        if (_busy.Length > 0) return;
        _busy = "pull";

        // Say up front that a first pull can take a while, and that Rhino stays
        // usable meanwhile.
        RhinoApp.WriteLine("Sida: 제도판을 가져오는 중입니다. 이 프로젝트를 처음 가져올 때는 30초쯤 걸릴 수 있고, 그동안 라이노는 그대로 쓸 수 있습니다.");

        Task.Run(() =>
        {
            try
            {
                _pulled = new Pulled(project, Client.Export3dm(project), null);
            }
            catch (Exception ex)
            {
                string error = ex is SidaException ? ex.Message : $"제도판을 받지 못했습니다: {ex.Message}";
                _pulled = new Pulled(project, null, error);
            }
        });
    }

    /// <summary>Put what _pulled brought inside, as one undoable step.</summary>
    private static void PutIn(RhinoDoc doc, Pulled pulled)
    {
        if (pulled.File is null)
        {
            Say(pulled.Error ?? "제도판을 받지 못했습니다.", ok: false);
            return;
        }
        // The check compares against the project the download was started for, not the one the
        // document names now.
        if (Meanings.Project(doc) != pulled.Project)
        {
            // The document was switched or the project re-pointed while the file
            // came down. Putting it in now would leave half in one project.
            Say("기다리는 동안 문서나 프로젝트가 바뀌어, 받은 제도판을 넣지 않았습니다.", ok: false);
            return;
        }

        // Everything the import adds goes into one undo record. The finally makes sure the record
        // is closed even when the import throws.
        uint undo = doc.BeginUndoRecord("SidaPull");
        try
        {
            Say(Importer.Said(Importer.Import(doc, pulled.File)));
        }
        catch (SidaException ex)
        {
            Say(ex.Message, ok: false);
        }
        finally
        {
            doc.EndUndoRecord(undo);
        }
    }

    private static void Do(RhinoDoc doc, JsonElement command)
    {
        switch (Str(command, "type"))
        {
            case "pull":
                BeginPull(doc);
                break;
            case "draw":
                // The panel may name which kinds to draw.
                SidaDrawCommand.Asked = command.TryGetProperty("kinds", out JsonElement kinds) && kinds.ValueKind == JsonValueKind.Array
                    ? kinds.EnumerateArray().Select(kind => kind.GetString() ?? "").ToList()
                    : null;
                RhinoApp.RunScript("_SidaDraw", echo: false);
                break;
            case "push":
                RhinoApp.RunScript("_SidaPush", echo: false);
                break;
            case "landscape":
                // The panel's landscape card lands here too. Stage the choice exactly as
                // `_SidaLandscape` would ask for it, then run the command.
                SidaLandscapeCommand.Asked = (Str(command, "style") ?? "formal",
                    command.TryGetProperty("shuffle", out JsonElement sh)
                    && sh.ValueKind is JsonValueKind.True or JsonValueKind.False
                    && sh.GetBoolean());
                RhinoApp.RunScript("_SidaLandscape", echo: false);
                break;
            case "set_project":
                if (Str(command, "project") is { Length: > 0 } project) Meanings.SetProject(doc, project);
                break;
            case "set_layer":
                int index = doc.Layers.FindByFullPath(Str(command, "path") ?? "", -1);
                if (index < 0) throw new SidaException($"레이어 '{Str(command, "path")}'가 이 문서에 없습니다.");
                double? height = null;
                if (command.TryGetProperty("floor_height", out JsonElement fh) && fh.ValueKind == JsonValueKind.Number)
                    height = fh.GetDouble() / RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
                Meanings.Set(doc, index, Str(command, "meaning") ?? "", height);
                break;
            case "set_autosync":
                // On, the plug-in pushes the document out to the panel every time it is
                // saved.
                Meanings.SetAutosync(doc, command.TryGetProperty("on", out JsonElement on) && on.ValueKind == JsonValueKind.True);
                break;
            case "view":
                SendView(doc, command.GetProperty("id").GetInt64(),
                    Str(command, "show"), Str(command, "zoom"));
                // A view snapshot changes nothing in the document, so this case returns before
                // _dirty is set and asks for no new report.
                return;
            // "report" and anything unknown only ask for a fresh report.
            default:
                break;
        }
        // Every other command, including unknown types, ends by asking for a fresh report.
        _dirty = true;
    }

    private static string? Str(JsonElement command, string key)
    {
        if (!command.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }

    // The six standard projections and perspective, by the names the panel uses.
    // Any other name is looked up among the document's named views.
    private static readonly Dictionary<string, (DefinedViewportProjection projection, string label)> Standard = new()
    {
        ["top"] = (DefinedViewportProjection.Top, "Top"),
        ["bottom"] = (DefinedViewportProjection.Bottom, "Bottom"),
        ["front"] = (DefinedViewportProjection.Front, "Front"),
        ["back"] = (DefinedViewportProjection.Back, "Back"),
        ["left"] = (DefinedViewportProjection.Left, "Left"),
        ["right"] = (DefinedViewportProjection.Right, "Right"),
        ["perspective"] = (DefinedViewportProjection.Perspective, "Perspective"),
    };

    private static void Turn(RhinoDoc doc, RhinoView view, string? show, string? zoom)
    {
        RhinoViewport port = view.ActiveViewport;
        if (!string.IsNullOrEmpty(show))
        {
            // Standard names are matched exactly, in lower case. Any other text is tried as a
            // named view, and if no view has that name the projection is left as it is.
            if (Standard.TryGetValue(show, out var standard)) port.SetProjection(standard.projection, standard.label, true);
            else
            {
                int index = doc.NamedViews.FindByName(show);
                if (index >= 0) doc.NamedViews.Restore(index, port);
            }
        }
        if (zoom == "extents") port.ZoomExtents();
        else if (zoom == "selected") port.ZoomExtentsSelected();
        view.Redraw();
    }

    /// <summary>
    /// Snapshot the view a person is looking at now, and send it out. The
    /// command may first turn that view - a standard or named view, or a zoom -
    /// which is how the panel's buttons reach Rhino's screen.
    /// </summary>
    private static void SendView(RhinoDoc doc, long id, string? show = null, string? zoom = null)
    {
        RhinoView? view = doc.Views.ActiveView;
        if (view is null) return;
        if (!string.IsNullOrEmpty(show) || !string.IsNullOrEmpty(zoom)) Turn(doc, view, show, zoom);

        Size size = view.ActiveViewport.Size;
        // The longer side is scaled to ViewLongEdge and the aspect ratio is kept. A 1920x1080
        // viewport gives a scale of 0.533 and a 1024x576 capture. Math.Max(1, ...) keeps an empty
        // viewport from dividing by zero.
        double scale = ViewLongEdge / (double)Math.Max(1, Math.Max(size.Width, size.Height));
        // Each side is at least one pixel, even for a very thin viewport.
        Size target = new(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));

        byte[] png;
        using (Bitmap? bitmap = view.CaptureToBitmap(target))
        {
            if (bitmap is null) return;
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            png = stream.ToArray();
        }

        string title = view.ActiveViewport.Name ?? "";
        // Titles longer than 80 characters are cut to 80.
        if (title.Length > 80) title = title.Substring(0, 80);
        // The upload runs off the main thread. A failed send is dropped, and the panel asks again
        // if it still wants the view.
        Task.Run(() =>
        {
            try { Client.View(DocId, id, title, png); }
            catch (Exception) { /* not delivered; nothing more to do */ }
        });
    }
}
