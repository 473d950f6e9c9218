using Eto.Forms;
using Eto.Drawing;
using System.Runtime.InteropServices;

namespace SidaRhino;

/// <summary>
/// The one window Sida talks through, in Eto, whose assemblies already ship inside Rhino.
/// <para/>
/// When Sida is up and a web view is available, the panel shows Sida's page; otherwise it
/// says what is wrong and offers to open the page in the browser.
/// </summary>
[Guid("8E2D5C1A-7B3F-4E6A-9C2D-1F4B7A9E3D21")]
public class SidaPanel : Panel
{
    private const string SidaOff = "Sida 앱이 꺼져 있습니다. Sida를 켜면 이 패널이 저절로 이어집니다.";
    private const string NoWebView = "이 라이노에서는 패널 화면을 안에 띄울 수 없습니다. " +
                                     "아래 단추로 브라우저에서 열면 똑같이 쓸 수 있습니다.";

    private readonly Eto.Forms.WebView? _web;
    private readonly Label _words = new() { Wrap = WrapMode.Word };
    private readonly Button _browser = new() { Text = "브라우저에서 열기" };
    private readonly StackLayout _aside;
    /// <summary>
    /// Follow runs every second for as long as the panel lives.
    /// </summary>
    private readonly UITimer _timer = new() { Interval = 1.0 };
    private bool _webShown;
    private bool _wasUp;

    // Watches whether Rhino comes back to the front, so the hosted page can be nudged to repaint.
    private readonly UITimer _front = new() { Interval = 0.25 };
    private bool _rhinoInFront = true;
    private bool _nudged;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    public static Guid PanelId => typeof(SidaPanel).GUID;

    public SidaPanel(uint documentSerialNumber)
    {
        try
        {
            // Construction throws where no native web view exists; _web stays null and Follow
            // shows words instead.
            _web = new Eto.Forms.WebView { BrowserContextMenuEnabled = false };
        }
        catch (Exception)
        {
            // No native web view on this machine.
            _web = null;
        }

        _browser.Click += (_, _) => LiveLink.OpenInBrowser();

        _aside = new StackLayout
        {
            Padding = new Padding(16),
            Spacing = 12,
            Items = { _words, _browser },
        };

        MinimumSize = new Size(300, 360);
        Content = _aside;

        // Keep the live link running, switch on or not; a refusal is said the next time
        // someone is looking at the panel.
        LiveLink.Ensure();

        _timer.Elapsed += (_, _) => Follow();
        _timer.Start();
        _front.Elapsed += (_, _) => Repaint();
        _front.Start();
        // Run once now, so the label isn't empty for the first second.
        Follow();
    }

    /// <summary>
    /// When Rhino comes back to the front with the page showing, shift the padding by one pixel
    /// for one tick and back on the next, so the hosted web view paints again.
    /// </summary>
    private void Repaint()
    {
        // A nudge lasts exactly one 0.25 s tick before the padding goes back to 0.
        if (_nudged)
        {
            Padding = new Padding(0);
            _nudged = false;
            return;
        }

        bool rhinoInFront = RhinoInFront();
        // Fires only on the away-to-front transition, not on every tick while Rhino stays in
        // front.
        if (rhinoInFront && !_rhinoInFront && _webShown && ReferenceEquals(Content, _web))
        {
            Padding = new Padding(0, 0, 0, 1);
            _nudged = true;
        }

        _rhinoInFront = rhinoInFront;
    }

    /// <summary>
    /// Whether the foreground window belongs to this process. <c>true</c> on non-Windows
    /// and on query failure.
    /// </summary>
    private static bool RhinoInFront()
    {
        if (!Compat.IsWindows()) return true;

        try
        {
            nint foreground = GetForegroundWindow();
            // No foreground window counts as away, so the next real return is seen as a
            // transition.
            if (foreground == IntPtr.Zero) return false;
            GetWindowThreadProcessId(foreground, out uint process);
            return (int)process == Compat.ProcessId;
        }
        catch (Exception)
        {
            // A failed query counts as in front, so it never triggers a nudge.
            return true;
        }
    }

    /// <summary>
    /// Who holds the panel right now: the page when Sida is up. Checked on every tick, not
    /// once — Sida can come up a moment after the panel opens.
    /// </summary>
    private void Follow()
    {
        bool up = LiveLink.Up;

        if (up && _web is not null)
        {
            // The URL is set once; after that, Sida coming back up only reloads the page.
            if (!_webShown)
            {
                _web.Url = new Uri(LiveLink.PanelUrl);
                Content = _web;
                _webShown = true;
            }
            else if (!_wasUp)
            {
                _web.Reload();
            }
        }
        else if (!_webShown)
        {
            // Up without a web view shows NoWebView with the browser button; down shows LiveLink's
            // problem or SidaOff, with the button hidden.
            string say = up ? NoWebView : LiveLink.Problem ?? SidaOff;
            // Assigned only on change, so the label isn't reset every second.
            if (_words.Text != say) _words.Text = say;
            _browser.Visible = up;
        }

        // Recorded every tick, so a reload happens only on the down-to-up edge.
        _wasUp = up;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stopped so no tick runs against disposed controls, then released: the timers are
            // not child controls, so the panel's own disposal does not reach them.
            _timer.Stop();
            _front.Stop();
            _timer.Dispose();
            _front.Dispose();
        }

        base.Dispose(disposing);
    }
}
