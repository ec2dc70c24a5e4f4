using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Symedor.RhinoPlugin;
using Symedor.RhinoPlugin.UserControls;
using Symedor.SharedSignal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Symedor.Tests
{
    /// <summary>
    /// Every class in this collection shares one Host. Parallel runs are off for the assembly, so
    /// tests take turns on the same UI thread, server process and plug-in, and each test must set
    /// up the state it checks.
    /// </summary>
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>
    /// Plays the Rhino program's part: the platform stand-in on a free loopback port, a UI thread with
    /// a Windows Forms context, a document, and the plug-in and its command created on that thread.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A fresh folder for each run, so settings and logs left by earlier runs are never read
        /// back.
        /// </summary>
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "symedor-tests-" + Guid.NewGuid().ToString("N"));

        private readonly Process server;
        private readonly StringWriter commandLine = new StringWriter();
        private readonly TextWriter syncCommandLine;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public Host()
        {
            Directory.CreateDirectory(AppData);
            // This must be set before the plug-in first reads APPDATA, so its settings and logs go
            // under AppData.
            Environment.SetEnvironmentVariable("APPDATA", AppData);
            // Port 0 lets the OS pick a free port. The listener is stopped so the server process
            // can bind that port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            // APIHelper reads both hosts once, when it is first used.
            Environment.SetEnvironmentVariable("SYMEDOR_ACCOUNT_HOST", Url);
            Environment.SetEnvironmentVariable("SYMEDOR_API_HOST", Url);
            // The server must already be built to this Debug net10.0 output path.
            string dll = Path.Combine(Root, "stubs", "SymedorServer", "bin", "Debug", "net10.0", "SymedorServer.dll");
            // DOTNET_HOST_PATH is set when running under dotnet test. Otherwise dotnet is looked
            // up on PATH.
            server = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                $"\"{dll}\" --urls {Url} --Symedor:WebWaitSeconds=30")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // An empty handler with BeginOutputReadLine keeps draining the redirected output, so
            // the server never blocks on a full pipe.
            server.OutputDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            // Any HTTP answer means the server is up. A refused connection surfaces from .Result
            // as AggregateException. This waits up to 60 s.
            WaitUntil(() =>
            {
                try
                {
                    return http.GetAsync(Url + "api/user/info").Result != null;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }, 60);

            // The synchronized writer locks on itself, and CommandLine locks on the same object,
            // so a read never interleaves with a write from another thread.
            syncCommandLine = TextWriter.Synchronized(commandLine);
            RhinoApp.CommandLine = syncCommandLine;
            // Ui is only set inside the thread, so the constructor waits for this before anything
            // calls Run.
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Ui = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(Ui);
                ready.Set();
                // With no form, the message loop runs until Application.ExitThread in Dispose.
                Application.Run();
            })
            { IsBackground = true };
            // Windows Forms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            // The document must exist before commands run, because RunCommand passes
            // RhinoDoc.ActiveDoc.
            RhinoDoc.Create(UnitSystem.Millimeters, "test");
            Plugin = LoadPlugin();
        }

        public string Url { get; }

        public SynchronizationContext Ui { get; private set; }

        public SymedorPlugin Plugin { get; set; }

        public string CommandLine
        {
            get
            {
                lock (syncCommandLine)
                {
                    return commandLine.ToString();
                }
            }
        }

        /// <summary>Creates the plug-in and its command on the UI thread and loads the plug-in, as Rhino does.</summary>
        public SymedorPlugin LoadPlugin()
        {
            SymedorPlugin plugin = null;
            Run(() =>
            {
                plugin = new SymedorPlugin();
                new SymedorCommand();
                Assert.Equal(Rhino.PlugIns.LoadReturnCode.Success, plugin.Load(out _));
            });
            return plugin;
        }

        /// <summary>
        /// Send blocks until the action has run on the UI thread. An exception is caught there and
        /// rethrown on the caller's thread, with the original kept as inner exception.
        /// </summary>
        public void Run(Action action)
        {
            Exception error = null;
            Ui.Send(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            }, null);
            if (error != null)
            {
                throw new Exception(error.Message, error);
            }
        }

        /// <summary>Types the command and its option lines, as at Rhino's command line.</summary>
        public Result RunCommand(string input)
        {
            // Each line of input answers one prompt of the command.
            RhinoApp.CommandInput = new StringReader(input);
            var result = Result.Nothing;
            Run(() => result = SymedorCommand.Instance.Run(RhinoDoc.ActiveDoc));
            return result;
        }

        public SymedorRhinoUserControl Panel => (SymedorRhinoUserControl)Panels.GetPanelControl(SymedorRhinoUserControl.PanelId);

        /// <summary>
        /// Searches nested controls too. Single throws if the name is missing or found twice. Call
        /// this only inside Run.
        /// </summary>
        public T Field<T>(string name) where T : Control => (T)Panel.Controls.Find(name, true).Single();

        public string PanelLog()
        {
            string text = null;
            Run(() => text = Field<TextBox>("textBox2").Text);
            return text;
        }

        /// <summary>Shows the panel, types the e-mail and password and clicks Connect.</summary>
        public void Connect(string email = "user@example.com", string password = "secret")
        {
            if (!Panels.IsPanelVisible(SymedorRhinoUserControl.PanelId))
            {
                RunCommand("Show\n");
            }
            Run(() =>
            {
                Field<TextBox>("textBox1").Text = email;
                Field<TextBox>("textBox3").Text = password;
                Field<Button>("button1").PerformClick();
            });
        }

        public void EnsureConnected()
        {
            if (APISignalHelper.Instance.HubPlugin == null || string.IsNullOrEmpty(APISignalHelper.Instance.Connection?.ConnectionId))
            {
                Connect();
                WaitUntil(() => !string.IsNullOrEmpty(APISignalHelper.Instance.Connection?.ConnectionId));
            }
        }

        /// <summary>Plays the web page: POST /web/{method}; returns the answer's body.</summary>
        public string Web(string method, string json)
        {
            var response = http.PostAsync(Url + "web/" + method, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The condition is checked at least once, then every 100 ms. The test fails once more than
        /// the given seconds have passed.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting.");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Walks up from the test binaries to the folder holding Symedor.sln.
        /// </summary>
        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Symedor.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        /// <summary>
        /// Closing is raised before the plug-in shuts down, as when Rhino exits. ExitThread ends
        /// the UI loop. The finally block kills the server even if teardown throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Run(() =>
                {
                    RhinoApp.RaiseClosing();
                    Plugin.Shutdown();
                    Panels.Reset();
                    Application.ExitThread();
                });
            }
            finally
            {
                server.Kill();
                server.WaitForExit(5000);
            }
        }
    }
}
