// The add-on's Packer and Stuffer (ghpn), computed as the add-on does, and behind the expiry check
// driven as SolveInstance's fresh branch drives them.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ghpn;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Xunit;
using static Host;

/// <summary>
/// Subclass that reads the component's protected sampling flag and error messages, and runs one
/// nest directly so the tests can inspect statuses and xforms without going through ComputeData.
/// </summary>
class TestPacker : Packer
{
    public bool Relative => relsample;
    public IList<string> Errors => RuntimeMessages(GH_RuntimeMessageLevel.Error);

    /// <summary>
    /// The order matters: the nester is set up from the stock first, statuses gets one slot per
    /// curve before BuildHandles fills it, xforms starts at identity so any curve never placed
    /// keeps its position, and leftoverHandles is a separate list from crvhandles.
    /// </summary>
    public void Nest(List<Curve> crvs, Rectangle3d stock)
    {
        InitNester(stock);
        statuses = new string[crvs.Count];
        crvhandles = BuildHandles(crvs, statuses);
        xforms = crvs.Select(c => Transform.Identity).ToArray();
        leftoverHandles = crvhandles.ToList();
        StartNestRun(leftoverHandles, statuses, stock, 2);
        // Runs the UI queue until any error is recorded; the tests then find exactly the
        // goose-has-flown message, so that message is what ends the wait.
        Pump(() => Errors.Count > 0);
    }
}

/// <summary>
/// Same as TestPacker but for a free-form boundary: Bound4Nest samples the boundary curve before
/// the nester sees it, and the run gets boundExt with a trailing true.
/// </summary>
class TestStuffer : Stuffer
{
    public IList<string> Errors => RuntimeMessages(GH_RuntimeMessageLevel.Error);
    /// <summary>
    /// Counts the points Bound4Nest makes for a curve, so a test can tell the sampling mode from
    /// the count: 33 against 8 for a radius-10 circle below.
    /// </summary>
    public int Samples(Curve c) => Bound4Nest(c).Count;

    public void Nest(List<Curve> crvs, Curve boundary)
    {
        InitNester(Bound4Nest(boundary));
        statuses = new string[crvs.Count];
        crvhandles = BuildHandles(crvs, statuses);
        xforms = crvs.Select(c => Transform.Identity).ToArray();
        leftoverHandles = crvhandles.ToList();
        StartNestRun(leftoverHandles, statuses, boundExt, 2, true);
        Pump(() => Errors.Count > 0);
    }
}

public class ComponentTests
{
    /// <summary>
    /// 100 by 60 stock at the origin; placement tests check that nested shapes lie within 0,0 to
    /// 100,60.
    /// </summary>
    static readonly Rectangle3d Stock = new(Plane.WorldXY, new Point3d(0, 0, 0), new Point3d(100, 60, 0));

    [Fact]
    public void Packer_and_Stuffer_report_that_the_goose_has_flown_and_output_nothing()
    {
        NewDoc();
        // Each component gets one 10 by 10 square on input 1 and its own kind of bound on input 2:
        // Packer a Rectangle3d, Stuffer a closed polyline of the same size.
        foreach (var (component, bound) in new (GH_Component, object)[] { (new Packer(), Stock), (new Stuffer(), Rect(0, 0, 100, 60)) })
        {
            component.Params.Input[1].AddVolatileDataList(new GH_Path(0), new[] { Rect(0, 0, 10, 10) });
            component.Params.Input[2].AddVolatileDataList(new GH_Path(0), new[] { bound });
            component.ComputeData();
            // Even with real inputs, ComputeData is expected to give only the goose-has-flown
            // error and leave every output empty.
            Assert.Equal(new[] { "Goose has flown away..." }, component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.All(component.Params.Output, p => Assert.Empty(p.VolatileData));
        }
    }

    [Fact]
    public void Assembly_info_and_component_icons_load_as_the_add_on_reads_them()
    {
        var info = new ghpnInfo();
        Assert.Equal(("Goose", "Plugin Author", "author@nesting.example"), (info.Name, info.AuthorName, info.AuthorContact));
        Assert.Equal("1d165677-4ef3-43a2-8e17-b03f7751cce2", info.Id.ToString());
        // AssemblyVersion must equal the version of the assembly that holds Packer.
        Assert.Equal(typeof(Packer).Assembly.GetName().Version.ToString(), info.AssemblyVersion);
        Assert.NotNull(info.Icon);
        var packer = new Packer();
        var stuffer = new Stuffer();
        Assert.Equal(("Packer", "Stuffer"), (packer.Name, stuffer.Name));
        Assert.All(new GH_Component[] { packer, stuffer }, c => Assert.Equal(GH_Exposure.tertiary, c.Exposure));
        Assert.All(new GH_Component[] { packer, stuffer }, c => Assert.NotNull(c.Icon_24x24));
        Assert.NotEqual(packer.ComponentGuid, stuffer.ComponentGuid);
    }

    [Fact]
    public void Packer_moves_closed_planar_shapes_onto_the_stock_and_skips_the_others()
    {
        NewDoc();
        // Three closed planar shapes (rectangle, L shape, circle) lie away from the stock, then an
        // open three-point curve and a closed square with one corner raised to z 5.
        var shapes = new List<Curve> { Rect(200, 0, 40, 30), Poly(300, 0, 330, 0, 330, 10, 310, 10, 310, 30, 300, 30, 300, 0),
            new ArcCurve(new Circle(new Point3d(400, 0, 0), 12)), Poly(0, 0, 10, 0, 10, 10),
            new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 5), new Point3d(0, 10, 0), new Point3d(0, 0, 0) }) };
        var packer = new TestPacker();
        packer.Nest(shapes, Stock);
        // Statuses follow input order: the three valid shapes fit on sheet 1, and the open and
        // non-planar curves get their skip reasons.
        Assert.Equal(new[] { "sheet 1", "sheet 1", "sheet 1", "open curve, skipped", "non planar, skipped" }, packer.statuses);
        var nested = shapes.Take(3).Select((c, i) => Moved(c, packer.xforms[i])).ToArray();
        foreach (var c in nested) Inside(c, 0, 0, 100, 60);
        NoOverlaps(nested);
        // Skipped curves keep their identity transform.
        Assert.Equal(Transform.Identity, packer.xforms[3]);
        Assert.Equal(Transform.Identity, packer.xforms[4]);
        Assert.Equal(new[] { "Goose has flown away..." }, packer.Errors);
    }

    [Fact]
    public void Packer_overflows_what_the_stock_cannot_hold_and_nests_all_without_a_stock()
    {
        NewDoc();
        // The 80 by 50 rectangle fills the stock so that only 20 across and 10 down remain, so the
        // 60 by 40 one cannot fit in either direction and overflows.
        var shapes = new List<Curve> { Rect(200, 0, 80, 50), Rect(300, 0, 60, 40) };
        var packer = new TestPacker();
        packer.Nest(shapes, Stock);
        Assert.Equal(new[] { "sheet 1", "overflow" }, packer.statuses);
        Assert.Equal(Transform.Identity, packer.xforms[1]);

        packer = new TestPacker();
        // With Rectangle3d.Unset as stock, both shapes are expected on sheet 1 without
        // overlapping.
        packer.Nest(shapes, Rectangle3d.Unset);
        Assert.Equal(new[] { "sheet 1", "sheet 1" }, packer.statuses);
        NoOverlaps(shapes.Select((c, i) => Moved(c, packer.xforms[i])).ToArray());
    }

    [Fact]
    public void Context_menu_switches_the_sampling_and_the_document_keeps_it()
    {
        NewDoc();
        var stuffer = new TestStuffer();
        var circle = new ArcCurve(new Circle(new Point3d(0, 0, 0), 10));
        var menu = new ToolStripDropDown();
        stuffer.AppendAdditionalMenuItems(menu);
        Assert.Equal("Use natural sampling", menu.Items[0].Text);
        // Relative sampling is the default here; after the menu item is clicked, natural sampling
        // gives 8 points.
        Assert.Equal(33, stuffer.Samples(circle));
        // Solved first so that Expired being true afterwards comes from the click.
        stuffer.ComputeData();
        menu.Items[0].PerformClick();
        Assert.True(stuffer.Expired);
        Assert.Equal(8, stuffer.Samples(circle));
        menu = new ToolStripDropDown();
        stuffer.AppendAdditionalMenuItems(menu);
        Assert.Equal("Use relative sampling", menu.Items[0].Text);

        // The Stuffer writes its flag and a Packer reads it back, so both components keep the
        // setting under the same entry; reading an empty chunk afterwards must not throw and
        // leaves it false.
        var chunk = new GH_LooseChunk("component");
        Assert.True(stuffer.Write(chunk));
        var restored = new TestPacker();
        restored.Read(chunk);
        Assert.False(restored.Relative);
        restored.Read(new GH_LooseChunk("older"));
        Assert.False(restored.Relative);
    }

    [Fact]
    public void Stuffer_places_shapes_inside_the_boundary_and_overflows_the_rest()
    {
        NewDoc();
        // A radius-30 circle holds the 20 by 20 and 25 by 10 rectangles; the 70 by 70 square is
        // wider than the 60 diameter, so it overflows.
        var shapes = new List<Curve> { Rect(100, 0, 20, 20), Rect(200, 0, 25, 10), Rect(300, 0, 70, 70) };
        var stuffer = new TestStuffer();
        stuffer.Nest(shapes, new ArcCurve(new Circle(new Point3d(0, 0, 0), 30)));
        Assert.Equal(new[] { "sheet 1", "sheet 1", "overflow" }, stuffer.statuses);
        var nested = shapes.Take(2).Select((c, i) => Moved(c, stuffer.xforms[i])).ToArray();
        foreach (var c in nested)
            Assert.All(Outline(c), p => Assert.True(p.x * p.x + p.y * p.y <= 900 + 1e-6));
        NoOverlaps(nested);
    }
}
