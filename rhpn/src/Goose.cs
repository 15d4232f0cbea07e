/*
 * Rhino plug-in class that keeps a static handle to itself and offers helpers for grouped curves.
 * PickOutlines turns a selection into indices, in input order, of outline curves: every ungrouped
 * object, plus the member of each group that encloses the largest area. MoveHoles applies a
 * transform to the rest of an outline's group. GooseAlive reports whether the current time is
 * before a fixed cutoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.PlugIns;

namespace rhpn
{
    public class Goose : Rhino.PlugIns.PlugIn
    {
        public Goose()
        {
            // Instance stays null until Rhino constructs the plug-in.
            Instance = this;
        }

        ///<summary>Gets the only instance of the Goose plug-in.</summary>
        public static Goose Instance { get; private set; }

        /// <summary>
        /// Returns ascending indices into the enumerated input; err receives indices of objects in
        /// several groups, which are left out of the result.
        /// </summary>
        internal static int[] PickOutlines(IEnumerable<ObjRef> orefs, out int[] err, bool thr = false)
        {
            // A null selection yields two empty arrays.
            if(orefs == null) { err = new int[0]; return new int[0]; }
            var outers = new List<int>();
            var groups = new Dictionary<int, List<int>>();
            var err2 = new List<int>();

            var orefList = orefs.ToList();
            for(int i = 0; i < orefList.Count; i++)
            {
                ObjRef oRef = orefList[i];
                int[] glist = oRef.Object().GetGroupList();
                // An ungrouped object is its own outline, whatever its shape.
                if (glist == null || glist.Length == 0) { outers.Add(i); continue; }
                if (glist.Length > 1) { err2.Add(i); continue; }
                int gid = glist[0];
                if(!groups.ContainsKey(gid)) groups[gid] = new List<int>();
                groups[gid].Add(i);
            }
            // Thirty groups run sequentially unless thr is set, while sixty-one always run in
            // parallel; the bag gathers per-group winners from concurrent bodies.
            if (thr || groups.Count > 60)
            {
                var pllOLidx = new ConcurrentBag<int>();
                Parallel.ForEach(groups.Values, indices =>
                {
                    double largest = double.MinValue;
                    int lidx = -1;
                    foreach (int idx in indices)
                    {
                        var c = orefList[idx].Curve();
                        if (c == null) continue;
                        double area = 0;
                        var amp = Rhino.Geometry.AreaMassProperties.Compute(c);
                        if (amp != null) area = Math.Abs(amp.Area);
                        // Strict comparison keeps the first member on ties; a curve whose area
                        // cannot be computed counts as 0, so it still wins a group with no other
                        // curve.
                        if (area > largest) { largest = area; lidx = idx; }
                    }
                    // A group whose objects give no curve contributes nothing.
                    if (lidx != -1) pllOLidx.Add(lidx);
                });

                outers.AddRange(pllOLidx);
            }
            else
            {
                foreach (var kvp in groups)
                {
                    double largest = double.MinValue;
                    int lidx = -1;
                    foreach (int idx in kvp.Value)
                    {
                        var c = orefList[idx].Curve();
                        if (c == null) continue;
                        double area = 0;
                        var amp = Rhino.Geometry.AreaMassProperties.Compute(c);
                        if (amp != null) area = Math.Abs(amp.Area);
                        if (area > largest) { largest = area; lidx = idx; }
                    }
                    if (lidx != -1) outers.Add(lidx);
                }
            }

            // Sorting restores index order, which the parallel path loses.
            outers.Sort();

            err = err2.ToArray();
            return outers.ToArray();
        }

        internal static void MoveHoles(ObjRef outline, Transform xform)
        {
            var glist = outline.Object().GetGroupList();
            // Only the first group of the outline is used.
            if (glist == null || glist.Length == 0) return;//no group
            var gid = glist[0];
            var group = RhinoDoc.ActiveDoc.Groups.GroupMembers(gid);
            foreach (var rObj in group)
            {
                // The outline itself is skipped; passing true replaces each other member with its
                // transformed copy.
                if (rObj.Id != outline.ObjectId)
                    RhinoDoc.ActiveDoc.Objects.Transform(rObj.Id, xform, true);
            }
        }

        internal static bool GooseAlive()
        {
            DateTime utcNow = DateTime.UtcNow;
            DateTime goosetime = new DateTime(2025, 12, 1, 13, 0, 0, DateTimeKind.Local);

            return utcNow < goosetime;
        }
    }
}
