using System;

using Mono.Unix;

using static Quasar.ConfigurationSystem;
using Quasar.Redshift.Core;


namespace Quasar.Redshift.GUI.Managers {
  /// <summary>
  /// The settings manager loads and saves the settings defined by the user or by the system (default settings).
  /// </summary>
  
	public sealed class SettingsManager {
	  #region Fields
	  
	  /// <summary>
	  /// The root settings group.
	  /// </summary>
	  private readonly SettingsGroup group = Quasar.ConfigurationSystem.Redshift;
	  
	  #endregion
	  
	  #region Properties
	  
	  /// <summary>
	  /// The root settings group of the settings manager.
	  /// </summary>
	  public SettingsGroup Group {
	    // The same static group that Save writes, not a private copy.
	    get { return group; }
	  }
  
	  /// <summary>
	  /// Get or set a configuration value of quasar redshift.
	  /// Be careful when calling some of that properties because they are no variables.
	  /// </summary>
	  public SettingsValue this[String key] {
	    // Reads and writes go straight to the shared configuration group; nothing is saved until
	    // Save is called.
	    get { return group[key]; }
      set { group[key] = value; }
	  }
	  
	  #endregion
	  
	  #region Methods
	  
	  /// <summary>
	  /// Nothing to set up, because all state lives in the static configuration group.
	  /// </summary>
	  public SettingsManager() {}
	  
	  /// <summary>
	  /// Save the configuration to the disk in the profiles folder.
	  /// </summary>
	  public void Save() {
      // Errors are shown to the user and not rethrown, so the caller cannot tell that saving
      // failed.
      try {
        // Attention: Static call to quasar redshift configuration space
        Quasar.ConfigurationSystem.Redshift.Save();
      } catch(Exception ex) {
        // The title goes through the localization catalog; the exception text is shown as it is.
        RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Error while saving configuration settings"), ex.Message);
      }
    }
    
    #endregion
		
	}
}
