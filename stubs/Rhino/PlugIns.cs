// Stand-in for Rhino's plug-in, command and panel hosting (RhinoCommon), which cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public PersistentSettings Settings { get; internal set; }
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        internal static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.UI
{
    public static class Panels
    {
        static readonly Dictionary<Guid, Type> _registered = new Dictionary<Guid, Type>();
        static readonly Dictionary<(uint, Guid), object> _open = new Dictionary<(uint, Guid), object>();

        /// <summary>The panel shown last, which the host's screen draws.</summary>
        public static Eto.Forms.Control Shown { get; private set; }

        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
            => _registered[panelType.GUID] = panelType;

        /// <summary>Creates the panel once per document, with its serial number, and shows it.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!_registered.TryGetValue(panelId, out var type)) throw new InvalidOperationException("No panel registered as " + panelId);
            var doc = RhinoDoc.ActiveDoc;
            if (!_open.TryGetValue((doc.RuntimeSerialNumber, panelId), out var panel))
                _open[(doc.RuntimeSerialNumber, panelId)] = panel = Activator.CreateInstance(type, doc.RuntimeSerialNumber);
            Shown = (Eto.Forms.Control)panel;
            Headless.Screen.Raise<Eto.Forms.Control.ICallback>(Shown, c => c.OnShown(Shown, EventArgs.Empty));
        }
    }

    public static class StatusBar
    {
        /// <summary>
        /// Rhino shows this text in its status bar; this stub prints it to standard output behind a
        /// fixed prefix.
        /// </summary>
        public static void SetMessagePane(string message) => RhinoApp.WriteLine("[status bar] " + message);
    }
}
