// Stand-in for the CAD host's visual-programming add-on (Grasshopper and GH_IO): a component
// registers its parameters when it is made, the host sets input data, ComputeData runs
// SolveInstance and keeps the outputs, Message and runtime messages for the host to read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item = 0, list = 1, tree = 2 }
    public enum GH_DataMapping { None = 0, Flatten = 1, Graft = 2 }
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    public enum GH_Exposure { primary = 2, tertiary = 8 }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string AssemblyVersion => null;
    }

    public class GH_Param
    {
        internal readonly List<object> Default = new();

        public string Name { get; internal set; }
        public GH_DataMapping DataMapping { get; set; }
        public bool Optional { get; set; }
        /// <summary>What the host set on an input, or what the last solution put out.</summary>
        public List<object> VolatileData { get; } = new();

        /// <summary>
        /// The path is ignored and items are appended to one flat list, unlike Grasshopper, which
        /// files data under the branch at that path.
        /// </summary>
        public void AddVolatileDataList(GH_Path path, IEnumerable list) => VolatileData.AddRange(list.Cast<object>());
    }

    public class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new();
        public List<GH_Param> Output { get; } = new();
    }

    public class GH_InputParamManager
    {
        readonly List<GH_Param> list;
        internal GH_InputParamManager(List<GH_Param> list) { this.list = list; }

        /// <summary>
        /// Every Add method makes the same untyped GH_Param and drops the nickname, description and
        /// access, unlike Grasshopper, which makes a parameter of the matching type.
        /// </summary>
        internal static int Add(List<GH_Param> list, string name, params object[] defaults)
        {
            var param = new GH_Param { Name = name };
            param.Default.AddRange(defaults);
            list.Add(param);
            return list.Count - 1;
        }

        public GH_Param this[int index] => list[index];
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(list, name, @default);
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(list, name);
        public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Rectangle3d @default) => Add(list, name, @default);
    }

    public class GH_OutputParamManager
    {
        readonly List<GH_Param> list;
        internal GH_OutputParamManager(List<GH_Param> list) { this.list = list; }

        public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) => GH_InputParamManager.Add(list, name);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => GH_InputParamManager.Add(list, name);
    }

    public interface IGH_DataAccess
    {
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree);
        bool SetDataList(int index, IEnumerable data);
    }

    class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_ComponentParamServer server;
        public GH_DataAccess(GH_ComponentParamServer server) { this.server = server; }

        IEnumerable<object> Data(int index)
        {
            var param = server.Input[index];
            return param.VolatileData.Count > 0 ? param.VolatileData : param.Default;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var items = Data(index).Select(o => o is IGH_Goo goo ? goo.ScriptVariable() : o).OfType<T>().ToList();
            list.AddRange(items);
            return items.Count > 0;
        }

        /// <summary>Wraps each item in the goo type T, as the host casts data to the parameter's type.</summary>
        public bool GetDataTree<T>(int index, out GH_Structure<T> tree)
        {
            tree = new GH_Structure<T>();
            foreach (var o in Data(index))
                tree.Append(o is T t ? t : (T)Activator.CreateInstance(typeof(T), o));
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            if (data == null) return false;
            server.Output[index].VolatileData.AddRange(data.Cast<object>());
            return true;
        }
    }

    public abstract class GH_Component
    {
        readonly List<(GH_RuntimeMessageLevel level, string text)> messages = new();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Message { get; set; }
        public GH_ComponentParamServer Params { get; } = new();
        public Bitmap Icon_24x24 => Icon;
        public bool Expired { get; private set; } = true;

        protected virtual Bitmap Icon => null;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public abstract Guid ComponentGuid { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }
        public virtual bool Write(GH_IO.Serialization.GH_IWriter writer) => true;
        public virtual bool Read(GH_IO.Serialization.GH_IReader reader) => true;

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) { lock (messages) messages.Add((level, text)); }
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) { lock (messages) return messages.Where(m => m.level == level).Select(m => m.text).ToList(); }

        /// <summary>Marks the solution expired; with recompute, solves again at once.</summary>
        public void ExpireSolution(bool recompute)
        {
            Expired = true;
            if (recompute) ComputeData();
        }

        public void ComputeData()
        {
            lock (messages) messages.Clear();
            Params.Output.ForEach(p => p.VolatileData.Clear());
            // SolveInstance runs once with whole flat lists, whereas Grasshopper calls it once for
            // each iteration over the matched input data.
            SolveInstance(new GH_DataAccess(Params));
            Expired = false;
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    /// <summary>Where data sits in a tree; this stand-in keeps every list flat.</summary>
    public class GH_Path
    {
        public GH_Path(params int[] indices) { }
    }

    public class GH_Structure<T>
    {
        readonly List<T> items = new();

        public bool IsEmpty => items.Count == 0;
        public int DataCount => items.Count;
        public void Append(T data) => items.Add(data);
        public T FirstItem(bool skipNulls) => items.FirstOrDefault(i => !skipNulls || i != null);
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }
        public object ScriptVariable() => Value;
    }

    public class GH_Integer : GH_Goo<int> { public GH_Integer(int value) { Value = value; } }
    public class GH_Rectangle : GH_Goo<Rhino.Geometry.Rectangle3d> { public GH_Rectangle(Rhino.Geometry.Rectangle3d value) { Value = value; } }
    public class GH_Curve : GH_Goo<Rhino.Geometry.Curve> { public GH_Curve(Rhino.Geometry.Curve value) { Value = value; } }
}

namespace GH_IO.Serialization
{
    public interface GH_IWriter { void SetBoolean(string itemName, bool itemValue); }
    public interface GH_IReader { bool TryGetBoolean(string itemName, ref bool value); }

    /// <summary>A named set of values that the host writes and reads with the document.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        readonly Dictionary<string, object> items = new();

        /// <summary>
        /// The chunk's name is ignored, unlike GH_IO, which keeps it.
        /// </summary>
        public GH_LooseChunk(string name) { }

        public void SetBoolean(string itemName, bool itemValue) => items[itemName] = itemValue;

        public bool TryGetBoolean(string itemName, ref bool value)
        {
            if (!items.TryGetValue(itemName, out var v) || !(v is bool b)) return false;
            value = b;
            return true;
        }
    }
}
