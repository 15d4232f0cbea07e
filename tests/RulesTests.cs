// The rules both parts rest on: outline picking, sampling bounds, transform conversion.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using rhpn;
using Xunit;
using static Host;

/// <summary>
/// Checks that the two packers, GooseUI and ghpn.Packer, follow the same rules for picking
/// outlines, bounding the sampling step and converting a packing matrix to a Rhino transform.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// Looks up each id in the active document and wraps the found object as an ObjRef, the input
    /// PickOutlines takes.
    /// </summary>
    static List<ObjRef> Refs(IEnumerable<Guid> ids) => ids.Select(id => new ObjRef(RhinoDoc.ActiveDoc.Objects.Find(id))).ToList();

    [Fact]
    public void PickOutlines_takes_the_largest_curve_of_each_group_and_leaves_out_curves_in_two_groups()
    {
        NewDoc();
        // Squares of side 1, 2, 5 and 3, so the largest of the first group, indices 1 to 3, is
        // index 2.
        var ids = new[] { Add(Rect(0, 0, 1, 1)), Add(Rect(0, 0, 2, 2)), Add(Rect(0, 0, 5, 5)), Add(Rect(0, 0, 3, 3)) };
        RhinoDoc.ActiveDoc.Groups.Add(ids.Skip(1));
        // Putting index 3 in a second group makes it ambiguous, so it must come back in err. Index
        // 0 has no group and is kept on its own.
        RhinoDoc.ActiveDoc.Groups.Add(new[] { ids[3] });
        // The serial and parallel paths must give the same picks and the same rejects.
        foreach (var parallel in new[] { false, true })
        {
            Assert.Equal(new[] { 0, 2 }, Goose.PickOutlines(Refs(ids), out var err, parallel));
            Assert.Equal(new[] { 3 }, err);
        }

        // Past 60 groups the parallel branch runs on its own and still picks every largest, sorted.
        NewDoc();
        var many = new List<Guid>();
        for (int g = 0; g < 61; g++)
        {
            // When g is even the second rectangle is wider, and when g is odd the first is, so the
            // expected index is 2g+1-g%2. For example g=0 gives 1 and g=1 gives 2.
            var pair = new[] { Add(Rect(0, 0, 1 + g % 2, 1)), Add(Rect(0, 0, 2 - g % 2, 1)) };
            RhinoDoc.ActiveDoc.Groups.Add(pair);
            many.AddRange(pair);
        }
        Assert.Equal(Enumerable.Range(0, 61).Select(g => 2 * g + 1 - g % 2), Goose.PickOutlines(Refs(many), out var none));
        Assert.Empty(none);
    }

    [Theory]
    [InlineData(UnitSystem.Millimeters, 100, 1, 10)]
    [InlineData(UnitSystem.Millimeters, 1000, 1, 6.5)]
    [InlineData(UnitSystem.Millimeters, 4000, 10, 20)]
    [InlineData(UnitSystem.Centimeters, 1000, 1, 5)]
    public void PolylineRes_holds_length_over_200_between_1_and_10_mm_in_document_units(UnitSystem unit, double length, double min, double max)
    {
        NewDoc();
        RhinoDoc.ActiveDoc.ModelUnitSystem = unit;
        var line = Poly(0, 0, length, 0);
        GooseUI.PolylineRes(RhinoDoc.ActiveDoc, line, out var uiMin, out var uiMax);
        ghpn.Packer.PolylineRes(RhinoDoc.ActiveDoc, line, out var ghMin, out var ghMax);
        // Rounding to nine places absorbs floating-point noise, so both implementations must give
        // exactly the expected pair.
        Assert.Equal((min, max), (Math.Round(uiMin, 9), Math.Round(uiMax, 9)));
        Assert.Equal((min, max), (Math.Round(ghMin, 9), Math.Round(ghMax, 9)));
        // With a null document, a value in millimetres comes back unchanged.
        Assert.Equal(5, GooseUI.ToDocUnit(null, 5, UnitSystem.Millimeters));
        Assert.Equal(5, ghpn.Packer.ToDocUnit(null, 5, UnitSystem.Millimeters));
    }

    [Fact]
    public void Mat3x3ToXform_copies_the_turn_and_scales_the_move_back()
    {
        NewDoc();
        // A quarter turn plus a move of (5e7, -2.5e7), which is (5, -2.5) after dividing by the
        // 1e7 scale.
        var m = new PolyNester.Mat3x3 { x11 = 0, x12 = -1, x13 = 5e7, x21 = 1, x22 = 0, x23 = -2.5e7, x33 = 1 };
        foreach (var xf in new[] { new TestUI().Mat3x3ToXform(m, 1e7), new ghpn.Packer().Mat3x3ToXform(m, 1e7) })
        {
            // (1, 2, 3) turns to (-2, 1, 3), and the move gives (3, -1.5, 3). Z passes through
            // untouched.
            var p = xf * new Point3d(1, 2, 3);
            Assert.Equal((3.0, -1.5, 3.0), (p.X, p.Y, p.Z));
        }
    }
}
