using System;
using System.IO;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace SidaRhino;

/// <summary>
/// 라이노 옆에 붙어 있는 Sida입니다.
///
/// 이것은 다른 앱의 창 안에 들어 있는 네모입니다. 틀을 대신 해 주지 않습니다.
/// 라이노 7에는 Windows 안에 들어갈 WebView가 없어, 그 자리에는 안내 문구와 브라우저 단추만 남깁니다.
/// 나머지는 패널의 브라우저 단추 하나로 닿습니다.
/// </summary>
[Guid("8E2D5C1A-7B3F-4E6A-9C2D-1F4B7A9E3D21")]
public class SidaPanel : Panel
{
    const string SidaOff = "Sida 앱이 꺼져 있습니다. Sida를 켜면 이 패널이 저절로 이어집니다.";
    const string NoWebView = "라이노 7에서는 Sida 패널 화면을 브라우저에서 엽니다. 아래 단추를 누르면 수치 보기, 가져오기, 보내기를 똑같이 쓸 수 있습니다.";

    private readonly WebView? _web;
    private readonly Label _words;
    private readonly Button _browser;
    private readonly StackLayout _aside;
    private readonly UITimer _timer;
    private bool _webShown;
    private bool _wasUp;

    public static Guid PanelId => typeof(SidaPanel).GUID;

    public SidaPanel(uint documentSerialNumber)
    {
        _words = new Label { Wrap = WrapMode.Word };
        _browser = new Button { Text = "브라우저에서 열기" };
        _timer = new UITimer { Interval = 1.0 };
        _web = null;

        _browser.Click += (s, e) => LiveLink.OpenInBrowser();

        _aside = new StackLayout
        {
            Padding = new Padding(16),
            Spacing = 12,
            Items = { _words, _browser },
        };

        // Sida 전체 화면이 옆에 들어갈 폭이 있어야 합니다. 넓으면 라이노가 알아서 좁힙니다.
        MinimumSize = new Size(300, 360);
        Content = _aside;

        // 패널이 뜰 때 스스로 켭니다.
        LiveLink.Ensure();
        // The check runs every second, so the panel catches Sida starting or stopping without
        // being reopened.
        _timer.Elapsed += (s, e) => Follow();
        _timer.Start();
        // Calling Follow once right away means the first text appears without a one-second blank
        // wait.
        Follow();
    }

    /// <summary>Sida가 떠 있으면 그 화면을 보여 주고, 아니면 켜는 방법을 적어 둡니다.</summary>
    private void Follow()
    {
        var up = LiveLink.Up;

        if (up && _web is not null)
        {
            // The URL is set and the content swapped only the first time the link comes up. Later
            // passes just reload.
            if (!_webShown)
            {
                _web.Url = new System.Uri(LiveLink.PanelUrl);
                Content = _web;
                _webShown = true;
            }
            else if (!_wasUp) _web.Reload();
        }
        else if (!_webShown)
        {
            // A reported Problem takes precedence over the generic "Sida is off" text whenever the
            // link is down.
            var say = up ? NoWebView : LiveLink.Problem ?? SidaOff;
            // Only assigning when the text differs avoids relaying out the label every second.
            if (_words.Text != say) _words.Text = say;
            // The browser button only makes sense while Sida is reachable.
            _browser.Visible = up;
        }
        _wasUp = up;
    }

    protected override void Dispose(bool disposing)
    {
        // Stopping the timer keeps Follow from touching controls after the panel is disposed.
        if (disposing) _timer.Stop();
        base.Dispose(disposing);
    }
}

/// <summary>로드될 때 Sida 패널 한 칸을 라이노에 붙여 둡니다.</summary>
public class SidaRhinoPlugIn : PlugIn
{
    public SidaRhinoPlugIn()
    {
        Instance = this;
        // This handler is hooked in the constructor, before OnLoad runs, so it is already in place
        // when code first touches the dependent libraries.
        AppDomain.CurrentDomain.AssemblyResolve += BesideThePlugIn;
    }

    // 라이노는 플러그인 옆에 있는 다른 dll(System.Text.Json 등)에 스스로 닿지 못하는데,
    // 그 라이브러리의 형은 이 플러그인의 코드가 이미 씁니다.
    // 플러그인 폴더에 같은 이름의 dll이 있을 때만 그 자리에서 읽게 합니다.
    private static System.Reflection.Assembly? BesideThePlugIn(object? sender, ResolveEventArgs args)
    {
        var name = new System.Reflection.AssemblyName(args.Name).Name;
        var folder = Path.GetDirectoryName(typeof(SidaRhinoPlugIn).Assembly.Location);
        // Returning null leaves resolution to other handlers and the default rules.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(folder)) return null;
        var path = Path.Combine(folder, name + ".dll");
        // If no file with that name sits in the folder, null is returned, so unrelated lookups are
        // not hijacked.
        return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
    }

    public static SidaRhinoPlugIn? Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        RegisterPanel();
        LiveLink.Ensure();
        RhinoApp.WriteLine("Sida: SidaPanel 명령으로 패널을 엽니다. Sida 앱이 켜져 있어야 합니다.");
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// 패널을 붙입니다. 아이콘을 읽다 실패하면 기본 아이콘으로 한 번 더 붙여 봅니다.
    /// </summary>
    private void RegisterPanel()
    {
        try
        {
            using (var stream = typeof(SidaRhinoPlugIn).Assembly.GetManifestResourceStream("SidaRhino.Resources.Sida.ico"))
            {
                // A missing resource falls back to the stock icon. A corrupt one throws and leads
                // to the second attempt.
                var icon = stream != null ? new System.Drawing.Icon(stream) : System.Drawing.SystemIcons.Application;
                Panels.RegisterPanel(this, typeof(SidaPanel), "Sida", icon);
                return;
            }
        }
        catch (Exception) { }
        try
        {
            Panels.RegisterPanel(this, typeof(SidaPanel), "Sida", System.Drawing.SystemIcons.Application);
        }
        // 예외까지 가면 로딩 전체가 실패하니, 여기서 말하고 넘어갑니다.
        catch (Exception exc)
        {
            RhinoApp.WriteLine($"Sida: 패널을 붙이지 못했습니다({exc.Message}). SidaBrowser 명령으로 브라우저에서 여세요.");
        }
    }
}
