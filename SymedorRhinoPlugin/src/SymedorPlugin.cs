/*
 * Plug-in object whose constructor publishes it through the static Instance, which the command and
 * panel use. OnLoad restores stored settings into SymedorSettings, hooks application closing to
 * disconnect, and registers the panel type with its embedded icon. It then redirects Console
 * output and error to a log file under the user's AppData folder and writes the assembly search
 * paths and loaded assemblies into it. OnShutdown restores the console and closes the log,
 * disposes the panel if one was created, and writes the settings back before calling the base.
 */
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Rhino.Runtime;
using Symedor.RhinoPlugin.UserControls;
using Symedor.SharedRhino;
using Symedor.Shared;

namespace Symedor.RhinoPlugin
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    ///</summary>
    public class SymedorPlugin : PlugIn
    {
        public SymedorPlugin()
        {
            Instance = this;
        }

        ///<summary>Gets the only instance of the SymedorRhinoPlugin plug-in.</summary>
        public static SymedorPlugin Instance { get; private set; }

        /// <summary>
        /// Set by the panel's constructor, so it stays null until the panel is created; OnShutdown
        /// therefore uses a null-conditional call.
        /// </summary>
        public SymedorRhinoUserControl PanelUserControl { get; set; } = null;
        public string SymedorLogFile { get; set; }

        //console log code
        TextWriter _oldwriter { get; set; } = null;
        /// <summary>
        /// _oldwriter holds the Console.Out captured before redirection so CloseConsoleLog can
        /// restore it; _newwriter stays null if the log stream could not be opened.
        /// </summary>
        TextWriter _newwriter { get; set; } = null;


        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            //load Stored Settings
            LoadSettings();


            // Register the panel here
            Type panelType = typeof(SymedorRhinoUserControl);

            // Register a closing event handler to handle Rhino application shutdown
            RhinoApp.Closing += (o, e) =>
            {
                APIHelper.Disconnect((message) => RhinoApp.WriteLine(message));
            };

            // Load the image from the embedded resource
            Icon panelicon = DrawingUtilities.IconFromResource("Symedor.RhinoPlugin.EmbeddedResources.Symedor.ico", GetType().Assembly);
            // PanelType.System registers a single panel shared by all documents rather than one
            // per document.
            Panels.RegisterPanel(this, panelType, "Symedor", panelicon, PanelType.System);

            //load log paths
            SymedorLogFile = Path.Combine(GetLogPath(), "SymedorRhinoLog.txt");

            WriteToRhino($"Symedor log file: {SymedorLogFile}");

            SetConsoleLog(SymedorLogFile);

            // Echoes only the search paths on the command line; both lists still go to the
            // console, which is the log file if redirection succeeded.
            DumpDllHell(true, false);

            return base.OnLoad(ref errorMessage);
        }

        public void LoadSettings()
        {
            // Missing keys load as empty strings. The two expiration values are stored as JSON
            // text and are parsed back to nullable DateTime here, matching the AsJson calls in
            // SaveSettings.
            SymedorSettings.AccessToken = base.Settings.GetString("skToken", String.Empty);
            SymedorSettings.RefreshToken = base.Settings.GetString("skRefreshToken", String.Empty);

            SymedorSettings.AccessTokenExpiration = Shared.Helper.FromJson<DateTime?>(base.Settings.GetString("skTokenExp", String.Empty));
            SymedorSettings.RefreshTokenExpiration = Shared.Helper.FromJson<DateTime?>(base.Settings.GetString("skRefreshTokenExp", String.Empty));

            SymedorSettings.Email = base.Settings.GetString("skEmail", String.Empty);

            // Version comes from the running Rhino rather than from storage, and SaveSettings
            // never writes it.
            SymedorSettings.Version = RhinoApp.Version.ToString();
        }

        public void SaveSettings()
        {
            base.Settings.SetString("skToken", SymedorSettings.AccessToken);
            base.Settings.SetString("skTokenExp", Shared.Helper.AsJson(SymedorSettings.AccessTokenExpiration));

            base.Settings.SetString("skRefreshToken", SymedorSettings.RefreshToken);
            base.Settings.SetString("skRefreshTokenExp", Shared.Helper.AsJson(SymedorSettings.RefreshTokenExpiration));

            base.Settings.SetString("skEmail", SymedorSettings.Email);

            // The SetString calls above only reach persistent storage through this base call.
            base.SaveSettings();
        }

        protected override void OnShutdown()
        {
            // The log is closed first, so any console output from the later steps goes to the
            // restored writers; disposing the panel also calls a disconnect.
            CloseConsoleLog();

            Instance.PanelUserControl?.Dispose();

            SaveSettings();

            base.OnShutdown();
        }


        /// <summary>
        /// Each flag only controls the command-line echo of its own list; the console always
        /// receives both lists.
        /// </summary>
        public void DumpDllHell(bool isShowDllPathes, bool isShowLoadedDlls)
        {
            string[] paths = HostUtils.GetAssemblySearchPaths();

            if (isShowDllPathes) WriteToRhino("Pathes for dll:");
            WriteConsoleInfo("Pathes for dll:");
            foreach (string path in paths)
            {
                if (isShowDllPathes) WriteToRhino(path);
                WriteConsoleInfo(path);
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            if (isShowLoadedDlls) WriteToRhino("Loaded assemblies:");
            WriteConsoleInfo("Loaded assemblies:");
            foreach (Assembly assembly in assemblies)
            {
                if (isShowLoadedDlls) WriteToRhino(assembly.FullName);
                WriteConsoleInfo(assembly.FullName);
            }
        }


        /// <summary>
        /// Returns %APPDATA%\Symedor\Logs and creates it on first use.
        /// </summary>
        public static string GetLogPath()
        {
            string appData = Environment.GetEnvironmentVariable("APPDATA");
            string addinsFolder = Path.Combine(appData, "Symedor", "Logs");

            // CreateDirectory also creates the Symedor parent folder if it does not exist yet.
            if (!Directory.Exists(addinsFolder)) Directory.CreateDirectory(addinsFolder);

            return addinsFolder;
        }

        private void SetConsoleLog(string logFile)
        {
            _oldwriter = Console.Out;
            try
            {
                // FileMode.Append creates the file when it is missing and writes at its end, so
                // the log grows across sessions; output and error share one writer.
                _newwriter = new StreamWriter(new FileStream(logFile, FileMode.Append));

                Console.SetOut(_newwriter);
                Console.SetError(_newwriter);
            }
            catch (Exception ex)
            {
                // Loading continues after a failure here, and the console keeps its earlier
                // writers.
                Rhino.RhinoApp.WriteLine($"Cannot redirect console output!: {ex.Message}");
            }
        }

        private void CloseConsoleLog()
        {
            try
            {
                Console.SetOut(_oldwriter);
                // Error is reset to a new writer on the standard error stream because only
                // Console.Out was saved before redirection.
                Console.SetError(new StreamWriter(Console.OpenStandardError()));
                if (_newwriter != null)
                {
                    // Flushing before Close pushes any buffered lines into the file, since a
                    // StreamWriter does not auto-flush by default.
                    _newwriter.Flush();
                    _newwriter.Close();
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Cannot restore console output!: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes to whatever Console.Out currently is, which is the log file after a successful
        /// SetConsoleLog; each line is prefixed with the local time.
        /// </summary>
        public void WriteConsoleInfo(string message)
        {
            Console.WriteLine($"{System.DateTime.Now}: {message}");
        }

        public void WriteConsoleError(string message)
        {
            Console.Error.WriteLine($"{System.DateTime.Now}: {message}");
        }

        public void WriteToRhino(string message)
        {
            Rhino.RhinoApp.WriteLine($"{System.DateTime.Now}: {message}");
        }
    }
}
