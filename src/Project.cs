using Rhino;
using Rhino.DocObjects;

namespace SidaRhino;

/// <summary>
/// The reserved keys through which a <em>.3dm</em> joins a Sida project — named once, here.
/// </summary>
public static class Meanings
{
    // The project a document is tied to, and what a layer means.
    public const string ProjectKey = "sida.project";
    /// <summary>
    /// Reserved keys: renaming any of them orphans values already stored in saved documents.
    /// </summary>
    public const string MeaningKey = "sida.meaning";

    // How tall a storey of this meaning is, in metres.
    public const string FloorHeightKey = "sida.floor_height";

    // Whether this document's panel keeps the two ends in sync.
    public const string AutosyncKey = "sida.autosync";

    /// <summary>
    /// The project this document is tied to, or <c>null</c>.  An absent or a blank record
    /// both read as "not yet chosen", which is what every caller means by them.
    /// </summary>
    public static string? Project(RhinoDoc doc)
    {
        string? stored = doc.Strings.GetValue(ProjectKey);
        return string.IsNullOrWhiteSpace(stored) ? null : stored;
    }

    public static void SetProject(RhinoDoc doc, string name) => doc.Strings.SetString(ProjectKey, name);

    /// <summary>
    /// Whether this document's panel has switched itself on.  The switch is a liking, not a
    /// contract, so it lives in the document, which can be handed to a teammate with its tie.
    /// </summary>
    public static bool Autosync(RhinoDoc doc) => doc.Strings.GetValue(AutosyncKey) == "1";

    /// <summary>
    /// Off is written as an empty string, not a removed key; Autosync treats only "1" as on, so
    /// absent, blank or any other value reads as off.
    /// </summary>
    public static void SetAutosync(RhinoDoc doc, bool on) => doc.Strings.SetString(AutosyncKey, on ? "1" : "");

    /// <summary>
    /// Who this layer says it is, and how tall a storey of it is (<c>null</c> when the
    /// model doesn't say — or says something no ruler could measure by, which is the same
    /// unstated).
    /// </summary>
    public static string MeaningOf(Layer layer) => layer.GetUserString(MeaningKey) ?? "";

    public static double? FloorHeightOf(Layer layer)
    {
        string? stored = layer.GetUserString(FloorHeightKey);
        // Invariant culture matches how Set writes the value, so "2.5" reads back the same under
        // any locale. Zero, negatives, NaN and unparsable text all come back as null.
        return double.TryParse(
                   stored,
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out double height)
               && height > 0
            ? height
            : null;
    }

    /// <summary>
    /// Reflect the server's answer onto the layer it describes: a code word, and its storey
    /// height, or that height's absence.
    /// </summary>
    public static void Set(RhinoDoc doc, int layerIndex, string meaning, double? floorHeight)
    {
        Layer? layer = doc.Layers.FindIndex(layerIndex);
        // An index whose layer no longer exists is ignored without error.
        if (layer is null) return;

        // A null meaning is stored as "", which MeaningOf reads back as "" too.
        layer.SetUserString(MeaningKey, meaning ?? "");
        // "0.###" keeps at most three decimals: 3.14159 is stored as "3.142". A null height writes
        // "", which FloorHeightOf reads as null.
        layer.SetUserString(
            FloorHeightKey,
            floorHeight is null
                ? ""
                : floorHeight.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        // Modify commits the edited layer back into the document's layer table.
        doc.Layers.Modify(layer, layerIndex, quiet: true);
    }

    /// <summary>The codes the project's database has already learned — the ones with a word behind them.</summary>
    public static HashSet<string> Built(IEnumerable<Meaning> meanings) =>
        new(
            from meaning in meanings
            where meaning.Built
            select meaning.Code);

    /// <summary>Every living layer and what it says, for the server to look at.</summary>
    public static IReadOnlyList<(Layer Layer, string Meaning, double? FloorHeight)> All(RhinoDoc doc)
    {
        List<(Layer, string, double?)> all = new();
        foreach (Layer layer in doc.Layers)
        {
            // Deleted layers still appear in the table, so they are skipped here.
            if (layer.IsDeleted) continue;
            all.Add((layer, MeaningOf(layer), FloorHeightOf(layer)));
        }

        return all;
    }
}

/// <summary>One meaning the project's database also knows — code word, and whether a word is built.</summary>
public sealed record Meaning(string Code, string Word, bool Built);

/// <summary>What the server answers to a push: the readable lines, and the snapshot they came from.</summary>
public sealed record FigureLines(IReadOnlyList<string> Lines, string SnapshotId);
