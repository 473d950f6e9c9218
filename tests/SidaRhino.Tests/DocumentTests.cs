/*
 * Calls the plug-in's document pieces directly, without commands. The tests cover Importer
 * bringing a board into a document, Drawer placing diagrams from JSON, SnapshotBuilder measuring a
 * building, Meanings reading layer and document strings, and SidaClient reading a server file.
 * Board builds the same small 3dm file on every call, so importing it twice shows what a second
 * import replaces and what it keeps. Move imitates a user's edit: it deletes an object and adds it
 * back with copied attributes, so the object keeps its user strings but not its place.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace SidaRhino.Tests;

[Collection("host")]
public class DocumentTests
{
    /// <summary>
    /// Builds a 3dm in metres with two 10 x 10 x 5 context boxes and an origin point. Each is
    /// tagged with sida.id and sida.kind. The point also carries the site and project that the
    /// import must take into the document.
    /// </summary>
    private static byte[] Board()
    {
        using var file = new File3dm();
        file.Settings.ModelUnitSystem = UnitSystem.Meters;
        int context = file.AllLayers.AddLayer("주변", System.Drawing.Color.Gray);
        int origin = file.AllLayers.AddLayer("원점", System.Drawing.Color.Gray);
        // Sets the layer, the object name and the two tag strings the tests later search by.
        ObjectAttributes Attributes(int layer, string id, string kind)
        {
            var attributes = new ObjectAttributes { LayerIndex = layer, Name = id };
            attributes.SetUserString("sida.id", id);
            attributes.SetUserString("sida.kind", kind);
            return attributes;
        }
        file.Objects.AddBrep(new Box(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10), new Interval(0, 5)).ToBrep(), Attributes(context, "c1", "context"));
        file.Objects.AddBrep(new Box(Plane.WorldXY, new Interval(20, 30), new Interval(0, 10), new Interval(0, 5)).ToBrep(), Attributes(context, "c2", "context"));
        var marker = Attributes(origin, "o1", "origin");
        marker.SetUserString("sida.site", "site-7");
        marker.SetUserString("sida.project", "p1");
        file.Objects.AddPoint(new Point3d(0, 0, 0), marker);
        return file.ToByteArray();
    }

    /// <summary>
    /// A null user string on untagged objects never equals the value, so those objects drop out.
    /// </summary>
    private static List<RhinoObject> WithKey(RhinoDoc doc, string key, string value)
        => doc.Objects.Where(o => o.Attributes.GetUserString(key) == value).ToList();

    /// <summary>The user moves an object: the same attributes, the geometry somewhere else.</summary>
    private static void Move(RhinoDoc doc, RhinoObject object_, double dx)
    {
        // The copied attributes keep the sida strings, so the moved object still looks imported
        // and differs only in where it is.
        var geometry = object_.Geometry.Duplicate();
        geometry.Transform(Transform.Translation(dx, 0, 0));
        var attributes = object_.Attributes.Duplicate();
        doc.Objects.Delete(object_, quiet: true);
        doc.Objects.Add(geometry, attributes);
    }

    [Fact]
    public void ImportScalesReplacesUntouchedKeepsEditedAndTakesTheOrigin()
    {
        RhinoDoc doc = Host.Document(UnitSystem.Millimeters);
        // The board is in metres and this document is in millimetres, so c1, which ends at x 10 m,
        // must end at 10000.
        Assert.Equal(3, Importer.Import(doc, Board()));
        Assert.All(doc.Objects, o => Assert.StartsWith("Sida::", doc.Layers.FindIndex(o.Attributes.LayerIndex)!.FullPath));
        Assert.Equal(10000, WithKey(doc, "sida.id", "c1").Single().Geometry.GetBoundingBox(true).Max.X, 6);
        // Moves c2 by 1000 mm, that is 1 m, imitating a user's edit.
        Move(doc, WithKey(doc, "sida.id", "c2").Single(), 1000);

        // The second import again reports three objects, and there is still exactly one of each
        // id. The moved c2 is kept, now found by sida.from with its sida.id empty, and KeptLast
        // counts it.
        Assert.Equal(3, Importer.Import(doc, Board()));
        Assert.Single(WithKey(doc, "sida.id", "c1"));
        Assert.Single(WithKey(doc, "sida.id", "c2"));
        RhinoObject kept = WithKey(doc, "sida.from", "c2").Single();
        Assert.True(string.IsNullOrEmpty(kept.Attributes.GetUserString("sida.id")));
        Assert.Equal(1, Importer.KeptLast);
        // The origin marker's project and site land in the document's strings, and the context
        // layer under Sida:: reads as surroundings.
        Assert.Equal("p1", Meanings.Project(doc));
        Assert.Equal("site-7", doc.Strings.GetValue("sida.site"));
        Assert.Equal("surroundings", Meanings.MeaningOf(doc.Layers.FindIndex(doc.Layers.FindByFullPath("Sida::주변", -1))!));
    }

    [Fact]
    public void DrawingLandsBesideTheModelAndAgainReplacesOnlyUntouchedPieces()
    {
        RhinoDoc doc = Host.Document();
        Host.Box(doc, "Building", 0, 0, 10, 10, 3);
        using JsonDocument drawing = JsonDocument.Parse("""
            {"kind": "test", "title": "Test", "bounds": [0, 0, 10, 10], "items": [
              {"type": "fill", "rings": [[[0, 0], [10, 0], [10, 10], [0, 10]]], "z": 0, "color": "#ff0000"},
              {"type": "line", "points": [[0, 0, 0], [10, 10, 0]], "closed": false, "bold": true, "dashed": false, "color": "#000000"}]}
            """);

        // Two items give two objects. The model box ends at x 10, and the anchor stored for the
        // test kind is 20,0, so every drawn piece starts at x 20 or beyond.
        Assert.Equal(2, Drawer.Draw(doc, drawing.RootElement));
        Assert.True(doc.Layers.FindByFullPath("Sida 다이어그램::Test", -1) >= 0);
        Assert.Equal("20,0", doc.Strings.GetValue("sida.diagram.test.at"));
        Assert.All(WithKey(doc, Drawer.KindKey, "test"), o => Assert.True(o.Geometry.GetBoundingBox(true).Min.X >= 20 - 1e-9));

        // Shifting the line by 5 counts as an edit.
        Move(doc, WithKey(doc, Drawer.KindKey, "test").Single(o => o.Geometry is Curve), 5);
        Assert.Equal(2, Drawer.Draw(doc, drawing.RootElement));
        // Only two objects carry the test kind after the redraw, yet the document holds four. So
        // besides the box, the moved line is kept without that kind.
        Assert.Equal(2, WithKey(doc, Drawer.KindKey, "test").Count);
        Assert.Equal(4, doc.Objects.Count());
        Assert.All(WithKey(doc, Drawer.KindKey, "test"), o => Assert.True(o.Geometry.GetBoundingBox(true).Min.X >= 20 - 1e-9));

        // A layer path whose levels are not there yet, and a text without an anchor.
        using JsonDocument note = JsonDocument.Parse("""
            {"kind": "note", "title": "Note", "layer": "Plans::Sida", "bounds": [0, 0, 1, 1], "items": [
              {"type": "text", "at": [0, 0, 0], "text": "A", "size": 1, "upright": false}]}
            """);
        // The missing levels Plans and Plans::Sida must be created with Note under them. A text
        // item with no justification given comes out bottom-left.
        Assert.Equal(1, Drawer.Draw(doc, note.RootElement));
        Assert.True(doc.Layers.FindByFullPath("Plans::Sida::Note", -1) >= 0);
        Assert.Equal(TextJustification.BottomLeft, ((TextEntity)WithKey(doc, Drawer.KindKey, "note").Single().Geometry).Justification);
    }

    [Theory]
    [InlineData(UnitSystem.Meters)]
    [InlineData(UnitSystem.Millimeters)]
    public void ABoxIsMeasuredInMetresWhateverTheUnits(UnitSystem units)
    {
        RhinoDoc doc = Host.Document(units);
        Host.Box(doc, "Building", 0, 0, 10, 20, 9);
        // Floor height is stored in model units: 3 m is 3 in a metre document and 3000 in a
        // millimetre one, so both runs say the same thing.
        Meanings.Set(doc, doc.Layers.FindByFullPath("Building", -1), "building", 3 * RhinoMath.UnitScale(UnitSystem.Meters, units));

        // Reads the snapshot back through its serialised JSON, so the assertions check the
        // property names it writes.
        var snapshot = SnapshotBuilder.Build(doc, new[] { "building" }, withMeshes: true);
        var measured = JsonDocument.Parse(JsonSerializer.Serialize(snapshot)).RootElement.GetProperty("objects")[0];

        // 10 x 20 x 9 gives 1800 m³, and the floors sit at z 0, 3 and 6 with 200 m² each, all in
        // metres even when the model is in millimetres.
        Assert.Equal(1800, measured.GetProperty("volume").GetDouble(), 3);
        Assert.Equal(new[] { 0.0, 3, 6 }, measured.GetProperty("floors").EnumerateArray().Select(f => f.GetProperty("z").GetDouble()));
        Assert.All(measured.GetProperty("floors").EnumerateArray(), f => Assert.Equal(200, f.GetProperty("area").GetDouble(), 3));
        // The footprint's first ring holds the rectangle's four corners.
        Assert.Equal(4, measured.GetProperty("footprint")[0].GetArrayLength());
        // withMeshes is true, so the object carries a mesh with faces.
        Assert.True(measured.GetProperty("mesh").GetProperty("f").GetArrayLength() > 0);
    }

    [Fact]
    public void FloorHeightAndAutosyncReadOnlyWhatTheyMean()
    {
        RhinoDoc doc = Host.Document();
        Layer layer = doc.Layers.FindIndex(0)!;
        // Only a positive number reads as a height. Zero, a negative number, words and empty text
        // all give null.
        foreach (var (text, height) in new[] { ("3.5", (double?)3.5), ("0", null), ("-2", null), ("three", null), ("", null) })
        {
            layer.SetUserString(Meanings.FloorHeightKey, text);
            Assert.Equal(height, Meanings.FloorHeightOf(layer));
        }
        Meanings.Set(doc, 0, "building", null);
        Assert.Equal("", doc.Layers.FindIndex(0)!.GetUserString(Meanings.FloorHeightKey));

        Meanings.SetAutosync(doc, true);
        Assert.True(Meanings.Autosync(doc));
        // Autosync reads as on only for the value SetAutosync writes; other text such as yes reads
        // as off.
        doc.Strings.SetString(Meanings.AutosyncKey, "yes");
        Assert.False(Meanings.Autosync(doc));
        // A blank project name reads back as no project at all.
        Meanings.SetProject(doc, "  ");
        Assert.Null(Meanings.Project(doc));
    }

    [Fact]
    public void TheServerFileNamesOnlyALoopbackAddress()
    {
        string path = Path.GetTempFileName();
        try
        {
            foreach (var (text, url) in new[]
            {
                ("{\"url\": \"http://127.0.0.1:9000/\"}", "http://127.0.0.1:9000"),
                ("{\"url\": \"http://example.com:9000\"}", null),
                ("{\"url\": 9000}", null),
                ("not json", null),
            })
            {
                File.WriteAllText(path, text);
                Assert.Equal(url, SidaClient.ServerFileUrl(path));
            }
        }
        finally
        {
            File.Delete(path);
        }
        // Once the file is deleted, the missing file also gives null rather than throwing.
        Assert.Null(SidaClient.ServerFileUrl(path));
    }
}
