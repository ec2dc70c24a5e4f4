// Stand-in for Grasshopper's host API (namespaces Grasshopper, Grasshopper.Kernel and
// Grasshopper.Kernel.Data), written for this project. Plain own code: data trees, components with
// registered parameters, and the solve the host program drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

namespace Grasshopper
{
    /// <summary>What the host reads from any tree: its branches in the order they were created.</summary>
    internal interface IDataTree
    {
        IEnumerable<KeyValuePair<GH_Path, IList>> Branches { get; }
    }

    /// <summary>
    /// Branches stay in the order they were first added here, whereas Grasshopper's own DataTree
    /// keeps them sorted by path.
    /// </summary>
    public class DataTree<T> : IDataTree
    {
        private readonly List<KeyValuePair<GH_Path, IList>> branches = new List<KeyValuePair<GH_Path, IList>>();

        IEnumerable<KeyValuePair<GH_Path, IList>> IDataTree.Branches => branches;

        private List<T> Branch(GH_Path path)
        {
            foreach (var branch in branches)
            {
                if (branch.Key.Equals(path))
                {
                    return (List<T>)branch.Value;
                }
            }
            var items = new List<T>();
            branches.Add(new KeyValuePair<GH_Path, IList>(path, items));
            return items;
        }

        public void Add(T data, GH_Path path)
        {
            Branch(path).Add(data);
        }

        public void AddRange(IEnumerable<T> data, GH_Path path)
        {
            Branch(path).AddRange(data);
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        private readonly int[] indices;

        public GH_Path(params int[] path)
        {
            indices = (int[])(path ?? new int[0]).Clone();
        }

        public override bool Equals(object obj)
        {
            return obj is GH_Path other && indices.SequenceEqual(other.indices);
        }

        public override int GetHashCode()
        {
            return indices.Aggregate(17, (h, i) => h * 31 + i);
        }

        /// <summary>Grasshopper's notation, e.g. {0;1;2}.</summary>
        public override string ToString()
        {
            return "{" + string.Join(";", indices) + "}";
        }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    /// <summary>
    /// Only three values here; Grasshopper's GH_Exposure is a flags enum with more levels, such as
    /// tertiary and obscure.
    /// </summary>
    public enum GH_Exposure
    {
        hidden,
        primary,
        secondary
    }

    /// <summary>A registered input or output parameter and, during a solve, its data.</summary>
    internal sealed class GH_ParamInfo
    {
        internal string Name;
        internal string Kind;
        internal GH_ParamAccess Access;
        internal object Value;
        internal IDataTree Tree;
    }

    public class GH_InputParamManager
    {
        private readonly List<GH_ParamInfo> parameters;

        internal GH_InputParamManager(List<GH_ParamInfo> parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Only the name is kept; nickname and description are ignored, whereas Grasshopper stores
        /// them on the new parameter.
        /// </summary>
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            parameters.Add(new GH_ParamInfo { Name = name, Kind = "Text", Access = access });
            return parameters.Count - 1;
        }
    }

    public class GH_OutputParamManager
    {
        private readonly List<GH_ParamInfo> parameters;

        internal GH_OutputParamManager(List<GH_ParamInfo> parameters)
        {
            this.parameters = parameters;
        }

        private int Add(string kind, string name, GH_ParamAccess access)
        {
            parameters.Add(new GH_ParamInfo { Name = name, Kind = kind, Access = access });
            return parameters.Count - 1;
        }

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add("Text", name, access);

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add("Number", name, access);

        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add("Curve", name, access);

        public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add("Line", name, access);
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);

        bool SetDataList(int paramIndex, IEnumerable data);

        bool SetDataTree<T>(int paramIndex, DataTree<T> tree);
    }

    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly List<GH_ParamInfo> inputs;
        private readonly List<GH_ParamInfo> outputs;

        internal GH_DataAccess(List<GH_ParamInfo> inputs, List<GH_ParamInfo> outputs)
        {
            this.inputs = inputs;
            this.outputs = outputs;
        }

        /// <summary>
        /// Succeeds only when the stored value already is a T, with no conversion, whereas
        /// Grasshopper also casts between compatible types, such as a number to text.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= inputs.Count || !(inputs[index].Value is T value))
            {
                return false;
            }
            destination = value;
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (paramIndex < 0 || paramIndex >= outputs.Count)
            {
                return false;
            }
            var tree = new DataTree<object>();
            tree.AddRange((data ?? new object[0]).Cast<object>(), new GH_Path(0));
            outputs[paramIndex].Tree = tree;
            return true;
        }

        public bool SetDataTree<T>(int paramIndex, DataTree<T> tree)
        {
            if (paramIndex < 0 || paramIndex >= outputs.Count)
            {
                return false;
            }
            outputs[paramIndex].Tree = tree;
            return true;
        }
    }

    public abstract class GH_Component
    {
        private List<GH_ParamInfo> inputs;
        private List<GH_ParamInfo> outputs;

        /// <summary>
        /// Nickname and description are dropped here, whereas Grasshopper keeps both on the
        /// component.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            Category = category;
            SubCategory = subCategory;
        }

        internal string Name { get; }

        internal string Category { get; }

        internal string SubCategory { get; }

        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        protected virtual Bitmap Icon => null;

        public abstract Guid ComponentGuid { get; }

        internal Bitmap IconImage => Icon;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>The input parameters, registered on first use.</summary>
        internal List<GH_ParamInfo> Inputs
        {
            get
            {
                // Registration runs lazily on first access here, whereas Grasshopper registers a
                // component's parameters while the component is being constructed.
                if (inputs == null)
                {
                    inputs = new List<GH_ParamInfo>();
                    RegisterInputParams(new GH_InputParamManager(inputs));
                }
                return inputs;
            }
        }

        /// <summary>The output parameters, registered on first use.</summary>
        internal List<GH_ParamInfo> Outputs
        {
            get
            {
                if (outputs == null)
                {
                    outputs = new List<GH_ParamInfo>();
                    RegisterOutputParams(new GH_OutputParamManager(outputs));
                }
                return outputs;
            }
        }

        /// <summary>
        /// Solves once with the given input values (by input index; null means no data) and returns
        /// each output's name with its branches (none when the output was not set).
        /// </summary>
        internal List<KeyValuePair<string, List<KeyValuePair<GH_Path, IList>>>> Solve(IList<object> values)
        {
            for (int i = 0; i < Inputs.Count; i++)
            {
                Inputs[i].Value = values != null && i < values.Count ? values[i] : null;
            }
            foreach (var output in Outputs)
            {
                output.Tree = null;
            }
            SolveInstance(new GH_DataAccess(Inputs, Outputs));
            return Outputs.Select(o => new KeyValuePair<string, List<KeyValuePair<GH_Path, IList>>>(o.Name,
                o.Tree?.Branches.ToList() ?? new List<KeyValuePair<GH_Path, IList>>())).ToList();
        }
    }
}
