// Stand-in for Rhino's Eto platform, which is part of the Rhino host and is not served.
// Every Eto handler is a proxy that keeps the values set on it; a UITimer fires Elapsed through
// RhinoApp.InvokeOnUiThread. A WebView gets no handler, so its constructor throws, as on a
// Rhino without a web view.
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.UI;

public sealed class EtoPlatform : Platform
{
    public EtoPlatform()
    {
        foreach (Type type in typeof(Platform).Assembly.GetExportedTypes())
            if (type.IsInterface && type.Name == "IHandler" && type.DeclaringType != typeof(WebView))
                Add(type, () => Handler.For(type));
    }

    public override string ID => "rhino-stand-in";
    public override bool IsDesktop => true;
    public override bool IsMac => false;
    public override bool IsWinForms => false;
    public override bool IsWpf => false;
    public override bool IsGtk => false;

    /// <summary>Keeps what was set on a handler, and answers it back.</summary>
    public class Handler : DispatchProxy
    {
        private readonly Dictionary<string, object?> _values = new();
        private Timer? _timer;

        internal static object For(Type handlerType)
            => typeof(DispatchProxy).GetMethod(nameof(Create))!.MakeGenericMethod(handlerType, typeof(Handler)).Invoke(null, null)!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            string name = method!.Name;
            if (name.StartsWith("set_", StringComparison.Ordinal))
            {
                _values[name.Substring(4)] = args![args.Length - 1];
                return null;
            }
            if (name.StartsWith("get_", StringComparison.Ordinal) && _values.TryGetValue(name.Substring(4), out object? value))
                return value;
            if (name == nameof(UITimer.Start) && _values.TryGetValue("Widget", out object? widget) && widget is UITimer timer)
            {
                _timer?.Dispose();
                int every = (int)Math.Max(1, timer.Interval * 1000);
                _timer = new Timer(_ => RhinoApp.InvokeOnUiThread((Action)(() => Elapsed(timer))), null, every, every);
                return null;
            }
            if (name == nameof(UITimer.Stop))
            {
                _timer?.Dispose();
                _timer = null;
                return null;
            }
            Type type = method.ReturnType;
            if (type == typeof(bool) && name == "get_Visible") return true;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        private void Elapsed(UITimer timer)
        {
            if (_timer is null) return;
            typeof(UITimer).GetMethod("OnElapsed", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(timer, new object[] { EventArgs.Empty });
        }
    }
}
