// Stand-in for the CAD host's document, application and command SDK (RhinoCommon): one
// document of curves held in memory, commands run by name, and output on standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4 }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const double ZeroTolerance = 2.3283064365386963E-10;

        static readonly Dictionary<UnitSystem, double> metres = new()
        {
            [UnitSystem.Millimeters] = 1e-3, [UnitSystem.Centimeters] = 1e-2, [UnitSystem.Meters] = 1,
        };

        /// <summary>The factor that turns a length in <paramref name="from"/> into <paramref name="to"/>; 1 when either is None.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
            => from == UnitSystem.None || to == UnitSystem.None ? 1 : metres[from] / metres[to];
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; } = new();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public GroupTable Groups { get; }
        public ViewTable Views { get; } = new();

        public RhinoDoc()
        {
            Objects = new ObjectTable();
            Groups = new GroupTable(Objects);
        }
    }

    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs a command by its English name on the active document; a leading "-" runs it scripted.</summary>
        public static bool RunScript(string script, bool echo)
        {
            // The whole script is treated as one command name and echo is ignored, whereas Rhino's
            // RunScript runs a macro of commands and options.
            var name = script.Trim();
            var mode = name.StartsWith("-") ? RunMode.Scripted : RunMode.Interactive;
            var command = Command.Registered.LastOrDefault(c => c.EnglishName == name.TrimStart('-'));
            if (command == null) { WriteLine($"Unknown command: {name}"); return false; }
            Command.LastCommandResult = command.RunCommand(RhinoDoc.ActiveDoc, mode);
            return Command.LastCommandResult == Result.Success;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new();

        protected Command() { Registered.Add(this); }

        public abstract string EnglishName { get; }
        public static Result LastCommandResult { get; internal set; }
        protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn { }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Curve = 4 }

    public class RhinoObject
    {
        internal readonly List<int> groups = new();

        internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public bool IsLocked { get; internal set; }
        public int[] GetGroupList() => groups.Count == 0 ? null : groups.ToArray();
    }

    public class ObjRef
    {
        readonly RhinoObject obj;

        public ObjRef(RhinoObject rhinoObject) { obj = rhinoObject; }

        public Guid ObjectId => obj.Id;
        public RhinoObject Object() => obj;
        public Curve Curve() => obj.Geometry as Curve;
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's objects, enumerated in the order they were added.</summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = new();

        public Guid AddCurve(Curve curve)
        {
            var obj = new RhinoObject(curve);
            lock (objects) objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject Find(Guid objectId) { lock (objects) return objects.FirstOrDefault(o => o.Id == objectId); }

        /// <summary>
        /// ignoreLayerMode is ignored, as this stub has no layers.
        /// </summary>
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetLocked(objectId, true);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetLocked(objectId, false);

        bool SetLocked(Guid id, bool locked)
        {
            var obj = Find(id);
            if (obj != null) obj.IsLocked = locked;
            return obj != null;
        }

        /// <summary>Moves the object's geometry in place, so its id stays the same.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var obj = Find(objectId);
            return obj != null && obj.Geometry.Transform(xform) ? objectId : Guid.Empty;
        }

        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref.ObjectId, xform, deleteOriginal);

        public IEnumerator<RhinoObject> GetEnumerator() { lock (objects) return objects.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        readonly ObjectTable objects;
        int count;

        internal GroupTable(ObjectTable objects) { this.objects = objects; }

        /// <summary>Makes a new group of the objects and returns its index.</summary>
        public int Add(IEnumerable<Guid> objectIds)
        {
            int index = count++;
            foreach (var id in objectIds) objects.Find(id)?.groups.Add(index);
            return index;
        }

        public RhinoObject[] GroupMembers(int groupIndex) => objects.Where(o => o.groups.Contains(groupIndex)).ToArray();
    }

    /// <summary>There is no viewport, so there is nothing to redraw.</summary>
    public class ViewTable
    {
        public void Redraw() { }
    }
}
