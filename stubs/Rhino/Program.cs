// Stand-in for the Rhino program (the host side of Rhino and Grasshopper), written for this
// project. Plain own code:
//   mono Rhino.exe [--units Millimeters] <plug-in .rhp or .gha>... [model .obj]...
// It creates the document, imports the models, loads the plug-ins on the UI thread, then runs the
// commands typed on standard input (read on a background thread, run on the UI thread) while the
// Windows Forms message loop keeps going.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;

namespace RhinoStandIn
{
    internal static class Program
    {
        private static readonly List<PlugIn> plugIns = new List<PlugIn>();
        private static readonly List<Command> commands = new List<Command>();
        private static readonly List<GH_Component> components = new List<GH_Component>();
        private static SynchronizationContext ui;

        [STAThread]
        private static int Main(string[] args)
        {
            var units = UnitSystem.Millimeters;
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--units" && i + 1 < args.Length)
                {
                    if (!Enum.TryParse(args[++i], true, out units) || !Enum.IsDefined(typeof(UnitSystem), units))
                    {
                        Console.Error.WriteLine("Units: one of {0}.", string.Join(", ", Enum.GetNames(typeof(UnitSystem))));
                        return 2;
                    }
                }
                else
                {
                    files.Add(args[i]);
                }
            }
            string Ext(string f) => Path.GetExtension(f).ToLowerInvariant();
            if (files.Any(f => Ext(f) != ".rhp" && Ext(f) != ".gha" && Ext(f) != ".obj"))
            {
                Console.Error.WriteLine("Usage: Rhino.exe [--units Millimeters] <plug-in .rhp or .gha>... [model .obj]...");
                return 2;
            }

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => RhinoApp.WriteLine("Unhandled exception: {0}", e.Exception);
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromSearchPaths;
            ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);

            var models = files.Where(f => Ext(f) == ".obj").ToList();
            var doc = RhinoDoc.Create(units, models.Count > 0 ? Path.GetFileNameWithoutExtension(models[0]) : "Untitled");
            RhinoApp.WriteLine("Rhino stand-in {0}: document '{1}' in {2}.", RhinoApp.Version, doc.Name, doc.ModelUnitSystem);
            foreach (var model in models)
            {
                var options = new FileObjReadOptions(new FileReadOptions { BatchMode = true, ImportMode = true });
                if (!FileObj.Read(Path.GetFullPath(model), doc, options))
                {
                    RhinoApp.WriteLine("Cannot import {0}.", model);
                }
            }
            foreach (var file in files.Where(f => Ext(f) != ".obj"))
            {
                try
                {
                    if (Ext(file) == ".rhp")
                    {
                        LoadRhinoPlugIn(Path.GetFullPath(file));
                    }
                    else
                    {
                        LoadGrasshopperPlugIn(Path.GetFullPath(file));
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Cannot load {0}: {1}", file, (ex as TargetInvocationException)?.InnerException ?? ex);
                }
            }

            new Thread(ReadCommands) { IsBackground = true, Name = "Command line" }.Start();
            Application.Run();
            RhinoApp.CommandLine.Flush();
            Environment.Exit(0);
            return 0;
        }

        private static Assembly ResolveFromSearchPaths(object sender, ResolveEventArgs e)
        {
            string file = new AssemblyName(e.Name).Name + ".dll";
            var path = HostUtils.GetAssemblySearchPaths().Select(p => Path.Combine(p, file)).FirstOrDefault(File.Exists);
            return path == null ? null : Assembly.LoadFrom(path);
        }

        private static IEnumerable<Type> ConcreteTypes(Assembly assembly, Type baseType)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t =>
            {
                try
                {
                    return baseType.IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null;
                }
                catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException || ex is FileLoadException)
                {
                    return false;
                }
            });
        }

        /// <summary>Creates the plug-in and its commands, as Rhino does, then calls the plug-in's load.</summary>
        private static void LoadRhinoPlugIn(string path)
        {
            HostUtils.AddAssemblySearchPath(Path.GetDirectoryName(path));
            var assembly = Assembly.LoadFrom(path);
            var plugInTypes = ConcreteTypes(assembly, typeof(PlugIn)).ToList();
            if (plugInTypes.Count != 1)
            {
                RhinoApp.WriteLine("{0} holds {1} plug-in classes; exactly one is needed.", Path.GetFileName(path), plugInTypes.Count);
                return;
            }
            var plugIn = (PlugIn)Activator.CreateInstance(plugInTypes[0]);
            plugIns.Add(plugIn);
            foreach (var type in ConcreteTypes(assembly, typeof(Command)))
            {
                var command = (Command)Activator.CreateInstance(type);
                commands.Add(command);
                RhinoApp.WriteLine("Command: {0}", command.EnglishName);
            }
            var rc = plugIn.Load(out string errorMessage);
            RhinoApp.WriteLine("Plug-in {0} loaded: {1}{2}", plugInTypes[0].FullName, rc,
                string.IsNullOrEmpty(errorMessage) ? "" : " (" + errorMessage + ")");
        }

        /// <summary>Creates each component and lists it as Grasshopper does.</summary>
        private static void LoadGrasshopperPlugIn(string path)
        {
            HostUtils.AddAssemblySearchPath(Path.GetDirectoryName(path));
            var assembly = Assembly.LoadFrom(path);
            foreach (var type in ConcreteTypes(assembly, typeof(GH_Component)))
            {
                // One instance per component class is created at load and reused for every solve,
                // whereas Grasshopper creates a new instance for each one placed on the canvas.
                var component = (GH_Component)Activator.CreateInstance(type);
                var icon = component.IconImage;
                RhinoApp.WriteLine("Component: {0} | {1} > {2} | {3} | icon {4} | {5}", component.Name, component.Category,
                    component.SubCategory, component.Exposure, icon == null ? "none" : icon.Width + "x" + icon.Height,
                    component.ComponentGuid);
                components.Add(component);
            }
        }

        /// <summary>Reads commands on this background thread and runs each on the UI thread.</summary>
        private static void ReadCommands()
        {
            bool done = false;
            while (!done)
            {
                RhinoApp.WriteLine("Command:");
                string line = RhinoApp.CommandInput.ReadLine();
                // Rhino has no such console; here, end of standard input runs Exit, so a piped
                // command list shuts the host down.
                string name = line == null ? "Exit" : line.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                ui.Send(_ =>
                {
                    try
                    {
                        done = Execute(name);
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("{0} failed: {1}", name, ex);
                    }
                }, null);
            }
        }

        /// <summary>Runs one typed command on the UI thread; true when the host quits.</summary>
        private static bool Execute(string name)
        {
            if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.RaiseClosing();
                foreach (var plugIn in plugIns)
                {
                    try
                    {
                        plugIn.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Shutdown of {0} failed: {1}", plugIn.GetType().FullName, ex);
                    }
                }
                Panels.Reset();
                RhinoApp.WriteLine("Bye.");
                Application.ExitThread();
                return true;
            }
            // Here the Grasshopper command solves every loaded component at once, feeding each
            // input the text of a file named on standard input, whereas in Rhino it opens the
            // Grasshopper editor.
            if (name.Equals("Grasshopper", StringComparison.OrdinalIgnoreCase))
            {
                SolveComponents();
                return false;
            }
            var command = commands.FirstOrDefault(c => c.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                RhinoApp.WriteLine("Unknown command: {0}", name);
                return false;
            }
            var result = command.Run(RhinoDoc.ActiveDoc);
            RhinoApp.WriteLine("{0}: {1}", command.EnglishName, result);
            return false;
        }

        /// <summary>Solves each component, asking for a file per input and printing each output tree.</summary>
        private static void SolveComponents()
        {
            if (components.Count == 0)
            {
                RhinoApp.WriteLine("No Grasshopper component is loaded.");
            }
            foreach (var component in components)
            {
                RhinoApp.WriteLine("Solving {0}", component.Name);
                var values = new List<object>();
                foreach (var input in component.Inputs)
                {
                    RhinoApp.WriteLine("{0} (file):", input.Name);
                    string file = RhinoApp.CommandInput.ReadLine()?.Trim();
                    if (string.IsNullOrEmpty(file))
                    {
                        values.Add(null);
                    }
                    else if (!File.Exists(file))
                    {
                        RhinoApp.WriteLine("File not found: {0}", file);
                        values.Add(null);
                    }
                    else
                    {
                        values.Add(File.ReadAllText(file));
                    }
                }
                foreach (var output in component.Solve(values))
                {
                    RhinoApp.WriteLine("{0}: {1} branch(es)", output.Key, output.Value.Count);
                    foreach (var branch in output.Value)
                    {
                        RhinoApp.WriteLine("  {0} ({1})", branch.Key, branch.Value.Count);
                        foreach (var item in branch.Value)
                        {
                            RhinoApp.WriteLine("    " + Format(item));
                        }
                    }
                }
            }
        }

        private static string Format(object item)
        {
            switch (item)
            {
                case null:
                    return "<null>";
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case Point3d p:
                    return string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", p.X, p.Y, p.Z);
                case Line line:
                    return Format(line.From) + " -> " + Format(line.To);
                case Polyline polyline:
                    return string.Join(" ", polyline.Select(p => "(" + Format(p) + ")"));
                default:
                    return Convert.ToString(item, CultureInfo.InvariantCulture);
            }
        }
    }
}
