// Stand-in for Rhino's host API (RhinoCommon, namespaces Rhino.Input and Rhino.Input.Custom),
// written for this project. Plain own code: picking takes, in the order added, every document
// object the filter admits; option prompts read the chosen name from the host's input.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult,
        Cancel,
        Nothing,
        Option,
        Object
    }

    public static class RhinoGet
    {
        /// <summary>
        /// Picks every object of the active document that <paramref name="filter"/> admits; with none,
        /// Nothing when <paramref name="acceptNothing"/> is set, else Cancel, and an empty array.
        /// </summary>
        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            RhinoApp.WriteLine(prompt);
            rhObjects = GetObject.Pickable(filter).Select(o => new ObjRef(o)).ToArray();
            if (rhObjects.Length > 0)
            {
                return Result.Success;
            }
            RhinoApp.WriteLine("Nothing to select.");
            return acceptNothing ? Result.Nothing : Result.Cancel;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        private readonly List<ObjRef> picked = new List<ObjRef>();
        private string prompt = "Select objects";

        public ObjectType GeometryFilter { internal get; set; } = ObjectType.AnyObject;

        public bool GroupSelect { internal get; set; }

        public bool SubObjectSelect { internal get; set; }

        public bool DeselectAllBeforePostSelect { internal get; set; } = true;

        public int ObjectCount => picked.Count;

        internal static IEnumerable<RhinoObject> Pickable(ObjectType filter)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return Enumerable.Empty<RhinoObject>();
            }
            return doc.Objects.InOrder.Where(o => filter == ObjectType.AnyObject || (filter & o.ObjectType) != 0);
        }

        public void SetCommandPrompt(string prompt)
        {
            this.prompt = prompt;
        }

        public void EnableClearObjectsOnEntry(bool enable)
        {
        }

        public void EnableUnselectObjectsOnExit(bool enable)
        {
        }

        public ObjRef Object(int index)
        {
            return picked[index];
        }

        /// <summary>Picks the admitted objects, at least <paramref name="minimumNumber"/>, at most
        /// <paramref name="maximumNumber"/> (0 for no limit); too few cancels.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            RhinoApp.WriteLine(prompt);
            picked.Clear();
            var objects = Pickable(GeometryFilter).ToList();
            if (maximumNumber > 0)
            {
                objects = objects.Take(maximumNumber).ToList();
            }
            if (objects.Count == 0 || objects.Count < minimumNumber)
            {
                RhinoApp.WriteLine("Nothing to select.");
                return GetResult.Cancel;
            }
            picked.AddRange(objects.Select(o => new ObjRef(o)));
            return GetResult.Object;
        }

        public GetResult Get()
        {
            return GetMultiple(1, 1);
        }
    }

    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName)
        {
            Index = index;
            EnglishName = englishName;
        }

        public int Index { get; }

        internal string EnglishName { get; }
    }

    public class GetOption
    {
        private readonly List<CommandLineOption> options = new List<CommandLineOption>();
        private string prompt = string.Empty;
        private Result result = Result.Cancel;
        private CommandLineOption chosen;

        public void SetCommandPrompt(string prompt)
        {
            this.prompt = prompt;
        }

        /// <summary>Adds an option; indices start at 1.</summary>
        public int AddOption(string englishOption)
        {
            var option = new CommandLineOption(options.Count + 1, englishOption);
            options.Add(option);
            return option.Index;
        }

        /// <summary>
        /// Writes the prompt with the option names and reads one line from the host's input: an
        /// option name (case ignored) chooses it; an empty line or end of input cancels; anything
        /// else fails.
        /// </summary>
        public GetResult Get()
        {
            chosen = null;
            RhinoApp.WriteLine("{0} ( {1} ):", prompt, string.Join("  ", options.Select(o => o.EnglishName)));
            string line = RhinoApp.CommandInput.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                result = Result.Cancel;
                return GetResult.Cancel;
            }
            chosen = options.FirstOrDefault(o => string.Equals(o.EnglishName, line, StringComparison.OrdinalIgnoreCase));
            if (chosen == null)
            {
                RhinoApp.WriteLine("Unknown option: {0}", line);
                result = Result.Failure;
                return GetResult.NoResult;
            }
            result = Result.Success;
            return GetResult.Option;
        }

        public Result CommandResult()
        {
            return result;
        }

        public CommandLineOption Option()
        {
            return chosen;
        }
    }
}
