// Stand-in for RhinoCommon's commands, plug-ins and panels (Rhino.Commands, Rhino.PlugIns, Rhino.UI).
// The host (stubs/Rhino) constructs the plug-in's commands and plug-in, as Rhino does.
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        private static readonly List<Command> Registered = new();
        private static int _running;

        /// <summary>A command is registered with the host when it is constructed.</summary>
        protected Command()
        {
            lock (Registered) Registered.Add(this);
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>True while a command runs.</summary>
        public static bool InCommand() => _running > 0;

        internal static Command? Find(string englishName)
        {
            lock (Registered)
                return Registered.LastOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        }

        internal Result Run(RhinoDoc doc)
        {
            _running++;
            try { return RunCommand(doc, RunMode.Interactive); }
            catch (Exception error)
            {
                // Rhino catches what a command throws, and says it.
                RhinoApp.WriteLine($"{EnglishName}: {error}");
                return Result.Failure;
            }
            finally { _running--; }
        }
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Host side: loads the plug-in once, as Rhino does; a failure is written, not thrown.</summary>
        public LoadReturnCode Load()
        {
            string error = "";
            LoadReturnCode code = OnLoad(ref error);
            if (code != LoadReturnCode.Success) RhinoApp.WriteLine($"Unable to load {GetType().Name}: {error}");
            return code;
        }
    }
}

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Types = new();
        private static readonly Dictionary<(Guid, uint), object> Opened = new();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
            => Types[panelType.GUID] = panelType;

        /// <summary>Constructs the panel with the active document's serial number, once per document.</summary>
        public static void OpenPanel(Guid panelId)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc is null || !Types.TryGetValue(panelId, out Type? type)) return;
            if (!Opened.ContainsKey((panelId, doc.RuntimeSerialNumber)))
                Opened[(panelId, doc.RuntimeSerialNumber)] = Activator.CreateInstance(type, doc.RuntimeSerialNumber)!;
        }

        public static T? GetPanel<T>(uint documentSerialNumber) where T : class
            => Opened.TryGetValue((typeof(T).GUID, documentSerialNumber), out object? panel) ? panel as T : null;
    }
}
