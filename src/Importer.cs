using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace SidaRhino;

/// <summary>
/// Takes the web's document into the open Rhino document, keeping its own keys.
/// The document is in meters, and our document may be in anything
/// (milli, centi, feet, inches), so the import scales it.
/// </summary>
public static class Importer
{
    /// <summary>Our own layer tree, from the root.</summary>
    public const string ParentLayer = "Sida";

    /// <summary>Keys the imported objects carry:</summary>
    public const string IdKey = "sida.id";
    public const string FromKey = "sida.from";
    public const string StampKey = "sida.stamp";

    /// <summary>
    /// The key the 3dm's string table holds for the layer tree: "own" when each of the file's
    /// layers goes in under its own name, the Sida tree otherwise.
    /// </summary>
    public const string LayersKey = "sida.layers";

    /// <summary>
    /// Each import sets these and Said reads them, so the message describes the last import only.
    /// </summary>
    public static int KeptLast { get; private set; }
    public static bool OwnLayersLast { get; private set; }

    /// <summary>The layer meaning each object kind stands for.</summary>
    static readonly Dictionary<string, string> MeaningOfKind = new()
    {
        ["context"] = "surroundings",
        ["site"] = "site",
        ["origin"] = "ignore",
        ["tracing"] = "ignore",
    };

    /// <summary>The message after an import: how many objects came in, and how many edited ones were kept.</summary>
    public static string Said(int count)
    {
        var kept = KeptLast > 0 ? $" 전에 가져온 뒤 고친 개체 {KeptLast}개는 그대로 두었습니다." : "";
        var where = OwnLayersLast ? "내 파일의 레이어 자리에" : $"레이어 {ParentLayer}";
        return $"제도판을 가져왔습니다 (개체 {count}개, {where}).{kept}";
    }

    public static int Import(RhinoDoc doc, byte[] bytes)
    {
        // The session's 3dm is bytes; read it back through a temp file.
        var temp = Path.Combine(Path.GetTempPath(), $"sida-{Guid.NewGuid():N}.3dm");
        File.WriteAllBytes(temp, bytes);
        try
        {
            // The using declaration disposes the file at the end of the try block, before the
            // finally deletes the temp file.
            using var file = File3dm.Read(temp)
                ?? throw new SidaException("Sida가 보낸 3dm 파일을 읽지 못했습니다.");
            return Import(doc, file);
        }
        finally
        {
            // A temp file that cannot be deleted is left behind rather than failing the import.
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    static int Import(RhinoDoc doc, File3dm file)
    {
        // The web works in meters; our document may not.
        var factor = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        // Scaling about the origin moves positions as well as sizes.
        var fit = Transform.Scale(Point3d.Origin, factor);

        // Out with the old: ours, by id. But one that's moved off where the import put it is
        // your editing - it stays, and keeps the old id as its origin. Objects without a
        // stamp leave too.
        var leaving = new List<RhinoObject>();
        var edited = new List<RhinoObject>();
        foreach (var obj in doc.Objects)
        {
            if (string.IsNullOrEmpty(obj.Attributes.GetUserString(IdKey)))
            {
                continue;
            }
            var stamp = obj.Attributes.GetUserString(StampKey);
            // An object carrying an id but an empty stamp goes to the delete list. Only a stamp
            // that is present and differs marks the object as edited.
            if (!string.IsNullOrEmpty(stamp) && stamp != Stamp(obj.Geometry))
            {
                edited.Add(obj);
            }
            else
            {
                leaving.Add(obj);
            }
        }
        foreach (var obj in edited)
        {
            obj.Attributes.SetUserString(FromKey, obj.Attributes.GetUserString(IdKey));
            // Dropping the id and stamp keeps the next import from deleting or re-checking this
            // object. The old id survives only under FromKey.
            obj.Attributes.DeleteUserString(IdKey);
            obj.Attributes.DeleteUserString(StampKey);
            obj.CommitChanges();
        }
        foreach (var obj in leaving)
        {
            doc.Objects.Delete(obj, true);
        }
        KeptLast = edited.Count;

        // The file says which tree its layers go under: their own names, or the Sida tree.
        var own = file.Strings.GetValue(LayersKey) == "own";
        OwnLayersLast = own;
        var prefix = own ? "" : ParentLayer + "::";

        // With the file's own layers, an object whose layer index is not among the file's layers
        // lands on the user's current layer.
        var current = doc.Layers.CurrentLayerIndex;
        var parent = Guid.Empty;
        if (!own)
        {
            current = doc.Layers.FindByFullPath(ParentLayer, -1);
            if (current < 0)
            {
                current = doc.Layers.Add(new Layer { Name = ParentLayer });
            }
            parent = doc.Layers.FindIndex(current).Id;
        }

        // Their own tree (the model's layers are in the file): copy its structure,
        // colors and visibility into our doc.
        var byId = new Dictionary<Guid, Layer>();
        foreach (var layer in file.AllLayers)
        {
            byId[layer.Id] = layer;
        }
        var made = new Dictionary<int, int>();
        foreach (var layer in file.AllLayers)
        {
            var path = prefix + FullPathOf(byId, layer);
            // A layer already at this full path is reused, and its color and visibility are left
            // as they are.
            var found = doc.Layers.FindByFullPath(path, -1);
            if (found < 0)
            {
                var under = parent;
                if (layer.ParentLayerId != Guid.Empty && byId.TryGetValue(layer.ParentLayerId, out var up))
                {
                    // This finds the parent only if the file lists it before the child. Otherwise
                    // the layer goes under the root held in parent.
                    var position = doc.Layers.FindByFullPath(prefix + FullPathOf(byId, up), -1);
                    if (position >= 0)
                    {
                        under = doc.Layers.FindIndex(position).Id;
                    }
                }
                found = doc.Layers.Add(new Layer
                {
                    Name = layer.Name,
                    ParentLayerId = under,
                    Color = layer.Color,
                    IsVisible = layer.IsVisible,
                });
            }
            made[layer.Index] = found;
        }

        var count = 0;
        // Maps each file material index to a document material index, including -1 for misses, so
        // each file material is rebuilt at most once per import.
        var materials = new Dictionary<int, int>();
        var kinds = new Dictionary<int, HashSet<string>>();
        foreach (var obj in file.Objects)
        {
            var geometry = obj.Geometry?.Duplicate();
            if (geometry == null)
            {
                continue;
            }
            geometry.Transform(fit);
            var attributes = new ObjectAttributes
            {
                LayerIndex = made.TryGetValue(obj.Attributes.LayerIndex, out var found) ? found : current,
                Name = obj.Attributes.Name,
            };
            // Per-object materials survive the trip.
            if (obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
                && obj.Attributes.MaterialIndex >= 0)
            {
                var material = MaterialOf(doc, file, obj.Attributes.MaterialIndex, materials);
                if (material >= 0)
                {
                    attributes.MaterialIndex = material;
                    attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                }
            }
            foreach (var key in obj.Attributes.GetUserStrings().AllKeys!)
            {
                if (key != null)
                {
                    attributes.SetUserString(key, obj.Attributes.GetUserStrings()[key]!);
                }
            }
            // Stamp what just came in (to check later whether it stays as it was);
            // note the kinds each layer holds.
            if (!string.IsNullOrEmpty(attributes.GetUserString(IdKey)))
            {
                // The stamp is taken after the scale, so it is in document units, like the box
                // recomputed at the next import.
                attributes.SetUserString(StampKey, Stamp(geometry));
            }
            if (doc.Objects.Add(geometry, attributes) != Guid.Empty)
            {
                count++;
            }
            if (!kinds.TryGetValue(attributes.LayerIndex, out var set))
            {
                kinds[attributes.LayerIndex] = set = new HashSet<string>();
            }
            // Objects with no kind add an empty entry. A layer mixing them with one kind then
            // holds two entries and gets no meaning.
            set.Add(attributes.GetUserString("sida.kind") ?? "");
            // An origin object carries the site's address and the project it was found in:
            // both become the document's own.
            if (attributes.GetUserString("sida.kind") == "origin")
            {
                doc.Strings.SetString("sida.site", attributes.GetUserString("sida.site") ?? "");
                doc.Strings.Delete("sida.origin");
                var project = attributes.GetUserString("sida.project");
                if (!string.IsNullOrEmpty(project))
                {
                    Meanings.SetProject(doc, project);
                }
            }
        }

        // A layer holding a single kind of object and no meaning yet gets the meaning of
        // that kind, with its floor height.
        foreach (var (index, kind) in kinds)
        {
            var layer = doc.Layers.FindIndex(index);
            // A layer that already has a meaning keeps it.
            if (layer == null || kind.Count != 1 || !string.IsNullOrEmpty(Meanings.MeaningOf(layer))
                || !MeaningOfKind.TryGetValue(kind.First(), out var meaning))
            {
                continue;
            }
            Meanings.Set(doc, index, meaning, Meanings.FloorHeightOf(layer));
        }

        doc.Views.Redraw();
        return count;
    }

    /// <summary>A material the web paints from, rebuilt here (its color and texture, not the web's index).</summary>
    static int MaterialOf(RhinoDoc doc, File3dm file, int fileIndex, Dictionary<int, int> made)
    {
        if (made.TryGetValue(fileIndex, out var found))
        {
            return found;
        }
        var index = -1;
        if (file.AllMaterials.FindIndex(fileIndex) is { } material)
        {
            // A named material already in the document is reused unchanged. Unnamed ones are
            // always copied.
            index = string.IsNullOrEmpty(material.Name) ? -1 : doc.Materials.Find(material.Name, true);
            if (index < 0)
            {
                var copy = new Material(material);
                var texture = copy.GetTexture(TextureType.Bitmap);
                if (texture != null && !string.IsNullOrEmpty(texture.FileName) && !File.Exists(texture.FileName))
                {
                    var packed = Unpacked(file, texture.FileName);
                    if (packed != null)
                    {
                        texture.FileName = packed;
                        copy.SetTexture(texture, TextureType.Bitmap);
                    }
                }
                index = doc.Materials.Add(copy);
            }
        }
        made[fileIndex] = index;
        return index;
    }

    /// <summary>The image an embedded material carries, out to disk so the redraw can find it.</summary>
    static string? Unpacked(File3dm file, string name)
    {
        try
        {
            var packed = file.EmbeddedFiles.FirstOrDefault(
                e => string.Equals(e.Filename, name, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(Path.GetFileName(e.Filename), Path.GetFileName(name), StringComparison.OrdinalIgnoreCase));
            if (packed == null)
            {
                return null;
            }
            var folder = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                ParentLayer,
                "rhino-textures");
            Directory.CreateDirectory(folder);
            // Backslashes become slashes so that GetFileName strips a Windows folder on any
            // platform.
            var path = Path.Combine(folder, Path.GetFileName(name.Replace('\\', '/')));
            // An image already at that path is reused as it is, so a later image with the same
            // file name never replaces it.
            return File.Exists(path) || packed.SaveToFile(path) ? path : null;
        }
        catch (Exception)
        {
            // Any failure leaves the texture pointing at its original name.
            return null;
        }
    }

    /// <summary>What changes when the object is moved by hand: its bounding box.</summary>
    internal static string Stamp(GeometryBase geometry)
    {
        // Values are rounded to three places in the invariant culture. The same box then gives the
        // same text on any locale, and tiny float noise doesn't count as an edit: 1.23456 becomes
        // "1.235", 2.0 becomes "2".
        string n(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        var box = geometry.GetBoundingBox(true);
        return box.IsValid ? $"{n(box.Min.X)},{n(box.Min.Y)},{n(box.Min.Z)},{n(box.Max.X)},{n(box.Max.Y)},{n(box.Max.Z)}" : "";
    }

    static string FullPathOf(Dictionary<Guid, Layer> byId, Layer layer)
    {
        var path = layer.Name;
        var current = layer;
        // The walk stops at a parent missing from the file, so the path then starts from that
        // layer.
        while (current.ParentLayerId != Guid.Empty && byId.TryGetValue(current.ParentLayerId, out var parent))
        {
            path = parent.Name + "::" + path;
            current = parent;
        }
        return path;
    }
}
