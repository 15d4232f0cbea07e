// Does the hosts' part for the tests: one document, standard input and output, the Eto platform.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clipper2Lib;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The static constructor creates the Eto application once, on the first thread that uses Host.
/// </summary>
static class Host
{
    static readonly SynchronizationContext ui;

    static Host()
    {
        // Setting up the Application under HeadlessPlatform installs the queueing synchronization
        // context on this thread, which is kept for NewDoc.
        new Application(new Rhino.UI.HeadlessPlatform());
        ui = SynchronizationContext.Current;
    }

    /// <summary>
    /// A fresh active document on the UI thread; standard input answers the prompts and output is kept.
    /// </summary>
    public static StringWriter NewDoc(string input = "")
    {
        // Restores the saved context first so that work posted from this thread goes into the
        // queue that RunIteration drains.
        SynchronizationContext.SetSynchronizationContext(ui);
        RhinoDoc.ActiveDoc = new RhinoDoc();
        Console.SetIn(new StringReader(input));
        var output = new StringWriter();
        Console.SetOut(output);
        return output;
    }

    /// <summary>
    /// Repeats the first corner to close the outline, giving five points.
    /// </summary>
    public static PolylineCurve Rect(double x, double y, double w, double h) => Poly(x, y, x + w, y, x + w, y + h, x, y + h, x, y);

    public static PolylineCurve Poly(params double[] xy) => new(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

    public static Guid Add(Curve curve) => RhinoDoc.ActiveDoc.Objects.AddCurve(curve);

    public static Curve Doc(Guid id) => (Curve)RhinoDoc.ActiveDoc.Objects.Find(id).Geometry;

    public static T Field<T>(object obj, string name)
    {
        // Walks up the base types because GetField with NonPublic does not return private fields
        // declared in a base class; the first match by name wins.
        for (var type = obj.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return (T)field.GetValue(obj);
        }
        throw new MissingFieldException(name);
    }

    /// <summary>Runs the UI thread's queue until done holds.</summary>
    public static void Pump(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Application.Instance.RunIteration();
            // Fails the test after 120 seconds; the 5 ms sleep gives worker threads time to
            // progress.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(120), "timed out");
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Samples the curve into a polyline whose segments are at most a 32nd of its length.
    /// </summary>
    public static PathD Outline(Curve c) => new(c.ToPolyline(0, 0, 0, c.GetLength() / 32).ToPolyline().Select(p => new PointD(p.X, p.Y)));

    public static RectD Box(Curve c) => Clipper.GetBounds(Outline(c));

    public static Curve Moved(Curve c, Transform xf)
    {
        var copy = new PolylineCurve(c.ToPolyline(0, 0, 0, c.GetLength() / 32).ToPolyline());
        copy.Transform(xf);
        return copy;
    }

    public static void Inside(Curve c, double x0, double y0, double x1, double y1)
    {
        var b = Box(c);
        Assert.True(b.left >= x0 - 1e-6 && b.top >= y0 - 1e-6 && b.right <= x1 + 1e-6 && b.bottom <= y1 + 1e-6, $"{b.left},{b.top} {b.right},{b.bottom} not in {x0},{y0} {x1},{y1}");
    }

    public static void NoOverlaps(params Curve[] curves)
    {
        for (int i = 0; i < curves.Length; i++)
            for (int j = i + 1; j < curves.Length; j++)
                Assert.True(Clipper.Area(Clipper.Intersect(new PathsD { Outline(curves[i]) }, new PathsD { Outline(curves[j]) }, FillRule.NonZero, 4)) < 1e-3, $"{i} overlaps {j}");
    }
}
