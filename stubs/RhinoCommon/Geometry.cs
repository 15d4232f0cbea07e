// Stand-in for the CAD host's geometry SDK (RhinoCommon, namespace Rhino.Geometry): only the
// members the project calls. A curve is a polyline or a circle; everything lies in 3D space
// but the host's boundary and sheet rectangles lie on world XY.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double DistanceTo(Point3d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
    }

    public struct Plane
    {
        /// <summary>The world XY plane; the only plane this stand-in builds rectangles on.</summary>
        public static Plane WorldXY => new();
    }

    public struct Circle
    {
        public Point3d Center;
        public double Radius;
        public Circle(Point3d center, double radius) { Center = center; Radius = radius; }
    }

    /// <summary>A 4×4 matrix; M03, M13 and M23 hold the translation.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new() { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Point3d operator *(Transform t, Point3d p)
        {
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            return new Point3d(
                (t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
        }
    }

    /// <summary>An axis-aligned rectangle on world XY between two corners.</summary>
    public struct Rectangle3d
    {
        double x0, y0, x1, y1;

        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            x0 = Math.Min(cornerA.X, cornerB.X); x1 = Math.Max(cornerA.X, cornerB.X);
            y0 = Math.Min(cornerA.Y, cornerB.Y); y1 = Math.Max(cornerA.Y, cornerB.Y);
        }

        public static Rectangle3d Unset => default;
        public double Width => x1 - x0;
        public double Height => y1 - y0;
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
    }

    public enum CurveSimplifyOptions { None = 0, All = 63 }

    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);
    }

    public abstract class Curve : GeometryBase
    {
        public abstract bool IsClosed { get; }
        public abstract bool IsValid { get; }
        public abstract bool IsPlanar();
        public abstract double GetLength();

        /// <summary>Nothing is simplified here: always null, and callers keep the curve as it is.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians) => null;

        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }

        /// <summary>Divides the curve into segments no longer than maximumEdgeLength.</summary>
        public abstract PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumEdgeLength, double maximumEdgeLength);
    }

    public class PolylineCurve : Curve
    {
        readonly Polyline points;

        public PolylineCurve(IEnumerable<Point3d> points) { this.points = new Polyline(points); }

        public Polyline ToPolyline() => new(points);
        public override bool TryGetPolyline(out Polyline polyline) { polyline = ToPolyline(); return true; }
        public override PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumEdgeLength, double maximumEdgeLength) => new(points);

        public override bool IsClosed => points.Count >= 4 && points[0].DistanceTo(points[points.Count - 1]) == 0;
        public override bool IsValid => points.Count >= 2 && GetLength() > 0;
        public override double GetLength() => points.Zip(points.Skip(1), (a, b) => a.DistanceTo(b)).Sum();

        /// <summary>True when every point lies on the plane through the first point with the Newell normal.</summary>
        public override bool IsPlanar()
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < points.Count; i++)
            {
                Point3d a = points[i], b = points[(i + 1) % points.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z); ny += (a.Z - b.Z) * (a.X + b.X); nz += (a.X - b.X) * (a.Y + b.Y);
            }
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len == 0) return points.All(p => p.Z == points[0].Z);
            return points.All(p => Math.Abs((p.X - points[0].X) * nx + (p.Y - points[0].Y) * ny + (p.Z - points[0].Z) * nz) / len <= RhinoMath.ZeroTolerance * (1 + GetLength()));
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < points.Count; i++) points[i] = xform * points[i];
            return true;
        }
    }

    public class ArcCurve : Curve
    {
        Circle circle;
        double start; // where the circle's parameter starts, turned with the curve

        public ArcCurve(Circle circle) { this.circle = circle; }

        public override bool IsClosed => true;
        public override bool IsValid => circle.Radius > 0;
        public override bool IsPlanar() => true;
        public override double GetLength() => 2 * Math.PI * circle.Radius;

        public override PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumEdgeLength, double maximumEdgeLength)
        {
            int n = Math.Max(3, (int)Math.Ceiling(GetLength() / maximumEdgeLength - 1e-9));
            return new PolylineCurve(Enumerable.Range(0, n + 1).Select(i => new Point3d(
                circle.Center.X + circle.Radius * Math.Cos(start + 2 * Math.PI * (i % n) / n),
                circle.Center.Y + circle.Radius * Math.Sin(start + 2 * Math.PI * (i % n) / n),
                circle.Center.Z)));
        }

        /// <summary>Moves the centre and turns the start; a rigid transform keeps the radius.</summary>
        public override bool Transform(Transform xform)
        {
            circle.Center = xform * circle.Center;
            start += Math.Atan2(xform.M10, xform.M00);
            return true;
        }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }

        /// <summary>The enclosed area (of the curve projected to world XY); null for an open curve.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (!closedPlanarCurve.IsClosed) return null;
            if (closedPlanarCurve is ArcCurve) return new() { Area = Math.Pow(closedPlanarCurve.GetLength(), 2) / (4 * Math.PI) };
            closedPlanarCurve.TryGetPolyline(out Polyline p);
            return new() { Area = Math.Abs(p.Zip(p.Skip(1), (a, b) => a.X * b.Y - b.X * a.Y).Sum()) / 2 };
        }
    }
}
