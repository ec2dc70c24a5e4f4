// Stand-in for Rhino's host API (RhinoCommon, namespaces Rhino.Commands, Rhino.PlugIns, Rhino.UI
// and Rhino.Runtime), written for this project. Plain own code: commands, plug-ins with persistent
// settings, panels shown in their own window, the host's assembly search paths.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    /// <summary>
    /// This stub has fewer members than Rhino's Result, which also has UnknownCommand,
    /// CancelModelessDialog and ExitRhino.
    /// </summary>
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Runs the command on the given document (the active one when null).</summary>
        internal Result Run(RhinoDoc doc)
        {
            // The mode is always Interactive here; Rhino passes Scripted when a script runs the
            // command.
            return RunCommand(doc ?? RhinoDoc.ActiveDoc, RunMode.Interactive);
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog
    }

    public abstract class PlugIn
    {
        protected PlugIn()
        {
            try
            {
                Settings = PersistentSettings.Load(SettingsFile);
            }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoApp.WriteLine("Settings of {0} not read: {1}", GetType().Name, ex.Message);
                Settings = new PersistentSettings();
            }
        }

        /// <summary>%APPDATA%/RhinoStandIn/&lt;type name&gt;.settings.json</summary>
        internal string SettingsFile
        {
            get
            {
                string appData = Environment.GetEnvironmentVariable("APPDATA");
                if (string.IsNullOrEmpty(appData))
                {
                    appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                return Path.Combine(appData, "RhinoStandIn", GetType().Name + ".settings.json");
            }
        }

        public PersistentSettings Settings { get; }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        protected virtual void OnShutdown()
        {
        }

        protected void SaveSettings()
        {
            Settings.Save(SettingsFile);
        }

        /// <summary>Calls OnLoad as the host does once the plug-in and its commands exist.</summary>
        internal LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = string.Empty;
            return OnLoad(ref errorMessage);
        }

        /// <summary>Calls OnShutdown, then saves the settings.</summary>
        internal void Shutdown()
        {
            OnShutdown();
            SaveSettings();
        }
    }
}

namespace Rhino.UI
{
    public enum PanelType
    {
        PerDoc,
        System
    }

    public static class Panels
    {
        private sealed class Entry
        {
            internal Type ControlType;
            internal string Caption;
            internal Icon Icon;
            internal Control Control;
            internal Form Window;
        }

        private static readonly Dictionary<Guid, Entry> panels = new Dictionary<Guid, Entry>();

        public static void RegisterPanel(PlugIn plugin, Type controlType, string caption, Icon icon, PanelType panelType)
        {
            // The plug-in and panel type are ignored, so a PerDoc panel gets one shared control
            // here, whereas Rhino keeps PerDoc panels per document.
            panels[controlType.GUID] = new Entry { ControlType = controlType, Caption = caption, Icon = icon };
        }

        public static bool IsPanelVisible(Guid panelId)
        {
            return panels.TryGetValue(panelId, out var entry) && entry.Window != null && !entry.Window.IsDisposed
                && entry.Window.Visible;
        }

        /// <summary>Creates the control on first open (on the calling thread) and shows its window.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!panels.TryGetValue(panelId, out var entry))
            {
                RhinoApp.WriteLine("No panel registered with id {0}.", panelId);
                return;
            }
            if (entry.Control == null || entry.Control.IsDisposed)
            {
                entry.Control = (Control)Activator.CreateInstance(entry.ControlType);
                if (entry.Window != null && !entry.Window.IsDisposed)
                {
                    entry.Window.Dispose();
                }
                entry.Window = null;
            }
            if (entry.Window == null || entry.Window.IsDisposed)
            {
                var size = entry.Control.Size;
                var window = new Form { Text = entry.Caption, ShowInTaskbar = false };
                if (entry.Icon != null)
                {
                    window.Icon = entry.Icon;
                }
                window.ClientSize = new Size(Math.Max(size.Width, 200), Math.Max(size.Height, 200));
                entry.Control.Dock = DockStyle.Fill;
                window.Controls.Add(entry.Control);
                // Closing the window by hand hides the panel, as closing a docked panel does.
                window.FormClosing += (s, e) =>
                {
                    if (e.CloseReason == CloseReason.UserClosing)
                    {
                        e.Cancel = true;
                        window.Hide();
                    }
                };
                entry.Window = window;
            }
            entry.Window.Show();
        }

        public static void ClosePanel(Guid panelId)
        {
            if (panels.TryGetValue(panelId, out var entry) && entry.Window != null && !entry.Window.IsDisposed)
            {
                entry.Window.Hide();
            }
        }

        /// <summary>The panel's control, or null before it was first opened.</summary>
        internal static Control GetPanelControl(Guid panelId)
        {
            return panels.TryGetValue(panelId, out var entry) ? entry.Control : null;
        }

        /// <summary>Closes every panel window and forgets the registrations (host shutdown).</summary>
        internal static void Reset()
        {
            foreach (var entry in panels.Values)
            {
                if (entry.Window != null && !entry.Window.IsDisposed)
                {
                    entry.Window.Controls.Clear();
                    entry.Window.Dispose();
                }
            }
            panels.Clear();
        }
    }

    public static class DrawingUtilities
    {
        public static Icon IconFromResource(string resourceName, Assembly assembly)
        {
            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                throw new ArgumentException($"Resource '{resourceName}' not found in {assembly.GetName().Name}.", nameof(resourceName));
            }
            using (stream)
            {
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                copy.Position = 0;
                return new Icon(copy);
            }
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        private static readonly List<string> searchPaths = new List<string>();

        /// <summary>The folders the host loaded plug-ins from.</summary>
        public static string[] GetAssemblySearchPaths()
        {
            return searchPaths.ToArray();
        }

        internal static void AddAssemblySearchPath(string folder)
        {
            string full = Path.GetFullPath(folder);
            if (!searchPaths.Contains(full))
            {
                searchPaths.Add(full);
            }
        }
    }
}
