/*
 * Grasshopper components that lay planar closed curves out without overlap using a polygon nester,
 * returning one transform and one status per input curve. SolveInstance turns each curve into an
 * integer polygon registered with a nester and starts a run whose completion callback writes
 * transforms and statuses into fields, then expires the solution. The next solve either outputs
 * those fields or starts another pass on the parts that did not fit, so a full result takes
 * several solves linked by the shared fields. Packer places parts on rectangular sheets laid side
 * by side along X. Stuffer fills a single arbitrary boundary and passes the nester its fill mode
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Windows.Forms;

namespace ghpn
{
    /// <summary>
    /// Plugin metadata Grasshopper reads when loading the assembly; the reported version is read
    /// from the assembly's own version number at runtime.
    /// </summary>
    public class ghpnInfo : GH_AssemblyInfo
    {
        public override string Name => "Goose";    
        public override System.Drawing.Bitmap Icon => Properties.Resources.GooseIcon;
        public override string Description => "nesting tools that implements poly-nest";    
        public override Guid Id => new Guid("1d165677-4ef3-43a2-8e17-b03f7751cce2");    
        public override string AuthorName => "Plugin Author";    
        public override string AuthorContact => "author@nesting.example";
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }

    /// <summary>
    /// Component that nests curves into a rectangular stock and starts a new sheet for each pass
    /// that leaves parts unplaced.
    /// </summary>
    public class Packer : GH_Component
    {
        protected bool relsample = true;// instance variable -> how we compute sample value
        /// <summary>
        /// Per-curve transforms, parallel to the Shapes input; identity until a run places that
        /// curve.
        /// </summary>
        internal Rhino.Geometry.Transform[] xforms = null;
        /// <summary>
        /// Per-curve status text, parallel to the Shapes input.
        /// </summary>
        internal string[] statuses = null;
        /// <summary>
        /// Per-curve nester handle, or -1 for curves skipped as open or non-planar.
        /// </summary>
        internal int[] crvhandles = null;
        internal PolyNester.Nester current = null;
        /// <summary>
        /// Generation counter: each new nester or abandoned run bumps it, so completion callbacks
        /// from older runs see a mismatch and discard their results.
        /// </summary>
        internal int currentId = 0;
        /// <summary>
        /// Run id whose results are stored and ready to output; -1 after InitNester until a
        /// callback for the current generation finishes.
        /// </summary>
        internal int pendingId = -1;
        internal bool working = false;
        /// <summary>
        /// Zero-based sheet number for the pass in progress; used for the X offset and the "sheet
        /// N" status.
        /// </summary>
        internal int sheetidx = 0;
        /// <summary>
        /// Handles still unplaced after the last pass; null once consumed by a solve.
        /// </summary>
        internal List<int> leftoverHandles = new List<int>();
        internal Rhino.Geometry.Rectangle3d stock = default(Rhino.Geometry.Rectangle3d);

        /// <summary>
        /// Leftover count from the last pass, used to notice when a pass places nothing more.
        /// </summary>
        protected int ofct = 0;
        /// <summary>
        /// Number of consecutive passes whose leftover count did not shrink.
        /// </summary>
        protected int ofattempt = 0;


        public Packer() : base("Packer", "Packer","Pack curves into rectangular area", "Transform", "Array") { }

        /// <summary>
        /// The menu label names the mode a click would switch to, not the mode in use.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)

            {
                base.AppendAdditionalMenuItems(menu);

                try
                {
                var modeItem = menu.Items.Add(relsample ? "Use natural sampling" : "Use relative sampling" ,  null, OnSampling) as ToolStripMenuItem;
                modeItem.ToolTipText = "curve to polyline conversion heuristic\nleave this on relative if you're unsure\nplease recompute after toggle";
                }
                catch (Exception)
                {
                 
                   
                }
            }		


        /// <summary>
        /// Flips the sampling mode; ExpireSolution(false) marks the component expired without
        /// scheduling a new solve, which is why the tooltip asks for a recompute.
        /// </summary>
        public void OnSampling(Object s, EventArgs e)
             {
          
                relsample = !relsample;  
                ExpireSolution(false);
             }
		
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access so that only the first item of the whole tree is read, whatever its
            // structure.
            pManager.AddIntegerParameter("Accuracy", "A",
                "accuracy level for nesting\n" +
                "0 (roughest) - 6 (most accurate, VERY slow), anything else defaults to 2\n" +
                "this ignores DataTree",GH_ParamAccess.tree,2);
            pManager.AddCurveParameter("Shapes", "C", 
                "polylines are the best\n" +
                "if part has holes and such, use outline here and apply the same Transform to its hole curves",
                GH_ParamAccess.list);
            // Optional, defaulting to Rectangle3d.Unset; only the first rectangle of the tree is
            // read.
            pManager.AddRectangleParameter("Stock", "F", "template frame to fit within\nthis ignores DataTree", GH_ParamAccess.tree, Rhino.Geometry.Rectangle3d.Unset);
            
            // Flattening gathers every curve into one list, so output indices match that flattened
            // order.
            pManager[1].DataMapping = GH_DataMapping.Flatten;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTransformParameter("Nesting", "T", "transform to be applied to shapes", GH_ParamAccess.list);
            pManager.AddTextParameter("Status", "S", "status of shape process", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if(!GooseAlive()) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Goose has flown away...");
                return;
            }
            List<Rhino.Geometry.Curve> crvs = new List<Rhino.Geometry.Curve>();
            DA.GetDataList(1, crvs);

            GH_Structure<GH_Integer> intTree;
            int accuracy;
            // Missing or empty input falls back to accuracy 2; otherwise the first item anywhere
            // in the tree is used.
            if (!(DA.GetDataTree(0, out intTree) && intTree != null) || intTree.IsEmpty)
                accuracy = 2;
            else
                accuracy = intTree.FirstItem(true).Value;

            // Out-of-range values become 2, e.g. 9 or -1 both give 2.
            accuracy = (accuracy >= 0 && accuracy <= 6) ? accuracy : 2;

            GH_Structure<GH_Rectangle> recTree;
            if (!(DA.GetDataTree(2, out recTree) && recTree != null) || recTree.IsEmpty)
                stock = Rhino.Geometry.Rectangle3d.Unset;
            else
                stock = recTree.FirstItem(true).Value;

            // A run is still going: bumping currentId makes its callback ignore its results, and
            // cancelling clears xforms, so the code below starts a fresh run with these inputs.
            if(working) {
                currentId++;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,"To avoid cross-thread incursions, refrain from recomputing before fully settled results.");
                CancelCurrentWorker();
            }
            else if (leftoverHandles?.Count > 0) {
                
                // Stall detection: a pass that leaves the same count as the last one bumps
                // ofattempt. With 5 left each time: the first pass sets ofct=5, the next two raise
                // ofattempt to 1 and 2, and the one after reaches 3 and gives up.
                if(ofct==0)
                    ofct = leftoverHandles.Count;
                else if(leftoverHandles.Count==ofct){
                    ofattempt++;
                    if(ofattempt>2) {
                        // Giving up outputs what was placed; unplaced parts keep identity
                        // transforms and an "overflow" status, and the next solve starts over.
                        DA.SetDataList(0, xforms);
                        DA.SetDataList(1, statuses);
                        // Share placed, e.g. 10 curves with 3 left gives "nested 70%".
                        Message = $"nested {Math.Round((1-(double)ofct/crvs.Count)*100,1)}%";
                        xforms = null;
                        crvhandles = null;
                        statuses = null; 
                        leftoverHandles = null;
                        ofattempt = 0;
                        return;
                    }
                }
                else {
                    ofattempt = 0;
                    ofct = leftoverHandles.Count;
                }
                Message = $"nesting {Math.Round((1-(double)ofct/crvs.Count)*100,1)}%";
                
                // Another pass on the leftovers; the callback has already advanced sheetidx, so
                // placements land on the next sheet.
                StartNestRun(leftoverHandles, statuses, stock, accuracy);
                // Cleared so the next solve only sees the list the completion callback writes.
                leftoverHandles = null;
                return;
            }

            // Results are output only when the callback of the current generation has finished; a
            // stale callback returns before touching pendingId.
            if (xforms != null && pendingId == currentId) {
                DA.SetDataList(0, xforms);
                DA.SetDataList(1, statuses);
                xforms = null;
                crvhandles = null;
                statuses = null;
                Message = "";
            }
            else {
                // InitNester must run before BuildHandles, since BuildHandles adds polygons to the
                // nester it creates.
                InitNester(stock);
                statuses = new string[crvs.Count];
                crvhandles = BuildHandles(crvs, statuses);
                xforms = new Rhino.Geometry.Transform[crvs.Count];
                // Identity default leaves skipped and unplaced curves where they are when the
                // transforms are applied.
                for (int i = 0; i < xforms.Length; i++) xforms[i] = Rhino.Geometry.Transform.Identity;     
                leftoverHandles = crvhandles.ToList();
                StartNestRun(leftoverHandles, statuses, stock, accuracy);
                Message = "nesting";
            }
        }

        /// <summary>
        /// A non-positive width or height leaves that sheet dimension unbounded (PositiveInfinity)
        /// in the nester.
        /// </summary>
        protected void InitNester(Rhino.Geometry.Rectangle3d rec) {
            currentId++;
            current = new PolyNester.Nester {
                    SheetW = rec.Width>0? rec.Width : double.PositiveInfinity,
                    SheetH = rec.Height>0? rec.Height : double.PositiveInfinity
                };
            sheetidx = 0;
            ofattempt = 0;
            ofct = 0;
            pendingId = -1;
        }

        protected void StartNestRun(List<int> handles, string[] oldStatuses, Rhino.Geometry.Rectangle3d arrayGuide, int accuracy=2, bool arbt=false) {
            // Must match the scale BuildHandles used to turn coordinates into integers.
            double SCALE = 1e7;

            working = true;
            // Captured so the callback can tell whether a newer run has superseded it.
            int thisRunId = currentId;

            // Queues rotation and nesting on the nester's command buffer; nothing runs until
            // ExecuteCommandBuffer.
            current.CMD_OptimalRotation(handles);
            current.CMD_Nest_arbt(handles, arbt, (PolyNester.NFPQUALITY)accuracy);

            current.ExecuteCommandBuffer(prog=>{
                },
                args=>{
                    // A run superseded by a newer one discards its results here.
                    if (thisRunId != currentId) return;
                    // Maps each handle to whether the nester placed it, from the parallel
                    // OrderedHandles and PlacedFlag arrays.
                    var fitMap = new Dictionary<int,bool>();
                    for (int i = 0; i < current.OrderedHandles.Length; i++)
                        fitMap[current.OrderedHandles[i]] = current.PlacedFlag[i];
                    
                    for(int i =0;i<handles.Count;i++) {
                        var crvh = handles[i];
                        if(crvh<0) continue;
                        // crvhandles is parallel to the input curves, so the handle's position
                        // there is the curve's output index.
                        int idx = Array.IndexOf(crvhandles, crvh);

                        if(fitMap[crvh]) {
                            var m = Mat3x3ToXform(current.GetNgonTransform(crvh), SCALE);
                            // Shifts each sheet along X by 1.2 times the guide width, e.g. width
                            // 100 on sheetidx 2 adds 240.
                            m.M03 += sheetidx * arrayGuide.Width*1.2;
                            this.xforms[idx] = m;
                            this.statuses[idx] = $"sheet {sheetidx+1}";
                        }
                        else 
                            this.statuses[idx] = "overflow";
                    }
                    // Only placeable handles that did not fit are kept; skipped curves (-1) never
                    // come back.
                    leftoverHandles = handles.Where((h,i)=>{return h>=0 && fitMap[h]==false;}).ToList();

                    // Both branches store the run id and trigger a new solve; only the overflow
                    // branch advances to a new sheet.
                    if(leftoverHandles.Count>0) {
                        sheetidx++;
                        pendingId = thisRunId;
                        working = false;
                        ExpireSolution(true);
                    }
                    else {
                        pendingId = thisRunId;
                        working = false;
                        ExpireSolution(true);
                    }
            });
        }
        /// <summary>
        /// Fills statuses at the same indices and returns handles parallel to crvs, with -1 for
        /// skipped curves.
        /// </summary>
        protected int[] BuildHandles(List<Rhino.Geometry.Curve> crvs, string[] statuses) {

            // Tolerances come from the active Rhino document.
            var modelTol = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var angleTol = Rhino.RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
            double SCALE = 1e7;
            var handles = new int[crvs.Count];

            for (int i =0;i<crvs.Count;i++) {
                // When Simplify returns null, the original curve is used as it is.
                Rhino.Geometry.Curve simplified = crvs[i].Simplify(
                    Rhino.Geometry.CurveSimplifyOptions.All, 
                    modelTol ,
                    angleTol
                    )??crvs[i];

                if(!simplified.IsPlanar()) {
                    statuses[i] = "non planar, skipped";
                    handles[i] = -1;
                    continue;
                }
                if(!simplified.IsClosed) {
                    statuses[i] = "open curve, skipped";
                    handles[i] = -1;
                    continue;
                }
                statuses[i] = "nest ready";
                Rhino.Geometry.Polyline poly;
                // Curves that are already polylines are used exactly; others are sampled.
                if(! simplified.TryGetPolyline(out poly)) {
                    double minSeg, maxSeg;
                    // Relative mode ties segment lengths to curve length, e.g. length 320 gives
                    // segments between 1.6 and 10.
                    if(relsample) {
                        minSeg = simplified.GetLength()/200.0; //length of curve over 200
                        maxSeg = simplified.GetLength()/32.0;  //length of curve over 32
                    }
                    else 
                        PolylineRes(Rhino.RhinoDoc.ActiveDoc, simplified, out minSeg, out maxSeg);
                        //length of curve /200 to 10.0mm
                    poly = simplified.ToPolyline(modelTol, angleTol, minSeg, maxSeg).ToPolyline();
                    
                } 

                // Only X and Y are kept, scaled by 1e7 and rounded to integers, e.g. X 12.5
                // becomes 125000000.
                var path = poly.Select(pt => new ClipperLib.IntPoint((long)Math.Round(pt.X*SCALE), (long)Math.Round(pt.Y*SCALE))).ToList();
                // A negative Clipper area means the opposite winding, so points are reversed to
                // give every polygon positive area.
                if(ClipperLib.Clipper.Area(path)<0) {
                    path.Reverse();
                }
                // The handle returned by the nester identifies this part in later commands and in
                // the placement results.
                handles[i] = current.AddSimpleNgon(path);
            }

            return handles;
        }

        /// <summary>
        /// Stops the nester only while a run is working, and drops it so a new one is created; the
        /// result arrays are cleared in either case.
        /// </summary>
        internal void CancelCurrentWorker() {
            if(current != null && working) {
                current.CancelExecute();
                working = false;
                current = null;
            }
            xforms = null;
            crvhandles = null;
            statuses = null;
        }

        /// <summary>
        /// Copies the 2D rotation part into the upper-left of a 4x4 transform and divides
        /// translation by scale to return to model units, e.g. x13 = 25e7 with scale 1e7 gives M03
        /// = 25.
        /// </summary>
        internal Rhino.Geometry.Transform Mat3x3ToXform(PolyNester.Mat3x3 m, double scale)
        {

            var x = Rhino.Geometry.Transform.Identity;
            x.M00 = m.x11; x.M01 = m.x12;
            x.M10 = m.x21; x.M11 = m.x22;
            x.M03 = m.x13 / scale;
            x.M13 = m.x23 / scale;
            
            return x;
        }

        /// <summary>
        /// Converts src from srcUnit into the document's units, e.g. 10 mm in a metre document
        /// gives 0.01; a null document falls back to UnitSystem.None.
        /// </summary>
        public static double ToDocUnit(Rhino.RhinoDoc doc, double src, Rhino.UnitSystem srcUnit){
            var docUnit = doc?.ModelUnitSystem??Rhino.UnitSystem.None;//fallback to default Rhino.UnitSystem enum type if doc is null
            double scale = Rhino.RhinoMath.UnitScale(srcUnit, docUnit);
            return src*scale;
        }

        /// <summary>
        /// Chooses sampling segment lengths from curve length/200 clamped against 1 mm and 10 mm in
        /// document units. In a millimetre document: length 100 gives 1..10, length 1000 gives
        /// 1..6.5, length 4000 gives 10..20.
        /// </summary>
        public static void PolylineRes(Rhino.RhinoDoc doc, Rhino.Geometry.Curve crv, out double segMin, out double segMax){
            double minValue = ToDocUnit(doc, 1, Rhino.UnitSystem.Millimeters); 
            double maxValue = ToDocUnit(doc, 10, Rhino.UnitSystem.Millimeters); 
            double naturalSegMin = crv.GetLength()/200.0;
            if(naturalSegMin < minValue) {
                segMin = minValue;
                segMax = maxValue;
            }
            else if(naturalSegMin > maxValue) {
                segMin = maxValue;
                segMax = naturalSegMin;
            } else {
                segMin = minValue;
                segMax = naturalSegMin*1.3;
            }
        }

        /// <summary>
        /// Returns false once the current time passes a fixed cutoff in the code; both components
        /// then stop with an error before reading input.
        /// </summary>
        protected static bool GooseAlive()
        {
            var dateNow =  DateTime.UtcNow;
            return dateNow < new DateTime(2025,12,1,13,0,0, DateTimeKind.Local);
        }
        
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Pack;
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new Guid("0865bdde-c049-46bb-8d30-6e4bf825b6d0");


	    /// <summary>
	    /// Saves the sampling mode with the document under the key "userel".
	    /// </summary>
	    public override bool Write(GH_IO.Serialization.GH_IWriter writer) { 
            writer.SetBoolean("userel", relsample);
            // invokes the default write method
            return base.Write(writer); 
        }
	    /// <summary>
	    /// Restores the sampling mode; without the key, the current value is kept.
	    /// </summary>
	    public override bool Read(GH_IO.Serialization.GH_IReader reader) { 
            reader.TryGetBoolean("userel",ref relsample); 
            // invokes the default read method 
            return base.Read(reader); 
        }
    }

    /// <summary>
    /// Variant that fills one arbitrary closed planar boundary instead of rectangular sheets; it
    /// reuses Packer's curve conversion, run handling, sampling menu and persistence.
    /// </summary>
    public class Stuffer : Packer
    {
        protected Rhino.Geometry.Rectangle3d boundExt = Rhino.Geometry.Rectangle3d.Unset;

        public Stuffer() {
            Name = "Stuffer";
            NickName = "Stuffer";
            Description = "fill an arbitrarily shaped boundary\n" +
                "may get you 90% of the way there\n" +
                "you must complete the last mile yourself, young one";
        }

        /// <summary>
        /// Same first two inputs as Packer, but the third is the boundary curve instead of a stock
        /// rectangle.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Accuracy", "A",
                "accuracy level for nesting\n" +
                "0 (roughest) - 6 (most accurate, VERY slow), anything else defaults to 2\n" +
                "this ignores DataTree",GH_ParamAccess.tree,2);
            pManager.AddCurveParameter("Shapes", "C", 
                "polylines are the best\n" +
                "if part has holes and such, use outline here and apply the same Transform to its hole curves",
                GH_ParamAccess.list);
            pManager[1].DataMapping = GH_DataMapping.Flatten;
            pManager.AddCurveParameter("Boundary", "B", 
                "arbitray boundary shape",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if(!GooseAlive()) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Goose has flown away...");
                return;
            }
            GH_Structure<GH_Curve> rawbnd;
            DA.GetDataTree(2, out rawbnd);
            // Nothing is done without a boundary; only the first curve of the tree is used.
            if(rawbnd==null || rawbnd.DataCount==0 ) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "empty input. nothing done");
                return;
            }
            var bound = rawbnd.FirstItem(true).Value;
            if(bound==null ||!bound.IsValid) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "bad boundary curve input");
                return;
            }
            // The boundary must be closed and planar, the same rule applied to parts.
            if(!bound.IsPlanar()||!bound.IsClosed) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "boundary curve should be closed and planar");
                return;
            }

            List<Rhino.Geometry.Curve> crvs = new List<Rhino.Geometry.Curve>();
            DA.GetDataList(1, crvs);

            GH_Structure<GH_Integer> intTree;
            int accuracy;
            if (!(DA.GetDataTree(0, out intTree) && intTree != null) || intTree.IsEmpty)
                accuracy = 2;
            else
                accuracy = intTree.FirstItem(true).Value;

            accuracy = (accuracy >= 0 && accuracy <= 6) ? accuracy : 2;

            // Unlike Packer, the running job is not cancelled; the bumped currentId makes its
            // callback discard its results, and since xforms stays set with pendingId behind, the
            // code below starts a fresh nester.
            if(working) {
                currentId++;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,"multiple tasks started, only latest recorded");
            }
            else if (leftoverHandles?.Count > 0) {
                
                if(ofct==0)
                    ofct = leftoverHandles.Count;
                else if(leftoverHandles.Count==ofct){
                    ofattempt++;
                    if(ofattempt>2) {
                        DA.SetDataList(0, xforms);
                        DA.SetDataList(1, statuses);
                        // On giving up, the message reports how many parts stayed unplaced.
                        Message = $"{ofct} left";
                        xforms = null;
                        crvhandles = null;
                        statuses = null; 
                        leftoverHandles = null;
                        ofattempt = 0;
                        return;
                    }
                }
                else {
                    ofattempt = 0;
                    ofct = leftoverHandles.Count;
                }
                Message = $"nesting {Math.Round((1-(double)ofct/crvs.Count)*100,1)}%";
                
                // boundExt is never set, so its width is 0: a later pass stays in the one
                // boundary, where the nester fills around what earlier passes placed.
                StartNestRun(leftoverHandles, statuses, boundExt, accuracy, true);
                leftoverHandles = null;
                return;
            }

            if (xforms != null && pendingId == currentId) {
                DA.SetDataList(0, xforms);
                DA.SetDataList(1, statuses);
                xforms = null;
                crvhandles = null;
                statuses = null;
                Message = "";
            }
            else {
                InitNester(Bound4Nest(bound));
                statuses = new string[crvs.Count];
                crvhandles = BuildHandles(crvs, statuses);
                xforms = new Rhino.Geometry.Transform[crvs.Count];
                for (int i = 0; i < xforms.Length; i++) xforms[i] = Rhino.Geometry.Transform.Identity;     
                leftoverHandles = crvhandles.ToList();
                StartNestRun(leftoverHandles, statuses, boundExt, accuracy, true);
                Message = "nesting";
            }
        }

        /// <summary>
        /// Same polyline sampling and integer scaling as BuildHandles, but the boundary is not
        /// simplified first; the path is oriented to positive area.
        /// </summary>
        protected List<ClipperLib.IntPoint> Bound4Nest(Rhino.Geometry.Curve crv){

            var modelTol = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var angleTol = Rhino.RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
            double SCALE = 1e7;

            Rhino.Geometry.Polyline poly;
            if(! crv.TryGetPolyline(out poly)) {
                double minSeg, maxSeg;
                if(relsample) {
                    minSeg = crv.GetLength()/200.0; //length of curve over 200
                    maxSeg = crv.GetLength()/32.0;  //length of curve over 32
                }
                else 
                    PolylineRes(Rhino.RhinoDoc.ActiveDoc, crv, out minSeg, out maxSeg);
                    //length of curve /200 to 10.0mm
                poly = crv.ToPolyline(modelTol, angleTol, minSeg, maxSeg).ToPolyline();   
            } 
            
            var path = poly.Select(pt => new ClipperLib.IntPoint((long)Math.Round(pt.X*SCALE), (long)Math.Round(pt.Y*SCALE))).ToList();
            if(ClipperLib.Clipper.Area(path)<0) {
                path.Reverse();
            }
            return path;
        }

        /// <summary>
        /// Overload that sets the nester's boundary polygon instead of a sheet size, and resets the
        /// same counters as Packer's version.
        /// </summary>
        protected void InitNester(List<ClipperLib.IntPoint> bound) {
            currentId++;
            current = new PolyNester.Nester();
            current.SetBound(bound);
            sheetidx = 0;
            ofattempt = 0;
            ofct = 0;
            pendingId = -1;
        }
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Stuff;
        public override Guid ComponentGuid => new Guid("89F19BF2-BAAE-4F08-9023-8705A89D647F");
    }
}
