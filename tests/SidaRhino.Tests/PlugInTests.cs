/*
 * Checks three things: that the host loaded the plug-in, that its panel opens and follows whether
 * Sida is running, and that SidaBrowser works whether or not a page can be opened. The panel test
 * stops the shared Sida server and starts it again in finally, so later tests find it running. It
 * then checks that the link carries panel commands again once the server is back.
 */
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace SidaRhino.Tests;

[Collection("host")]
public class PlugInTests(Host host)
{
    [Fact]
    public void TheHostLoadsThePlugInWithItsPanelAndCommands()
    {
        Assert.Equal(LoadReturnCode.Success, host.Loaded);
        // The load writes this line, which tells the user to open the panel with the SidaPanel
        // command.
        Assert.Contains("Sida: SidaPanel 명령으로 패널을 엽니다.", Host.Output);
        Assert.True(LiveLink.Up);
        Assert.True(RhinoApp.RunScript("_SidaPanel", echo: false));
        Assert.NotNull(Panels.GetPanel<SidaPanel>(RhinoDoc.ActiveDoc!.RuntimeSerialNumber));
    }

    [Fact]
    public void ThePanelSaysSidaIsOffAndFollowsItComingBack()
    {
        RhinoDoc shown = Host.Document();
        Host.Box(shown, "Building", 0, 0, 10, 20, 9);
        string FloorHeight() => shown.Layers.FindIndex(shown.Layers.FindByFullPath("Building", -1))!.GetUserString(Meanings.FloorHeightKey);
        // A queued edit reaching the layer shows the link is live before Sida is stopped.
        host.Queue("""{"type": "set_layer", "path": "Building", "meaning": "building", "floor_height": 2}""");
        Host.Until(() => FloorHeight() == "2");
        host.StopSida();
        try
        {
            Host.Until(() => !LiveLink.Up);
            Assert.True(RhinoApp.RunScript("SidaPanel", echo: false));
            // The panel content is a StackLayout: its first item is the status label, its second
            // the browser button.
            var items = ((StackLayout)Panels.GetPanel<SidaPanel>(shown.RuntimeSerialNumber)!.Content).Items;
            var (words, browser) = ((Label)items[0].Control, (Button)items[1].Control);
            Assert.StartsWith("Sida 앱이 꺼져 있습니다.", words.Text);
            Assert.False(browser.Visible);
        }
        finally
        {
            host.StartSida();
        }
        // Fetches the panel again after the restart and waits for the button to show.
        var panel = Panels.GetPanel<SidaPanel>(shown.RuntimeSerialNumber)!;
        var button = (Button)((StackLayout)panel.Content).Items[1].Control;
        Host.Until(() => button.Visible);
        Assert.Contains("브라우저에서 열면", ((Label)((StackLayout)panel.Content).Items[0].Control).Text);
        // A new height reaching the layer proves the link carries commands again.
        host.Queue("""{"type": "set_layer", "path": "Building", "meaning": "building", "floor_height": 3}""");
        Host.Until(() => FloorHeight() == "3");
    }

    [Fact]
    public void SidaBrowserRunsTheLinkAndOpensThePageOrSaysItsAddress()
    {
        string said = Host.Said(() => Assert.True(RhinoApp.RunScript("_SidaBrowser", echo: false)));
        Assert.True(LiveLink.Up);
        // The command may write nothing when the page opens. Whenever it writes something, that
        // must include this document's page address.
        if (said.Length > 0) Assert.Contains($"주소: {host.Url}/app/rhino.html?doc={LiveLink.DocId}", said);
    }
}
