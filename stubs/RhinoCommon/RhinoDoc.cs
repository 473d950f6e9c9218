// Stand-in for RhinoCommon's RhinoDoc and RhinoApp (the Rhino host's document and application).
// A plain stand-in: one Rhino3dm File3dm per document, kept in memory; files are Rhino3dm's.
using System.Collections.Concurrent;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino;

public sealed class DocumentSaveEventArgs : EventArgs
{
    public uint DocumentSerialNumber { get; init; }
    public bool ExportSelected { get; init; }
}

public sealed class RhinoDoc
{
    private static readonly List<RhinoDoc> Docs = new();
    private static uint _serials;
    private uint _undo;

    internal File3dm File { get; }
    public static RhinoDoc? ActiveDoc { get; private set; }
    public uint RuntimeSerialNumber { get; } = ++_serials;
    /// <summary>The path the document was opened from or saved to; null while it is new.</summary>
    public string? Path { get; private set; }
    public string? Name => Path is null ? null : System.IO.Path.GetFileName(Path);

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public File3dmStringTable Strings => File.Strings;
    public MaterialTable Materials { get; }
    public HatchPatternTable HatchPatterns { get; }
    public LinetypeTable Linetypes { get; }
    public DimStyleTable DimStyles { get; }
    public GroupTable Groups { get; }
    public NamedViewTable NamedViews { get; }
    public ViewTable Views { get; }

    public UnitSystem ModelUnitSystem
    {
        get => File.Settings.ModelUnitSystem;
        set { File.Settings.ModelUnitSystem = value; DocumentPropertiesChanged?.Invoke(this, EventArgs.Empty); }
    }

    public double ModelAbsoluteTolerance => File.Settings.ModelAbsoluteTolerance > 0 ? File.Settings.ModelAbsoluteTolerance : 0.001;

    private RhinoDoc(File3dm file, string? path)
    {
        File = file;
        Path = path;
        if (File.AllLayers.Count == 0) File.AllLayers.AddLayer("Default", System.Drawing.Color.Black);
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Materials = new MaterialTable(this);
        HatchPatterns = new HatchPatternTable(this);
        Linetypes = new LinetypeTable(this);
        DimStyles = new DimStyleTable(this);
        Groups = new GroupTable(this);
        NamedViews = new NamedViewTable(this);
        Views = new ViewTable(this);
        Docs.Add(this);
        ActiveDoc = this;
    }

    /// <summary>A new, empty document (in metres unless the units are set after).</summary>
    public static RhinoDoc Create(string? modelTemplateFileName)
    {
        var file = new File3dm();
        file.Settings.ModelUnitSystem = UnitSystem.Meters;
        file.Settings.ModelAbsoluteTolerance = 0.001;
        var doc = new RhinoDoc(file, null);
        NewDocument?.Invoke(doc, EventArgs.Empty);
        ActiveDocumentChanged?.Invoke(doc, EventArgs.Empty);
        return doc;
    }

    public static RhinoDoc? Open(string filePath, out bool wasAlreadyOpen)
    {
        wasAlreadyOpen = false;
        File3dm? file = File3dm.Read(filePath);
        if (file is null) return null;
        var doc = new RhinoDoc(file, System.IO.Path.GetFullPath(filePath));
        EndOpenDocument?.Invoke(doc, EventArgs.Empty);
        ActiveDocumentChanged?.Invoke(doc, EventArgs.Empty);
        return doc;
    }

    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber)
        => Docs.FirstOrDefault(doc => doc.RuntimeSerialNumber == serialNumber);

    /// <summary>Writes the document as a .3dm and raises EndSaveDocument.</summary>
    public bool SaveAs(string path)
    {
        if (!File.Write(path, 8)) return false;
        Path = System.IO.Path.GetFullPath(path);
        EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs { DocumentSerialNumber = RuntimeSerialNumber });
        return true;
    }

    /// <summary>Undo records are numbered; the stand-in keeps no undo history.</summary>
    public uint BeginUndoRecord(string description) => ++_undo;
    public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber == _undo;

    internal void Raise(EventHandler? handler) => handler?.Invoke(this, EventArgs.Empty);

    public static event EventHandler? AddRhinoObject;
    public static event EventHandler? DeleteRhinoObject;
    public static event EventHandler? UndeleteRhinoObject;
    public static event EventHandler? ReplaceRhinoObject;
    public static event EventHandler? ModifyObjectAttributes;
    public static event EventHandler? LayerTableEvent;
    public static event EventHandler? DocumentPropertiesChanged;
    public static event EventHandler? SelectObjects;
    public static event EventHandler? DeselectObjects;
    public static event EventHandler? DeselectAllObjects;
    public static event EventHandler? EndOpenDocument;
    public static event EventHandler? NewDocument;
    public static event EventHandler? ActiveDocumentChanged;
    public static event EventHandler<DocumentSaveEventArgs>? EndSaveDocument;

    internal void Added() => Raise(AddRhinoObject);
    internal void Deleted() => Raise(DeleteRhinoObject);
    internal void Modified() => Raise(ModifyObjectAttributes);
    internal void LayersChanged() => Raise(LayerTableEvent);
    internal void Selected(bool on) => Raise(on ? SelectObjects : DeselectObjects);
    internal void DeselectedAll() => Raise(DeselectAllObjects);
}

/// <summary>Stand-in for RhinoApp: the command line is standard output; the main loop is the host's.</summary>
public static class RhinoApp
{
    private static readonly ConcurrentQueue<Action> Queued = new();

    public static Version Version { get; } = new(8, 0);

    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>Queues work for the host's main loop.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args) => Queued.Enqueue(() => method.DynamicInvoke(args));

    /// <summary>Host side: runs what was queued so far, on the calling (main) thread.</summary>
    public static void RunQueued()
    {
        for (int n = Queued.Count; n > 0 && Queued.TryDequeue(out Action? work); n--) work();
    }

    /// <summary>Runs a registered command by its English name, with or without a leading '_'.</summary>
    public static bool RunScript(string script, bool echo)
    {
        var name = script.Trim().TrimStart('_', '-');
        Command? command = Command.Find(name);
        if (command is null)
        {
            WriteLine($"Unknown command: {name}");
            return false;
        }
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        return doc is not null && command.Run(doc) == Result.Success;
    }
}
