// Stand-in for the Sida desktop app: the localhost API the Rhino plug-in talks to, plainly.
// Its state (commands queued for each document, the documents' latest reports) is in memory;
// its projects, snapshots and views are in a data folder. Every answer is computed from what
// it was sent or holds.
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

int port = 8765;
string data = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") data = args[i + 1];
}
data = Path.GetFullPath(data);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

var gate = new object();
var reports = new Dictionary<string, JsonNode>();
var queued = new Dictionary<string, List<JsonNode>>();
// Command ids keep rising across restarts: the plug-in runs only ids above the last one it did.
long lastCommand = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

JsonArray Meanings() => JsonNode.Parse(File.ReadAllText(Path.Combine(data, "meanings.json")))!.AsArray();
string ProjectDir(string project) => Path.Combine(data, "projects", project);
bool Exists(string project) => !project.Contains("..") && File.Exists(Path.Combine(ProjectDir(project), "board.json"));
IResult Refuse(int status, string detail) => Results.Json(new { detail }, statusCode: status);
JsonNode? Snapshot(string project, string id)
{
    string path = Path.Combine(ProjectDir(project), "snapshots", id, "snapshot.json");
    return Exists(project) && !id.Contains("..") && File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
}

app.MapGet("/api/rhino/hello", () => Results.Json(new { ok = true, schema = 1, meanings = Meanings() }));

app.MapGet("/api/rhino/commands", (string doc, long? after) =>
{
    lock (gate)
    {
        var commands = queued.TryGetValue(doc, out var list) ? list.Where(c => (long)c["id"]! > (after ?? 0)).Select(c => c.DeepClone()) : [];
        return Results.Json(new { known = reports.ContainsKey(doc), commands = new JsonArray(commands.ToArray()) });
    }
});

app.MapPost("/api/rhino/commands", async (HttpRequest request, string doc) =>
{
    if (await JsonNode.ParseAsync(request.Body) is not JsonObject command) return Refuse(400, "명령은 JSON 개체여야 합니다.");
    long id;
    lock (gate)
    {
        command["id"] = id = ++lastCommand;
        if (!queued.TryGetValue(doc, out var list)) queued[doc] = list = new List<JsonNode>();
        list.Add(command);
    }
    return Results.Json(new { id });
});

app.MapPost("/api/rhino/live", async (HttpRequest request) =>
{
    JsonNode? report = await JsonNode.ParseAsync(request.Body);
    string doc = (string?)report?["doc"] ?? "";
    string project = (string?)report?["project"] ?? "";
    if (doc.Length == 0) return Refuse(400, "보고에 문서 id가 없습니다.");
    if (project.Length > 0 && !Exists(project)) return Refuse(404, $"Sida에 '{project}' 프로젝트가 없습니다.");
    lock (gate) reports[doc] = report!;
    return Results.Json(new { ok = true });
});

app.MapGet("/api/rhino/live", (string? doc) =>
{
    lock (gate)
    {
        if (doc is null) return Results.Json(new { docs = reports.Keys.ToList() });
        return reports.TryGetValue(doc, out var report) ? Results.Json(report) : Refuse(404, $"문서 {doc}의 보고가 없습니다.");
    }
});

app.MapPost("/api/rhino/live/view", async (HttpRequest request, string doc, long command, string title) =>
{
    IFormFile? view = (await request.ReadFormAsync()).Files.GetFile("view");
    if (view is null) return Refuse(400, "그림이 없습니다.");
    string folder = Path.Combine(data, "views", Safe(doc));
    Directory.CreateDirectory(folder);
    string path = Path.Combine(folder, $"{command}-{Safe(title)}.png");
    await using (var file = File.Create(path)) await view.CopyToAsync(file);
    return Results.Json(new { ok = true, file = path });
});

app.MapGet("/app/rhino.html", (string? doc) =>
{
    JsonNode? report;
    lock (gate) report = doc is not null && reports.TryGetValue(doc, out var r) ? r.DeepClone() : null;
    string text = report?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "이 문서의 보고가 아직 없습니다.";
    return Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>Sida</title><h1>{doc}</h1><pre>{System.Net.WebUtility.HtmlEncode(text)}</pre>", "text/html; charset=utf-8");
});

app.MapGet("/api/projects/{project}/board/export", (string project, string? format) =>
{
    if (!Exists(project)) return Refuse(404, $"Sida에 '{project}' 프로젝트가 없습니다.");
    if (format != "3dm") return Refuse(400, "format=3dm만 내보냅니다.");
    return Results.File(Board(JsonNode.Parse(File.ReadAllText(Path.Combine(ProjectDir(project), "board.json")))!), "application/octet-stream", $"{project}.3dm");
});

app.MapPost("/api/projects/{project}/rhino/snapshots", async (HttpRequest request, string project) =>
{
    if (!Exists(project)) return Refuse(404, $"Sida에 '{project}' 프로젝트가 없습니다.");
    var form = await request.ReadFormAsync();
    IFormFile? sent = form.Files.GetFile("snapshot");
    if (sent is null) return Refuse(400, "스냅샷이 없습니다.");
    JsonNode snapshot;
    using (var reader = new StreamReader(sent.OpenReadStream())) snapshot = JsonNode.Parse(await reader.ReadToEndAsync())!;
    string id;
    lock (gate)
    {
        string all = Path.Combine(ProjectDir(project), "snapshots");
        Directory.CreateDirectory(all);
        id = (Directory.GetDirectories(all).Length + 1).ToString();
        Directory.CreateDirectory(Path.Combine(all, id));
        File.WriteAllText(Path.Combine(all, id, "snapshot.json"), snapshot.ToJsonString());
    }
    foreach (IFormFile view in form.Files.GetFiles("views"))
    {
        await using var file = File.Create(Path.Combine(ProjectDir(project), "snapshots", id, Safe(view.FileName)));
        await view.CopyToAsync(file);
    }
    return Results.Json(new { figures = new { lines = Figures(Built(snapshot)) }, snapshot = new { id } });
});

app.MapGet("/api/projects/{project}/rhino/snapshots/{id}/diagrams", (string project, string id) =>
{
    if (Snapshot(project, id) is not { } snapshot) return Refuse(404, $"'{project}'에 스냅샷 {id}가 없습니다.");
    var built = Built(snapshot);
    bool floors = built.Any(o => o["floors"]!.AsArray().Any(f => f!["outline"] is not null));
    bool footprints = built.Any(o => o["footprint"] is JsonArray);
    return Results.Json(new
    {
        diagrams = new[]
        {
            new { kind = "massing", title = "매스 다이어그램", ready = floors, reason = floors ? "" : "층고를 정한 건물 레이어에 닫힌 매스가 없습니다." },
            new { kind = "footprint", title = "배치 다이어그램", ready = footprints, reason = footprints ? "" : "건물 레이어에 닫힌 매스가 없습니다." },
        },
    });
});

app.MapGet("/api/projects/{project}/rhino/snapshots/{id}/diagrams/{kind}", (string project, string id, string kind) =>
{
    if (Snapshot(project, id) is not { } snapshot) return Refuse(404, $"'{project}'에 스냅샷 {id}가 없습니다.");
    var items = new JsonArray();
    foreach (JsonNode o in Built(snapshot))
    {
        string name = (string?)o["name"] is { Length: > 0 } n ? n : "건물";
        if (kind == "massing")
        {
            var floors = o["floors"]!.AsArray().Where(f => f!["outline"] is not null).ToList();
            double top = (double)o["base"]! + (double)o["height"]!;
            for (int i = 0; i < floors.Count; i++)
            {
                double z = (double)floors[i]!["z"]!, next = i + 1 < floors.Count ? (double)floors[i + 1]!["z"]! : top;
                items.Add(new JsonObject { ["type"] = "slab", ["layer"] = name, ["rings"] = floors[i]!["outline"]!.DeepClone(), ["z"] = z, ["height"] = Math.Round((next - z) * 0.9, 3), ["color"] = "#d9cbb0" });
            }
        }
        else if (kind == "footprint" && o["footprint"] is JsonArray rings)
        {
            items.Add(new JsonObject { ["type"] = "fill", ["layer"] = name, ["rings"] = rings.DeepClone(), ["z"] = 0, ["color"] = "#c8553d", ["light"] = true });
            foreach (JsonNode? ring in rings)
                items.Add(Line(ring!.AsArray().Select(p => (double[])[(double)p![0]!, (double)p[1]!]), name, "#c8553d", bold: true, dashed: false));
        }
        else if (kind is not ("massing" or "footprint")) return Refuse(404, $"'{kind}' 다이어그램은 없습니다.");
    }
    if (items.Count == 0) return Refuse(409, "그릴 것이 없습니다.");
    string title = kind == "massing" ? "매스 다이어그램" : "배치 다이어그램";
    double[] bounds = Bounds(items);
    items.Add(new JsonObject { ["type"] = "text", ["at"] = new JsonArray(bounds[0], bounds[1] - 3, 0), ["text"] = title, ["size"] = 1.5, ["anchor"] = "start", ["upright"] = false });
    return Results.Json(new JsonObject { ["kind"] = kind, ["title"] = title, ["bounds"] = new JsonArray(bounds.Select(b => (JsonNode)b).ToArray()), ["items"] = items });
});

app.MapPost("/api/projects/{project}/landscape/rhino", async (HttpRequest request, string project) =>
{
    if (!Exists(project)) return Refuse(404, $"Sida에 '{project}' 프로젝트가 없습니다.");
    JsonNode body = (await JsonNode.ParseAsync(request.Body))!;
    if (Snapshot(project, (string?)body["snapshot"] ?? "") is null) return Refuse(404, "그 스냅샷이 없습니다.");
    var region = body["region"]!.AsArray().Select(p => new[] { (double)p![0]!, (double)p[1]! }).ToList();
    if (region.Count < 3) return Refuse(400, "영역은 점 셋 이상이어야 합니다.");
    string style = (string?)body["style"] ?? "formal";
    var random = new Random((int?)body["seed"] ?? 1);
    double minX = region.Min(p => p[0]), maxX = region.Max(p => p[0]), minY = region.Min(p => p[1]), maxY = region.Max(p => p[1]);
    var items = new JsonArray();
    void Tree(double x, double y, double r, double height)
        => items.Add(new JsonObject { ["type"] = "tree", ["at"] = new JsonArray(Math.Round(x, 3), Math.Round(y, 3), 0), ["r"] = r, ["height"] = height, ["color"] = "#4f7f3a" });
    if (style == "formal")
    {
        for (double x = minX + 3; x <= maxX - 3; x += 6)
            for (double y = minY + 3; y <= maxY - 3; y += 6)
                if (Inside(x, y, region)) Tree(x, y, 2, 6);
    }
    else
    {
        int count = Math.Max(1, (int)(Math.Abs(Area(region)) / 36));
        for (int tries = 0; items.Count < count && tries < count * 50; tries++)
        {
            double x = minX + random.NextDouble() * (maxX - minX), y = minY + random.NextDouble() * (maxY - minY);
            if (Inside(x, y, region)) Tree(x, y, Math.Round(1.5 + random.NextDouble(), 2), Math.Round(5 + random.NextDouble() * 3, 2));
        }
    }
    items.Add(Line(region, "영역", "#4f7f3a", bold: false, dashed: true));
    return Results.Json(new JsonObject
    {
        ["kind"] = "landscape", ["title"] = "조경", ["in_place"] = true,
        ["bounds"] = new JsonArray(minX, minY, maxX, maxY), ["items"] = items,
    });
});

Console.WriteLine($"Sida stand-in: http://127.0.0.1:{port} (data: {data})");
app.Run();

// The snapshot's objects on layers whose meaning is built.
List<JsonNode> Built(JsonNode snapshot)
{
    var built = Meanings().Where(m => (bool)m!["built"]!).Select(m => (string)m!["code"]!).ToHashSet();
    var layers = snapshot["layers"]!.AsArray().Where(l => built.Contains((string?)l!["meaning"] ?? "")).Select(l => (string)l!["path"]!).ToHashSet();
    return snapshot["objects"]!.AsArray().Where(o => layers.Contains((string)o!["layer"]!)).Select(o => o!).ToList();
}

// Floor area, footprint, floors and volume of the built objects.
List<string> Figures(List<JsonNode> built)
{
    var floors = built.SelectMany(o => o["floors"]!.AsArray()).ToList();
    double floorArea = floors.Sum(f => (double)f!["area"]!);
    double footprint = built.Sum(o => o["footprint"] is JsonArray rings
        ? rings.Select(r => Math.Abs(Area(r!.AsArray().Select(p => new[] { (double)p![0]!, (double)p[1]! }).ToList()))).OrderDescending()
              .Select((a, i) => i == 0 ? a : -a).Sum()
        : 0);
    double volume = built.Sum(o => (double?)o["volume"] ?? 0);
    return
    [
        $"건물 {built.Count}동",
        $"연면적 {floorArea:0.##} m² ({floors.Count}개 층)",
        $"건축면적 {footprint:0.##} m²",
        $"체적 {volume:0.##} m³",
    ];
}

static double Area(List<double[]> ring)
{
    double area = 0;
    for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) area += ring[j][0] * ring[i][1] - ring[i][0] * ring[j][1];
    return area / 2;
}

static bool Inside(double x, double y, List<double[]> ring)
{
    bool inside = false;
    for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        if ((ring[i][1] > y) != (ring[j][1] > y) && x < (ring[j][0] - ring[i][0]) * (y - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
            inside = !inside;
    return inside;
}

static JsonObject Line(IEnumerable<double[]> points, string layer, string color, bool bold, bool dashed) => new()
{
    ["type"] = "line", ["layer"] = layer, ["color"] = color, ["closed"] = true, ["bold"] = bold, ["dashed"] = dashed,
    ["points"] = new JsonArray(points.Select(p => (JsonNode)new JsonArray(p[0], p[1], 0)).ToArray()),
};

static double[] Bounds(JsonArray items)
{
    var points = new List<double[]>();
    foreach (JsonNode? item in items)
    {
        if (item!["rings"] is JsonArray rings) points.AddRange(rings.SelectMany(r => r!.AsArray()).Select(p => new[] { (double)p![0]!, (double)p[1]! }));
        if (item["points"] is JsonArray line) points.AddRange(line.Select(p => new[] { (double)p![0]!, (double)p[1]! }));
    }
    return [points.Min(p => p[0]), points.Min(p => p[1]), points.Max(p => p[0]), points.Max(p => p[1])];
}

static string Safe(string name) => string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_'));

// The board as a .3dm in metres: extruded outlines, closed curves, the origin as a point.
static byte[] Board(JsonNode board)
{
    using var file = new File3dm();
    file.Settings.ModelUnitSystem = UnitSystem.Meters;
    file.Strings.SetString("sida.layers", (string?)board["layers"] ?? "sida");
    var layers = new Dictionary<string, int>();
    foreach (JsonNode? o in board["objects"]!.AsArray())
    {
        string layer = (string?)o!["layer"] ?? "Sida";
        if (!layers.TryGetValue(layer, out int index)) layers[layer] = index = file.AllLayers.AddLayer(layer, System.Drawing.Color.Gray);
        var attributes = new ObjectAttributes { LayerIndex = index, Name = (string?)o["name"] ?? "" };
        attributes.SetUserString("sida.id", (string)o["id"]!);
        attributes.SetUserString("sida.kind", (string)o["kind"]!);
        if (o["material"] is JsonObject material)
        {
            attributes.MaterialIndex = file.AllMaterials.AddMaterial(new Material
            {
                Name = (string)material["name"]!,
                DiffuseColor = System.Drawing.ColorTranslator.FromHtml((string)material["color"]!),
            });
            attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        }
        var points = o["outline"]!.AsArray().Select(p => new Point3d((double)p![0]!, (double)p[1]!, 0)).ToList();
        if ((string)o["kind"]! == "origin")
        {
            attributes.SetUserString("sida.site", (string?)o["site"] ?? "");
            attributes.SetUserString("sida.project", (string?)o["project"] ?? "");
            file.Objects.AddPoint(points[0], attributes);
            continue;
        }
        var ring = points.Select(p => new[] { p.X, p.Y }).ToList();
        if (Area(ring) < 0) points.Reverse();
        var outline = new PolylineCurve(points.Append(points[0]));
        double height = (double?)o["height"] ?? 0;
        if (height > 0) file.Objects.AddExtrusion(Extrusion.Create(outline, height, true), attributes);
        else file.Objects.AddCurve(outline, attributes);
    }
    return file.ToByteArray();
}
