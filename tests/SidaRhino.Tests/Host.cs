using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using SidaRhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SidaRhino.Tests;

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host>;

/// <summary>
/// Plays the Rhino program for the tests: the Sida stand-in on a free loopback port (SIDA_URL
/// points at it), the Eto stand-in, the plug-in's commands and the plug-in loaded, and the main
/// loop run by <see cref="Until"/>.
/// </summary>
public sealed class Host : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    private static readonly StringWriter Written = new();
    private Process? _sida;

    public string Data { get; } = Path.Combine(Path.GetTempPath(), $"sida-data-{Guid.NewGuid():N}");
    public string Url { get; }
    public LoadReturnCode Loaded { get; }
    public HttpClient Http { get; } = new();

    public Host()
    {
        Console.SetOut(TextWriter.Synchronized(Written));
        string source = Path.Combine(Root, "stubs/Sida/data");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(Data, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
        free.Stop();
        System.Environment.SetEnvironmentVariable("SIDA_URL", Url);
        StartSida();

        Eto.Platform.Initialize(new EtoPlatform());
        RhinoDoc.Create(null);
        foreach (Type type in typeof(SidaRhinoPlugIn).Assembly.GetExportedTypes().Where(t => !t.IsAbstract && typeof(Command).IsAssignableFrom(t)))
            Activator.CreateInstance(type);
        Loaded = new SidaRhinoPlugIn().Load();
        Until(() => LiveLink.Up);
    }

    public void StartSida()
    {
        _sida = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(Root, "stubs/Sida/bin/Debug/net10.0/Sida.dll")}\" --port {new Uri(Url).Port} --data \"{Data}\"")
            { UseShellExecute = false });
        Until(() =>
        {
            try { return Http.GetAsync(Url + "/api/rhino/hello").Result.IsSuccessStatusCode; }
            catch (AggregateException) { return false; }
        }, seconds: 60);
    }

    public void StopSida()
    {
        _sida?.Kill();
        _sida?.WaitForExit();
    }

    public void Dispose()
    {
        StopSida();
        Directory.Delete(Data, recursive: true);
    }

    /// <summary>What the plug-in has written to Rhino's command line so far.</summary>
    public static string Output => Written.ToString();

    /// <summary>Runs Rhino's main loop until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Rhino's main loop waited in vain.");
            RhinoApp.RunQueued();
            Thread.Sleep(50);
        }
    }

    /// <summary>What the plug-in writes while the action runs.</summary>
    public static string Said(Action action)
    {
        int from = Output.Length;
        action();
        return Output.Substring(from);
    }

    /// <summary>A new document of the given units; it becomes the active one.</summary>
    public static RhinoDoc Document(UnitSystem units = UnitSystem.Meters)
    {
        RhinoDoc doc = RhinoDoc.Create(null);
        doc.ModelUnitSystem = units;
        return doc;
    }

    /// <summary>A box given in metres, on the named layer (added when missing).</summary>
    public static Guid Box(RhinoDoc doc, string layer, double x, double y, double width, double depth, double height, string name = "box")
    {
        double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        int index = doc.Layers.FindByFullPath(layer, -1);
        if (index < 0) index = doc.Layers.Add(new Layer { Name = layer });
        var box = new Box(Plane.WorldXY, new Interval(x * scale, (x + width) * scale), new Interval(y * scale, (y + depth) * scale), new Interval(0, height * scale));
        return doc.Objects.Add(box.ToBrep(), new ObjectAttributes { LayerIndex = index, Name = name });
    }

    /// <summary>The Sida stand-in's answer to a GET, as JSON.</summary>
    public JsonElement Get(string path) => JsonDocument.Parse(Http.GetStringAsync(Url + path).Result).RootElement;

    /// <summary>Plays one of the panel's buttons: a command queued for this Rhino's document.</summary>
    public void Queue(string command)
        => Http.PostAsync($"{Url}/api/rhino/commands?doc={LiveLink.DocId}", new StringContent(command)).Result.EnsureSuccessStatusCode();

    /// <summary>The stand-in's latest report of this Rhino, once the condition holds for it.</summary>
    public JsonElement Report(Func<JsonElement, bool> condition)
    {
        JsonElement report = default;
        Until(() =>
        {
            try { report = Get($"/api/rhino/live?doc={LiveLink.DocId}"); }
            catch (AggregateException) { return false; }
            return condition(report);
        });
        return report;
    }
}
