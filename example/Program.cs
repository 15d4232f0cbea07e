// Example host: does the CAD host's and its add-on's part, and no more. It reads closed polylines
// (one a line, points as x,y) into the document: the first is the sheet or boundary outline, the
// others are the shapes. It runs the GooseUp command as a user types it, then loads the add-on's
// assembly info and computes a Packer and a Stuffer on the shapes.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

static class Program
{
    static int Main(string[] args)
    {
        var outlines = File.ReadLines(args.Length > 0 ? args[0] : "shapes.txt").Where(l => l.Trim().Length > 0)
            .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(xy => xy.Split(','))
                .Select(xy => new Point3d(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture), 0)).ToList())
            .ToList();
        var curves = outlines.Select(points => new PolylineCurve(points)).ToList();
        curves.ForEach(c => RhinoDoc.ActiveDoc.Objects.AddCurve(c));

        new Eto.Forms.Application(new Rhino.UI.HeadlessPlatform());
        new rhpn.Goose();
        new rhpn.GooseUp();
        Console.WriteLine("> GooseUp");
        RhinoApp.RunScript("GooseUp", true);
        Console.WriteLine($"GooseUp: {Command.LastCommandResult}");

        var info = new ghpn.ghpnInfo();
        Console.WriteLine($"{info.Name} {info.AssemblyVersion} ({info.Id}): {info.Description}");
        Console.WriteLine($"by {info.AuthorName} <{info.AuthorContact}>, icon {info.Icon.Width}x{info.Icon.Height}");

        var stock = new Rectangle3d(Plane.WorldXY,
            new Point3d(outlines[0].Min(p => p.X), outlines[0].Min(p => p.Y), 0),
            new Point3d(outlines[0].Max(p => p.X), outlines[0].Max(p => p.Y), 0));
        Compute(new ghpn.Packer(), curves.Skip(1), new[] { stock });
        Compute(new ghpn.Stuffer(), curves.Skip(1), new[] { curves[0] });
        return 0;
    }

    static void Compute(GH_Component component, IEnumerable shapes, IEnumerable bound)
    {
        component.Params.Input[1].AddVolatileDataList(new GH_Path(0), shapes);
        component.Params.Input[2].AddVolatileDataList(new GH_Path(0), bound);
        component.ComputeData();
        Console.WriteLine($"{component.Name} ({component.Exposure}):");
        foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
            foreach (var text in component.RuntimeMessages(level))
                Console.WriteLine($"  {level}: {text}");
        Console.WriteLine($"  message: {component.Message}");
        foreach (var output in component.Params.Output)
            Console.WriteLine($"  {output.Name}: {string.Join(" | ", output.VolatileData)}");
    }
}
