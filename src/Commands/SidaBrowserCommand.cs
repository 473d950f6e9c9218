using Rhino;
using Rhino.Commands;

namespace SidaRhino.Commands;

/// <summary>
/// Makes sure the live link is running and opens it in the browser.
/// </summary>
public class SidaBrowserCommand : Command
{
    public override string EnglishName => "SidaBrowser";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The live link is started before the browser is opened, so the page has something to
        // connect to.
        LiveLink.Ensure();
        LiveLink.OpenInBrowser();
        return Result.Success;
    }
}
