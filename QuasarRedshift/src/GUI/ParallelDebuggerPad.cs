/*
 * Shows a kernel debugger widget in a dockable pad and keeps it in step with the debugger. A
 * parallel debug Start event presents the pad, gives the widget its BlockProcessor and marks it
 * active; an End event deactivates the widget and shuts it down. While the widget is active, a
 * move from running to paused makes it break, and leaving the paused state makes it continue.
 */
using Gtk;
using Mono.Unix;
using MonoDevelop.Components.Docking;

using static Quasar.Interpreter.ParallelDoInterpreter;

using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Quasar.Redshift.QuasarLink;

using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI
{
	public class ParallelDebuggerPad : IDockPad
	{					
		protected KernelDebuggerWidget            widget;		
		protected DockItem                        dockItem;

		protected BlockProcessor blockProcessor;

		public ParallelDebuggerPad()
		{
		}

		public void Initialize(DockFrame workspace, Gtk.Menu padMenu, string location)
		{
			widget = new KernelDebuggerWidget();

			IconFactory iconFactory = new IconFactory();
			// Registers the bug icon under its file name as a default stock id, so the toggle
			// action below can refer to it by that name.
			iconFactory.Add("Icon.Bug.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Bug.png")));
			iconFactory.AddDefault();
			
			dockItem = workspace.AddItem("Parallel debugger");
			dockItem.Label = Catalog.GetString("Parallel debugger");
			dockItem.DefaultLocation = location;			
			
			dockItem.Content = widget;
			
			dockItem.Visible = true;
			dockItem.Icon = RedshiftCore.Resources.GetIcon("Icon.Bug.png");
			widget.ShowAll();
			
			ToggleAction show_paralleldebugger = padMenu.AppendToggleAction("Parallel debugger", Catalog.GetString("Parallel debugger"), null, "Icon.Bug.png", Gdk.Key.P, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask);
			show_paralleldebugger.Activated += (a, b) => dockItem.Visible = show_paralleldebugger.Active;
			dockItem.VisibleChanged += (a, b) => show_paralleldebugger.Active = dockItem.Visible;
			
			// Stays inactive until a Start event, so debugger state changes before then are
			// ignored.
			widget.Active = false;

			RegisterEventHandlers();
			RedshiftCore.InitializeParallelDebuggerPad(this);
		}

		void RegisterEventHandlers()
		{						
			RedshiftCore.Debugger.OnParallelDebugEvent += new ParallelDebugEventDelegate(Debugger_OnParallelDebugEvent);
			RedshiftCore.Debugger.OnStateChanged += new DebuggerManager.StateChangedDelegate(Debugger_OnStateChanged);
		}

		void Debugger_OnStateChanged (Spectroscope.IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, Computations.IContext[] contexts)
		{
			if (widget.Active && oldState == DebuggerManager.States.Running && newState == DebuggerManager.States.Paused)
			{
				widget.DebugBreak();
			}

			// Any move out of Paused continues the widget, not only a return to Running.
			if (widget.Active && oldState == DebuggerManager.States.Paused && newState != DebuggerManager.States.Paused)
			{
				widget.DebugContinue();
			}
		}

		void Debugger_OnParallelDebugEvent(IDebugger debugger, ParallelDebugEvents evt, BlockProcessor blockProcessor)
		{
			switch(evt)
			{
			case ParallelDebugEvents.Start:
				
				// The pad is presented without focus. Active is set only after the view is
				// updated, so the state handler skips the widget until it is fully started.
				dockItem.Present(false);
				widget.StartParallelDebug(blockProcessor);
				widget.UpdateView();
				widget.Active = true;
				break;
			case ParallelDebugEvents.End:
				// Active is cleared before shutdown, so state changes during EndParallelDebug no
				// longer reach the widget.
				widget.Active = false;
				widget.EndParallelDebug();
				break;
			}
		}
	}
}
