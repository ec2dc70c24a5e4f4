// Stand-in for Rhino's host API (RhinoCommon, namespace Rhino), written for this project.
// Plain own code: the document, its tables, units, the command line and plug-in settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Newtonsoft.Json;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem
    {
        Millimeters,
        Centimeters,
        Meters,
        Inches,
        Feet
    }

    public static class RhinoMath
    {
        // Micrometres per unit: whole numbers, so every ratio is the correctly rounded quotient.
        private static double Micrometres(UnitSystem unit)
        {
            switch (unit)
            {
                case UnitSystem.Millimeters: return 1000.0;
                case UnitSystem.Centimeters: return 10000.0;
                case UnitSystem.Meters: return 1000000.0;
                case UnitSystem.Inches: return 25400.0;
                case UnitSystem.Feet: return 304800.0;
                default: throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unknown unit system.");
            }
        }

        /// <summary>Factor turning a length in <paramref name="from"/> into <paramref name="to"/>.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return Micrometres(from) / Micrometres(to);
        }
    }

    public static class RhinoApp
    {
        // The host's own standard output, taken from the raw stream so that a plug-in redirecting
        // Console.Out does not capture the command line.
        private static TextWriter commandLine = TextWriter.Synchronized(
            new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        private static TextReader commandInput;

        public static event EventHandler Closing;

        public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;

        /// <summary>Where the command line is written (host's standard output unless replaced).</summary>
        internal static TextWriter CommandLine
        {
            get => commandLine;
            set => commandLine = value ?? TextWriter.Null;
        }

        /// <summary>Where typed input (commands, option answers) is read (standard input unless replaced).</summary>
        internal static TextReader CommandInput
        {
            get => commandInput ?? Console.In;
            set => commandInput = value;
        }

        public static void WriteLine(string message)
        {
            commandLine.WriteLine(message);
        }

        public static void WriteLine()
        {
            commandLine.WriteLine();
        }

        public static void WriteLine(string format, params object[] args)
        {
            commandLine.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        internal static void RaiseClosing()
        {
            Closing?.Invoke(null, EventArgs.Empty);
        }
    }

    public class RhinoDoc
    {
        private RhinoDoc(UnitSystem unitSystem, string name)
        {
            ModelUnitSystem = unitSystem;
            Name = name ?? string.Empty;
            Objects = new ObjectTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Groups = new GroupTable();
            Views = new ViewTable();
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>Creates an empty document and makes it the active one.</summary>
        internal static RhinoDoc Create(UnitSystem unitSystem, string name)
        {
            ActiveDoc = new RhinoDoc(unitSystem, name);
            return ActiveDoc;
        }

        public UnitSystem ModelUnitSystem { get; internal set; }

        public string Name { get; }

        public ObjectTable Objects { get; }

        public InstanceDefinitionTable InstanceDefinitions { get; }

        public GroupTable Groups { get; }

        public ViewTable Views { get; }
    }

    public sealed class ObjectTable
    {
        private readonly List<RhinoObject> objects = new List<RhinoObject>();
        private readonly RhinoDoc doc;

        internal ObjectTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        /// <summary>The document's objects in the order they were added.</summary>
        internal IReadOnlyList<RhinoObject> InOrder => objects;

        /// <summary>Adds a copy of the geometry as a new object.</summary>
        public Guid Add(GeometryBase geometry)
        {
            return Add(geometry?.Duplicate(), null);
        }

        /// <summary>Adds the geometry itself (not a copy) as a new object.</summary>
        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null)
            {
                return Guid.Empty;
            }
            var obj = RhinoObject.Create(geometry, attributes, doc);
            objects.Add(obj);
            return obj.Id;
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform)
        {
            var definition = doc.InstanceDefinitions[instanceDefinitionIndex];
            if (definition == null)
            {
                return Guid.Empty;
            }
            return Add(new InstanceReferenceGeometry(definition.Id, instanceXform), null);
        }

        public int UnselectAll()
        {
            int count = 0;
            foreach (var obj in objects.Where(o => o.IsSelected))
            {
                obj.Select(false);
                count++;
            }
            return count;
        }
    }

    public sealed class InstanceDefinitionTable
    {
        private readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();
        private readonly RhinoDoc doc;

        internal InstanceDefinitionTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        public InstanceDefinition this[int index] =>
            index >= 0 && index < definitions.Count ? definitions[index] : null;

        public InstanceDefinition Find(string instanceDefinitionName)
        {
            return definitions.FirstOrDefault(d =>
                string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
        }

        public int InstanceDefinitionIndex(Guid id, bool ignoreDeletedInstanceDefinitions)
        {
            return definitions.FindIndex(d => d.Id == id);
        }

        internal InstanceDefinition FindId(Guid id)
        {
            return definitions.FirstOrDefault(d => d.Id == id);
        }

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry)
        {
            return Add(name, description, basePoint, geometry, null);
        }

        /// <summary>
        /// Adds a definition whose members are copies of the geometry moved so the base point lands
        /// on the origin. Fails (-1) on an empty or taken name or when there is no geometry.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry,
            IEnumerable<ObjectAttributes> attributes)
        {
            var items = geometry?.ToList();
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null || items == null || items.Count == 0
                || items.Any(g => g == null))
            {
                return -1;
            }
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var toBase = Transform.Translation(Point3d.Origin - basePoint);
            var members = new List<RhinoObject>();
            for (int i = 0; i < items.Count; i++)
            {
                var copy = items[i].Duplicate();
                copy.Transform(toBase);
                members.Add(RhinoObject.Create(copy, i < attrs.Count ? attrs[i] : null, doc));
            }
            definitions.Add(new InstanceDefinition(name, description, members, definitions.Count));
            return definitions.Count - 1;
        }
    }

    public sealed class GroupTable
    {
        private readonly List<KeyValuePair<string, Guid[]>> groups = new List<KeyValuePair<string, Guid[]>>();

        internal IReadOnlyList<KeyValuePair<string, Guid[]>> All => groups;

        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            groups.Add(new KeyValuePair<string, Guid[]>(groupName, (objectIds ?? Enumerable.Empty<Guid>()).ToArray()));
            return groups.Count - 1;
        }
    }

    public sealed class ViewTable
    {
        internal int RedrawCount { get; private set; }

        public void Redraw()
        {
            RedrawCount++;
        }
    }

    /// <summary>A plug-in's key/value store, kept in a small JSON file of string values.</summary>
    public sealed class PersistentSettings
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string GetString(string key, string defaultValue)
        {
            return values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>Stores the value; null removes the key.</summary>
        public void SetString(string key, string value)
        {
            if (value == null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }
        }

        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(values, Formatting.Indented), new UTF8Encoding(false));
        }

        internal static PersistentSettings Load(string path)
        {
            var settings = new PersistentSettings();
            if (File.Exists(path))
            {
                var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                foreach (var pair in saved ?? new Dictionary<string, string>())
                {
                    settings.SetString(pair.Key, pair.Value);
                }
            }
            return settings;
        }
    }
}
