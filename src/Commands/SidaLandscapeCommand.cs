using System.Text.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace SidaRhino.Commands;

/// <summary>
/// Pushes the document, then draws the landscape Sida makes for the selected closed curve, in place.
/// </summary>
public class SidaLandscapeCommand : Command
{
    /// <summary>The style and shuffle the panel staged; typed, the style is formal without shuffle. Used once.</summary>
    public static (string Style, bool Shuffle)? Asked { get; set; }

    public override string EnglishName => "SidaLandscape";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        (string style, bool shuffle) = Asked ?? ("formal", false);
        Asked = null;

        Curve? region = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
            .Select(o => o.Geometry).OfType<Curve>().FirstOrDefault(c => c.IsClosed);
        if (region is null)
        {
            LiveLink.Say("조경을 그릴 영역으로 닫힌 곡선 하나를 고르세요.", ok: false);
            return Result.Nothing;
        }
        // The region goes out in metres, without the closing point.
        double toMetres = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        if (!region.TryGetPolyline(out Polyline outline))
            outline = region.ToPolyline(doc.ModelAbsoluteTolerance, 0.1, 0, 0).ToPolyline();
        List<double[]> ring = outline.Take(outline.Count - 1).Select(p => new[] { p.X * toMetres, p.Y * toMetres }).ToList();

        FigureLines? pushed = SidaPushCommand.Push(doc);
        if (pushed is null) return Result.Failure;

        return SidaDrawCommand.InOneUndoRecord(doc, "SidaLandscape", "조경을 그렸습니다", () =>
        {
            using JsonDocument drawing = SidaPushCommand.Client.Landscape(Meanings.Project(doc)!, pushed.SnapshotId, ring, style,
                shuffle ? new Random().Next() : null);
            return Drawer.Draw(doc, drawing.RootElement);
        });
    }
}
