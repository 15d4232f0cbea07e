// The plug-in (rhpn): the GooseUp command, then the window behind its expiry check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClipperLib;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using rhpn;
using Xunit;
using static Host;

/// <summary>
/// Reaches the window's private controls by field name through Host.Field and exposes sampling and
/// run state for the assertions.
/// </summary>
class TestUI : GooseUI
{
    public void Click(string button) => Field<Button>(this, button).PerformClick();
    public string Selected => Field<Label>(this, "_selectedCt").Text;
    public T Control<T>(string name) => Field<T>(this, name);
    public List<IntPoint> Sample(Curve c) => Bound4Nest(c);
    public void WaitDone() => Pump(() => !working && xforms == null);

    /// <summary>
    /// A click on the hole toggle is made by invoking the protected Control.OnMouseDown on the
    /// _toggleHoles drawable by reflection, with a primary-button press at the origin.
    /// </summary>
    public void ToggleHoles() => typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
        .Invoke(Field<Drawable>(this, "_toggleHoles"), new object[] { new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty) });
}

public class GooseUITests
{
    [Fact]
    public void GooseUp_refuses_once_the_goose_has_flown()
    {
        var output = NewDoc();
        // The Goose plug-in is made before the command; RunScript is expected to return false with
        // Result.Failure, print the goose-has-flown message and leave MainUI unset.
        new Goose();
        var command = new GooseUp();
        Assert.False(RhinoApp.RunScript("GooseUp", true));
        Assert.Equal(Result.Failure, Rhino.Commands.Command.LastCommandResult);
        Assert.Contains("Goose has flown away...", output.ToString());
        Assert.Null(command.MainUI);
    }

    [Fact]
    public void Window_shows_its_controls_and_images_and_toggles_more_options_once()
    {
        NewDoc();
        var ui = new TestUI();
        var toggles = 0;
        // HeadlessPlatform raises ExpandedChanged only when the stored value changes, so two
        // events ending at false mean Show set the expander open and then closed it.
        ui.Control<Expander>("_xtraOpt").ExpandedChanged += (s, e) => toggles++;
        ui.Show();
        Assert.True(ui.Visible);
        Assert.NotNull(ui.Icon);
        Assert.NotNull(ui.Control<ImageView>("_gapHelper").Image);
        Assert.Equal("nothing selected", ui.Selected);
        Assert.Equal(2, toggles);
        Assert.False(ui.Control<Expander>("_xtraOpt").Expanded);
    }

    [Fact]
    public void Curves_are_picked_and_grouped_holes_count_only_their_outline()
    {
        // The input line answers the curve prompt with objects 0 to 3 in document order.
        NewDoc("0 1 2 3\n");
        var outline = Add(Rect(0, 0, 50, 50));
        var hole = Add(Rect(10, 10, 5, 5));
        Add(Rect(100, 0, 10, 10));
        var twoGroups = Add(Rect(200, 0, 10, 10));
        // outline, hole and twoGroups share one group and twoGroups also has a group of its own;
        // the curve at 100,0 is in no group.
        RhinoDoc.ActiveDoc.Groups.Add(new[] { outline, hole, twoGroups });
        RhinoDoc.ActiveDoc.Groups.Add(new[] { twoGroups });
        var ui = new TestUI();
        ui.Click("_curvesButton");
        Assert.Equal("4 selected", ui.Selected);
        Assert.Equal(4, ui.outlineRefs.Length);

        ui.ToggleHoles();
        Assert.Equal("On", ui.Control<Label>("_toggleState").Text);
        Assert.Equal(new[] { 0, 2 }, ui.grpOutlineIdx);

        // Switching holes off again restores all four outline references.
        ui.ToggleHoles();
        Assert.Equal("Off", ui.Control<Label>("_toggleState").Text);
        Assert.Equal(4, ui.outlineRefs.Length);
    }

    [Fact]
    public void Run_nesting_locks_the_parts_then_lays_them_on_as_many_sheets_as_they_need()
    {
        // Objects 0 to 4, then three points for GetRectangle: the edge 0,0 to 60,0 has length 60
        // and the third point lies 40 off it, giving corners 0,0 60,0 60,40 0,40, a 60 by 40
        // sheet.
        NewDoc("0 1 2 3 4\n0,0 60,0 60,40\n");
        var big = Add(Rect(100, 100, 50, 35));
        var small = new[] { Add(Rect(200, 100, 30, 20)), Add(Rect(300, 100, 30, 20)), Add(Rect(400, 100, 30, 20)) };
        var tooWide = Add(Rect(500, 100, 70, 10));
        var ui = new TestUI();
        ui.Click("_curvesButton");
        ui.Click("_runButton");
        // Right after the click, before the queue runs, every document object is locked and the
        // run button is disabled.
        Assert.True(RhinoDoc.ActiveDoc.Objects.All(o => o.IsLocked));
        Assert.False(ui.Control<Button>("_runButton").Enabled);

        ui.WaitDone();
        // The 50 by 35 part takes sheet 1; next to it only 10 across and 5 down remain, so the
        // three 30 by 20 parts are expected on a second sheet at x 72 to 132, while the 70 wide
        // part is wider than the sheet and stays where it was.
        Inside(Doc(big), 0, 0, 60, 40);
        foreach (var id in small) Inside(Doc(id), 72, 0, 132, 40);
        NoOverlaps(small.Select(Doc).ToArray());
        Inside(Doc(tooWide), 500, 100, 570, 110);
        // After the run, locks are released, the button is enabled again and the selection is
        // cleared.
        Assert.DoesNotContain(RhinoDoc.ActiveDoc.Objects, o => o.IsLocked);
        Assert.True(ui.Control<Button>("_runButton").Enabled);
        Assert.Equal("nothing selected", ui.Selected);
    }

    [Fact]
    public void Run_nesting_without_shapes_or_with_a_cancelled_prompt_does_nothing()
    {
        // Object 0 answers the first prompt, and the two empty lines cancel the next two.
        var output = NewDoc("0\n\n\n");
        var id = Add(Rect(5, 5, 10, 10));
        var ui = new TestUI();
        // With nothing picked, run only prints the no-shapes message and reads no input, so the 0
        // is left for the curve prompt.
        ui.Click("_runButton");
        Assert.Contains("There are no shapes to nest", output.ToString());

        ui.Click("_curvesButton");
        // The first run's rectangle prompt gets an empty line; with the boundary mode at index 1,
        // the second run's boundary prompt gets the other, and each prints nothing done once.
        ui.Click("_runButton");
        ui.Control<RadioButtonList>("_boundSelect").SelectedIndex = 1;
        ui.Click("_runButton");
        Assert.Equal(2, output.ToString().Split('\n').Count(l => l.Trim() == "nothing done"));
        Assert.False(ui.working);
        Assert.False(RhinoDoc.ActiveDoc.Objects.Find(id).IsLocked);
        Inside(Doc(id), 5, 5, 15, 15);
    }

    [Fact]
    public void Grouped_holes_move_with_their_outline()
    {
        NewDoc("0 1\n0,0 100,0 100,100\n");
        var outline = Add(Rect(200, 200, 40, 40));
        var hole = Add(Rect(210, 220, 5, 5));
        RhinoDoc.ActiveDoc.Groups.Add(new[] { outline, hole });
        var ui = new TestUI();
        // Holes are switched on before picking, so the hole travels with its outline.
        ui.ToggleHoles();
        ui.Click("_curvesButton");
        ui.Click("_runButton");
        ui.WaitDone();
        var o = Box(Doc(outline));
        var h = Box(Doc(hole));
        Inside(Doc(outline), 0, 0, 100, 100);
        Assert.Equal(40, o.Width, 6);
        // The hole started at 210,220 against the outline's 200,200, so after the move it must
        // still be 10 and 20 from the outline's minimum corner.
        Assert.Equal((10.0, 20.0), (Math.Round(h.left - o.left, 6), Math.Round(h.top - o.top, 6)));
    }

    [Fact]
    public void Run_nesting_arbitrary_places_the_parts_inside_the_boundary_curve()
    {
        // The circle is added first, so it is object 0 and answers the boundary prompt, while
        // objects 1 to 4 are the parts.
        NewDoc("1 2 3 4\n0\n");
        Add(new ArcCurve(new Circle(new Point3d(0, 0, 0), 40)));
        var parts = new[] { Add(Rect(100, 0, 30, 20)), Add(Rect(200, 0, 20, 20)), Add(Poly(300, 0, 320, 0, 320, 5, 305, 5, 305, 20, 300, 20, 300, 0)),
            Add(new ArcCurve(new Circle(new Point3d(400, 0, 0), 8))) };
        var ui = new TestUI();
        ui.Click("_curvesButton");
        ui.Control<RadioButtonList>("_boundSelect").SelectedIndex = 1;
        ui.Click("_runButton");
        ui.WaitDone();
        foreach (var id in parts)
            Assert.All(Outline(Doc(id)), p => Assert.True(Math.Sqrt(p.x * p.x + p.y * p.y) <= 40 + 1e-6, $"{p} outside"));
        NoOverlaps(parts.Select(Doc).ToArray());
    }

    [Fact]
    public void Padding_keeps_that_gap_between_parts()
    {
        NewDoc("0 1\n0,0 100,0 100,100\n");
        var a = Add(Rect(200, 0, 10, 10));
        var b = Add(Rect(300, 0, 10, 10));
        var ui = new TestUI();
        ui.Control<NumericMaskedTextBox<double>>("_gapCtrl").Value = 2;
        ui.Click("_curvesButton");
        ui.Click("_runButton");
        ui.WaitDone();
        Clipper2Lib.RectD p = Box(Doc(a)), q = Box(Doc(b));
        // The largest separation along either axis between the two boxes is positive when they are
        // apart on at least one axis, and it must reach the padding of 2.
        var gap = Math.Max(Math.Max(q.left - p.right, p.left - q.right), Math.Max(q.top - p.bottom, p.top - q.bottom));
        Assert.True(gap >= 2 - 1e-6, $"gap {gap}");
    }

    [Fact]
    public void Sampling_divides_curves_its_way_and_the_snug_factor_sets_how_tightly_parts_nest()
    {
        NewDoc();
        var ui = new TestUI();
        var circle = new ArcCurve(new Circle(new Point3d(0, 0, 0), 10));
        Assert.Equal(33, ui.Sample(circle).Count);
        // Index 0 of _crvSampling gives natural sampling, the same 33 and 8 counts the Stuffer
        // gets from its menu.
        ui.Control<RadioButtonList>("_crvSampling").SelectedIndex = 0;
        Assert.Equal(8, ui.Sample(circle).Count);

        // Two right triangles fill a square only when their true outlines are nested.
        foreach (var (snug, secondSheet) in new[] { (0, true), (3, false) })
        {
            NewDoc("0 1\n0,0 10,0 10,10\n");
            var ids = new[] { Add(Poly(20, 0, 30, 0, 20, 10, 20, 0)), Add(Poly(40, 0, 50, 0, 40, 10, 40, 0)) };
            ui = new TestUI();
            // Snug 0 is expected to send one triangle to a second sheet, starting at x 12 or
            // beyond, while snug 3 keeps both on the first 10 by 10 sheet.
            ui.Control<NumericStepper>("_snugUpDown").Value = snug;
            ui.Click("_curvesButton");
            ui.Click("_runButton");
            ui.WaitDone();
            Assert.Equal(secondSheet, ids.Any(id => Box(Doc(id)).left >= 12 - 1e-6));
        }
    }

    [Fact]
    public void Closing_the_window_during_a_run_cancels_it_and_starts_no_further_pass()
    {
        NewDoc("0 1 2\n0,0 10,0 10,10\n");
        var ids = new[] { Add(Rect(100, 0, 10, 10)), Add(Rect(200, 0, 10, 10)), Add(Rect(300, 0, 10, 10)) };
        var ui = new TestUI();
        ui.Show();
        ui.Click("_curvesButton");
        ui.Click("_runButton");
        ui.Close();
        // After the close, the test waits for working to end, then runs the queue 20 more times 10
        // ms apart so that any further pass would show; the selection must stay at 3 and the first
        // part must not move.
        Pump(() => !ui.working);
        for (int i = 0; i < 20; i++, System.Threading.Thread.Sleep(10)) Application.Instance.RunIteration();
        Assert.False(ui.working);
        Assert.False(ui.Visible);
        Assert.Equal("3 selected", ui.Selected);
        Inside(Doc(ids[0]), 100, 0, 110, 10);
    }

    [Fact]
    public void An_exception_in_a_button_handler_is_printed_and_closes_the_window()
    {
        // The curve prompt gets zero, which int.Parse rejects; the format error's message must
        // reach the output and the window must close.
        var output = NewDoc("zero\n");
        var ui = new TestUI();
        ui.Show();
        ui.Click("_curvesButton");
        Assert.Contains("Input string was not in a correct format", output.ToString());
        Assert.False(ui.Visible);
    }
}
