// Stand-in for RhinoCommon's RhinoObject and ObjectEnumeratorSettings: an object of the
// document's File3dm, with the selection and serial number that only a running Rhino keeps.
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public sealed class ObjectEnumeratorSettings
{
    public bool ActiveObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool DeletedObjects { get; set; }
    public bool VisibleFilter { get; set; }
    public bool LockedObjects { get; set; } = true;
}

public sealed class RhinoObject
{
    private static uint _serials;
    private readonly RhinoDoc _doc;
    private File3dmObject _object;
    private bool _selected;

    internal RhinoObject(RhinoDoc doc, File3dmObject object_)
    {
        _doc = doc;
        _object = object_;
        Id = object_.Attributes.ObjectId;
    }

    public Guid Id { get; }
    /// <summary>Changes whenever the object changes.</summary>
    public uint RuntimeSerialNumber { get; private set; } = ++_serials;
    public ObjectAttributes Attributes => _object.Attributes;
    public GeometryBase Geometry => _object.Geometry;
    public string? Name => _object.Attributes.Name;

    internal void Replace(File3dmObject object_)
    {
        _object = object_;
        RuntimeSerialNumber = ++_serials;
    }

    public bool CommitChanges()
    {
        RuntimeSerialNumber = ++_serials;
        _doc.Modified();
        return true;
    }

    public int IsSelected(bool checkSubObjects) => _selected ? 2 : 0;

    public int Select(bool on)
    {
        if (_selected == on) return 0;
        _selected = on;
        _doc.Selected(on);
        return 1;
    }
}
