using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

// The Sida→Rhino drawing channel: Sida draws diagrams into the client's own
// file. **Everything Sida draws itself is recognized by one user text**
// (KindKey = "sida.diagram"): a re-sent diagram does not pile up, the old one
// is removed and redrawn. An old piece the client has changed since is not
// removed; it loses the mark and becomes the client's own. The coordinates
// arrive in meters and are converted here to the document's unit, and a
// diagram is drawn beside what is already in the file, never onto it.

namespace SidaRhino;

/// <summary>
/// Compatibility shims for APIs that differ between .NET Framework 4.8
/// and newer .NET, centralized here.
/// </summary>
internal static class Compat
{
    /// <summary>
    /// <c>Math.Clamp</c> is not available on .NET Framework.
    /// </summary>
    public static double Clamp(double value, double min, double max)
        => value < min ? min : value > max ? max : value;

    /// <summary>
    /// The id of the current process, read the same way on both targets.
    /// </summary>
    public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;

    /// <summary>
    /// <c>OperatingSystem.IsWindows</c> is not available on .NET Framework.
    /// </summary>
    public static bool IsWindows() => System.Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>
    /// <c>KeyValuePair.Deconstruct</c> is not available on .NET Framework.
    /// </summary>
    public static void Deconstruct<TKey, TValue>(
        this KeyValuePair<TKey, TValue> pair,
        out TKey key,
        out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}

/// <summary>
/// Draws an incoming drawing into the live document.
/// </summary>
public static class Drawer
{
    /// <summary>
    /// The parent layer of everything Sida draws, unless the drawing names
    /// its own.
    /// </summary>
    public const string ParentLayer = "Sida 다이어그램";

    /// <summary>
    /// The key that makes Sida's own geometry recognizable; its value is the
    /// drawing's kind.
    /// </summary>
    public const string KindKey = "sida.diagram";

    /// <summary>
    /// The colors of text and of tree trunks.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(0x20, 0x26, 0x2d);
    private static readonly Color Trunk = Color.FromArgb(0x8a, 0x7a, 0x62);

    /// <summary>
    /// Draws one incoming drawing. The first drawing of a kind is moved to an
    /// empty corner beside the file's geometry; that corner is remembered, so a
    /// second send of the same kind lands on the same spot. Returns how many
    /// objects were drawn.
    /// </summary>
    public static int Draw(RhinoDoc doc, JsonElement drawing)
        => new Job(doc, drawing).Run();

    /// <summary>
    /// A drawing's plain mark: the placement of a text, the bounds of
    /// everything else. A piece whose mark has changed since it was drawn
    /// was changed by the client.
    /// </summary>
    internal static string Mark(GeometryBase geometry)
    {
        // Rounding to 3 decimals keeps floating noise from reading as a client change, while a
        // move of 0.001 or more still shows.
        string s(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        if (geometry is TextEntity text)
        {
            var plane = text.Plane;
            // A text is marked by its plane, height and content rather than its bounds, so editing
            // the words counts as a change even when the box stays the same.
            return string.Join(",", new[]
            {
                "text",
                s(plane.Origin.X), s(plane.Origin.Y), s(plane.Origin.Z),
                s(plane.XAxis.X), s(plane.XAxis.Y), s(plane.XAxis.Z),
                s(plane.YAxis.X), s(plane.YAxis.Y), s(plane.YAxis.Z),
                s(text.TextHeight), text.PlainText ?? "",
            });
        }
        return Importer.Stamp(geometry);
    }

    /// <summary>
    /// One draw: the document, the incoming drawing's parameters and the coordinate
    /// transform.
    /// </summary>
    private sealed class Job
    {
        private readonly RhinoDoc doc;
        private readonly JsonElement drawing;
        private readonly string kind;
        private readonly string title;
        private readonly double toDoc;
        private readonly double[] bounds;
        private readonly bool inPlace;
        private readonly string parent;
        private Vector3d move;
        private readonly Dictionary<string, int> layers = new();
        private readonly List<Guid> made = new();

        // The layer of the item being drawn right now — read by Out() when it
        // commits, so every geometry follows its item's own layer.
        private int layer;

        /// <summary>
        /// Reads every required field up front, so a drawing without "kind", "title" or "bounds"
        /// throws here, before any old piece is removed or anything is drawn.
        /// </summary>
        public Job(RhinoDoc doc, JsonElement drawing)
        {
            this.doc = doc;
            this.drawing = drawing;
            kind = drawing.GetProperty("kind").GetString() ?? "";
            title = drawing.GetProperty("title").GetString() ?? kind;
            // in_place: the client drew it itself and sent it to place —
            // keep the coordinates as they came instead of the empty corner.
            // Only a JSON true counts; a missing key, false or the string "true" all leave the
            // drawing to be moved to the open corner.
            inPlace = drawing.TryGetProperty("in_place", out JsonElement inPlaceE)
                && inPlaceE.ValueKind == JsonValueKind.True;
            // A diagram lands in its own layer beside the Sida layer, or in
            // the layer the drawing names.
            // A "layer" that is present but not a string is ignored rather than rejected, and the
            // drawing falls back to the Sida parent layer.
            parent = drawing.TryGetProperty("layer", out JsonElement layerE) && layerE.ValueKind == JsonValueKind.String
                ? layerE.GetString() ?? ParentLayer
                : ParentLayer;

            // Unit conversion: the drawing is in meters and the document may
            // be in any unit.
            toDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            // The drawing's own extent, in document units; its first two
            // values are the corner that gets moved onto the open corner.
            bounds = drawing.GetProperty("bounds").EnumerateArray()
                .Select(v => v.GetDouble() * toDoc).ToArray();
        }

        /// <summary>
        /// Draws the drawing and answers how many objects it left.
        /// </summary>
        public int Run()
        {
            // Remove the old pictures of this kind, then draw the new ones.
            // An old piece the client has changed since keeps its place and
            // loses Sida's mark; the user's own geometry is not touched.
            var olds = doc.Objects.Where(o => o.Attributes.GetUserString(KindKey) == kind).ToList();
            foreach (var old in olds)
            {
                // The stored stamp is compared with the piece's mark as it is now. Any difference
                // counts as a change by the client, including a move or a new text, and the piece
                // is kept. A piece without a stamp reads as changed, so it is kept too.
                if (old.Attributes.GetUserString(Importer.StampKey) == Mark(old.Geometry))
                {
                    doc.Objects.Delete(old, true);
                }
                else
                {
                    // Both keys go, so the next send of this kind no longer sees the piece as
                    // Sida's. The piece then counts as the client's own content in Corner.
                    old.Attributes.DeleteUserString(KindKey);
                    old.Attributes.DeleteUserString(Importer.StampKey);
                    old.CommitChanges();
                }
            }

            // Reset on every run, because Pt adds it to every point. An in-place drawing keeps its
            // coordinates unmoved.
            move = Vector3d.Zero;
            if (!inPlace)
            {
                // Old pieces are removed before this call, so when no corner is stored yet the new
                // corner is measured without them.
                var corner = Corner(doc, kind);
                // Only X and Y are shifted, so levels keep their heights. For example, a corner at
                // (120, 0) and bounds starting at (5, -3) give a move of (115, 3, 0).
                move = new Vector3d(corner.X - bounds[0], corner.Y - bounds[1], 0);
            }

            // Each layer an item brings along gets its own sublayer under the
            // parent; an item without one goes on the drawing's title.
            int LayerFor(JsonElement item)
            {
                string key = item.TryGetProperty("layer", out JsonElement tag) && tag.ValueKind == JsonValueKind.String
                    ? tag.GetString() ?? title
                    : title;
                // Cached per run, so items that share a tag look their layer up once. Layer itself
                // finds an existing sublayer before it would add one.
                if (!layers.TryGetValue(key, out int index))
                    layers[key] = index = Layer(doc, parent, key);
                return index;
            }
            // Every item sets its layer before it draws, so this value is only ever seen before
            // the first item.
            layer = -1; // before any item: geometry never lands on the root layer

            foreach (var item in drawing.GetProperty("items").EnumerateArray())
            {
                // An item of an unknown type still gets its layer created, then draws nothing.
                string type = item.GetProperty("type").GetString()!;
                layer = LayerFor(item);
                if (type == "slab")
                {
                    // A slab is its rings made planar at its level, extruded
                    // up by its height.
                    double dz = item.GetProperty("z").GetDouble();
                    double h = item.GetProperty("height").GetDouble() * toDoc;
                    var slabColor = Colour(item.GetProperty("color").GetString());
                    foreach (var brep in Brep.CreatePlanarBreps(RingCurves(item.GetProperty("rings"), dz), doc.ModelAbsoluteTolerance) ?? Array.Empty<Brep>())
                    {
                        var profile = new LineCurve(Point3d.Origin, new Point3d(0, 0, h));
                        // Only the first face is extruded, and it is capped. If the extrusion
                        // fails, the flat brep is drawn instead.
                        var slab = brep.Faces.Count > 0 ? brep.Faces[0].CreateExtrusion(profile, true) ?? brep : brep;
                        Out(slab, slabColor);
                    }
                }
                else if (type == "fill")
                {
                    var color = Colour(item.GetProperty("color").GetString());
                    // A light fill lightens the same color 50% toward white.
                    if (item.TryGetProperty("light", out JsonElement lightE) && lightE.ValueKind == JsonValueKind.True)
                        color = Color.FromArgb((color.R + 255) / 2, (color.G + 255) / 2, (color.B + 255) / 2);
                    var loops = RingCurves(item.GetProperty("rings"), item.GetProperty("z").GetDouble());
                    // The fill is a solid hatch, which keeps inner loops as
                    // holes; planar breps are the fallback when no hatch
                    // comes out.
                    var hatches = Hatch.Create(loops, Solid(doc), 0.0, 1.0, doc.ModelAbsoluteTolerance);
                    // This catches both a null result and an empty array.
                    if (hatches is not { Length: > 0 })
                        foreach (var brep in Brep.CreatePlanarBreps(loops, doc.ModelAbsoluteTolerance) ?? Array.Empty<Brep>())
                            Out(brep, color);
                    else
                        foreach (var hatch in hatches)
                            Out(hatch, color);
                }
                else if (type == "line")
                {
                    var points = new List<Point3d>(
                        item.GetProperty("points").EnumerateArray()
                            .Select(p => Pt(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())));
                    // Checked before closing, so a single point is never turned into a two-point
                    // loop.
                    if (points.Count < 2) continue; // no line to draw
                    if (item.GetProperty("closed").GetBoolean()) points.Add(points[0]);
                    bool bold = item.GetProperty("bold").GetBoolean();
                    bool dashed = item.GetProperty("dashed").GetBoolean();
                    Out(new PolylineCurve(points), Colour(item.GetProperty("color").GetString()), attrs =>
                    {
                        // This is an object plot weight of 0.5, and it applies only when
                        // "bold" is true. Otherwise the layer's weight applies.
                        if (bold) { attrs.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject; attrs.PlotWeight = 0.5; }
                        // The lookup is by name. When the document has no "Dashed" linetype,
                        // the line is drawn solid and no error is raised.
                        var pattern = dashed ? doc.Linetypes.FindName("Dashed") : null;
                        if (pattern is not null)
                        {
                            attrs.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
                            attrs.LinetypeIndex = pattern.Index;
                        }
                    });
                }
                else if (type == "tree")
                {
                    JsonElement at = item.GetProperty("at");
                    var center = Pt(at[0].GetDouble(), at[1].GetDouble(), at[2].GetDouble());
                    double radius = item.GetProperty("r").GetDouble() * toDoc;
                    // The height is raised to at least the crown's diameter, so the sphere never
                    // dips below the base point. With r = 2 and a height of 5, the crown centre
                    // sits at 3.
                    double height = Math.Max(item.GetProperty("height").GetDouble() * toDoc, 2 * radius);
                    // A crown sphere on top and, where there is room below it,
                    // a cylinder trunk.
                    Out(new Sphere(center + new Vector3d(0, 0, height - radius), radius).ToBrep(),
                        Colour(item.GetProperty("color").GetString()));
                    // The trunk stops 0.6·r inside the crown. With r = 2 and a height of 5, the
                    // trunk is 5 − 3.2 = 1.8. A short tree whose height is close to 2r gets no
                    // trunk.
                    double trunk = height - radius * 1.6;
                    if (trunk > doc.ModelAbsoluteTolerance)
                        Out(new Cylinder(new Circle(new Plane(center, Vector3d.ZAxis), Math.Max(0.12 * toDoc, radius * 0.08)), trunk).ToBrep(true, true), Trunk);
                }
                else if (type == "text")
                {
                    JsonElement at = item.GetProperty("at");
                    var point = Pt(at[0].GetDouble(), at[1].GetDouble(), at[2].GetDouble());
                    bool upright = item.GetProperty("upright").GetBoolean();
                    // Text runs along X; an upright text stands in the XZ plane,
                    // any other lies flat.
                    var plane = new Plane(point, Vector3d.XAxis,
                        upright ? Vector3d.ZAxis : Vector3d.YAxis);
                    var text = TextEntity.Create(item.GetProperty("text").GetString() ?? "",
                        plane, doc.DimStyles.Current, false, 0, 0);
                    if (text is not null)
                    {
                        // Scale 1, height in document units.
                        text.DimensionScale = 1.0;
                        text.TextHeight = item.GetProperty("size").GetDouble() * toDoc;
                        // Any anchor other than "middle" or "end", including a missing one, is
                        // left-aligned. All anchors sit on the text's baseline.
                        text.Justification = (item.TryGetProperty("anchor", out JsonElement anchor) ? anchor.GetString() : null) switch
                        {
                            "middle" => TextJustification.BottomCenter,
                            "end" => TextJustification.BottomRight,
                            _ => TextJustification.BottomLeft,
                        };
                        Out(text, Ink);
                    }
                }
            }

            // A drawing of more than one object is grouped under its title.
            if (made.Count > 1)
                doc.Groups.Add(title, made);
            return made.Count;
        }

        /// <summary>
        /// One point of the drawing in document units, after the corner offset.
        /// </summary>
        private Point3d Pt(double x, double y, double z)
            => new Point3d(x * toDoc, y * toDoc, z * toDoc) + move;

        /// <summary>
        /// The rings of an item as closed polylines on one level, in the
        /// document's units.
        /// </summary>
        private List<Curve> RingCurves(JsonElement rings, double z)
        {
            var curves = new List<Curve>();

            foreach (var ring in rings.EnumerateArray())
            {
                // A ring is closed explicitly, and the invalid ones (fewer
                // than 3 points) are skipped without breaking the drawing.
                var points = new List<Point3d>(ring.EnumerateArray().Select(p => Pt(p[0].GetDouble(), p[1].GetDouble(), z)));
                // A ring with fewer than three points is skipped silently. When every ring is
                // skipped, the list comes back empty and the item draws nothing.
                if (points.Count < 3) continue;
                // The first point is appended even if the ring already ends on it. The closing
                // edge then has zero length.
                points.Add(points[0]);
                curves.Add(new PolylineCurve(points));
            }

            return curves;
        }

        /// <summary>
        /// Puts one piece down on the current item's layer with the drawing's
        /// mark on it and its color as the object color, then stamps it so a
        /// later change by the client can be told apart.
        /// </summary>
        private void Out(GeometryBase? geometry, Color color, Action<ObjectAttributes>? more = null)
        {
            if (geometry is null) return;
            var attributes = new ObjectAttributes
            {
                LayerIndex = layer,
                Name = title,
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = color,
            };
            // Runs before the kind is set, so the callback cannot overwrite the kind mark.
            more?.Invoke(attributes);
            attributes.SetUserString(KindKey, kind);
            var id = doc.Objects.Add(geometry, attributes);
            // A failed add draws nothing, is not counted and is not stamped.
            if (id == Guid.Empty) return;
            made.Add(id);
            var obj = doc.Objects.FindId(id);
            if (obj is null) return;
            // The stamp is taken from the object as the document stored it, not from the geometry
            // passed in, so a later comparison reads the same thing.
            var stamped = obj.Attributes.Duplicate();
            stamped.SetUserString(Importer.StampKey, Mark(obj.Geometry));
            doc.Objects.ModifyAttributes(id, stamped, true);
        }
    }

    /// <summary>
    /// The corner where a drawing of this kind opens. A corner remembered in
    /// the document for the kind is used again; otherwise it lies right of
    /// everything visible in the file, level with the bottom of the client's
    /// own content, and is remembered.
    /// </summary>
    private static Point3d Corner(RhinoDoc doc, string kind)
    {
        // The least clearance to the right of what is there, in meters.
        const double gap = 10.0;
        // There is one remembered corner per kind, stored in the document's strings, so it
        // survives saving and reopening the file.
        string key = $"{KindKey}.{kind}.at";

        string[] parts = (doc.Strings.GetValue(key) ?? "").Split(',');
        // The value is reused only when it parses as exactly two invariant-culture numbers.
        // Anything else, including an empty value, is measured again.
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double atX)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double atY))
            return new Point3d(atX, atY, 0);

        // Only what is visible counts; the client's own content is what
        // carries no Sida mark.
        var bounds = BoundingBox.Empty;
        var own = BoundingBox.Empty;
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true, HiddenObjects = false,
            DeletedObjects = false, LockedObjects = true,
        };
        foreach (var o in doc.Objects.GetObjectList(settings))
        {
            // Fast, loose bounds are used here. That is enough to find a clear spot, and it
            // differs from the accurate bounds used for stamps.
            var box = o.Geometry.GetBoundingBox(false);
            if (!box.IsValid) continue;
            bounds.Union(box);
            if (string.IsNullOrEmpty(o.Attributes.GetUserString(KindKey)))
                own.Union(box);
        }

        double toDoc = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        Point3d corner = bounds.IsValid
            ? new Point3d(
                bounds.Max.X + Math.Max(gap * toDoc, (bounds.Max.X - bounds.Min.X) * 0.08),
                own.IsValid ? own.Min.Y : bounds.Min.Y,
                0)
            : Point3d.Origin; // an empty file: the origin

        // Written with 3 decimals, so a corner read back later can differ from this one by up to
        // 0.0005.
        doc.Strings.SetString(key, string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###}", corner.X, corner.Y));
        return corner;
    }

    /// <summary>
    /// A layer in the parent with the title, created with it if needed. Layers
    /// made here are marked to be ignored.
    /// </summary>
    private static int Layer(RhinoDoc doc, string parentName, string title)
    {
        // The parent is looked up as a full path, so a parent name containing "::" refers to a
        // nested layer. When it is not found, each missing level of that path is added.
        int parentIndex = doc.Layers.FindByFullPath(parentName, -1);
        if (parentIndex < 0)
        {
            int cut = parentName.LastIndexOf("::", StringComparison.Ordinal);
            parentIndex = cut > 0
                ? Layer(doc, parentName.Substring(0, cut), parentName.Substring(cut + 2))
                : doc.Layers.Add(new Rhino.DocObjects.Layer { Name = parentName });
            Meanings.Set(doc, parentIndex, "ignore", null);
        }
        int index = doc.Layers.FindByFullPath(parentName + "::" + title, -1);
        if (index < 0)
        {
            index = doc.Layers.Add(new Rhino.DocObjects.Layer
            {
                Name = title,
                ParentLayerId = doc.Layers.FindIndex(parentIndex).Id,
            });
            Meanings.Set(doc, index, "ignore", null);
        }
        return index;
    }

    /// <summary>
    /// The solid hatch pattern, added to the document when the hatch pattern
    /// table does not have it yet.
    /// </summary>
    private static int Solid(RhinoDoc doc)
    {
        var existing = doc.HatchPatterns.FindName("Solid");
        if (existing is not null)
            return existing.Index;
        return doc.HatchPatterns.Add(HatchPattern.Defaults.Solid);
    }

    /// <summary>
    /// #RRGGBB as a color; anything else is ink.
    /// </summary>
    private static Color Colour(string? hex)
    {
        // Only the 7-character "#RRGGBB" form is read. "#FF8000" gives (255, 128, 0), while short
        // forms, alpha forms and null all give Ink.
        if (hex is { Length: 7 } && hex[0] == '#'
            && int.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return Color.FromArgb((rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);
        return Ink;
    }
}
