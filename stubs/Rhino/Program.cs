// Stand-in for the Rhino program: opens a model (or a new document in metres), loads the plug-in
// built beside it (its commands, then the plug-in itself), and runs the main loop: work queued
// with RhinoApp.InvokeOnUiThread, and one typed command line at a time from standard input.
using System.Collections.Concurrent;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;

Eto.Platform.Initialize(new EtoPlatform());

string? model = args.FirstOrDefault();
RhinoDoc? doc = model is null ? RhinoDoc.Create(null) : RhinoDoc.Open(model, out _);
if (doc is null)
{
    Console.Error.WriteLine($"Rhino: cannot open {model}");
    return 1;
}

Assembly plugIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SidaRhino.dll"));
Type[] types = plugIn.GetExportedTypes().Where(t => !t.IsAbstract).ToArray();
foreach (Type type in types.Where(typeof(Command).IsAssignableFrom)) Activator.CreateInstance(type);
foreach (Type type in types.Where(typeof(PlugIn).IsAssignableFrom)) ((PlugIn)Activator.CreateInstance(type)).Load();

var typed = new BlockingCollection<string?>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;) typed.Add(line);
    typed.Add(null);
}) { IsBackground = true }.Start();

while (true)
{
    RhinoApp.RunQueued();
    if (!typed.TryTake(out string? line, 20)) continue;
    if (line is null) return 0;
    string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    switch (words[0].TrimStart('_').ToLowerInvariant())
    {
        case "exit":
            return 0;
        case "selname":
            string name = words.Length > 1 ? words[1] : "";
            int selected = doc.Objects.Where(o => o.Name == name).Sum(o => o.Select(true));
            RhinoApp.WriteLine($"{selected} object(s) added to selection.");
            break;
        case "selnone":
            doc.Objects.UnselectAll();
            break;
        case "save":
            string? path = words.Length > 1 ? words[1] : doc.Path;
            RhinoApp.WriteLine(path is not null && doc.SaveAs(path) ? $"Saved {path}" : "Save: name a file to save to.");
            break;
        default:
            RhinoApp.RunScript(words[0], echo: true);
            break;
    }
}
