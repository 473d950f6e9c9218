/*
 * Runs the plug-in's Sida commands through RhinoApp.RunScript and checks three things: what they
 * write to the command line, the objects they draw and the snapshot folders they leave in the
 * host's data directory. Each test first builds a document with Building, and that document
 * becomes the active one the commands act on. Snapshots is read before and after a command, so a
 * test can check that the count grew by exactly one. The host collection runs these tests one at a
 * time, so only the command under test moves that count.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SidaRhino.Commands;
using Xunit;

namespace SidaRhino.Tests;

[Collection("host")]
public class CommandTests(Host host)
{
    /// <summary>
    /// Counts the sample project's snapshot folders in the host data, one per push as these tests
    /// read it. It gives zero while the folder does not exist yet.
    /// </summary>
    private int Snapshots() => Directory.Exists(Path.Combine(host.Data, "projects/sample/snapshots"))
        ? Directory.GetDirectories(Path.Combine(host.Data, "projects/sample/snapshots")).Length
        : 0;

    /// <summary>A document of the sample project with a 10 x 20 x 9 m building of 3 m floors.</summary>
    private static RhinoDoc Building()
    {
        RhinoDoc doc = Host.Document();
        Host.Box(doc, "Building", 0, 0, 10, 20, 9);
        // Marks the layer as building with 3 m floors: 9 m over 3 m gives three floors of 10 x 20
        // = 200 m², the 600 m² the push reports.
        Meanings.Set(doc, doc.Layers.FindByFullPath("Building", -1), "building", 3);
        // Without a project the push refuses, as the second half of the push test shows.
        Meanings.SetProject(doc, "sample");
        return doc;
    }

    /// <summary>
    /// Finds drawn objects by the kind string under Drawer.KindKey; other objects have no such
    /// string and never match.
    /// </summary>
    private static List<RhinoObject> Drawn(RhinoDoc doc, string kind)
        => doc.Objects.Where(o => o.Attributes.GetUserString(Drawer.KindKey) == kind).ToList();

    [Fact]
    public void SidaPushWritesTheFiguresOrAsksForAProject()
    {
        Building();
        int before = Snapshots();
        string said = Host.Said(() => Assert.True(RhinoApp.RunScript("_SidaPush", echo: false)));
        Assert.Contains("Sida: 연면적 600 m² (3개 층)", said);
        Assert.Equal(before + 1, Snapshots());

        // A fresh document becomes active with no project, so the same command must refuse and
        // leave the snapshot count as it was.
        Host.Document();
        said = Host.Said(() => Assert.False(RhinoApp.RunScript("_SidaPush", echo: false)));
        Assert.Contains("먼저 이 문서의 Sida 프로젝트를 고르세요.", said);
        Assert.Equal(before + 1, Snapshots());
    }

    [Fact]
    public void SidaDrawDrawsTheReadyDiagramsBesideTheModelAndOnlyTheAskedKinds()
    {
        RhinoDoc doc = Building();
        // Asked limits the next run to the listed kinds. The command clears it, so the second run
        // draws every ready kind.
        SidaDrawCommand.Asked = new[] { "massing" };
        Assert.True(RhinoApp.RunScript("_SidaDraw", echo: false));
        Assert.Null(SidaDrawCommand.Asked);
        Assert.Empty(Drawn(doc, "footprint"));
        var slabs = Drawn(doc, "massing").Where(o => o.Geometry is Brep).ToList();
        Assert.Equal(3, slabs.Count);
        // The model ends at x 10, and every slab must start at x 20 or beyond, clear of it.
        Assert.All(slabs, s => Assert.True(s.Geometry.GetBoundingBox(true).Min.X >= 20 - 1e-6));

        Assert.True(RhinoApp.RunScript("_SidaDraw", echo: false));
        // The footprint fill and its outline must share one bounding box, so the hatch lies
        // exactly inside the curve.
        BoundingBox fill = Drawn(doc, "footprint").Single(o => o.Geometry is Hatch).Geometry.GetBoundingBox(true);
        BoundingBox outline = Drawn(doc, "footprint").First(o => o.Geometry is Curve).Geometry.GetBoundingBox(true);
        Assert.True(fill.Min.DistanceTo(outline.Min) < 1e-6 && fill.Max.DistanceTo(outline.Max) < 1e-6, $"{fill} off {outline}");
        // Still three slabs after the second run, so redrawing replaces the massing rather than
        // adding to it.
        Assert.Equal(3, Drawn(doc, "massing").Count(o => o.Geometry is Brep));
    }

    [Fact]
    public void SidaLandscapePlantsTreesInTheSelectedRegionOrAsksForOne()
    {
        RhinoDoc doc = Building();
        // With nothing selected the command refuses and asks for a closed curve.
        string said = Host.Said(() => Assert.False(RhinoApp.RunScript("_SidaLandscape", echo: false)));
        Assert.Contains("닫힌 곡선", said);

        // A closed 30 x 24 rectangle from x 30 to 60, clear of the building at x 0 to 10.
        var region = new Polyline(new[] { new Point3d(30, 0, 0), new Point3d(60, 0, 0), new Point3d(60, 24, 0), new Point3d(30, 24, 0), new Point3d(30, 0, 0) });
        doc.Objects.FindId(doc.Objects.Add(region.ToPolylineCurve(), new ObjectAttributes()))!.Select(true);
        Assert.True(RhinoApp.RunScript("_SidaLandscape", echo: false));
        var trees = Drawn(doc, "landscape").Where(o => o.Geometry is Brep).Select(o => o.Geometry.GetBoundingBox(true).Center).ToList();
        Assert.NotEmpty(trees);
        // Each tree's box centre must lie strictly inside the rectangle.
        Assert.All(trees, c => Assert.True(c.X > 30 && c.X < 60 && c.Y > 0 && c.Y < 24));
    }

    [Fact]
    public void ASaveWithAutosyncOnPushesOnce()
    {
        RhinoDoc doc = Building();
        Meanings.SetAutosync(doc, true);
        int before = Snapshots();
        // A unique temporary path, deleted in finally whatever the outcome.
        string path = Path.Combine(Path.GetTempPath(), $"sida-{Guid.NewGuid():N}.3dm");
        try
        {
            Assert.True(doc.SaveAs(path));
            // Waits for the save's push, then keeps the main loop running for 1.5 s more, so a
            // second push would be counted.
            Host.Until(() => Snapshots() > before);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Host.Until(() => clock.ElapsedMilliseconds > 1500);
            Assert.Equal(before + 1, Snapshots());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
