using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using System.Drawing;
using System.IO;

namespace SidaRhino;

/// <summary>
/// Sida's adapter for Rhino.
/// </summary>
public class SidaRhinoPlugIn : PlugIn
{
    /// <summary>
    /// Instance is null until the host constructs the plugin.
    /// </summary>
    public SidaRhinoPlugIn()
    {
        Instance = this;
        // Hooked in the constructor, before OnLoad runs, so it is already in place when code
        // first touches the dependent libraries.
        AppDomain.CurrentDomain.AssemblyResolve += BesideThePlugIn;
    }

    /// <summary>
    /// Rhino does not find the other dlls beside the plug-in (System.Text.Json and the like) by
    /// itself, though this plug-in's code already uses their types. A dll of the asked name in
    /// the plug-in's folder is read from there; anything else is left to the default rules.
    /// </summary>
    private static System.Reflection.Assembly? BesideThePlugIn(object? sender, ResolveEventArgs args)
    {
        var name = new System.Reflection.AssemblyName(args.Name).Name;
        var folder = Path.GetDirectoryName(typeof(SidaRhinoPlugIn).Assembly.Location);
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(folder)) return null;
        var path = Path.Combine(folder, name + ".dll");
        return File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
    }

    public static SidaRhinoPlugIn? Instance { get; private set; }

    /// <summary>
    /// Load with Rhino rather than on demand, so the panel and the live link are there
    /// from the moment a document is opened.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // Runs before the live link starts; a failure here is printed, never thrown.
        RegisterPanel();
        LiveLink.Ensure();
        RhinoApp.WriteLine("Sida: SidaPanel 명령으로 패널을 엽니다. Sida 앱이 켜져 있어야 합니다.");
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// The panel is this plugin's one window. A failure to attach one costs exactly that —
    /// the commands still work — so name the fallback rather than failing the load.
    /// </summary>
    private void RegisterPanel()
    {
        try
        {
            using Stream? icon = typeof(SidaRhinoPlugIn).Assembly.GetManifestResourceStream("SidaRhino.Resources.Sida.ico");
            // A missing resource yields a null stream and falls back to the system icon without an
            // exception.
            Icon image = icon is not null
                ? new Icon(icon)
                : SystemIcons.Application;
            Panels.RegisterPanel(this, typeof(SidaPanel), "Sida", image);
        }
        catch (Exception)
        {
            // No icon to read, or one the host refuses — register with the system icon instead.
            try { Panels.RegisterPanel(this, typeof(SidaPanel), "Sida", SystemIcons.Application); }
            catch (Exception error)
            {
                // Only printed: the load still returns Success and the commands stay usable.
                RhinoApp.WriteLine("Sida: 패널을 붙이지 못했습니다(" + error.Message +
                                   "). SidaBrowser 명령으로 브라우저에서 여세요.");
            }
        }
    }
}
