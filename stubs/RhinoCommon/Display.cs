// Stand-in for RhinoCommon's RhinoView and RhinoViewport: the four standard views of a document.
// The renderer is not rebuilt: a capture is a blank white bitmap of the asked size.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public sealed class RhinoView
{
    internal RhinoView(RhinoDoc doc, string name, DefinedViewportProjection projection)
    {
        ActiveViewport = new RhinoViewport(doc, name, projection);
    }

    public RhinoViewport ActiveViewport { get; }

    public void Redraw() { }

    public Bitmap CaptureToBitmap(Size size)
    {
        var bitmap = new Bitmap(size.Width, size.Height);
        using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.White);
        return bitmap;
    }
}

public sealed class RhinoViewport
{
    private readonly RhinoDoc _doc;

    internal RhinoViewport(RhinoDoc doc, string name, DefinedViewportProjection projection)
    {
        _doc = doc;
        SetProjection(projection, name, false);
    }

    public string Name { get; set; } = "";
    public Size Size { get; set; } = new(1200, 800);
    public bool IsParallelProjection { get; private set; }
    public bool IsPerspectiveProjection => !IsParallelProjection;
    public Vector3d CameraDirection { get; private set; }

    public bool SetProjection(DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
    {
        CameraDirection = projection switch
        {
            DefinedViewportProjection.Top => -Vector3d.ZAxis,
            DefinedViewportProjection.Bottom => Vector3d.ZAxis,
            DefinedViewportProjection.Front => Vector3d.YAxis,
            DefinedViewportProjection.Back => -Vector3d.YAxis,
            DefinedViewportProjection.Left => Vector3d.XAxis,
            DefinedViewportProjection.Right => -Vector3d.XAxis,
            _ => new Vector3d(-1, 1, -1) / Math.Sqrt(3),
        };
        IsParallelProjection = projection != DefinedViewportProjection.Perspective;
        if (!string.IsNullOrEmpty(viewName)) Name = viewName;
        return true;
    }

    internal void Restore(ViewportInfo camera)
    {
        CameraDirection = camera.CameraDirection;
        IsParallelProjection = camera.IsParallelProjection;
    }

    public bool ZoomExtents() => Frame(_doc.Objects);

    public bool ZoomExtentsSelected() => Frame(_doc.Objects.GetSelectedObjects(false, false));

    /// <summary>The renderer is not rebuilt: a zoom only answers whether there is anything to frame.</summary>
    private static bool Frame(IEnumerable<RhinoObject> objects) => objects.Any(o => o.Geometry.GetBoundingBox(false).IsValid);
}
