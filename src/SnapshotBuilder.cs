/*
 * Turns a Rhino document into a dictionary tree for the snapshot wire format, with all lengths
 * converted to metres. Build lists each layer's meaning, then walks the visible objects on visible
 * layers and measures each one with Measure, optionally reusing a cache entry keyed by object id.
 * Measure finds the volume, then cuts horizontal sections with Section, which uses Ring to turn
 * section curves into polylines, and adds a vertex/face mesh from SmallMesh. Capture expects a
 * snapshot from Build, because it appends to the List<object> that Build puts under "views".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace SidaRhino;

/// <summary>
/// Reads a Rhino document and describes it as the Sida snapshot wire format.
/// </summary>
public static class SnapshotBuilder
{
    // Ceilings that keep the snapshot small. A cut whose ring stays past MaxOutline
    // keeps its area and drops its outline; a cut with more than MaxRings rings does the same.
    public const int MaxMeshVertices = 20_000;
    /// <summary>
    /// Counted without the closing point, so a ring may keep up to 501 polyline points.
    /// </summary>
    public const int MaxOutline = 500;
    public const int MaxRings = 50;
    public const int MaxFloors = 200;
    /// <summary>
    /// Divided by toMetres before use, so in a millimetre model the lift is 50 model units.
    /// </summary>
    const double SectionLift = 0.05;           // metres; see Measure()

    /// <summary>Id → measurement, together with what it was measured under: serial number,
    /// cut, floor height and unit scale.</summary>
    public sealed record Measured(
        uint Serial, bool Cut, double? FloorHeight, double ToMetres,
        Dictionary<string, object?> Item);

    /// <param name="withMeshes">Adds small meshes and floor outlines; the cache is not used then.</param>
    /// <param name="cache">When given, reused for objects whose serial number and inputs are
    /// unchanged; entries for objects no longer walked are dropped.</param>
    public static Dictionary<string, object?> Build(
        RhinoDoc doc, ICollection<string> built, bool withMeshes,
        Dictionary<Guid, Measured>? cache = null)
    {
        // Cached items do not record whether meshes and outlines were included, so no cache is
        // used when they are wanted.
        if (withMeshes) cache = null;
        var alive = new HashSet<Guid>();
        // Scale from model units to metres, for example 0.001 for millimetres. Lengths are
        // multiplied by it once, areas by its square and volumes by its cube.
        double toMetres = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

        var layersOut = new List<object>();
        var meaning = new Dictionary<int, (string? Name, double? FloorHeight)>();
        // Maps a layer index to its meaning. An object whose layer has no entry gets the default
        // pair (null, null).
        foreach (var (layer, name, floorHeight) in Meanings.All(doc))
        {
            meaning[layer.Index] = (name, floorHeight);
            layersOut.Add(new Dictionary<string, object?>
            {
                ["path"] = layer.FullPath,
                ["meaning"] = name,
                ["color"] = $"#{layer.Color.R:x2}{layer.Color.G:x2}{layer.Color.B:x2}",
                ["floor_height"] = floorHeight.HasValue ? Math.Round(floorHeight.Value * toMetres, 3) : null,
            });
        }

        var objectsOut = new List<object>();
        // Hidden and deleted objects are skipped, but locked ones are kept.
        var withGeometry = new ObjectEnumeratorSettings
        {
            ActiveObjects = true, HiddenObjects = false, DeletedObjects = false,
            VisibleFilter = true, LockedObjects = true,
        };
        foreach (var obj in doc.Objects.GetObjectList(withGeometry))
        {
            var layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
            // An object skipped here is not added to alive, so its cache entry is removed below.
            if (layer == null || !layer.IsVisible) continue;
            meaning.TryGetValue(obj.Attributes.LayerIndex, out var m);
            string name = m.Name ?? "";
            bool cut = built.Contains(name);

            Dictionary<string, object?>? item;
            // Any change in serial number, cut flag, floor height or unit scale forces the object
            // to be measured again.
            if (cache != null && cache.TryGetValue(obj.Id, out var last)
                && last.Serial == obj.RuntimeSerialNumber && last.Cut == cut
                && last.FloorHeight == m.FloorHeight && last.ToMetres == toMetres)
            {
                item = last.Item;
            }
            else
            {
                // A mesh is added only for objects whose layer has a meaning. Floor outlines are
                // added for every cut object whenever withMeshes is set.
                item = Measure(obj.Geometry, toMetres, cut, m.FloorHeight, withMeshes && name.Length > 0, withMeshes);
                if (cache != null)
                    cache[obj.Id] = new Measured(obj.RuntimeSerialNumber, cut, m.FloorHeight, toMetres, item);
            }
            alive.Add(obj.Id);
            if (item == null) continue;
            // Id and name ride outside the cached dict: they can change without the geometry changing.
            item = new Dictionary<string, object?>(item)
            {
                ["id"] = obj.Id.ToString(),
                // A shell carries its host's id (sida.id, or sida.from once it is built).
                ["sida_id"] = obj.Attributes.GetUserString(Importer.IdKey) ?? obj.Attributes.GetUserString(Importer.FromKey),
                ["layer"] = layer.FullPath,
                ["name"] = obj.Name ?? "",
            };
            objectsOut.Add(item);
        }
        // Drop entries for objects that are no longer walked.
        if (cache != null)
            foreach (var id in cache.Keys.Where(id => !alive.Contains(id)).ToList()) cache.Remove(id);

        var snap = new Dictionary<string, object?>
        {
            ["schema"] = SidaClient.Schema,
            ["rhino"] = new Dictionary<string, object?>
            {
                ["version"] = RhinoApp.Version.ToString(),
                ["file"] = string.IsNullOrEmpty(doc.Name) ? "" : doc.Name,
                ["units"] = "m",   // every measurement is converted to metres
            },
            ["layers"] = layersOut,
            ["objects"] = objectsOut,
            ["views"] = new List<object>(),
        };

        // An "origin" entry is added only when the document string "sida.site" is non-empty.
        var site = doc.Strings.GetValue("sida.site");
        if (!string.IsNullOrEmpty(site))
            snap["origin"] = new Dictionary<string, object?> { ["site"] = site, ["matches_project"] = true };
        return snap;
    }

    // ---------- measurement ----------

    static Dictionary<string, object?>? Measure(
        GeometryBase geometry, double toMetres, bool cut, double? floorHeight,
        bool withMesh, bool floorOutlines)
    {
        // Any other geometry type gets null and is left out of "objects".
        if (geometry is not (Brep or Extrusion or Surface or SubD or Mesh)) return null;
        var bb = geometry.GetBoundingBox(true);
        if (!bb.IsValid) return null;

        var result = new Dictionary<string, object?>
        {
            ["volume"] = null,
            ["height"] = Math.Round((bb.Max.Z - bb.Min.Z) * toMetres, 3),
            ["base"] = Math.Round(bb.Min.Z * toMetres, 3),
            ["footprint"] = null,
            ["floors"] = new List<object>(),
        };
        // Objects that are not cut and need no mesh get only height and base; volume and footprint
        // stay null and floors stay empty.
        if (!cut && !withMesh) return result;

        Brep? brep = geometry switch
        {
            Brep b => b,
            Extrusion e => e.ToBrep(true),
            Surface s => s.ToBrep(),
            SubD d => d.ToBrep(new SubDToBrepOptions()),
            _ => null,
        };
        var mesh = geometry as Mesh;
        if (brep == null && mesh == null) return result;

        if (cut)
        {
            double? vol = null;
            // Volume is computed only for closed geometry. Abs removes the sign an inward
            // orientation gives, and for example 1e9 mm³ × 0.001³ becomes 1 m³.
            if (brep is { IsSolid: true }) vol = VolumeMassProperties.Compute(brep)?.Volume;
            else if (mesh is { IsClosed: true }) vol = VolumeMassProperties.Compute(mesh)?.Volume;
            if (vol.HasValue) result["volume"] = Math.Round(Math.Abs(vol.Value) * toMetres * toMetres * toMetres, 3);

            // A touching face plane would put a void in the section.
            double lift = SectionLift / toMetres;
            var baseCut = Section(brep, mesh, bb.Min.Z + lift, toMetres);
            result["footprint"] = baseCut?.Rings;

            // Floors are listed only when the base section exists and the floor height is
            // positive.
            if (baseCut != null && floorHeight is > 0)
            {
                var floors = (List<object>)result["floors"]!;
                // With base 0, top 10 and floor height 3 (model units), zs takes 0, 3, 6 and 9.
                // Since 9.05 < 10 the last one is kept, 12 ends the loop, and the result is four
                // floors, at most 200.
                for (double zs = bb.Min.Z; zs + lift < bb.Max.Z && floors.Count < MaxFloors; zs += floorHeight.Value)
                {
                    // The first floor reuses the base section instead of cutting again.
                    var c = floors.Count == 0 ? baseCut : Section(brep, mesh, zs + lift, toMetres);
                    // The first empty section ends the list, so no floor above a gap is reported.
                    if (c == null || c.AreaM2 <= 0) break;
                    var f = new Dictionary<string, object?>
                    {
                        ["z"] = Math.Round(zs * toMetres, 3),
                        ["area"] = Math.Round(c.AreaM2, 3),
                    };
                    if (floorOutlines && c.Rings != null) f["outline"] = c.Rings;
                    floors.Add(f);
                }
            }
        }

        if (withMesh)
        {
            var m = SmallMesh(brep, mesh, toMetres);
            if (m != null) result["mesh"] = m;
        }
        return result;
    }

    /// <summary>
    /// Rings is null when the outline was dropped. AreaM2 is already in square metres.
    /// </summary>
    sealed record Cut(List<List<List<double>>>? Rings, double AreaM2);

    /// <summary>Section area by parity: a ring inside an odd number of others is a hole.</summary>
    static Cut? Section(Brep? brep, Mesh? mesh, double z, double toMetres)
    {
        var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
        // 1 mm expressed in model units, used both to join curves and to test containment.
        double tol = 0.001 / toMetres;
        var raw = brep != null ? Brep.CreateContourCurves(brep, plane)
            : mesh != null ? Mesh.CreateContourCurves(mesh, plane)
            : null;
        if (raw == null || raw.Length == 0) return null;
        var joined = Curve.JoinCurves(raw, tol) ?? raw;
        // Open pieces that could not be joined into loops are ignored.
        var rings = joined.Where(c => c is { IsClosed: true }).ToList();
        if (rings.Count == 0) return null;

        double area = 0;
        var outs = new List<List<List<double>>>();
        bool outlinesOk = true;
        for (int i = 0; i < rings.Count; i++)
        {
            double a = AreaMassProperties.Compute(rings[i])?.Area ?? 0;
            if (a <= 0) continue;
            int depth = 0;
            // Each ring is tested against every other ring, so a section with n rings needs n(n−1)
            // containment tests.
            for (int j = 0; j < rings.Count; j++)
                if (j != i && Curve.PlanarClosedCurveRelationship(rings[i], rings[j], plane, tol) == RegionContainment.AInsideB) depth++;
            // An outer ring of 100 with a hole of 20 inside it has depths 0 and 1, which gives 100
            // − 20 = 80.
            area += depth % 2 == 0 ? a : -a;
            var ring = Ring(rings[i], toMetres);
            // If any ring fails, every outline is dropped, but its area is still counted.
            if (ring == null) outlinesOk = false; else outs.Add(ring);
        }
        // A net area of zero or less yields no section; for the base cut this also means no
        // floors.
        if (area <= 0) return null;
        // Outlines are kept only when every ring converted and there are between 1 and MaxRings of
        // them.
        return new Cut(outlinesOk && outs.Count > 0 && outs.Count <= MaxRings ? outs : null, area * toMetres * toMetres);
    }

    static List<List<double>>? Ring(Curve curve, double toMetres)
    {
        // Curves that are already polylines within the limit are used as they are; all others are
        // simplified.
        if (!curve.TryGetPolyline(out var poly) || poly.Count - 1 > MaxOutline)
        {
            // Simplify: tolerance in model units (10 mm to start), angle in radians,
            // both loosened on each try.
            poly = null;
            double tol = 0.01 / toMetres, angle = 0.1;
            for (int i = 0; i < 5 && poly == null; i++)
            {
                // Over five tries the tolerance runs 10, 30, 90, 270 and 810 mm and the angle 0.1
                // to 1.6 radians. If none of them fits, poly stays null.
                var p = curve.ToPolyline(tol, angle, 0, 0)?.ToPolyline();
                if (p != null && p.Count - 1 <= MaxOutline) poly = p;
                tol *= 3; angle *= 2;
            }
        }
        // A closed polyline needs at least four points, the last repeating the first, to enclose
        // any area.
        if (poly == null || poly.Count < 4) return null;   // open or degenerate
        // The closing point repeats the first one and is left out.
        var pts = new List<List<double>>();
        for (int i = 0; i < poly.Count - 1; i++)
            pts.Add(new List<double> { Math.Round(poly[i].X * toMetres, 4), Math.Round(poly[i].Y * toMetres, 4) });
        return pts;
    }

    static Dictionary<string, object?>? SmallMesh(Brep? brep, Mesh? mesh, double toMetres)
    {
        var m = mesh;
        if (m == null && brep != null)
        {
            // Brep faces are meshed with the fast render settings and merged into one mesh.
            var parts = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
            if (parts == null || parts.Length == 0) return null;
            m = new Mesh();
            foreach (var p in parts) m.Append(p);
        }
        // Meshes above the vertex ceiling are omitted entirely, not simplified.
        if (m == null || m.Vertices.Count == 0 || m.Vertices.Count > MaxMeshVertices) return null;

        var v = new List<List<double>>(m.Vertices.Count);
        foreach (var p in m.Vertices) v.Add(new List<double>
        {
            Math.Round(p.X * toMetres, 3), Math.Round(p.Y * toMetres, 3), Math.Round(p.Z * toMetres, 3)
        });
        var f = new List<List<int>>(m.Faces.Count);
        // Quads keep four indices and triangles three, matching the order of the vertex list.
        foreach (var face in m.Faces)
            f.Add(face.IsQuad ? new List<int> { face.A, face.B, face.C, face.D }
                              : new List<int> { face.A, face.B, face.C });
        return new Dictionary<string, object?> { ["v"] = v, ["f"] = f };
    }

    // ---------- views ----------

    /// <summary>PNG bytes per file name (plan.png, persp.png); each captured view is also
    /// listed in the snapshot's views. Views that cannot render are simply absent.</summary>
    public static Dictionary<string, byte[]> Capture(RhinoDoc doc, Dictionary<string, object?> snapshot, int width = 1200, int height = 900)
    {
        var images = new Dictionary<string, byte[]>();
        var views = (List<object>)snapshot["views"]!;

        // Lists standard model views only, leaving out page views.
        var all = doc.Views.GetViewList(true, false);
        // If no view is named "Top", the first parallel view whose camera points straight down is
        // used, since IsParallelTo returns −1 for opposite directions.
        var top = doc.Views.Find("Top", false)
                  ?? all.FirstOrDefault(v => v.ActiveViewport.IsParallelProjection
                                             && v.ActiveViewport.CameraDirection.IsParallelTo(Vector3d.ZAxis, 0.01) == -1);
        var persp = doc.Views.Find("Perspective", false)
                    ?? all.FirstOrDefault(v => v.ActiveViewport.IsPerspectiveProjection);

        foreach (var (view, kind, file) in new[] { (top, "plan", "plan.png"), (persp, "persp", "persp.png") })
        {
            if (view == null) continue;
            using var bmp = view.CaptureToBitmap(new System.Drawing.Size(width, height));
            if (bmp == null) continue;
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            images[file] = ms.ToArray();
            // The view is listed only once its image has been captured, so "views" and the
            // returned files always match.
            views.Add(new Dictionary<string, object?> { ["kind"] = kind, ["file"] = file });
        }
        return images;
    }
}
