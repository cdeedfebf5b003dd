using System;
using System.IO;

using System.Xml;
using System.Text;

using System.Collections.Generic;

using Gtk;

using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI {
  /// <summary>
  /// The recent file manager will manage all the recent files you opened in quasar redshift.
  /// </summary>
  
	public sealed class RecentFileManager {
	  
	  #region Events
	  
	  /// <summary>
	  /// Use this delegate to catch the file select event.
	  /// </summary>
	  public delegate void RecentFileSelectDelegate(RecentFileManager mgr, String fileName);
	  
	  /// <summary>
	  /// Event which let you register for notifications when changing the list of recent opened files.
	  /// </summary>
	  public event EventHandler OnChanged;
	  
	  /// <summary>
	  /// Event which let you register for notification when selecting a file from the recent file list.
	  /// </summary>
	  public event RecentFileSelectDelegate OnSelect;
	  
	  #endregion
	  
	  #region Fields
	  
	  /// <summary>
	  /// The maximal number of recent files that will be managed by quasar.
	  /// </summary>
	  private int maxEntries     = 128;
	  
	  /// <summary>
	  /// The maximal number of recent opened files that will be shown in the recent menu.
	  /// </summary>
	  private int maxMenuEntries = 32;
	  
	  /// <summary>
	  /// List with recent opened files.
	  /// </summary>
	  private List<String> items = new List<String>();
	  
	  #endregion
	  
    #region Properties
	  
	  /// <summary>
	  /// Lowering the limit trims the oldest entries at once and tells listeners, but does not
	  /// write the file; the trimmed list is saved on the next Add or Remove.
	  /// </summary>
	  public int MaxEntries {
	    get { return maxEntries; }
	    set {
	      maxEntries = value;
	      CutLastItems();
	      RaiseOnChanged();
	    }
	  }
	  
	  /// <summary>
	  /// The location of the file where the recent file list will be located.
	  /// </summary>
	  public String ConfigFileName { get; set; }
	  
	  /// <summary>
	  /// IEnumerable with all the files in the recent-file-configuration-file.
	  /// </summary>
	  public IEnumerable<String> Items {
	    // Returns the live list, so a caller that keeps it sees later changes, most recent first.
	    get { return items; }
	  }
	  
	  #endregion
	  
	  #region Methods
	  
	  /// <summary>
	  /// Loads the stored list right away, so the menu shows it as soon as it is attached.
	  /// </summary>
	  public RecentFileManager() {
	    ConfigFileName = RedshiftCore.System.LocateApplicationFile("Recent.xml");
	    this.Load();
	  }
	  
	  /// <summary>
	  /// The newest file is at index 0, so removing from the end drops the oldest entries. A
	  /// negative limit makes the loop stop only when the list is empty.
	  /// </summary>
	  private void CutLastItems() {
	    while(items.Count > maxEntries)
	      items.RemoveAt(items.Count - 1);
	  }
	  
	  /// <summary>
	  /// Add a new file entry into the recent file list.
	  /// </summary>
	  public void Add(String fullPath) {
	    // Removes any earlier entry for the same file first, so a file reopened moves to the top
	    // instead of appearing twice. This already raises OnChanged and saves once.
	    Remove(fullPath);
	    
	    // Index 0 is the most recent file; the menu shows the list in this order.
	    items.Insert(0, fullPath);
	    CutLastItems();
	    
	    RaiseOnChanged();
	    Save();
	  }
	  
	  /// <summary>
	  /// Remove a file entry from the recent file list.
	  /// </summary>
	  public void Remove(String fullPath) {
	    // Matches through CompareFilenames rather than string equality, so paths that name the
	    // same file under that rule are all removed.
	    items.RemoveAll(delegate(String item) {
			  return RedshiftCore.System.CompareFilenames(item, fullPath);
			});
			
			// Raised and saved even when nothing matched.
			RaiseOnChanged();
			Save();
	  }
	  
	  /// <summary>
	  /// Raises the OnChanged event.
	  /// You can catch this event where ever you want to.
	  /// </summary>
	  private void RaiseOnChanged() {
	    if(OnChanged != null)
        OnChanged(this, EventArgs.Empty);
	  }
	  
	  /// <summary>
	  /// Raises the OnSelect event.
	  /// </summary>
	  private void RaiseOnSelect(String item) {
	    if(OnSelect != null)
	      OnSelect(this, item);
	  }
	  
	  /// <summary>
	  /// Overwrites the file with the whole list each time; a write error is not caught here.
	  /// </summary>
	  public void Save() {
	    using(XmlTextWriter writer = new XmlTextWriter(ConfigFileName, System.Text.Encoding.UTF8)) {
	      writer.Formatting = Formatting.Indented;
	      writer.WriteStartDocument();
  	      writer.WriteComment("Quasar Redshift - most recently used documents");
	      writer.WriteStartElement("Recent-list");
	      foreach(String item in items) {
	        writer.WriteStartElement("Item");
	        writer.WriteString(item);
	        writer.WriteEndElement();
	      }
	      writer.WriteEndElement();
	      writer.WriteEndDocument();
	      writer.Close();
	    }
	  }
	  
	  /// <summary>
	  /// Returns false without touching the list when the file is missing. A malformed file throws
	  /// from document.Load, and in that case the list is left as it was.
	  /// </summary>
	  public Boolean Load() {
	    if(!File.Exists(ConfigFileName))
	      return false;
	      
	    XmlDocument document = new XmlDocument();
	    // Keeps the parser from fetching external DTDs or entities named in the file.
	    document.XmlResolver = null;
	    document.Load(ConfigFileName);
	    
	    // Cleared only after parsing succeeds, so a failed load keeps the current list.
	    items.Clear();
	    foreach(XmlElement item in document.SelectNodes("Recent-list/Item"))
	      items.Add(item.InnerText);
	    
	    return true;
	  }
	  
	  /// <summary>
	  /// Attach this recent file manager to a menu and get updates form all the actions.
	  /// You do not need to worry about anything after attaching the recent file manager to e.g. quasar redshifts main menu.
	  /// </summary>
	  public void AttachToMenu(Gtk.MenuItem menu) {
	    // Replaces any submenu the item already had; the manager owns its contents from now on.
	    menu.Submenu = new Gtk.Menu();
   
      // Rebuilds the whole submenu from the list; it runs once now and again on every OnChanged.
      EventHandler menuInitializer = (s,e) => {
        Gtk.Menu submenu = ((Gtk.Menu)menu.Submenu);
	      submenu.Clear();
	      Int32 number = 0;

	      // Looping throw the item-list und put the files inside the menu
	      // You have load a file by click the menu item and the file opens.
	      foreach(String item in items) {
	        // Copied into a local so each Activated handler keeps its own file name.
	        String fileName = item;
	        // Underscores are doubled so GTK shows them as text and does not treat them as
	        // mnemonic markers.
	        String itemName = System.IO.Path.GetFileName(item).Replace("_","__");	        
	        
	        // Action names are recent0, recent1 and so on, while the labels start at 1; number is
	        // increased inside the format call, so the first entry becomes "1 name".
	        Gtk.Action action = new Gtk.Action("recent" + number, 
	          String.Format("{0} {1}", number = number + 1, itemName), null, 
	          RedshiftCore.System.GetIconNameForFile(fileName));
	 
	        Gtk.Widget menuItem = action.CreateMenuItem();
	        submenu.Add(menuItem);
	        
	        action.Activated += delegate {
	          RaiseOnSelect(fileName);
          };
	 
	        // After the increment, number equals the count of entries added, so with a limit of 32
	        // the loop stops after 32 items.
	        if(number >= maxMenuEntries)
            break;
	      }
	      // If there is nothing added the one can see that by viewing "Empty" with deactivated access to that item.
	      if(items.Count == 0) {
	        // Only a disabled placeholder is shown, so an empty list still gives a visible
	        // submenu.
	        submenu.Add(new Gtk.MenuItem("Empty") {
	            Sensitive = false
	          });
	      }
	      submenu.ShowAll();
      };
      // Fills the menu now, because OnChanged may not fire until the list changes.
      menuInitializer(this, EventArgs.Empty);
      this.OnChanged += menuInitializer;
    }
	  
	  #endregion
		
	}
}
