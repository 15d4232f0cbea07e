// Stand-in for the CAD host's interactive input (Rhino.Input.RhinoGet): each prompt is printed
// and answered by one line of standard input. Objects are named by their number in document
// order from 0, points as x,y; an empty line or the end of input cancels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetBoxMode { ThreePoint = 2 }

    public static class RhinoGet
    {
        static string[] Answer(string prompt)
        {
            Console.WriteLine(prompt);
            return (Console.ReadLine() ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static ObjRef[] Objects(string prompt, ObjectType filter)
        {
            var all = RhinoDoc.ActiveDoc.Objects.ToList();
            var picked = Answer(prompt).Select(int.Parse).Where(i => i >= 0 && i < all.Count)
                .Select(i => all[i]).Where(o => filter != ObjectType.Curve || o.Geometry is Curve).Distinct();
            return picked.Select(o => new ObjRef(o)).ToArray();
        }

        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            rhObjects = Objects(prompt, filter);
            if (rhObjects.Length > 0) return Result.Success;
            rhObjects = null;
            return Result.Cancel;
        }

        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            rhObject = Objects(prompt, filter).FirstOrDefault();
            return rhObject != null ? Result.Success : Result.Cancel;
        }

        /// <summary>
        /// Three points: the first edge, then a point on the opposite side. The corners go round
        /// the rectangle, so corners 0 and 2 are opposite.
        /// </summary>
        public static Result GetRectangle(GetBoxMode mode, Point3d firstPoint, IEnumerable<string> prompts, out Point3d[] corners)
        {
            corners = null;
            var p = Answer("three points of the rectangle: x,y x,y x,y").Select(s => s.Split(','))
                .Select(xy => new Point3d(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture), 0)).ToArray();
            if (p.Length < 3) return Result.Cancel;
            double ex = p[1].X - p[0].X, ey = p[1].Y - p[0].Y, len = Math.Sqrt(ex * ex + ey * ey);
            double h = (-(p[2].X - p[0].X) * ey + (p[2].Y - p[0].Y) * ex) / len;
            double nx = -ey / len * h, ny = ex / len * h;
            corners = new[] { p[0], p[1], new Point3d(p[1].X + nx, p[1].Y + ny, 0), new Point3d(p[0].X + nx, p[0].Y + ny, 0) };
            return Result.Success;
        }
    }
}
