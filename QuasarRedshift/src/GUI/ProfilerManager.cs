using Gtk;
using Gdk;

using Quasar.Profiler;

namespace Quasar.Redshift.GUI {
  /// <summary>
  /// Managing all there is to know about profiling.
  /// </summary>
  
	public class ProfilerManager {
	  
	  #region Events
	  
	  /// <summary>
	  /// Use this delegate to catch notifications when the current profiler changes.
	  /// </summary>
	  public delegate void CurrentProfilerChangedDelegate(ProfilerManager mgr, ExtendedProfiler newProfiler);
	  
	  /// <summary>
	  /// Carries the sessions chosen for comparison with the current profiling data, passed on
	  /// unchanged.
	  /// </summary>
	  public delegate void ComparisonProfileSelectedDelegate(ProfilerManager mgr, ExtendedProfiler[] profilingData);
	  
	  /// <summary>
	  /// Same as the comparison delegate, but for accuracy profiling sessions.
	  /// </summary>
	  public delegate void AccuracyProfileSelectedDelegate(ProfilerManager mgr, AccuracyProfiler[] profilingData);
	  
	  /// <summary>
	  /// Catch notifications that the current profiler (Profiling session) changed.
  	/// </summary>
	  public event CurrentProfilerChangedDelegate OnCurrentProfilerChanged;  
	  
	  /// <summary>
	  /// Catch notications that the one have to compare profile data.
	  /// </summary>
	  public event ComparisonProfileSelectedDelegate OnComparisonProfileSelected;
	  
	  /// <summary>
	  /// Catch notications that the one have to compare accuracy profile data.
	  /// </summary>
	  public event AccuracyProfileSelectedDelegate OnAccuracyComparisonProfileSelected;
	  
	  #endregion
	  
	  #region Fields
	  
	  /// <summary>
	  /// The current profiler which contains the current profiling session.
	  /// </summary>
	  private ExtendedProfiler current = null;
	  
	  #endregion
	  
	  #region Properties
	  
	  /// <summary>
	  /// The current profiling session; assigning it always notifies subscribers, even when the
	  /// same profiler is set again.
	  /// </summary>
	  public ExtendedProfiler Current {
	    get { return current; }
	    set { 
	      current = value;
	      
	      // Checked because raising an event with no subscribers would throw a null reference
	      // exception.
	      if(OnCurrentProfilerChanged != null)
	        OnCurrentProfilerChanged(this, current);
	    }
	  }
	  
  	/// <summary>
  	/// Plain storage; nothing in this class reads or writes it.
  	/// </summary>
  	public ProfilerPad Pad { get; set; }
  	
	  #endregion
	  
	  #region Methods
	  
	  /// <summary>
	  /// Raises the event that catches that the one want to compare actual profiling session with another session.
	  /// </summary>
	  public void RaiseComparisonProfileSelected(ExtendedProfiler[] profilingData) {
	    // No subscribers means the request is silently dropped.
	    if(OnComparisonProfileSelected != null)
	      OnComparisonProfileSelected(this, profilingData);
	  }
	  
	  /// <summary>
	  /// Raises the event that catches that the one want to compare the actual accuracy profiling session with another session.
	  /// </summary>
	  public void RaiseAccuracyComparisonProfileSelected(AccuracyProfiler[] profilingData) {
	    // No subscribers means the request is silently dropped.
	    if(OnAccuracyComparisonProfileSelected != null)
	      OnAccuracyComparisonProfileSelected(this, profilingData);
	  }
	  
	  #endregion
		
	}
}
