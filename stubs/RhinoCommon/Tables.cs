// Stand-in for RhinoCommon's document tables, over the tables of the document's File3dm.
using System.Collections;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();

    internal ObjectTable(RhinoDoc doc)
    {
        _doc = doc;
        foreach (File3dmObject object_ in doc.File.Objects) _objects.Add(new RhinoObject(doc, object_));
    }

    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
        var copy = attributes.Duplicate();
        if (copy.ObjectId == Guid.Empty) copy.ObjectId = Guid.NewGuid();
        Guid id = Put(geometry, copy);
        if (id == Guid.Empty) return id;
        _objects.Add(new RhinoObject(_doc, _doc.File.Objects.FindId(id)));
        _doc.Added();
        return id;
    }

    /// <summary>The File3dm takes a text only through AddText.</summary>
    private Guid Put(GeometryBase geometry, ObjectAttributes attributes) => geometry is TextEntity text
        ? _doc.File.Objects.AddText(text.PlainText, text.Plane, text.TextHeight, "Arial", false, false, text.Justification, attributes)
        : _doc.File.Objects.Add(geometry, attributes);

    /// <summary>
    /// The quiet flag is ignored in this stub, whereas in RhinoCommon it decides whether error
    /// messages are shown when the delete fails.
    /// </summary>
    public bool Delete(RhinoObject object_, bool quiet)
    {
        if (!_objects.Remove(object_)) return false;
        _doc.File.Objects.Delete(object_.Id);
        _doc.Deleted();
        return true;
    }

    public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

    /// <summary>Replaces the object's attributes: the File3dm keeps them with the geometry, so both are added again.</summary>
    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
    {
        RhinoObject? object_ = FindId(objectId);
        if (object_ is null) return false;
        var geometry = object_.Geometry.Duplicate();
        var attributes = newAttributes.Duplicate();
        attributes.ObjectId = objectId;
        _doc.File.Objects.Delete(objectId);
        Put(geometry, attributes);
        object_.Replace(_doc.File.Objects.FindId(objectId));
        _doc.Modified();
        return true;
    }

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => _objects.Where(o =>
        (settings.HiddenObjects || (o.Attributes.Visible && o.Attributes.Mode != ObjectMode.Hidden))
        && (settings.LockedObjects || o.Attributes.Mode != ObjectMode.Locked)).ToList();

    /// <summary>
    /// The includeLights and includeGrips flags are ignored in this stub, unlike RhinoCommon, which
    /// leaves lights and grips out of the result when they are false.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        => _objects.Where(o => o.IsSelected(false) > 0).ToList();

    public int UnselectAll()
    {
        int count = 0;
        foreach (RhinoObject object_ in GetSelectedObjects(false, false)) count += object_.Select(false);
        if (count > 0) _doc.DeselectedAll();
        return count;
    }

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable : IEnumerable<Layer>
{
    private readonly RhinoDoc _doc;
    internal LayerTable(RhinoDoc doc) => _doc = doc;

    public int CurrentLayerIndex { get; set; }

    public Layer? FindIndex(int index) => index >= 0 && index < _doc.File.AllLayers.Count ? _doc.File.AllLayers.FindIndex(index) : null;

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
        => this.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index
           ?? notFoundReturnValue;

    /// <summary>As in Rhino, a name holding the path separator "::" is refused with -1.</summary>
    public int Add(Layer layer)
    {
        if (layer.Name.Contains(ModelComponent.NamePathSeparator)) return -1;
        _doc.File.AllLayers.Add(layer);
        _doc.LayersChanged();
        return _doc.File.AllLayers.Count - 1;
    }

    /// <summary>The layers handed out are the file's own, so their changes are already in; this tells the listeners.</summary>
    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
        Layer? layer = FindIndex(layerIndex);
        if (layer is null) return false;
        if (!ReferenceEquals(layer, newSettings) && newSettings.Index != layerIndex)
        {
            layer.CopyAttributesFrom(newSettings);
            foreach (string key in newSettings.GetUserStrings().AllKeys) layer.SetUserString(key, newSettings.GetUserString(key));
        }
        _doc.LayersChanged();
        return true;
    }

    public IEnumerator<Layer> GetEnumerator() => _doc.File.AllLayers.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MaterialTable
{
    private readonly RhinoDoc _doc;
    internal MaterialTable(RhinoDoc doc) => _doc = doc;

    /// <summary>
    /// The ignoreDeletedMaterials flag is ignored in this stub, while RhinoCommon uses it to pass
    /// over deleted materials.
    /// </summary>
    public int Find(string materialName, bool ignoreDeletedMaterials)
        => _doc.File.AllMaterials.FirstOrDefault(m => m.Name == materialName)?.Index ?? -1;

    public int Add(Material material) => _doc.File.AllMaterials.AddMaterial(material);
}

public sealed class HatchPatternTable
{
    private readonly RhinoDoc _doc;
    internal HatchPatternTable(RhinoDoc doc) => _doc = doc;

    public HatchPattern? FindName(string name) => _doc.File.AllHatchPatterns.FindName(name);

    public int Add(HatchPattern pattern)
    {
        _doc.File.AllHatchPatterns.Add(pattern);
        return _doc.File.AllHatchPatterns.Count - 1;
    }
}

public sealed class LinetypeTable
{
    private readonly RhinoDoc _doc;
    internal LinetypeTable(RhinoDoc doc) => _doc = doc;

    public Linetype? FindName(string name) => _doc.File.AllLinetypes.FindName(name);
}

public sealed class DimStyleTable
{
    private readonly RhinoDoc _doc;
    internal DimStyleTable(RhinoDoc doc) => _doc = doc;

    /// <summary>The first dimension style; a document without one gets a default.</summary>
    public DimensionStyle Current
    {
        // This stub always returns the style at index 0, adding one named "Default" when the file
        // has none, whereas RhinoCommon returns the document's current dimension style, which can
        // sit at any index.
        get
        {
            if (_doc.File.AllDimStyles.Count == 0) _doc.File.AllDimStyles.Add(new DimensionStyle { Name = "Default" });
            return _doc.File.AllDimStyles.FindIndex(0);
        }
    }
}

public sealed class GroupTable
{
    private readonly RhinoDoc _doc;
    internal GroupTable(RhinoDoc doc) => _doc = doc;

    public int Add(string groupName, IEnumerable<Guid> objectIds)
    {
        int index = _doc.File.AllGroups.AddGroup();
        _doc.File.AllGroups.FindIndex(index).Name = groupName;
        foreach (Guid id in objectIds) _doc.Objects.FindId(id)?.Attributes.AddToGroup(index);
        return index;
    }
}

public sealed class NamedViewTable : IEnumerable<ViewInfo>
{
    private readonly RhinoDoc _doc;
    internal NamedViewTable(RhinoDoc doc) => _doc = doc;

    public int FindByName(string name)
    {
        int index = 0;
        foreach (ViewInfo view in _doc.File.AllNamedViews)
        {
            if (string.Equals(view.Name, name, StringComparison.OrdinalIgnoreCase)) return index;
            index++;
        }
        return -1;
    }

    public bool Restore(int index, RhinoViewport viewport)
    {
        if (index < 0 || index >= _doc.File.AllNamedViews.Count) return false;
        viewport.Restore(_doc.File.AllNamedViews[index].Viewport);
        return true;
    }

    public IEnumerator<ViewInfo> GetEnumerator() => _doc.File.AllNamedViews.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ViewTable
{
    private readonly RhinoDoc _doc;
    private readonly RhinoView[] _views;

    internal ViewTable(RhinoDoc doc)
    {
        _doc = doc;
        _views = new[]
        {
            new RhinoView(doc, "Top", DefinedViewportProjection.Top),
            new RhinoView(doc, "Front", DefinedViewportProjection.Front),
            new RhinoView(doc, "Right", DefinedViewportProjection.Right),
            new RhinoView(doc, "Perspective", DefinedViewportProjection.Perspective),
        };
        ActiveView = _views[3];
    }

    public RhinoView? ActiveView { get; set; }

    /// <summary>
    /// Empty in this stub, so nothing is drawn; RhinoCommon redraws every view of the document.
    /// </summary>
    public void Redraw() { }

    /// <summary>
    /// Only the four standard views exist here and includePageViews is ignored, unlike RhinoCommon,
    /// which also returns layout page views when that flag is true.
    /// </summary>
    public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) => includeStandardViews ? _views.ToArray() : Array.Empty<RhinoView>();

    public RhinoView? Find(string mainViewportName, bool compareCase) => _views.FirstOrDefault(v =>
        string.Equals(v.ActiveViewport.Name, mainViewportName, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
}
