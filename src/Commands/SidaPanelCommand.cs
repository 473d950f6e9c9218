using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace SidaRhino.Commands;

/// <summary>
/// Opens the Sida panel, the one the plug-in registered when it loaded.
/// </summary>
public class SidaPanelCommand : Command
{
    public override string EnglishName => "SidaPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Panels.OpenPanel(SidaPanel.PanelId);
        return Result.Success;
    }
}
