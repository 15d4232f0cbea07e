// Stand-in for the nesting library (namespaces PolyNester and ClipperLib), which no registry
// serves. Written from its callers in both parts and built on the served Clipper2 package: parts
// are placed one by one, largest first, at a vertex of the region where they touch but do not
// overlap what is placed and lie inside the sheet or boundary (no-fit polygons from Minkowski
// sums), taking the spot that keeps the placed parts' bounding box smallest, then the lowest,
// then the leftmost.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Clipper2Lib;
using IntPoint = ClipperLib.IntPoint;

namespace ClipperLib
{
    public struct IntPoint
    {
        public long X, Y;
        public IntPoint(long x, long y) { X = x; Y = y; }
    }

    public class Clipper
    {
        /// <summary>Signed area: positive for a counter-clockwise ring.</summary>
        public static double Area(List<IntPoint> poly) => Clipper2Lib.Clipper.Area(PolyNester.GeomUtil.ToPath(poly));
    }
}

namespace PolyNester
{
    /// <summary>
    /// How snug the nest is, from fast to slow: 0 nests bounding boxes, 1 convex hulls, 2 and up the
    /// true outlines; the level also sets how many turns of each part are tried.
    /// </summary>
    public enum NFPQUALITY { BoundingBox = 0, ConvexHull = 1, Outline = 2, Outline8 = 3, Outline12 = 4, Outline16 = 5, Outline20 = 6 }

    /// <summary>A 2D affine transform; x13 and x23 hold the translation.</summary>
    public struct Mat3x3
    {
        public double x11, x12, x13, x21, x22, x23, x31, x32, x33;
    }

    public static class GeomUtil
    {
        internal static Path64 ToPath(List<IntPoint> points) => new(points.Select(p => new Point64(p.X, p.Y)));

        /// <summary>The outline offset outward by delta (inward when negative), in the same integer units.</summary>
        public static List<IntPoint> OffsetPolygon(List<IntPoint> poly, double delta)
        {
            var result = Clipper.InflatePaths(new Paths64 { ToPath(poly) }, delta, JoinType.Miter, EndType.Polygon, 2.0, 0.0);
            return result.OrderByDescending(p => Math.Abs(Clipper.Area(p))).First().Select(p => new IntPoint(p.X, p.Y)).ToList();
        }
    }

    public class Nester
    {
        class Ngon
        {
            public Path64 Shape;
            public bool Convex;
            public double Angle;
            public Point64 Move;
        }

        readonly List<Ngon> ngons = new();
        readonly List<Action> commands = new();
        readonly Paths64 boundPlaced = new();
        Path64 bound;
        BackgroundWorker worker;

        public double SheetW { get; set; } = double.PositiveInfinity;
        public double SheetH { get; set; } = double.PositiveInfinity;
        public int[] OrderedHandles { get; private set; } = new int[0];
        public bool[] PlacedFlag { get; private set; } = new bool[0];

        /// <summary>The sheet is given in model units while the points are scaled by this.</summary>
        const double Scale = 1e7;
        /// <summary>How far, in integer units, a part may reach past what it touches, so that exact fits are found.</summary>
        const long Slack = 2;

        public void SetBound(List<IntPoint> points) => bound = Positive(GeomUtil.ToPath(points));

        public int AddSimpleNgon(List<IntPoint> points)
        {
            var shape = Positive(GeomUtil.ToPath(points));
            if (shape.Count > 1 && shape[0] == shape[shape.Count - 1]) shape.RemoveAt(shape.Count - 1);
            ngons.Add(new Ngon { Shape = shape, Convex = IsConvex(shape) });
            return ngons.Count - 1;
        }

        public void CMD_OptimalRotation(List<int> handles)
        {
            var parts = handles.Where(h => h >= 0).ToList();
            commands.Add(() => parts.ForEach(h => ngons[h].Angle = OptimalAngle(ngons[h].Shape)));
        }

        public void CMD_Nest_arbt(List<int> handles, bool arbt, NFPQUALITY quality)
        {
            var parts = handles.Where(h => h >= 0).Distinct().ToList();
            commands.Add(() => Nest(parts, arbt, (int)quality));
        }

        /// <summary>
        /// Runs the queued commands on a background worker; progress and completion come back on the
        /// caller's synchronization context, completion marked cancelled when CancelExecute stopped it.
        /// </summary>
        public void ExecuteCommandBuffer(Action<ProgressChangedEventArgs> progress, Action<AsyncCompletedEventArgs> completed)
        {
            var queue = commands.ToList();
            commands.Clear();
            worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.DoWork += (s, e) =>
            {
                foreach (var command in queue) command();
                e.Cancel = worker.CancellationPending;
            };
            worker.ProgressChanged += (s, e) => progress(e);
            worker.RunWorkerCompleted += (s, e) => completed(e);
            worker.RunWorkerAsync();
        }

        public void CancelExecute() => worker?.CancelAsync();

        public Mat3x3 GetNgonTransform(int handle)
        {
            var n = ngons[handle];
            double c = Math.Cos(n.Angle), s = Math.Sin(n.Angle);
            return new Mat3x3 { x11 = c, x12 = -s, x13 = n.Move.X, x21 = s, x22 = c, x23 = n.Move.Y, x33 = 1 };
        }

        void Nest(List<int> parts, bool arbt, int quality)
        {
            OrderedHandles = parts.OrderByDescending(h => Clipper.Area(ngons[h].Shape)).ToArray();
            PlacedFlag = new bool[OrderedHandles.Length];
            // A rectangular run starts on a fresh sheet; boundary runs fill around earlier ones.
            var placed = arbt ? boundPlaced : new Paths64();
            bool sheet = !arbt && !double.IsInfinity(SheetW) && !double.IsInfinity(SheetH);
            var container = arbt ? bound : null;
            int turns = quality == 0 ? 1 : quality == 1 ? 2 : 4 * (quality - 1);

            for (int k = 0; k < OrderedHandles.Length && !worker.CancellationPending; k++)
            {
                var n = ngons[OrderedHandles[k]];
                var box = Clipper.GetBounds(placed);
                (double area, long y, long x) best = (double.MaxValue, 0, 0);
                Path64 bestShape = null;
                double bestAngle = 0;
                for (int t = 0; t < turns; t++)
                {
                    double angle = n.Angle + 2 * Math.PI * t / turns;
                    var turned = Rotate(n.Shape, angle);
                    var shape = quality == 0 ? BoxOf(turned) : quality == 1 || n.Convex ? Hull(turned) : turned;
                    var b = Clipper.GetBounds(shape);
                    foreach (var p in Positions(shape, quality <= 1 || n.Convex, placed, container, sheet))
                    {
                        long minX = b.left + p.X, minY = b.top + p.Y, maxX = b.right + p.X, maxY = b.bottom + p.Y;
                        if (placed.Count > 0)
                        {
                            minX = Math.Min(minX, box.left); minY = Math.Min(minY, box.top);
                            maxX = Math.Max(maxX, box.right); maxY = Math.Max(maxY, box.bottom);
                        }
                        var score = ((double)(maxX - minX) * (maxY - minY), b.top + p.Y, b.left + p.X);
                        if (score.CompareTo(best) < 0)
                        {
                            best = score;
                            bestShape = Clipper.TranslatePath(shape, p.X, p.Y);
                            bestAngle = angle;
                            n.Move = p;
                        }
                    }
                }
                if (bestShape != null)
                {
                    n.Angle = bestAngle;
                    placed.Add(bestShape);
                    PlacedFlag[k] = true;
                }
                worker.ReportProgress(100 * (k + 1) / OrderedHandles.Length);
            }
        }

        /// <summary>Moves that put the shape touching, never overlapping, the placed parts and inside the container.</summary>
        IEnumerable<Point64> Positions(Path64 shape, bool convex, Paths64 placed, Path64 container, bool sheet)
        {
            var b = Clipper.GetBounds(shape);
            Paths64 inside = null;
            if (sheet)
            {
                long left = -b.left, bottom = -b.top, right = (long)(SheetW * Scale) - b.right, top = (long)(SheetH * Scale) - b.bottom;
                if (right < left || top < bottom) yield break;
                inside = new Paths64 { Clipper.MakePath(new[] { left - Slack, bottom - Slack, right + Slack, bottom - Slack,
                    right + Slack, top + Slack, left - Slack, top + Slack }) };
            }
            else if (container != null)
                inside = Clipper.Difference(
                    new Paths64 { Clipper.TranslatePath(container, -shape[0].X, -shape[0].Y) },
                    Minkowski.Diff(shape, container, true), FillRule.NonZero);
            else if (placed.Count == 0)
            {
                yield return new Point64(-b.left, -b.top);
                yield break;
            }

            var blocked = new Paths64();
            foreach (var other in placed)
                blocked.AddRange(NoFit(other, shape, convex && IsConvex(other)));
            blocked = Shrink(Clipper.Union(blocked, FillRule.NonZero));
            var region = inside == null ? blocked : Clipper.Difference(inside, blocked, FillRule.NonZero);
            foreach (var path in region)
                foreach (var p in path) yield return p;
        }

        /// <summary>Where the moving shape overlaps the fixed one: fixed ⊕ (−moving).</summary>
        static Paths64 NoFit(Path64 fixedShape, Path64 moving, bool convex)
        {
            if (convex)
                return new Paths64 { Hull(fixedShape.SelectMany(q => moving.Select(p => new Point64(q.X - p.X, q.Y - p.Y))).ToList()) };
            // The boundary sweep misses placements where one shape holds the other whole.
            var nfp = Minkowski.Diff(moving, fixedShape, true);
            nfp.Add(Clipper.TranslatePath(fixedShape, -moving[0].X, -moving[0].Y));
            nfp.Add(new Path64(moving.Select(p => new Point64(fixedShape[0].X - p.X, fixedShape[0].Y - p.Y))));
            return nfp;
        }

        static Paths64 Shrink(Paths64 region) => Clipper.InflatePaths(region, -Slack, JoinType.Miter, EndType.Polygon, 2.0, 0.0);

        static double OptimalAngle(Path64 shape)
        {
            var hull = Hull(shape);
            double best = 0, bestArea = BoxArea(hull);
            for (int i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                double angle = -Math.Atan2(b.Y - a.Y, b.X - a.X);
                double area = BoxArea(Rotate(hull, angle));
                if (area < bestArea * (1 - 1e-9)) { best = angle; bestArea = area; }
            }
            return best;
        }

        static double BoxArea(Path64 p)
        {
            var b = Clipper.GetBounds(p);
            return (double)(b.right - b.left) * (b.bottom - b.top);
        }

        static Path64 BoxOf(Path64 p)
        {
            var b = Clipper.GetBounds(p);
            return Clipper.MakePath(new[] { b.left, b.top, b.right, b.top, b.right, b.bottom, b.left, b.bottom });
        }

        static Path64 Rotate(Path64 p, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Path64(p.Select(q => new Point64(Math.Round(c * q.X - s * q.Y), Math.Round(s * q.X + c * q.Y))));
        }

        static Path64 Positive(Path64 p)
        {
            if (Clipper.Area(p) < 0) p.Reverse();
            return p;
        }

        static bool IsConvex(Path64 p)
        {
            for (int i = 0; i < p.Count; i++)
                if (Cross(p[i], p[(i + 1) % p.Count], p[(i + 2) % p.Count]) < 0) return false;
            return true;
        }

        static double Cross(Point64 o, Point64 a, Point64 b) => (double)(a.X - o.X) * (b.Y - o.Y) - (double)(a.Y - o.Y) * (b.X - o.X);

        /// <summary>Counter-clockwise convex hull (monotone chain).</summary>
        static Path64 Hull(List<Point64> points)
        {
            var pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3) return new Path64(pts);
            var hull = new Point64[2 * pts.Count];
            int k = 0;
            for (int i = 0; i < pts.Count; hull[k++] = pts[i++])
                while (k >= 2 && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
            for (int i = pts.Count - 2, low = k + 1; i >= 0; hull[k++] = pts[i--])
                while (k >= low && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
            return new Path64(hull.Take(k - 1));
        }
    }
}
