/*
 * Talks to a local Sida app over HTTP from synchronous code, blocking on each async call with
 * GetAwaiter().GetResult(). The base address is resolved on every request through BaseUrl: an
 * explicit constructor argument or SIDA_URL first, then the url in the user's Sida/server.json,
 * then the default loopback port. Two shared HttpClients split the traffic: Hello, Pending, Report
 * and View use the 8-second Quick client, while export, push, diagrams and landscape go through
 * Sent on the 300-second Http client. Every non-success response passes through EnsureOk, so
 * callers catch one exception type, SidaException, whose text is meant for a person.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace SidaRhino;

/// <summary>
/// Sida 앱과 말하는 창구입니다. 라이노 연결은 /api/rhino/* 한 묶음에 닿고,
/// 도면과 스냅샷은 프로젝트 경로에서 옵니다.
/// Sida 앱이 꺼져 있으면 예외의 스택 트레이스가 아니라 사람에게 할 말로 알립니다.
/// </summary>
public sealed class SidaClient
{
    public const string DefaultBaseUrl = "http://127.0.0.1:8765";
    public const int Schema = 1;               // 이 플러그인이 보내는 스냅샷 형식. Sida가 다른 형식을 읽으면 Hello가 멈춥니다.

    private readonly string? _fixedBaseUrl;

    public SidaClient(string? baseUrl = null)
    {
        _fixedBaseUrl = (baseUrl ?? Environment.GetEnvironmentVariable("SIDA_URL"))?.TrimEnd('/');
    }

    /// <summary>
    /// This is evaluated on each access, so without a fixed address every request re-reads
    /// server.json. If Sida restarts on a new port, the next call picks it up without a new client.
    /// </summary>
    public string BaseUrl => _fixedBaseUrl ?? ServerFileUrl() ?? DefaultBaseUrl;

    internal static string ServerFilePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Sida", "server.json");

    // Sida가 지금 어느 주소에 붙어 있는지는 Sida가 적어 둔 파일에서 읽습니다.
    // 127.0.0.1이 아닌 주소는 받지 않습니다.
    internal static string? ServerFileUrl(string? path = null)
    {
        // Only an unreadable or missing file or malformed JSON is turned into null. Any other
        // exception type still propagates to the caller.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path ?? ServerFilePath()));
            var root = doc.RootElement;
            if (!root.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String) return null;
            var value = url.GetString() ?? "";
            return value.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) ? value.TrimEnd('/') : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>켜져 있으면 화살표 목록. 답이 없으면 null — 연결되지 않음은 예외가 아니라 사람에게 말할 상태입니다.</summary>
    public IReadOnlyList<Meaning>? Hello()
    {
        try
        {
            // A refused connection or the 8-second timeout lands in the catch clauses at the end
            // and returns null instead of throwing.
            using var response = Quick.GetAsync(BaseUrl + "/api/rhino/hello").GetAwaiter().GetResult();
            // The 404 check runs before EnsureOk so that a Sida without the rhino endpoints gets
            // the update message rather than a generic refusal.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new SidaException("켜져 있는 Sida가 라이노 연결보다 오래된 버전입니다. Sida를 업데이트한 뒤 다시 하세요.");
            EnsureOk(response);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing or false "ok" counts as not connected, giving null rather than an error.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return null;
            // 스냅샷 형식이 맞지 않으면 보내기도 가져오기도 결국 실패합니다.
            // 연결은 되지만 쓸 수 없으니, 여기서 말합니다.
            var schema = root.GetProperty("schema").GetInt32();
            // The SidaException is not caught by the clauses below. A format mismatch therefore
            // reaches the caller, while an unreachable Sida only returns null.
            if (schema != Schema) throw new SidaException($"이 플러그인은 스냅샷 형식 {Schema}을 보내는데 Sida는 {schema}을 읽습니다. 둘 중 하나를 업데이트하세요.");
            var list = new List<Meaning>();
            foreach (var m in root.GetProperty("meanings").EnumerateArray())
                list.Add(new Meaning(m.GetProperty("code").GetString() ?? "", m.GetProperty("word").GetString() ?? "", m.GetProperty("built").GetBoolean()));
            return list;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    public byte[] Export3dm(string project)
    {
        // The project name is escaped so that spaces or slashes stay inside one path segment. The
        // raw body bytes are returned unchanged.
        using var response = Sent(() => Http.GetAsync(BaseUrl + $"/api/projects/{Uri.EscapeDataString(project)}/board/export?format=3dm").GetAwaiter().GetResult());
        EnsureOk(response);
        return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }

    public FigureLines Push(string project, Dictionary<string, object?> snapshot, IReadOnlyDictionary<string, byte[]> views)
    {
        // The snapshot is serialized once into a part named "snapshot". Each view becomes a PNG
        // part under the shared field "views", with its dictionary key as the file name.
        using var form = new MultipartFormDataContent();
        var json = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions));
        json.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        form.Add(json, "snapshot", "snapshot.json");
        foreach (var view in views)
        {
            var name = view.Key;
            var bytes = view.Value;
            var part = new ByteArrayContent(bytes);
            part.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(part, "views", name); // 이름 그대로 views에 남습니다
        }
        using var response = Sent(() => Http.PostAsync(BaseUrl + $"/api/projects/{Uri.EscapeDataString(project)}/rhino/snapshots", form).GetAwaiter().GetResult());
        EnsureOk(response);
        using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        // The snapshot id read here is the value that Diagrams, Drawing and Landscape later take
        // as snapshotId.
        return new FigureLines(Lines(doc.RootElement.GetProperty("figures")), doc.RootElement.GetProperty("snapshot").GetProperty("id").GetString()!);
    }

    // 스냅샷 하나에 딸린 도면 목록과 도면 하나.
    public IReadOnlyList<(string Kind, string Title, bool Ready, string Reason)> Diagrams(string project, string snapshotId)
    {
        using var doc = GetJson($"/api/projects/{Uri.EscapeDataString(project)}/rhino/snapshots/{Uri.EscapeDataString(snapshotId)}/diagrams");
        var list = new List<(string, string, bool, string)>();
        foreach (var d in doc.RootElement.GetProperty("diagrams").EnumerateArray())
            list.Add((d.GetProperty("kind").GetString() ?? "", d.GetProperty("title").GetString() ?? "",
                      d.GetProperty("ready").GetBoolean(), d.GetProperty("reason").GetString() ?? ""));
        return list;
    }

    /// <summary>
    /// The returned JsonDocument belongs to the caller, who must dispose it.
    /// </summary>
    public JsonDocument Drawing(string project, string snapshotId, string kind)
        => GetJson($"/api/projects/{Uri.EscapeDataString(project)}/rhino/snapshots/{Uri.EscapeDataString(snapshotId)}/diagrams/{Uri.EscapeDataString(kind)}");

    public JsonDocument Landscape(string project, string snapshotId, IReadOnlyList<double[]> region, string style, int? seed,
        IReadOnlyDictionary<string, object?>? tune = null)
    {
        // seed and tune are added only when given, so the body omits those keys instead of sending
        // null.
        var payload = new Dictionary<string, object?> { ["snapshot"] = snapshotId, ["region"] = region, ["style"] = style };
        if (seed is not null) payload["seed"] = seed;
        if (tune is not null) payload["tune"] = tune;
        var content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");
        using var response = Sent(() => Http.PostAsync(BaseUrl + $"/api/projects/{Uri.EscapeDataString(project)}/landscape/rhino", content).GetAwaiter().GetResult());
        EnsureOk(response);
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public JsonDocument Pending(string doc, long after)
    {
        // Uses the short client, since this call is polled. The parsed body is returned for the
        // caller to dispose.
        using var response = Quick.GetAsync($"{BaseUrl}/api/rhino/commands?doc={Uri.EscapeDataString(doc)}&after={after}").GetAwaiter().GetResult();
        EnsureOk(response);
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public void Report(Dictionary<string, object?> report)
    {
        using var content = new StringContent(JsonSerializer.Serialize(report, JsonOptions), Encoding.UTF8, "application/json");
        using var response = Quick.PostAsync(BaseUrl + "/api/rhino/live", content).GetAwaiter().GetResult();
        EnsureOk(response);
    }

    public void View(string doc, long command, string title, byte[] png)
    {
        using var form = new MultipartFormDataContent();
        var part = new ByteArrayContent(png);
        part.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(part, "view", "view.png");
        var url = $"{BaseUrl}/api/rhino/live/view?doc={Uri.EscapeDataString(doc)}&command={command}&title={Uri.EscapeDataString(title)}";
        using var response = Quick.PostAsync(url, form).GetAwaiter().GetResult();
        EnsureOk(response);
    }

    /// <summary>
    /// Null entries become "", so the list count always equals the array length.
    /// </summary>
    private static IReadOnlyList<string> Lines(JsonElement figures)
    {
        var list = new List<string>();
        foreach (var line in figures.GetProperty("lines").EnumerateArray()) list.Add(line.GetString() ?? "");
        return list;
    }

    // 도면은 그리는 데 시간이 듭니다. 긴 시간 제한을 씁니다.
    private JsonDocument GetJson(string path)
    {
        // The response is disposed here. The parsed document, built from the text already read,
        // outlives it and goes to the caller.
        using var response = Sent(() => Http.GetAsync(BaseUrl + path).GetAwaiter().GetResult());
        EnsureOk(response);
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    // Sida가 꺼지는 순간이나 네트워크 장애가 낸 예외는 스택 트레이스가 아니라 사람에게 할 말입니다.
    private static HttpResponseMessage Sent(Func<HttpResponseMessage> send)
    {
        // Only the two transport exception types are translated. A SidaException or any other
        // exception raised inside send passes through unchanged.
        try { return send(); }
        catch (HttpRequestException) { throw new SidaException("Sida 앱과 연결이 끊겼습니다. Sida가 켜져 있는지 확인한 뒤 다시 하세요."); }
        catch (TaskCanceledException) { throw new SidaException("Sida가 너무 오래 대답하지 않습니다. Sida 창을 확인한 뒤 다시 하세요."); }
    }

    // 거절하는 몸은 {"detail": 사람이 읽는 말}이고 code/action이 붙을 때도 있습니다.
    // 단추를 누른 사람에게는 400이 아니라 Sida가 말한 이유를 보여 줍니다.
    private static void EnsureOk(HttpResponseMessage response)
    {
        // For example, a 400 with body {"detail":"no project"} becomes "Sida가 거부했습니다 (400): no
        // project". A body that is not JSON, or has no string detail, is quoted whole.
        if (response.IsSuccessStatusCode) return;
        var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        var reason = body;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                reason = detail.GetString() ?? body;
        }
        catch (JsonException) { }
        throw new SidaException($"Sida가 거부했습니다 ({(int)response.StatusCode}): {reason}");
    }

    // 보내기·가져오기·도면은 오래 걸리므로 긴 시간 제한을 겁니다.
    // 켜져 있는지 묻는 호출과 라이브 보고는 짧게 끊어 패널 타이머의 호출이 쌓이지 않게 합니다.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(300) };
    /// <summary>
    /// Both clients are static and shared by every SidaClient instance. No BaseAddress is set, so
    /// each call passes a full URL built from BaseUrl.
    /// </summary>
    private static readonly HttpClient Quick = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

/// <summary>
/// Holds only a message to show a person. It is thrown for refusals, version or format mismatches,
/// and lost or slow connections on the long calls.
/// </summary>
public sealed class SidaException : Exception
{
    public SidaException(string message) : base(message) { }
}
