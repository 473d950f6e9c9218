using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace SidaRhino;

/// <summary>
/// Sida 뜻≡線. 라이노가 저장하는 곳은 둘이고 다른 일을 합니다.
/// 역할(Role)은 라이노가 이미 아는 것이라 그 자리에 둡니다.
/// Sida에만 있는 정보(뜻, 층고)는 레이어 사용자 문자로 둡니다 —
/// 색을 문이라고 믿는 것과 같은 종류의 일을 피하려고 빨강/파랑 대신 글로 적습니다.
/// </summary>
public static class Meanings
{
    public const string ProjectKey = "sida.project";
    public const string MeaningKey = "sida.meaning";
    public const string FloorHeightKey = "sida.floor_height";
    public const string AutosyncKey = "sida.autosync";

    public static string? Project(RhinoDoc doc)
    {
        var value = doc.Strings.GetValue(ProjectKey);
        // Whitespace-only project names count as unset, so callers only have to check for null.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public static void SetProject(RhinoDoc doc, string name) => doc.Strings.SetString(ProjectKey, name);

    /// <summary>
    /// Only the exact text "1" turns autosync on. An empty value, a missing key or any other text
    /// leaves it off.
    /// </summary>
    public static bool Autosync(RhinoDoc doc) => doc.Strings.GetValue(AutosyncKey) == "1";

    public static void SetAutosync(RhinoDoc doc, bool on) => doc.Strings.SetString(AutosyncKey, on ? "1" : "");

    public static string MeaningOf(Layer layer) => layer.GetUserString(MeaningKey) ?? "";

    public static double? FloorHeightOf(Layer layer)
    {
        var text = layer.GetUserString(FloorHeightKey);
        // Zero, negative or unparsable heights read as null, meaning "not set". The invariant
        // culture keeps "3.5" from being misread where the decimal separator is a comma.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
    }

    public static void Set(RhinoDoc doc, int layerIndex, string meaning, double? floorHeight)
    {
        var layer = doc.Layers.FindIndex(layerIndex);
        if (layer is null) return;
        layer.SetUserString(MeaningKey, meaning ?? "");
        // 비워두면 숫자가 아니라 빈 문자를 둡니다. "아직 정하지 않음"을 숫자로 적으면
        // 다른 곳에서 "0미터"로 읽힐 수 있습니다.
        layer.SetUserString(FloorHeightKey, floorHeight is { } height ? height.ToString("0.###", CultureInfo.InvariantCulture) : "");
        // Layers.Modify writes the changed copy back into the table. quiet: true keeps the update
        // out of the command line.
        doc.Layers.Modify(layer, layerIndex, quiet: true);
    }

    // 이미 지은 뜻은 라이노 쪽에서 지우거나 바꾸지 않습니다. 손으로 적은 문구는 사람의 것입니다.
    public static HashSet<string> Built(IEnumerable<Meaning> meanings)
        => new HashSet<string>(meanings.Where(m => m.Built).Select(m => m.Code));

    /// <summary>
    /// Deleted layers stay in the table with IsDeleted set, so they are filtered out here.
    /// </summary>
    public static IReadOnlyList<(Layer Layer, string Meaning, double? FloorHeight)> All(RhinoDoc doc)
    {
        var list = new List<(Layer, string, double?)>();
        foreach (var layer in doc.Layers)
            if (!layer.IsDeleted) list.Add((layer, MeaningOf(layer), FloorHeightOf(layer)));
        return list;
    }
}
