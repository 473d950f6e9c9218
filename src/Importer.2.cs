using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

// What comes back from Sida into the live document, one file at a time.

namespace SidaRhino;

/// <summary>
/// Brings Sida's 3dm into the live document: what an import brings never
/// piles up — the old imported geometry goes off first. A tagged object the
/// client has changed since the last import is the client's own change and
/// stays, untagged, with its old id kept as <see cref="FromKey"/>.
/// </summary>
public static class Importer
{
    /// <summary>Sida's layer, parent of the whole import.</summary>
    public const string ParentLayer = "Sida";

    /// <summary>User text on each object: the stable id of the piece.</summary>
    public const string IdKey = "sida.id";

    /// <summary>User text: the id the object carried before the client changed it.</summary>
    public const string FromKey = "sida.from";

    /// <summary>User text: what the object looked like when it was imported — a check, not an ID.</summary>
    public const string StampKey = "sida.stamp";

    /// <summary>File-level mark: the layers keep their own places.</summary>
    public const string LayersKey = "sida.layers";

    /// <summary>Objects that outlived the last import because the client had changed them.</summary>
    public static int KeptLast { get; private set; }

    /// <summary>Whether the last import returned into its own layers.</summary>
    public static bool OwnLayersLast { get; private set; }

    /// <summary>
    /// The line said back to the client about one import: the count, the note
    /// on objects the client had changed, and the landing place — their own
    /// layers, or the Sida parent layer.
    /// </summary>
    public static string Said(int count)
    {
        string kept = KeptLast > 0 ? $" 전에 가져온 뒤 고친 개체 {KeptLast}개는 그대로 두었습니다." : "";
        string where = OwnLayersLast ? "내 파일의 레이어 자리에" : $"레이어 {ParentLayer}";
        return $"제도판을 가져왔습니다 (개체 {count}개, {where}).{kept}";
    }

    /// <summary>
    /// Reads an incoming Sida 3dm from memory and brings its geometry into the live
    /// document. Returns the number of objects added. Throws <see cref="SidaException"/>
    /// if the bytes are not a readable 3dm.
    ///
    /// The bytes are copied to a temp file first because <see cref="File3dm.Read(string)"/>
    /// takes a path.
    /// </summary>
    public static int Import(RhinoDoc doc, byte[] bytes)
    {
        string path = Path.Combine(Path.GetTempPath(), $"sida-{Guid.NewGuid():N}.3dm");
        File.WriteAllBytes(path, bytes);
        try
        {
            using File3dm file = File3dm.Read(path)
                ?? throw new SidaException("Sida가 보낸 3dm 파일을 읽지 못했습니다.");
            return Import(doc, file);
        }
        finally
        {
            // Only an IOException is swallowed. Any other failure to delete still propagates from
            // the finally block.
            try { File.Delete(path); } catch (IOException) { } // a leftover temp file is no error
        }
    }

    /// <summary>
    /// Places a File3dm's geometry into the live document, replacing the old
    /// import. A tagged object whose stored stamp does not match its geometry
    /// now was changed by the client since the last import: its id moves to
    /// <see cref="FromKey"/>, its tags are removed, it is counted for the
    /// return line and kept. Every other tagged object is removed. Returns the
    /// number of objects added.
    /// </summary>
    private static int Import(RhinoDoc doc, File3dm file)
    {
        // The sent coordinates are in meters; the receiving document may be in
        // any unit, so the received geometry is scaled here.
        double afterUnit = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        // The scale is about the world origin, so positions are scaled along with sizes, not only
        // the objects' dimensions.
        var unitScale = Transform.Scale(Point3d.Origin, afterUnit);

        // What Sida left before: untouched since (stamp still true) goes off,
        // changed since stays.
        var leaving = new List<RhinoObject>();
        var edited = new List<RhinoObject>();
        foreach (var o in doc.Objects)
        {
            if (string.IsNullOrEmpty(o.Attributes.GetUserString(IdKey))) continue;
            string marked = o.Attributes.GetUserString(StampKey) ?? "";
            // An object without a stamp lands in the list that is deleted. Only a stamp that is
            // present and differs from the current bounds marks a client change that is kept.
            if (marked != "" && marked != Stamp(o.Geometry)) edited.Add(o);
            else leaving.Add(o);
        }
        // The changed objects lose their tags and keep the old id.
        foreach (var o in edited)
        {
            // Only the id is kept. An object kept a second time has its earlier FromKey
            // overwritten with this id.
            o.Attributes.SetUserString(FromKey, o.Attributes.GetUserString(IdKey)!);
            o.Attributes.DeleteUserString(IdKey);
            o.Attributes.DeleteUserString(StampKey);
            o.CommitChanges();
        }
        // What Sida itself left untouched goes off.
        foreach (var o in leaving)
            doc.Objects.Delete(o, true);
        KeptLast = edited.Count;

        // The file's layer tree is mirrored in full. A "sida.layers" = "own"
        // mark on the file puts the layers at their own places; otherwise they
        // go under the Sida parent layer.
        bool own = file.Strings.GetValue(LayersKey) == "own";
        OwnLayersLast = own;
        string prefix = own ? "" : $"{ParentLayer}::";
        // With "own" layers this is the current layer, which is the fallback for objects whose
        // layer is not mapped. Otherwise the Sida parent layer is the fallback.
        int current = doc.Layers.CurrentLayerIndex;
        Guid parentId = Guid.Empty;
        if (!own)
        {
            current = doc.Layers.FindByFullPath(ParentLayer, -1);
            if (current < 0)
            {
                Layer parent = new() { Name = ParentLayer };
                current = doc.Layers.Add(parent);
            }
            parentId = doc.Layers.FindIndex(current).Id;
        }

        var byId = new Dictionary<Guid, Rhino.DocObjects.Layer>();
        foreach (var l in file.AllLayers) byId[l.Id] = l;
        var map = new Dictionary<int, int>();
        foreach (var layer in file.AllLayers)
        {
            // Existing layers are matched by full path, so an import reuses the layers of an
            // earlier one. The colour and visibility of a reused layer are left as they are.
            string full = prefix + FullPathOf(byId, layer);
            int index = doc.Layers.FindByFullPath(full, -1);
            if (index < 0)
            {
                var under = parentId;
                // The parent is found by its path in the document. When the parent has not been
                // added yet, the layer is placed under the Sida parent, or at the top level with
                // "own" layers.
                if (layer.ParentLayerId != Guid.Empty && byId.TryGetValue(layer.ParentLayerId, out var by))
                {
                    int there = doc.Layers.FindByFullPath(prefix + FullPathOf(byId, by), -1);
                    if (there >= 0) under = doc.Layers.FindIndex(there).Id;
                }
                Layer next = new() { Name = layer.Name, ParentLayerId = under, Color = layer.Color, IsVisible = layer.IsVisible };
                index = doc.Layers.Add(next);
            }
            map[layer.Index] = index;
        }

        // Each geometry is given its own layer and object values.
        int sent = 0;
        var returnKinds = new Dictionary<int, HashSet<string>>(); // sida.kind per layer
        foreach (var o in file.Objects)
        {
            var g = o.Geometry?.Duplicate();
            if (g is null) continue;
            g.Transform(unitScale);

            var orn = new ObjectAttributes()
            {
                LayerIndex = map.TryGetValue(o.Attributes.LayerIndex, out int there) ? there : current,
                Name = o.Attributes.Name
            };
            var strings = o.Attributes.GetUserStrings();
            foreach (string k in strings.AllKeys)
                if (k is not null) orn.SetUserString(k, strings[k]);
            // Stamp after the scaling: the stamp is of the geometry as it
            // lies in this document.
            if (!string.IsNullOrEmpty(orn.GetUserString(IdKey)))
                orn.SetUserString(StampKey, Stamp(g));
            // An object that fails to add is still counted below for its layer's kind.
            if (doc.Objects.Add(g, orn) != Guid.Empty) sent++;

            if (!returnKinds.TryGetValue(orn.LayerIndex, out var kinds))
                returnKinds[orn.LayerIndex] = kinds = [];
            // Objects without a kind are counted as "", so a layer mixing tagged and untagged
            // objects has two kinds and is given no meaning.
            kinds.Add(orn.GetUserString("sida.kind") ?? "");

            // The origin marker carries the site and the project: the site is
            // kept in the document, the old origin entry dropped, and the
            // project taken over.
            if (orn.GetUserString("sida.kind") == "origin")
            {
                doc.Strings.SetString("sida.site", orn.GetUserString("sida.site") ?? "");
                // When several origin markers arrive, the last one read sets the site.
                doc.Strings.Delete("sida.origin");
                string? project = orn.GetUserString("sida.project");
                if (!string.IsNullOrEmpty(project))
                    Meanings.SetProject(doc, project!);
            }
        }

        // A layer without a meaning whose geometry all carries one sida.kind
        // takes the meaning of that kind.
        foreach (var (index, kinds) in returnKinds)
        {
            var layer = doc.Layers.FindIndex(index);
            // Only a layer whose objects all share one kind takes a meaning. An existing meaning
            // is never overwritten.
            if (layer is null || kinds.Count != 1) continue;
            if (!string.IsNullOrEmpty(Meanings.MeaningOf(layer))) continue;
            if (MeaningOfKind.TryGetValue(kinds.First(), out var meaning))
                Meanings.Set(doc, index, meaning, Meanings.FloorHeightOf(layer));
        }

        doc.Views.Redraw();
        return sent;
    }

    /// <summary>What an object looked like when it was imported: its bounds,
    /// rounded to three decimals; empty for geometry without valid bounds.</summary>
    internal static string Stamp(GeometryBase geometry)
    {
        string s(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        // Accurate bounds are used, and the stamp is compared against the same calculation on the
        // next import.
        var box = geometry.GetBoundingBox(true);
        return box.IsValid
            ? s(box.Min.X) + "," + s(box.Min.Y) + "," + s(box.Min.Z) + ","
              + s(box.Max.X) + "," + s(box.Max.Y) + "," + s(box.Max.Z)
            : "";
    }

    /// <summary>
    /// What an imported layer means when it has no meaning yet, by the
    /// sida.kind of what it carries.
    /// </summary>
    private static readonly Dictionary<string, string> MeaningOfKind = new()
    {
        ["context"] = "surroundings", ["site"] = "site",
        ["origin"] = "ignore", ["tracing"] = "ignore",
    };

    /// <summary>
    /// Walks a layer's ParentLayerId chain back to its root, building the full
    /// "a::b::c" path that Rhino uses for FindByFullPath lookups.
    /// </summary>
    private static string FullPathOf(Dictionary<Guid, Rhino.DocObjects.Layer> byId, Rhino.DocObjects.Layer layer)
    {
        string name = layer.Name;
        var top = layer;
        // The walk stops at the first parent that is not among the file's layers, so the path
        // starts there.
        while (top.ParentLayerId != Guid.Empty && byId.TryGetValue(top.ParentLayerId, out var up))
        {
            name = up.Name + "::" + name;
            top = up;
        }
        return name;
    }
}
