/*
 * Exercises LiveLink, the running link between this Rhino and the Sida server the host runs. The
 * tests queue panel commands over HTTP and then wait on the server's report of the document. Every
 * wait goes through Host.Until, which runs Rhino's queued work between checks, so work sent over
 * the link gets carried out while a test waits. Refusal answers one request through its own
 * HttpListener rather than the shared server, to check the messages SidaClient puts into a
 * SidaException.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Rhino;
using Xunit;

namespace SidaRhino.Tests;

[Collection("host")]
public class LiveLinkTests(Host host)
{
    [Fact]
    public void TheDocumentIsReportedAndARefusalIsSaidOnce()
    {
        RhinoDoc doc = Host.Document();
        Guid box = Host.Box(doc, "Building", 0, 0, 10, 20, 9);
        Meanings.Set(doc, doc.Layers.FindByFullPath("Building", -1), "building", null);
        doc.Objects.FindId(box)!.Select(true);

        // Waits for a report that shows the single selected box. The same report's snapshot
        // carries the layer meaning and the 1800 m³ volume.
        JsonElement report = host.Report(r => r.GetProperty("selected_count").GetInt32() == 1);
        Assert.Equal(box.ToString(), report.GetProperty("selected")[0].GetString());
        JsonElement snapshot = report.GetProperty("snapshot");
        Assert.Contains(snapshot.GetProperty("layers").EnumerateArray(), l => l.GetProperty("path").GetString() == "Building" && l.GetProperty("meaning").GetString() == "building");
        Assert.Equal(1800, snapshot.GetProperty("objects")[0].GetProperty("volume").GetDouble(), 3);

        // The exact message expected when Sida answers 404 for the unknown project nowhere.
        const string refused = "이 문서를 패널에 보여 줄 수 없습니다. Sida가 거부했습니다 (404): Sida에 'nowhere' 프로젝트가 없습니다.";
        Meanings.SetProject(doc, "nowhere");
        // Touch makes the link report again. A second Touch and 2 s more of the loop must not
        // print the refusal a second time.
        LiveLink.Touch();
        Host.Until(() => Host.Output.Contains(refused));
        LiveLink.Touch();
        var clock = Stopwatch.StartNew();
        Host.Until(() => clock.ElapsedMilliseconds > 2000);
        Assert.Single(Host.Output.Split('\n'), line => line.Contains(refused));
        // Clears the project so later reports of this document are not refused.
        Meanings.SetProject(doc, "");
    }

    [Fact]
    public void APullBringsTheBoardInAsOneUndoRecord()
    {
        RhinoDoc doc = Host.Document(Rhino.UnitSystem.Millimeters);
        // BeginUndoRecord returns record serial numbers, so before + 2 afterwards means the pull
        // opened exactly one record in between.
        uint before = doc.BeginUndoRecord("before");
        // Queued in order: the project is set before the pull asks for its board.
        host.Queue("""{"type": "set_project", "project": "sample"}""");
        host.Queue("""{"type": "pull"}""");
        // Waits until five objects carry a sida.id, the number the sample board brings.
        Host.Until(() => doc.Objects.Count(o => !string.IsNullOrEmpty(o.Attributes.GetUserString("sida.id"))) == 5);
        Assert.Equal(before + 2, doc.BeginUndoRecord("after"));
        Assert.Equal("서울 종로구 1-1", doc.Strings.GetValue("sida.site"));
        // The document is in millimetres, so this neighbour's 12 m top reads as 12000.
        Assert.Equal(12000, doc.Objects.Single(o => o.Name == "north neighbour").Geometry.GetBoundingBox(true).Max.Z, 6);
    }

    [Fact]
    public void PanelEditsChangeTheDocumentAndTheNextReport()
    {
        RhinoDoc doc = Host.Document(Rhino.UnitSystem.Millimeters);
        Host.Box(doc, "Building", 0, 0, 10, 20, 9);
        host.Queue("""{"type": "set_project", "project": "sample"}""");
        // floor_height arrives in metres. The layer stores it in model units, 3000 in this
        // millimetre document, and the report gives it back as 3.
        host.Queue("""{"type": "set_layer", "path": "Building", "meaning": "building", "floor_height": 3}""");
        host.Queue("""{"type": "set_autosync", "on": true}""");

        // Waits on autosync because it was queued last, so the earlier edits are in by then.
        JsonElement report = host.Report(r => r.GetProperty("autosync").GetBoolean());
        Assert.Equal("sample", report.GetProperty("project").GetString());
        JsonElement layer = report.GetProperty("snapshot").GetProperty("layers").EnumerateArray().Single(l => l.GetProperty("path").GetString() == "Building");
        Assert.Equal(3, layer.GetProperty("floor_height").GetDouble());
        Assert.Equal("3000", doc.Layers.FindIndex(doc.Layers.FindByFullPath("Building", -1))!.GetUserString(Meanings.FloorHeightKey));
        Assert.Equal("sample", Meanings.Project(doc));
    }

    [Fact]
    public void AViewTurnsAndReachesSidaAsAPng()
    {
        RhinoDoc doc = Host.Document();
        // The view command turns the active view to Top and zooms to extents. The image must reach
        // the server's data under views and the document id, named ending in -Top.png.
        host.Queue("""{"type": "view", "show": "top", "zoom": "extents"}""");
        string folder = Path.Combine(host.Data, "views", LiveLink.DocId);
        Host.Until(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*-Top.png").Length > 0);
        Assert.Equal("Top", doc.Views.ActiveView!.ActiveViewport.Name);
        // The first four bytes must be the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Directory.GetFiles(folder, "*-Top.png")[0]).Take(4));
    }

    /// <summary>Answers one request with the given status and body, while the client acts.</summary>
    private static Exception Refusal(int status, string body, Action<SidaClient> act)
    {
        // Picks a free loopback port by briefly binding port 0.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        // Answers only the first request with the given status and body; the client call on this
        // thread must throw SidaException.
        listener.BeginGetContext(result =>
        {
            HttpListenerContext context = listener.EndGetContext(result);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }, null);
        return Assert.Throws<SidaException>(() => act(new SidaClient(url)));
    }

    [Fact]
    public void TheClientSaysWhatIsWrongWithSida()
    {
        // First a hello that is ok but names schema 2, then a 404 hello read as an old Sida, then
        // a refused export whose message ends with its status and detail.
        Assert.Contains("Sida는 2을 읽습니다", Refusal(200, """{"ok": true, "schema": 2, "meanings": []}""", c => c.Hello()).Message);
        Assert.Contains("오래된 버전", Refusal(404, "", c => c.Hello()).Message);
        Assert.EndsWith("(409): busy", Refusal(409, """{"detail": "busy"}""", c => c.Export3dm("sample")).Message);
    }
}
