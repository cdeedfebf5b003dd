/*
 * Wraps a top-level Gtk window as a scriptable form with members for position, size, visibility
 * and state, plus onmove, onsize and onclose events. Gtk signal handlers keep _left, _top, _width
 * and _height in step with the window, and the setters write them too, so the getters read the
 * cache instead of asking the window. Destroying the window sets isClosed and fires onclose. The
 * closed, visible and wait members read that flag, and IsAlive also treats silent mode as closed,
 * so activate, maximize, minimize and show do nothing then.
 */
using D = Gtk;
using System;
using Quasar.Computations;
using Quasar.UI.Events;
using Quasar.UI.Win.Controls;
using Quasar.Utils;
using System.ComponentModel;
using Quasar.UI.Resources;
using System.Runtime.Remoting.Messaging;
using System.Reflection;

namespace Quasar.UI.Win
{
    [ClassVisible("qform")]
    [Category("User interfaces")]
    [Description("A form can contain controls such as sliders and graphs.")]
    public class Form : ControlContainer
    {
    	protected D.Window window;
    	protected bool isClosed = false;
    	
    	
    	// Cache the size and position of the form, so we
    	// don't have to do cross-threaded calls to get
    	// their actual values
    	protected int _left = 0;
    	protected int _top = 0;
    	protected int _width = 0;
    	protected int _height = 0;
    	
    	public Form () : this (string.Empty)
    	{
    	}
    	
        [MemberVisible]
        [Description("Event called when the form is moved by the user")]
        public Event onmove = new Event ();
        
        [MemberVisible]
        [Description("Event called when the form is sized by the user")]
        public Event onsize = new Event ();
        
        [MemberVisible]
        [Description("Event called when the form is being closed")]
        public Event onclose = new Event ();
		
        /// <summary>
        /// autoshow shows and registers the form at once, hasframe sets the window decorations, and
        /// hideonclose makes the close button hide the window instead of destroying it.
        /// </summary>
        public Form (string title, bool autoshow = true, bool hasframe = true, bool hideonclose = false) : base (new D.Window (D.WindowType.Toplevel), false)
        {
        	// If we're running in silent mode, never call isClosed event
            isClosed = RuntimeSystem.SilentMode;

            // bin is the window passed to the base constructor, so the cast holds.
            window = (D.Window)bin;
            window.TypeHint = Gdk.WindowTypeHint.Normal;
            window.Decorated = hasframe;
            window.Resizable = true;

            // When we're running a Quasar console app, set the title of the window to Quasar

            System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetEntryAssembly ();
            // The title gets a longer suffix when the entry assembly's full name starts with
            // neither prefix, and a short one otherwise; a null entry assembly also gets the short
            // one.
            if (myAssembly != null && !myAssembly.FullName.StartsWith ("Quasar") && !myAssembly.FullName.StartsWith ("Quasar.Redshift"))
              window.Title = string.Format ("{0} - Powered by Quasar (https://software-vendor.example/quasar)", title);
            else
              window.Title = string.Format ("{0} - Quasar", title);

            // No icon is loaded when the form starts out closed, as it does in silent mode.
            window.Icon = isClosed ? null : ResourceManager.GetIcon ("Form.png", 16);
            // Key press and release are added to the event mask so that the window receives
            // keyboard events.
            window.Events = window.Events | Gdk.EventMask.KeyPressMask | Gdk.EventMask.KeyReleaseMask;
            
            window.SizeAllocated += window_SizeAllocated;
            window.ConfigureEvent += window_ConfigureEvent;
            window.Destroyed += window_Destroyed;
            // Seeds the cached size before any SizeAllocated signal arrives; the cached position
            // stays 0,0 until the first ConfigureEvent.
            window.GetSize (out _width, out _height);
            
            OnWidgetCreated (window);
            
            if (hideonclose)
                window.DeleteEvent += Window_DeleteEvent;
            
            // A silent-mode form is never shown or registered here; with autoshow false, show must
            // be called later.
            if (!isClosed) {
                if (autoshow) {
                    RuntimeSystem.RegisterWindow (window);
                    show ();
                }
            }
        }

        [GLib.ConnectBefore]
        void Window_DeleteEvent (object o, D.DeleteEventArgs args)
        {
            // Setting RetVal to true stops the default handling, so the window is hidden, not
            // destroyed. Destroyed does not run, isClosed stays false and onclose does not fire.
            args.RetVal = true;
            window.Hide ();
        }

        void window_Destroyed (object sender, EventArgs e)
        {
            // Set before onclose fires, so closed, visible and wait already see the form as closed
            // inside the event.
            isClosed = true;
            
            if (onclose != null)
                onclose.fire ();
        }

        [GLib.ConnectBefore]
        void window_ConfigureEvent (object o, D.ConfigureEventArgs args)
        {
            // ConfigureEvent signals a potential change in the (x, y) location of the window
            window.GetPosition (out _left, out _top);

            if (onmove != null)
                onmove.fire ();
        }

        void window_SizeAllocated (object o, D.SizeAllocatedArgs args)
        {
            // SizeAllocated signals a potential change in the (width, height) of the window
            window.GetSize (out _width, out _height);

            if (onsize != null)
                onsize.fire ();
        }

        public override D.Widget Widget {
            get { return window; }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("The x-coordinate (in pixels) of the left-top corner of the window")]
        public int left {
        	get { return _left; }
        	set {
        		_left = value;
        		// Only the x-coordinate changes; y comes from the cache.
        		window.Move (value, _top);
        	}
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("The y-coordinate (in pixels) of the left-top corner of the window")]
        public int top {
        	get { return _top; }
        	set {
        		_top = value;
        		window.Move (_left, value);
        	}
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("The window width (in pixels)")]
        public int width {
        	get { return _width; }
        	set { 
                _width = value; 
                // WidthRequest sets a requested size, so the actual width may differ; the next
                // SizeAllocated overwrites the cache with the real value.
                window.WidthRequest = value;
            }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Centers the form on the screen")]
        public void center ()
        {
        	// CenterAlways keeps the window centered, rather than centering it once.
        	window.WindowPosition = D.WindowPosition.CenterAlways;
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("The window height (in pixels)")]
        public int height {
        	get { return _height; }
        	set { 
                _height = value;
        		window.HeightRequest = value;
            }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets/sets a boolean value that indicates whether the form can be resized by the user")]
        public bool resizable {
        	get { return window.Resizable; }
        	set { window.Resizable = value; }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets/sets a boolean value that indicates whether the form can be minimized by the user")]
        public bool has_minimize_button {
        	get { return window.AllowShrink; }
        	set { window.AllowShrink = value; }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets/sets a boolean value that indicates whether the form can be maximized by the user")]
        public bool has_maximize_button {
        	get { return window.AllowGrow; }
        	set { window.AllowGrow = value; }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets/sets a boolean value that indicates whether the form has a frame")]
        public bool has_frame {
            get { return window.Decorated; }
            set { window.Decorated = value; }
        }

        [MemberVisible(callOnMainThread = true)]
        [Description("Returns the index of the monitor that contains this window.")]
        public int monitor_index {
            get { return Gdk.Screen.Default.GetMonitorAtWindow(window.GdkWindow); }
            // The monitor can only be read; assigning it throws NotSupportedException.
            set { throw new NotSupportedException(); }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Controls whether the form is visible or invisible")]
        public bool visible {
        	// Hidden and destroyed windows both read as not visible; after hideonclose hides the
        	// window, this returns false even though isClosed stays false.
        	get { return window.Visible && !isClosed; }
        	set { window.Visible = value; }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets/sets the title of this form.")]
        public string title {
        	get { return window.Title; }
        	set { window.Title = value; }
        }
        
        [MemberVisible]
        [Description("Indicates whether the form is closed")]
        public int closed ()
        {
        	// Returns 1 or 0 rather than a bool.
        	return isClosed ? 1 : 0;
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Causes the form to close")]
        public void close ()
        {
        	window.Destroy ();
        }
        
        [MemberVisible]
        [Description("Waits until the form is closed")]
        public void wait ()
        {
        	// Accept events while allowing the current thread to 'wait' until the
        	// form has been closed
            try
            {
                // Each pass gives the runtime's message loop a turn (with true) until
                // window_Destroyed sets isClosed. In silent mode it returns at once, and a
                // TargetInvocationException ends the wait without an error.
                while (!isClosed && !RuntimeSystem.SilentMode) {
                    RuntimeSystem.HandleMessageLoop (true);
                }
            }
            catch (System.Reflection.TargetInvocationException)
            { }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description(@"Moves the form to the specified position

Parameters:
x - x-coordinate of the new position (in pixels)
y - y-coordinate of the new position (in pixels)
")]
        public void move (int x, int y)
        {
        	_left = x;
        	_top = y;
        	// The cache is updated first so that the getters reflect the move at once;
        	// ConfigureEvent later stores the real position.
        	window.Move (x, y);
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description(@"Changes the (minimal) size of the form

Parameters:
x - width (in pixels)
y - height (in pixels)
")]
        public void resize (int x, int y)
        {
        	// Sets size requests, which act as a minimum; the cache holds the requested values
        	// until SizeAllocated reports the real size.
        	_width = x;
        	_height = y;
            window.WidthRequest = x;
            window.HeightRequest = y;
        }

        /// <summary>
        /// Check if the form window is valid
        /// </summary>
        private bool IsAlive {
            get {
                return !(isClosed || RuntimeSystem.SilentMode);
            }
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Activates the window by bringing it in front of all other windows and giving it focus.")]
        public void activate ()
        {
            if (IsAlive)
            	window.Present ();
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Maximizes the window so that it occupies the full screen.")]
        public void maximize ()
        {
            if (IsAlive) 
            	window.Maximize ();
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Minimizes/iconifies the window so that it is not directly visible anymore.")]
        public void minimize ()
        {
            if (IsAlive)
            	window.Iconify ();
        }

        [MemberVisible(callOnMainThread = true)]
        [Description("Shows the window")]
        public void show ()
        {
            // Shows the Gtk window, then runs the inherited Show, then registers the window with
            // the runtime.
            if (IsAlive) {
            	window.Show ();
            	
            	Show ();
            	RuntimeSystem.RegisterWindow (window);
            }
        }

        public override void Dispose ()
        {
            // The base is disposed before the three events are released; the handlers test each
            // event for null before firing it.
            base.Dispose ();
            
            Utils.Utils.Release (ref onmove);
            Utils.Utils.Release (ref onsize);
            Utils.Utils.Release (ref onclose);
        }
    }
}
