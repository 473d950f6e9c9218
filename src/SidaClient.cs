using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace SidaRhino;

/// <summary>
/// The one door this plugin goes out through: Sida's localhost API.
/// <para/>
/// <b>Usage:</b> <c>Hello()</c> before anything else, then answer the pending list
/// through <c>Pending</c>/<c>View</c>/<c>Report</c>, and export a board through <c>Push</c>.
/// </summary>
public sealed class SidaClient
{
    /// <summary>
    /// Used only when neither a fixed address nor the server file gives one.
    /// </summary>
    public const string DefaultBaseUrl = "http://127.0.0.1:8765";
    public const int Schema = 1;

    /// <summary>
    /// Set from the argument or SIDA_URL, read once at construction, and then it wins over the
    /// server file for this client's whole life. The trailing slash is trimmed so "…/" + "/api"
    /// never gives "//".
    /// </summary>
    private readonly string? _fixedBaseUrl;

    /// <param name="baseUrl">Pinned where a test needs one; everywhere else the address is
    /// looked up at the moment of each request (see BaseUrl).</param>
    public SidaClient(string? baseUrl = null) =>
        _fixedBaseUrl = (baseUrl ?? Environment.GetEnvironmentVariable("SIDA_URL"))?.TrimEnd('/');

    /// <summary>Where the desktop app keeps the address it is really serving from.</summary>
    internal static string ServerFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Sida", "server.json");

    /// <summary>
    /// The address the app last wrote down, if it wrote one and it is still local.
    /// Anything else is "not told" — and BaseUrl keeps its answer.
    /// </summary>
    internal static string? ServerFileUrl(string? path = null)
    {
        // A missing file (FileNotFoundException is an IOException) and malformed JSON both land in
        // the catch below as "not told"; any other exception propagates.
        try
        {
            using JsonDocument record = JsonDocument.Parse(File.ReadAllText(path ?? ServerFilePath()));
            // A missing "url", or one that isn't a string, is "not told" rather than an error.
            if (!record.RootElement.TryGetProperty("url", out JsonElement property) ||
                property.ValueKind != JsonValueKind.String)
                return null;

            string url = property.GetString() ?? "";
            return url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) ? url.TrimEnd('/') : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // A record none of those can read names no address.
            return null;
        }
    }

    /// <summary>
    /// The address of the running app. An environment variable is a human's first word and wins;
    /// otherwise, it's the address the app last wrote down, read on each request so a relaunched
    /// app on another port is found without restarting Rhino.
    /// </summary>
    public string BaseUrl => _fixedBaseUrl ?? ServerFileUrl() ?? DefaultBaseUrl;

    /// <summary>
    /// Whether a Sida is listening, and whether it is one this plugin was built to talk to.
    /// A Sida that isn't there answers <c>null</c>; one that is too old, or speaks another
    /// snapshot format, throws a <see cref="SidaException"/>.
    /// </summary>
    public IReadOnlyList<Meaning>? Hello()
    {
        // Quick (8 s) makes an absent app fail fast. Only connection failures and timeouts become
        // null; the SidaExceptions thrown below pass through the catches.
        try
        {
            using HttpResponseMessage response = Quick.GetAsync(BaseUrl + "/api/rhino/hello").GetAwaiter().GetResult();

            // A 404 is not "Sida isn't there" — the door itself answered, as an executable
            // older than this plugin.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new SidaException(
                    "켜져 있는 Sida가 라이노 연결보다 오래된 버전입니다. Sida를 업데이트한 뒤 다시 하세요.");
            // Any other non-success status throws with the server's own reason.
            EnsureOk(response);
            using JsonDocument document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            JsonElement hello = document.RootElement;
            // A reply without "ok", or with ok false, counts as not Sida. "ok" must be a JSON
            // boolean, or GetBoolean throws.
            if (!hello.TryGetProperty("ok", out JsonElement isSida) || !isSida.GetBoolean())
                return null;
            // Any mismatch throws, whether Sida is older or newer; "schema" must be present.
            if (hello.GetProperty("schema").GetInt32() != Schema)
                throw new SidaException(
                    $"이 플러그인은 스냅샷 형식 {Schema}을 보내는데 Sida는 " +
                    $"{hello.GetProperty("schema").GetInt32()}을 읽습니다. 둘 중 하나를 업데이트하세요.");

            List<Meaning> meanings = new();
            // Each meaning needs code, word and built; a missing property throws
            // KeyNotFoundException.
            foreach (JsonElement meaning in hello.GetProperty("meanings").EnumerateArray())
                meanings.Add(new Meaning(
                    meaning.GetProperty("code").GetString() ?? "",
                    meaning.GetProperty("word").GetString() ?? "",
                    meaning.GetProperty("built").GetBoolean()));
            return meanings;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    /// <summary>The <em>.3dm</em> export of a project's board.</summary>
    public byte[] Export3dm(string project)
    {
        using HttpResponseMessage response = Sent(() =>
            Http.GetAsync(BaseUrl + "/api/projects/" + Uri.EscapeDataString(project) + "/board/export?format=3dm")
                .GetAwaiter().GetResult());
        // Checked before reading, so an error body is never returned as a file.
        EnsureOk(response);
        return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Push this document into Sida: snapshot forward with PNGs of the views, back the
    /// readable figures.
    /// </summary>
    public FigureLines Push(string project, Dictionary<string, object?> snapshot, IReadOnlyDictionary<string, byte[]> views)
    {
        using MultipartFormDataContent form = new();

        ByteArrayContent document = new(JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions));
        document.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        form.Add(document, "snapshot", "snapshot.json");

        // One "views" part per view; the dictionary key becomes that part's file name.
        foreach ((string viewPath, byte[] png) in views)
        {
            ByteArrayContent image = new(png);
            image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            form.Add(image, "views", viewPath);
        }

        using HttpResponseMessage response = Sent(() =>
            Http.PostAsync(BaseUrl + "/api/projects/" + Uri.EscapeDataString(project) + "/rhino/snapshots", form).GetAwaiter().GetResult());
        EnsureOk(response);

        using JsonDocument answer = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        JsonElement root = answer.RootElement;
        // The answer must carry figures.lines and snapshot.id; either missing throws.
        return new FigureLines(Lines(root.GetProperty("figures")), root.GetProperty("snapshot").GetProperty("id").GetString()!);
    }

    /// <summary>What a snapshot holds worth drawing back into Rhino: kind, title, whether it is ready, and why not.</summary>
    public IReadOnlyList<(string Kind, string Title, bool Ready, string Reason)> Diagrams(string project, string snapshotId)
    {
        using JsonDocument answer = GetJson($"/api/projects/{Uri.EscapeDataString(project)}/rhino/snapshots/{Uri.EscapeDataString(snapshotId)}/diagrams");
        List<(string, string, bool, string)> diagrams = new();
        foreach (JsonElement diagram in answer.RootElement.GetProperty("diagrams").EnumerateArray())
            diagrams.Add((diagram.GetProperty("kind").GetString() ?? "",
                          diagram.GetProperty("title").GetString() ?? "",
                          diagram.GetProperty("ready").GetBoolean(),
                          diagram.GetProperty("reason").GetString() ?? ""));
        return diagrams;
    }

    /// <summary>One kind's geometry, current as of the snapshot — what the plugin draws from.</summary>
    public JsonDocument Drawing(string project, string snapshotId, string kind) =>
        GetJson($"/api/projects/{Uri.EscapeDataString(project)}/rhino/snapshots/{Uri.EscapeDataString(snapshotId)}/diagrams/{Uri.EscapeDataString(kind)}");

    /// <summary>The landscape Sida returns for a drawn region of a snapshot.</summary>
    public JsonDocument Landscape(string project, string snapshotId, IReadOnlyList<double[]> region, string? style, int? seed, IReadOnlyDictionary<string, object?>? tune = null)
    {
        // Style is always sent, as null when not given. Seed and tune are sent only when supplied,
        // so the server's defaults apply otherwise.
        Dictionary<string, object?> body = new() { ["snapshot"] = snapshotId, ["region"] = region, ["style"] = style };
        if (seed is not null) body["seed"] = seed;
        if (tune is not null) body["tune"] = tune;

        StringContent content = new(JsonSerializer.Serialize(body, JsonOptions), System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = Sent(() =>
            Http.PostAsync(BaseUrl + "/api/projects/" + Uri.EscapeDataString(project) + "/landscape/rhino", content)
                .GetAwaiter().GetResult());
        EnsureOk(response);
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// What the server has queued past a cursor, and where the next question starts.
    /// </summary>
    public JsonDocument Pending(string doc, long after)
    {
        using HttpResponseMessage response = Quick.GetAsync($"{BaseUrl}/api/rhino/commands?doc={Uri.EscapeDataString(doc)}&after={after}").GetAwaiter().GetResult();
        // Pending, Report and View use Quick without Sent, so a dropped connection or timeout
        // reaches the caller as HttpRequestException or TaskCanceledException, not SidaException.
        EnsureOk(response);
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public void Report(Dictionary<string, object?> report)
    {
        StringContent content = new(JsonSerializer.Serialize(report, JsonOptions), System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = Quick.PostAsync(BaseUrl + "/api/rhino/live", content).GetAwaiter().GetResult();
        EnsureOk(response);
    }

    /// <summary>Attach one command's answer as an image of its view.</summary>
    public void View(string doc, long command, string title, byte[] png)
    {
        using MultipartFormDataContent form = new();
        ByteArrayContent image = new(png);
        image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        form.Add(image, "view", "view.png");

        string url = $"{BaseUrl}/api/rhino/live/view?doc={Uri.EscapeDataString(doc)}&command={command}&title={Uri.EscapeDataString(title)}";
        using HttpResponseMessage response = Quick.PostAsync(url, form).GetAwaiter().GetResult();
        EnsureOk(response);
    }

    /// <summary>
    /// Requires a "lines" array; a null entry becomes "".
    /// </summary>
    private static IReadOnlyList<string> Lines(JsonElement figures)
    {
        List<string> lines = new();
        foreach (JsonElement line in figures.GetProperty("lines").EnumerateArray())
            lines.Add(line.GetString() ?? "");
        return lines;
    }

    private JsonDocument GetJson(string path)
    {
        using HttpResponseMessage response = Sent(() => Http.GetAsync(BaseUrl + path).GetAwaiter().GetResult());
        EnsureOk(response);
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Send, and turn "Sida stopped answering" into words the person it reaches can
    /// act on. The raw client error would name a localhost port instead.
    /// </summary>
    private static HttpResponseMessage Sent(Func<HttpResponseMessage> send)
    {
        try
        {
            // Only the send is wrapped; EnsureOk runs outside, so a refusal keeps its own message.
            return send();
        }
        catch (HttpRequestException)
        {
            throw new SidaException(
                "Sida 앱과 연결이 끊겼습니다. Sida가 켜져 있는지 확인한 뒤 다시 하세요.");
        }
        catch (TaskCanceledException)
        {
            throw new SidaException(
                "Sida가 너무 오래 대답하지 않습니다. Sida 창을 확인한 뒤 다시 하세요.");
        }
    }

    private static void EnsureOk(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // The body is read before deciding on the message, since the refusal's reason lives there.
        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Sida answers in `{"detail": "…"}`; say what it said rather than the HTTP plumbing.
        string reason = body;
        try
        {
            using JsonDocument error = JsonDocument.Parse(body);
            if (error.RootElement.TryGetProperty("detail", out JsonElement detail) &&
                detail.ValueKind == JsonValueKind.String)
                reason = detail.GetString() ?? body;
        }
        catch (JsonException)
        {
            // Not JSON — fall through with the raw body.
        }
        // For example, a 409 with {"detail":"x"} yields a message ending "(409): x"; a non-JSON
        // body is quoted whole.
        throw new SidaException($"Sida가 거부했습니다 ({(int)response.StatusCode}): {reason}");
    }

    /// <summary>
    /// Two static clients reused across all instances: Http (300 s) for exports, pushes, diagrams
    /// and landscapes; Quick (8 s) for hello, polling and live reports.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(300) };
    private static readonly HttpClient Quick = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>
/// A failure worth saying out loud — one whose message is already Korean and already
/// actionable, unlike the <see cref="HttpRequestException"/> it may stand for.
/// </summary>
public sealed class SidaException : Exception
{
    public SidaException(string message) : base(message)
    {
    }
}
