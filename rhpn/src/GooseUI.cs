/*
 * Runs a Rhino nesting tool in an Eto form: the user picks closed planar curves, picks a
 * rectangular or curve boundary, and the curves are packed by a PolyNester Nester in the
 * background and then moved in the document. OnPickShapes stores the picked references and
 * ScanHoles derives the outline curves. OnClickNest asks for the boundary, locks the outlines,
 * disables the inputs and calls IterateNest. IterateNest either sets up a new nest (InitNester,
 * BuildHandles, StartNestRun) or reruns leftover parts for another sheet. StartNestRun's
 * completion callback marshals back to IterateNest until nothing is left or the overflow count
 * keeps repeating, and then OutputNested applies the transforms, unlocks and resets. The fields
 * xforms, statuses and crvhandles share one index with outlineCrvs, and currentId and pendingId
 * tag runs so that callbacks from superseded runs are ignored.
 */
namespace rhpn
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;
    using System.ComponentModel;

    using System.Reflection;
    using Eto.Drawing;
    using Eto.Forms;
    using Rhino;
    using Rhino.Commands;
    using Rhino.DocObjects;
    using Rhino.Input;
    using Rhino.UI;
    using Rhino.UI.Controls;
    using Rhino.Geometry;

    using ClipperLib;
    using PolyNester;

    /// <summary>
    /// The form holds both its controls and all nesting state. The completion callback in
    /// StartNestRun writes xforms, statuses and leftoverHandles before it marshals IterateNest onto
    /// the UI thread.
    /// </summary>
    internal class GooseUI: Form
    {
        /// <summary>
        /// Creates and wires every control into the fields. The constructor calls this before
        /// BuildLayout because the layout places these exact instances, which would still be null
        /// otherwise.
        /// </summary>
        protected void InitUI()
        {
            _curvesButton = new() { Text = "Curves", ToolTip = "Planar closed curves, please\nNesting cannot be undone in Rhino. Make copies as necessary." };
            // Routing through SafeExec means any exception in the handler is written to the
            // command line and closes the form. Closing in turn cancels a running job and unlocks
            // the curves.
            _curvesButton.Click += (s, e) => SafeExec(OnPickShapes, s, e);

            _selectedCt = new() { Text = "nothing selected", TextColor = Color.FromGrayscale(120, 1) };

            // A new KnobToggle starts with _isOn false, so the label below always starts as "Off".
            _toggleHoles = new KnobToggle() { Size = new(32,19) };
            _toggleState = new() { Text = _toggleHoles.IsOn? "On" : "Off", TextColor = Color.FromGrayscale(120, 1) };
            // Flipping the hole mode changes which picked curves count as outlines, so outlineCrvs
            // and outlineRefs are rebuilt from the current pick. Otherwise a run would use
            // outlines derived under the old mode.
            _toggleHoles.Toggled += (s, e) =>
            {
                // check grouping status
                if(PickedRefs != null && PickedRefs.Length!=0)
                    ScanHoles(PickedRefs);

                _toggleState.Text = _toggleHoles.IsOn ? "On" : "Off";
            };
            // Clicking this info icon pops up an explanation of the hole-grouping option.
            _toggleHelper = new ImageView()
            {
                Image = new Bitmap(rhpn.Properties.Resources.info),
                Size = new Size(13, 13),
                Cursor = Cursors.Pointer
            };
            _toggleHelper.MouseUp += (s, e) =>
                MessageBox.Show("Turn this on when you have part outlines grouped with hole curves. Otherwise holes are treated as parts. Make sure there's no cross grouping.\n\n" +
                "Leave this off when parts have no hole curves, as nesting will run a little faster.", MessageBoxType.Information);

            // The 0 to 6 value is rounded to an int and cast to NFPQUALITY as the accuracy
            // argument of StartNestRun.
            _snugUpDown = new NumericStepper() { MinValue = 0, MaxValue = 6, Value = 3.0, Width = 40 };
            _snugLabel = new Label() { Text = "0 = fast, 6 = snug", TextColor = Color.FromGrayscale(120, 1) };

            // IterateNest and OnClickNest branch on SelectedIndex: 0 means a rectangular sheet
            // from stock and 1 means a boundary from customB. The order of these items must
            // therefore stay as is.
            _boundSelect = new RadioButtonList() { Spacing = new Size(10, 10) };
            _boundSelect.Items.Add("Rectangular");
            _boundSelect.Items.Add("Arbitrary");
            _boundSelect.SelectedIndex = 0;

            _runButton = new() { Text = "Run nesting", 
                ToolTip = "This will prompt to set boundary\nNesting cannot be undone in Rhino" };
            _runButton.Click += (s, e) => SafeExec(OnClickNest, s, e);

            // Hidden and disabled at start because working is still false. IterateNest shows it
            // and OutputNested hides it again.
            _workIndicator = new Spinner()
            {
                Size = new(16,16),
                Visible = working,
                Enabled = working
            };
            _noTouchLabel = new() { Text = "Don't modify curves mid-run", TextColor = Color.FromGrayscale(120, 1), Visible = working };
            // advanced options            
            _crvSampling = new RadioButtonList() { Spacing = new Size(10, 10) };
            // Index 0 makes BuildHandles and Bound4Nest size segments with PolylineRes. Index 1,
            // the default, uses curve length / 200 and / 32 instead.
            _crvSampling.Items.Add("Natural");
            _crvSampling.Items.Add("Relatvie");
            _crvSampling.SelectedIndex = 1;
            // Read by IterateNest as the offset passed to BuildHandles. There it is multiplied by
            // the 1e7 integer scale, and values below the model absolute tolerance are ignored.
            // Sign input is disabled, so the offset from here is never negative.
            _gapCtrl = new NumericMaskedTextBox<double>() { AllowDecimal = true, Value = 0, AllowSign = false, Width = 40,
                Culture = System.Globalization.CultureInfo.CurrentUICulture,
                ToolTip = "This is in model unit"};
            // Clicking this icon explains what the padding value does.
            _gapHelper = new ImageView()
            {
                Image = new Bitmap(rhpn.Properties.Resources.info),
                Size = new Size(13, 13),
                Cursor = Cursors.Pointer
            };
            _gapHelper.MouseUp += (s, e) =>
                MessageBox.Show("Add breathing room between parts. This mitigates any accidental penetrations caused by decimal rounding errors.\n\n"
                    + "Beware that this does NOT guarantee uniform gaps. If you need to account for CNC bit size, offset curves before nesting.",
                    MessageBoxType.Information);
        }
        //////////////////////////// UI ////////////////////////////
        internal System.Reflection.MethodInfo UISync;
        private Button _curvesButton;
        private Label _selectedCt;
        private RadioButtonList _boundSelect, _crvSampling;
        private NumericStepper _snugUpDown;
        private Label _snugLabel;
        private Button _runButton;
        private Label _noTouchLabel;
        private Spinner _workIndicator;

        private KnobToggle _toggleHoles;
        private Label _toggleState;
        private ImageView _toggleHelper;
        
        private Expander _xtraOpt;
        private NumericMaskedTextBox<double> _gapCtrl;
        private ImageView _gapHelper;

        /// <summary>
        /// Setting this also refreshes the selection count label. Assigning null or an empty array,
        /// as OutputNested does, shows "nothing selected" again.
        /// </summary>
        internal ObjRef[] PickedRefs
        {
            get => pickedRefs;
            set
            {
                pickedRefs = value;
                _selectedCt.Text = (
                    pickedRefs != null && pickedRefs.Length >0
                ) ? $"{pickedRefs.Length} selected" : "nothing selected";
            }
        }
        /// <summary>
        /// Backing store read directly by OnClickNest to decide whether there is anything to nest.
        /// </summary>
        protected ObjRef[] pickedRefs = null;
        /// <summary>
        /// outlineCrvs and outlineRefs are filled together by ScanHoles, and xforms, statuses and
        /// crvhandles are later built with the same length and index. Position i in each array
        /// refers to the same outline.
        /// </summary>
        internal Curve[] outlineCrvs = null;
        internal Transform[] xforms = null;
        /// <summary>
        /// Indices into PickedRefs of the curves treated as outlines.
        /// </summary>
        internal int[] grpOutlineIdx = null;
        internal ObjRef[] outlineRefs = null;
        internal string[] statuses = null;
        internal int[] crvhandles = null;
        /// <summary>
        /// The active nester. currentId is bumped by each InitNester, and a run's callback compares
        /// its captured id against it so that results from an older nester are dropped.
        /// </summary>
        internal Nester current = null;
        internal int currentId = 0;
        /// <summary>
        /// Set to the finished run's id by the callback. IterateNest treats pendingId == currentId
        /// with xforms present and no leftovers as "everything handled".
        /// </summary>
        internal int pendingId = -1;
        internal bool working = false;
        /// <summary>
        /// Number of overflow rounds so far in this nest. It shifts placements along X and numbers
        /// the "sheet n" statuses.
        /// </summary>
        internal int sheetidx = 0;
        /// <summary>
        /// Handles still to be placed. OutputNested resets it to an empty list so that the next
        /// IterateNest takes the startup branch.
        /// </summary>
        internal List<int> leftoverHandles = new();
        internal Rectangle3d stock = new();    // sheet boundary
        internal Curve customB = null;  // custome nest boundary as curve

        protected int ofct = 0;         // number of overflow parts from last iteration
        protected int ofattempt = 0;          // number of attempts with same number overflow
        /// <summary>
        /// Set once the form is closing. IterateNest and the run callback both check it so that no
        /// further run is started.
        /// </summary>
        protected bool cancelnext = false;
        public GooseUI()
        {
            Title = "Goose Nesting";
            Resizable = false;
            Maximizable = false;
            Padding = new Padding(10, 14);
            Icon = new System.Drawing.Icon(
                new MemoryStream(rhpn.Properties.Resources.GooseIcon)
            ).ToEto();
            // rhino and eto both have a UseRhinoStyle but different calling
            // use reflection to set rhino style without directly tying to rhino
            UISync = typeof(EtoExtensions).GetMethod(
                "UseRhinoStyle",
                BindingFlags.Public | BindingFlags.Static,
                Type.DefaultBinder,
                new[] { typeof(Form) },
                null
            );
            // cancelnext is set first so that a callback completing during close does not schedule
            // another IterateNest.
            this.Closing += (s, e) =>
            {
                cancelnext= true;
                // working is only set by StartNestRun, which runs after InitNester has assigned
                // current.
                if (working)
                    current.CancelExecute();
                // The controls stay off from locking until OutputNested unlocks. A run stopped by
                // closing never gets there, so the curves it locked are unlocked here.
                if (!_runButton.Enabled)
                    foreach (var objRef in outlineRefs)
                        RhinoDoc.ActiveDoc.Objects.Unlock(objRef.ObjectId, true);
            };

            InitUI();
            Content = BuildLayout();

            // ExpandedChanged adds 60 to the height when expanding and removes 60 when collapsing.
            // Toggling once in each direction therefore leaves the height where it was.
            this.Shown += (s, e) =>
            {
                // hack : toggle the expander once after showing to setup some value

                _xtraOpt.SuspendLayout();
                _xtraOpt.Expanded = true;
                _xtraOpt.Expanded = false;
                _xtraOpt.ResumeLayout();
            };
            // The found method takes the form as its single argument. It is static, so the target
            // is null.
            this.UISync?.Invoke(null, new object[] { this });
        }
        
        //////////////////// UI LAYOUT ////////////////////
        internal class FormRow : StackLayout
        {
            /// <summary>
            /// Shared row style: horizontal, 25 high, vertically centred, with a 15 left indent.
            /// </summary>
            public FormRow()
            {
                this.Orientation = Orientation.Horizontal;
                this.Height = 25;
                this.VerticalContentAlignment = VerticalAlignment.Center;
                this.Spacing = 15;
                this.Padding = new Padding(15,0,0,0);
            }
        }

        /// <summary>
        /// Also creates _xtraOpt, which the Shown handler in the constructor toggles. This must
        /// therefore run before the form is shown.
        /// </summary>
        protected Panel BuildLayout()
        {

            // The fixed label width of 110 keeps the controls of every row aligned in one column.
            var row1 = new FormRow() { Items = { new Label { Text = "Select shapes", Width = 110 }, _curvesButton, _selectedCt } };
            var row2 = new FormRow() { Items = { new Label { Text = "Grouped hole curves", Width = 110, ToolTip = "Group your hole curves with outlines" }, _toggleHoles, _toggleState, _toggleHelper } };
            var row3 = new FormRow() { Items = { new Label { Text = "Snug factor", Width = 110 }, _snugUpDown, _snugLabel } };
            var row4 = new FormRow() { Items = { new Label { Text = "Boundary type", Width = 110, ToolTip = "Only rectangular can nest multi-sheet" }, _boundSelect } };
            var dvd = new FormRow(){ Items = { new Divider() { Color = Color.FromGrayscale(75,1), Width=300 } }, Height = 5 };
            var lastrow = new FormRow() { Items = { _runButton,_workIndicator,_noTouchLabel } };

            var row5 = new FormRow() { Padding = new(0, 5, 0, 0), Height = 30,
                Items = { new Label { Text = "Padding", Width = 110, ToolTip = "Helps reduce rounding errors that may cause minor penetrations" }, _gapCtrl, _gapHelper } };

            var row6 = new FormRow() { Padding = new(0, 0, 0, 0),
                Items = { new Label { Text = "Outline Sampling", Width = 110, ToolTip = "If you're unsure, leave it as \"relative\"" },
                _crvSampling } };

            // The advanced rows (padding and sampling) sit inside this collapsible section.
            _xtraOpt = new Expander()
            {
                Content = new StackLayout
                {
                    Items = { row5, row6},
                    Orientation = Orientation.Vertical,
                    Spacing = 10
                },
                Header = new StackLayout
                {
                    Items = { new Label { Text = "  More Options  ",
                        Font = new Eto.Drawing.Font("Arial", 9, FontStyle.Italic),
                        TextColor = Color.FromGrayscale(120, 1)} }
                }
            };

            // The form is not resizable, so resizing is allowed only around this size change. The
            // 60 pixels roughly match the height of the two extra rows.
            _xtraOpt.ExpandedChanged += (s, e) =>
            {
                var exp = s as Expander;
                this.Resizable = true;
                this.Size = new Size(this.Size.Width, this.Size.Height + (exp.Expanded ? 60 : -60));
                this.Resizable = false;
            };

            var Layout = new StackLayout
            {
                Orientation= Orientation.Vertical,
                Items =
                {
                    row1,row2,row3,row4,dvd,lastrow,_xtraOpt
                },

                Spacing = 10
            };

            return Layout;
        }

        ///////////////////// FUNC ///////////////////
        protected void UIActive( bool condi)
        {
            this._curvesButton.Enabled = condi;
            this._boundSelect.Enabled = condi;
            this._snugUpDown.Enabled = condi;
            this._crvSampling.Enabled = condi;
            this._toggleHoles.Enabled = condi;
            this._runButton.Enabled = condi;
            this._gapCtrl.Enabled = condi;
        }

        // return how many leftover handles on calling
        protected int IterateNest()      
        {
            // Re-entry guard: returns without doing anything while a run is active or after the
            // form began closing.
            if (working|| cancelnext)
                return 0;                       // unable to proceed

            // leftover from previous loop has priority clearance
            if(leftoverHandles.Count > 0)
            {
                // overflow condition

                // preparing for falling back onto previous sheet(s) 

                // v2.4.3 improvement. 
                // allow consecutive iteration with no change in overflow
                // have a counter to check overflow repeat 
                if (ofct == 0)
                    ofct = leftoverHandles.Count;
                else if (leftoverHandles.Count == ofct)
                {
                    // consecutive 3rd time, stop iteration
                    ofattempt++;
                    // Example with 5 parts overflowing every round: the first overflow sets ofct =
                    // 5, and the next three raise ofattempt to 1, 2 and 3. On the third repeat
                    // OutputNested runs and the unplaced parts keep their identity transform.
                    if (ofattempt > 2)
                    {
                        OutputNested();
                        return 0;
                    }
                }
                else
                {
                    // even if overflow changed, reset tracking 
                    ofattempt = 0; 
                    // A changed overflow count restarts the repeat tracking from the new count.
                    ofct = leftoverHandles.Count;
                }

                // The spinner is shown again for the rerun.
                _workIndicator.Enabled = true;
                _workIndicator.Visible = true;

                // The leftover run reuses the same stock for rectangles. For arbitrary boundaries
                // it passes Rectangle3d.Unset and arbt true, and the nester keeps the bound set by
                // InitNester.
                if (_boundSelect.SelectedIndex == 0)
                    StartNestRun(leftoverHandles, statuses, stock, (int)Math.Round(_snugUpDown.Value,0));
                else if (_boundSelect.SelectedIndex == 1)
                    StartNestRun(leftoverHandles, statuses, Rectangle3d.Unset, (int)Math.Round(_snugUpDown.Value, 0), true);

                // The running job holds its own reference to the list, so clearing the field does
                // not affect it. The callback assigns the next leftover list.
                leftoverHandles = null;
                return 0;
            }     
            // when called second after finishing one batch, it means all parts located
            else if (xforms != null && pendingId == currentId)
            {
                OutputNested();
                return 0;
            }
            else
            {
                // startup condition
                // setup new nest

                // setup sheet
                if (_boundSelect.SelectedIndex == 0)
                    InitNester(stock);
                else if(_boundSelect.SelectedIndex == 1)
                    InitNester(Bound4Nest(customB));

                // prep data
                statuses = new string[outlineCrvs.Length];
                // InitNester has just replaced current, so the curves are added to the new nester.
                // Skipped curves get handle -1 and a status, and they stay in the list because
                // StartNestRun skips negative handles.
                crvhandles = this.BuildHandles(outlineCrvs.ToList(), statuses, this._gapCtrl.Value);

                // Every transform starts as identity, so skipped or never-placed curves are left
                // where they are by OutputNested.
                xforms = new Transform[outlineCrvs.Length];
                for (int i = 0; i < xforms.Length; i++)
                    xforms[i] = Transform.Identity;

                // A copy, so crvhandles itself keeps the index-to-handle mapping that StartNestRun
                // searches with Array.IndexOf.
                leftoverHandles = crvhandles.ToList();


                _workIndicator.Enabled = true;
                _workIndicator.Visible = true;
                // The warning shows because the outlines are locked and their transforms get
                // applied by index at the end.
                _noTouchLabel.Visible = true;
                // initiate 
                if (_boundSelect.SelectedIndex == 0)
                    StartNestRun(leftoverHandles, statuses, stock, (int)Math.Round(_snugUpDown.Value,0));
                else if (_boundSelect.SelectedIndex == 1)
                    StartNestRun(leftoverHandles, statuses, Rectangle3d.Unset, (int)Math.Round(_snugUpDown.Value, 0), true);


                // The count of handles just queued, including -1 entries for skipped curves.
                return leftoverHandles.Count;
            }


            
        }
        
        // called when the nesting iteration has finished
        protected void OutputNested()
        {
            // unlock, transform
            foreach (var objRef in outlineRefs)
                RhinoDoc.ActiveDoc.Objects.Unlock(objRef.ObjectId, true);

            // Re-enabling the run button also tells the Closing handler that nothing is locked any
            // more.
            UIActive(true);
            // xforms[i] belongs to outlineRefs[i]. Passing true to Transform replaces the original
            // object rather than adding a copy.
            for (int i = 0; i < outlineRefs.Length; i++)
            {
                RhinoDoc.ActiveDoc.Objects.Transform(outlineRefs[i], xforms[i], true);
                if (_toggleHoles.IsOn)  // when grouping, matchmate hole curve transform followings its outline group
                    Goose.MoveHoles(outlineRefs[i], xforms[i]); 
            }

            // reset
            RhinoDoc.ActiveDoc.Views.Redraw();
            // Clearing xforms and setting leftoverHandles to an empty list makes the next
            // IterateNest take the startup branch. InitNester resets ofct and ofattempt for that
            // new nest.
            this.outlineCrvs = null;
            this.PickedRefs = null;
            this.xforms = null;
            this.crvhandles = null;
            this.statuses = null;
            this.ofattempt = 0;
            this.leftoverHandles = new List<int>();

            _workIndicator.Enabled = false;
            _workIndicator.Visible = false;
            _noTouchLabel.Visible = false;
        }

        // on curve(s) selection changed
        protected void ScanHoles(ObjRef[] refs)
        {
            // divide
            if (_toggleHoles.IsOn)
            {
                // pick outlines matching grouping
                grpOutlineIdx = Goose.PickOutlines(refs, out _, false);
            }
            else
                // simply all curves are outlines
                grpOutlineIdx = Enumerable.Range(0, this.PickedRefs.Length).ToArray();

                // grpOutlineIdx indexes PickedRefs, so PickedRefs must already hold the same array
                // as refs. Both callers arrange this. Example: with holes off and 4 picked curves,
                // the indices are 0..3 and all four become outlines.
                outlineCrvs = new Curve[grpOutlineIdx.Length];
                outlineRefs = new ObjRef[grpOutlineIdx.Length];
                for (int i = 0; i < grpOutlineIdx.Length; i++)
                {
                    outlineRefs[i] = PickedRefs[grpOutlineIdx[i]];
                    outlineCrvs[i] = PickedRefs[grpOutlineIdx[i]].Curve();
                }

        }

        // rectangular sheet boundary
        protected void InitNester(Rectangle3d rec)
        {
            // Bumping the id makes any callback still pending from an earlier nester return early.
            currentId++;

            // A width or height that is not positive becomes infinity, so a flat pick does not
            // limit the sheet in that direction.
            current = new()
            {
                SheetW = (rec.Width > 0) ? rec.Width : double.PositiveInfinity,
                SheetH = (rec.Height > 0) ? rec.Height : double.PositiveInfinity
            };
            // Resets the per-nest counters so that overflow tracking and sheet numbering start
            // over.
            sheetidx = 0; // counter for sheet number 
            ofattempt = 0;
            ofct = 0;
            pendingId = -1;
        }

        // custom shape sheet boundary
        protected void InitNester(List<IntPoint> bound)
        {
            // Same reset as the rectangular overload, but the sheet comes from the polygon built
            // by Bound4Nest.
            currentId++;

            current = new();
            current.SetBound(bound);
            sheetidx = 0;   // counter for sheet number 
            ofattempt = 0;
            ofct = 0;
            pendingId = -1;
        }
        /// <summary>
        /// Attempt placing parts onto one sheet.
        /// Background processing, check "overflow" status of output.
        /// </summary>
        /// <param name="handles">List handles for locating (incl. divider).</param>
        /// <param name="arrayGuide">Sheet boundary.</param>
        protected void StartNestRun(List<int> handles, string[] oldStatuses, Rectangle3d arrayGuide, int accuracy = 2, bool arbt=false)
        {

            // The 1e7 integer scale must match the one BuildHandles used so that placement
            // offsets convert back correctly.
            double scale = 1e7;
            
            // Marks a run as active. IterateNest refuses to start another one, and Closing cancels
            // this one, until the callback clears the flag.
            this.working = true;
            // Captured so the callback can tell whether InitNester has started a newer nest since
            // this run began.
            var thisRunId = currentId;

            // prep
            current.CMD_OptimalRotation(handles);
            // The accuracy int is cast directly to NFPQUALITY, so the snug factor 0..6 maps to
            // that enum's values.
            current.CMD_Nest_arbt(handles, arbt, (NFPQUALITY)accuracy);

            // The progress callback is empty; only completion is handled.
            current.ExecuteCommandBuffer((ProgressChangedEventArgs prog) => { }, (AsyncCompletedEventArgs args) =>
            {
                // Results from a superseded nester are discarded without touching xforms or
                // statuses.
                if (thisRunId != currentId)
                    return;

                // OrderedHandles and PlacedFlag are parallel arrays. This turns them into a lookup
                // from handle to "placed on this sheet".
                var fitMap = new Dictionary<int, bool> { };
                for (int i = 0; i < current.OrderedHandles.Length; i++)
                    fitMap[current.OrderedHandles[i]] = current.PlacedFlag[i];
                
                for (int i = 0; i < handles.Count; i++)
                {
                    var h = handles[i];

                    if (h < 0)
                        continue;   // divider


                    // The position in crvhandles is the shared index into xforms, statuses and
                    // outlineRefs.
                    var idx = Array.IndexOf(this.crvhandles, h);

                    if (fitMap[h])
                    {
                        // Converts the nester's transform from scaled integer space back into
                        // model units.
                        Transform xf = Mat3x3ToXform(current.GetNgonTransform(h), scale);

                        // Each overflow sheet is laid out 1.2 sheet widths further along X.
                        // Example: width 1000 and sheetidx 2 give an extra 2400 on X.
                        xf.M03 +=  sheetidx * arrayGuide.Width * 1.2;
                        this.xforms[idx] = xf;
                        // Sheet numbers shown to the user start at 1.
                        statuses[idx] = $"sheet {sheetidx+1}";
                        }
                    else
                    {
                        // Overflowed parts keep their previous transform until a later run places
                        // them.
                        statuses[idx] = "overflow";
                    }
                        
                }

                // recollect ordering decision
                leftoverHandles = handles.Where((h, i) => h>=0 && !fitMap[h]).ToList();
                
                // pendingId is set in both branches. IterateNest tells them apart by whether
                // leftoverHandles is empty.
                if(leftoverHandles.Count > 0)
                {
                    // overflow, may be fraction. less sheet
                    sheetidx++;
                    // The next run places parts one sheet further along.
                    this.pendingId = thisRunId; // allow passing on to new sheet function
                    this.working = false;

                    // UI-thread marshal so popup windows actually show
                    if (!this.cancelnext && !this.IsDisposed)
                        Eto.Forms.Application.Instance.Invoke(() => { this.IterateNest(); });
                }
                else
                {
                    // No leftovers: the empty list sends the marshalled IterateNest to its output
                    // branch.
                    this.pendingId = thisRunId;
                    this.working = false;
                    if (!this.cancelnext && !this.IsDisposed)
                        Eto.Forms.Application.Instance.Invoke(() => { this.IterateNest(); });
                    // output occurs from recalling IterateNest
                }
            });
        }

        /// <summary>
        /// Add geometry into Nester. Return handles assigned by Nester
        /// </summary>
        /// <param name="crvs"></param>
        /// <param name="offset">If larger than 0, outwards offset before adding. If smaller, inwards. Has slight precision error for un-fillet-able curves</param>
        /// <returns></returns>
        protected int[] BuildHandles(List<Curve> crvs, string[] statuses, double offset = 0d)
        {
            // consts
            var ATOL = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Model tolerances drive both simplification and polyline conversion.
            var ANG_TOL = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
            // Coordinates are turned into Clipper integers by this factor. StartNestRun and
            // Bound4Nest use the same 1e7.
            double scale = 1e7;
            int[] handles = new int[crvs.Count];
            
            for (int i = 0; i < crvs.Count; i++)
            {
                // Simplify can return null. The untouched curve is then used.
                var C = crvs[i].Simplify(CurveSimplifyOptions.All, ATOL, ANG_TOL) ?? crvs[i];
                // Rejected curves keep their slot with handle -1 so every array stays aligned by
                // index.
                if(! C.IsPlanar())
                {
                    statuses[i] = "non planar, skipped";
                    handles[i] = -1;
                    continue;
                }
                if (! C.IsClosed)
                {
                    statuses[i] = "open curve, skipped";
                    handles[i] = -1;
                    continue;
                }

                statuses[i] = "nest ready";

                // prepare data
                Polyline poly;
                // Curves that already are polylines are used as they are. Only curved input is
                // sampled.
                if (!C.TryGetPolyline(out poly))
                {
                    double segMin, segMax;
                    if (_crvSampling.SelectedIndex == 1)
                    {
                        // Example: a curve of length 640 gets segments between 3.2 and 20 long.
                        segMin = C.GetLength() / 200;
                        segMax = C.GetLength() / 32;
                    }
                    else
                        PolylineRes(RhinoDoc.ActiveDoc, C, out segMin, out segMax);
                    // ToPolyline returns a PolylineCurve, and the second call extracts its
                    // Polyline.
                    poly = C.ToPolyline(ATOL, ANG_TOL,
                        segMin, segMax).ToPolyline();
                }


                // Only X and Y are kept, each multiplied by 1e7 and rounded. Example: X 12.3456789
                // becomes 123456789.
                List<IntPoint> nPoly = poly.Select(pt => new IntPoint((long)Math.Round(pt.X * scale), (long)Math.Round(pt.Y * scale))).ToList();
                // A negative Clipper area means the opposite winding. Reversing gives every
                // polygon the same orientation before it reaches the nester.
                if (Clipper.Area(nPoly) < 0)
                    nPoly.Reverse();

                // outward offest if positive
                if (Math.Abs(offset) - RhinoDoc.ActiveDoc.ModelAbsoluteTolerance < 0)   // no meaninful offset
                    handles[i] = current.AddSimpleNgon(nPoly);
                else
                    handles[i] = current.AddSimpleNgon(GeomUtil.OffsetPolygon(nPoly, offset * scale));
            }

            // Same length and order as crvs, with -1 in the slots of skipped curves.
            return handles;
        }

        /// <summary>
        /// Turns the boundary curve into a scaled integer polygon in the same way as BuildHandles,
        /// but without simplification or planar and closed checks.
        /// </summary>
        protected List<IntPoint> Bound4Nest(Curve crv)
        {
            // consts
            var ATOL = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var ANG_TOL = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
            double scale = 1e7;
            Polyline poly;
            // Segment lengths follow the same sampling choice as the parts, so boundary and parts
            // are sampled alike.
            if (!crv.TryGetPolyline(out poly))
            {
                double segMin, segMax;
                if (_crvSampling.SelectedIndex == 1)
                {
                    segMin = crv.GetLength() / 200;
                    segMax = crv.GetLength() / 32;
                }
                else
                    PolylineRes(RhinoDoc.ActiveDoc, crv, out segMin, out segMax);
                poly = crv.ToPolyline(ATOL, ANG_TOL,
                     segMin, segMax
                     ).ToPolyline();
            }
            // Same 1e7 scale and winding rule as for the parts, so the boundary lines up with them
            // in nester space.
            List<IntPoint> nPoly = poly.Select(pt => new IntPoint((long)Math.Round(pt.X * scale), (long)Math.Round(pt.Y * scale))).ToList();
            if (Clipper.Area(nPoly) < 0)
                nPoly.Reverse();
            return nPoly;
        }

        // worker may run in the way after export or UI close. Always check this!!! could cause otherwise random crash
        internal void CancelCurrentWorker()
        {
            // current is cancelled and dropped only while a run is active. The result arrays below
            // are cleared in either case.
            if (current != null && working)
            {
                current.CancelExecute();
                this.working = false;
                this.current = null;
            }

            // reset

            this.xforms = null;
            this.crvhandles = null;
            this.statuses = null;

        }
        /// <summary>
        /// Keeps the 2D rotation block as is and divides the translation by the integer scale. The
        /// Z row and column stay identity.
        /// </summary>
        internal Transform Mat3x3ToXform(Mat3x3 m, double scale)
        {
            var xf = Transform.Identity;
            xf.M00 = m.x11; xf.M01 = m.x12;
            xf.M10 = m.x21; xf.M11 = m.x22;
            // Clipper uses scaled integer coords; PNest mm -> Clipper*scale IRL -> mm by scale
            // solved by dividing the coefficients on M03 and M13
            // maybe ultimately a little bit of precision loss that's negligible in our case

            xf.M03 = m.x13/scale;
            // Example: x23 of 25,000,000 with scale 1e7 becomes a Y move of 2.5 model units.
            xf.M13 = m.x23 / scale;
            return xf;
        }

        #region UNIT CONVERT

        /// <summary>
        /// Rhino unit to Document unit, perserved for down compatibility
        /// </summary>
        /// <param name="doc">( v7+ compatibility) the document of this command. Doc units take precedence when available</param>
        /// <param name="src"></param>
        /// <param name="srcUnit"></param>
        /// <returns></returns>
        public static double ToDocUnit(RhinoDoc doc, double src, UnitSystem srcUnit)
        {
            // Prefer Doc setting when provided
            UnitSystem dstUnit = doc?.ModelUnitSystem ?? UnitSystem.None;
            // Example: in an inch document, 10 mm gives about 0.3937.
            double scale = RhinoMath.UnitScale(srcUnit, dstUnit);
            return src * scale;
        }

        /// <summary>
        /// Chooses minimum and maximum segment lengths for sampling a curve. The aim is about 200
        /// segments, kept between 1 mm and 10 mm in document units.
        /// </summary>
        public static void PolylineRes(RhinoDoc doc, Curve crv,
            out double segMin, out double segMax)
        {
            // Bounds of 1 mm and 10 mm, expressed in the document's unit.
            var l_min = ToDocUnit(doc, 1 , UnitSystem.Millimeters);
            var l_max = ToDocUnit(doc, 10, UnitSystem.Millimeters);


            // The segment length that would split the curve into 200 pieces.
            var l_try = crv.GetLength() / 200;

            // Example in mm: length 100 gives 0.5, below 1, so segments run from 1 to 10.
            if (l_try < l_min)
            {
                segMin = l_min;
                segMax = l_max;
            }
            else if(l_try > l_max)
            {
                // Example in mm: length 5000 gives 25, above 10, so segments run from 10 to 25.
                segMin = l_max;
                segMax = l_try;
            }
            else
            {
                segMin = l_min;
                // Example in mm: length 1000 gives 5, so segments run from 1 to 6.5.
                segMax = l_try * 1.3;
            }
        }
        #endregion

        /// <summary>
        /// Wraps a UI handler so that any exception ends the session through Close. The Closing
        /// handler then cancels work and unlocks locked curves.
        /// </summary>
        protected void SafeExec(EventHandler handler, object s, EventArgs e     )
        {
            try
            {
                handler(s, e);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(ex.Message);
                this.Close();
            }
        }

        protected void OnPickShapes(Object s, EventArgs e)
        {
            
            ObjRef[] resultRef;
            // Selecting nothing is accepted. resultRef is then empty and the previous pick is
            // kept.
            RhinoGet.GetMultipleObjects("pick shape curves to nest", true, ObjectType.Curve, out resultRef);
            if (resultRef != null && resultRef.Length != 0)
            {
                // PickedRefs is assigned before ScanHoles, which indexes PickedRefs with the
                // computed outline indices.
                PickedRefs = resultRef;
                ScanHoles(resultRef);
            }
        }

        protected void OnClickNest(Object s, EventArgs e)
        {
            // button clicks with no geometry input 
            if (pickedRefs == null || pickedRefs.Length == 0)
                MessageBox.Show("There are no shapes to nest", "Silly Goose", MessageBoxType.Information);
            else
            {
                // sheet definition
                switch (this._boundSelect.SelectedIndex)
                {
                    // rectangular
                    case 0:
                        Point3d[] bounds;
                        // A cancelled or failed pick returns before anything is locked or
                        // disabled.
                        if (RhinoGet.GetRectangle(GetBoxMode.ThreePoint, Point3d.Unset, null, out bounds) != Result.Success)
                        {
                            RhinoApp.WriteLine("nothing done");
                            return;
                        }
                        // Built in world XY from the corners at bounds[0] and bounds[2].
                        // InitNester uses only its Width and Height, and StartNestRun adds the
                        // Width into the sheet offset.
                        stock = new Rectangle3d(Plane.WorldXY, bounds[0], bounds[2]);
                        break;
                    // user defined. allow open crv
                    case 1:
                        ObjRef resultRef;
                        if (RhinoGet.GetOneObject("Select boundary curve", false, ObjectType.Curve, out resultRef) != Result.Success)
                        {
                            RhinoApp.WriteLine("nothing done");
                            return;
                        }
                        // Converted to a polygon by Bound4Nest when IterateNest starts the nest.
                        customB = resultRef?.Curve();
                        break;
                    default:
                        RhinoApp.WriteLine("something wrong with boundary mode selection...nothing done");
                        return;
                }

                // lockup all involved curves. 
                // after picking curves (with or without change later on) and setup a nest job
                foreach (var objRef in outlineRefs)
                    RhinoDoc.ActiveDoc.Objects.Lock(objRef.ObjectId, true);

                // Must come after locking. A disabled run button is how the Closing handler knows
                // the outlines are locked.
                UIActive(false);

                // Concept change for v2.1: Data manipulation in separate functions, compute cycle repeated by UI functions
                IterateNest();
            }
        }
        /// <summary>
        /// Owner-drawn on/off switch. A primary click flips IsOn, repaints and raises Toggled. The
        /// setter is private, so clicking is the only way the state changes.
        /// </summary>
        internal class KnobToggle : Drawable
        {
            public event EventHandler<EventArgs> Toggled;

            private bool _isOn;
            /// <summary>
            /// Toggled fires only when the value actually changes, so redundant assignments neither
            /// repaint nor notify.
            /// </summary>
            public bool IsOn
            {
                get => _isOn;
                private set
                {
                    if (_isOn != value)
                    {
                        _isOn = value;
                        this.Invalidate();
                        OnToggled();
                    }
                }
            }
            /// <summary>
            /// Each colour property repaints only when set to a different value.
            /// </summary>
            private Color _activeColor = Colors.CornflowerBlue;
            private Color _inactiveColor = Colors.LightGrey;
            private Color _knobColor = Colors.White;

            public Color ActiveColor
            {
                get => _activeColor;
                set
                {
                    if (_activeColor != value)
                    {
                        _activeColor = value;
                        this.Invalidate();
                    }
                }
            }
            public Color InactiveColor
            {
                get => _inactiveColor;
                set
                {
                    if (_inactiveColor != value)
                    {
                        _inactiveColor = value;
                        this.Invalidate();
                    }
                }
            }
            public Color KnobColor
            {
                get => _knobColor;
                set
                {
                    if (_knobColor != value)
                    {
                        _knobColor = value;
                        this.Invalidate();
                    }
                }
            }
            public KnobToggle()
            {
                // Default size only; GooseUI overrides it with 32 by 19.
                this.Size = new Size(50, 25);
                this.Cursor = Cursors.Pointer;

                // handle user interaction
                this.MouseDown += (sender, e) =>
                {
                    if (e.Buttons == MouseButtons.Primary)
                        IsOn = !IsOn;
                };

                // handle painting
                this.Paint += OnPaint;
                // Repaints when enabled state changes so the dimmed colours appear or disappear.
                this.EnabledChanged += (s, e) => this.Invalidate();
            }

            private void OnPaint(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.AntiAlias = true;

                // A radius of half the height turns the track into a pill shape.
                float radius = this.Height / 2f;
                Color trackColor = _isOn ? ActiveColor : InactiveColor;
                Color knobColor = KnobColor;

                if (!this.Enabled)
                {
                    // A disabled switch draws its track and knob at half brightness.
                    trackColor = DimColor(trackColor);
                    knobColor = DimColor(knobColor);
                }

                // Draw track

                RectangleF rect = new RectangleF(0, 0, this.Width, this.Height);
                using (var path = new GraphicsPath())
                {
                    AddRoundedRectangle(path, rect, radius);
                    using (var brush = new SolidBrush(trackColor))
                    {
                        g.FillPath(brush, path);
                    }
                }
                // Draw knob
                float knobSize = this.Height - 4;
                float knobY = 2;
                float knobX = _isOn ? this.Width - knobSize - 2 : 2;

                g.FillEllipse(knobColor, knobX, knobY, knobSize, knobSize);
            }
            protected virtual void OnToggled()
            {
                Toggled?.Invoke(this, EventArgs.Empty);
            }

            private void AddRoundedRectangle(GraphicsPath path, RectangleF rect, float radius)
            {
                // The radius is clamped to half the shorter side so the corner arcs cannot
                // overlap.
                radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f);

                float x = rect.X;
                float y = rect.Y;
                float diameter = radius * 2;

                // Traces clockwise from the top-left corner, with quarter arcs at 180, 270, 0 and
                // 90 degrees. With radius at half the height, the vertical sides have zero length.
                path.AddArc(x, y, diameter, diameter, 180, 90);
                path.LineTo(x + rect.Width - radius, y);
                path.AddArc(x + rect.Width - diameter, y, diameter, diameter, 270, 90);
                path.LineTo(x + rect.Width, y + rect.Height - radius);
                path.AddArc(x + rect.Width - diameter, y + rect.Height - diameter, diameter, diameter, 0, 90);
                path.LineTo(x + radius, y + rect.Height);
                path.AddArc(x, y + rect.Height - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
            }

            private Color DimColor(Color color)
            {
                // RGB components are halved and alpha is kept, so transparency is unchanged.
                return new Color(
                    color.R * 0.5f,
                    color.G * 0.5f,
                    color.B * 0.5f,
                    color.A
                );
            }
        }
    }
}
