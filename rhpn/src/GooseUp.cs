/*
 * Rhino command that shows one GooseUI window owned by Rhino's main window, but fails first if
 * Goose.GooseAlive returns false.
 */
using System;
using PolyNester;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;

namespace rhpn
{
	public class GooseUp : Command
	{
		#region initalize
		internal GooseUI MainUI { get; set; }

		public GooseUp()
		{
			// Each construction overwrites Instance, so it points at the latest command object.
			Instance = this;
		}

		///<summary>The only instance of the GooseUp command.</summary>
		public static GooseUp Instance { get; private set; }

		public override string EnglishName => "GooseUp";

		#endregion

		protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
		{
			if (!Goose.GooseAlive())
			{
				RhinoApp.WriteLine("Goose has flown away...");
				return Result.Failure;
			}

			// Scripted runs only print a notice and then continue.
			if (mode == RunMode.Scripted) RhinoApp.WriteLine("CLI mode not available");

			// A hidden, undisposed form is reused and shown again instead of being rebuilt.
			if (MainUI == null || MainUI.IsDisposed) MainUI = new GooseUI() { Owner = RhinoEtoApp.MainWindow, Location = RhinoEtoApp.MainWindow.Location };
			else if (MainUI.Visible)
			{
				RhinoApp.WriteLine("command window is already open");
				return Result.Nothing;
			}

			
			try
			{
				MainUI.Show();

			}
			catch (System.InvalidOperationException)
			{
				// A second failure here is not caught.
				MainUI = new GooseUI() { Owner = RhinoEtoApp.MainWindow, Location = RhinoEtoApp.MainWindow.Location };
				MainUI.Show();
			}
			return Result.Success;
		}
	}

}
