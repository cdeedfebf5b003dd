/*
 * Holds a snapshot of the editor workspace: open documents with cursor lines, breakpoints,
 * bookmarks, watch expressions, recent directories, file dialog history and the dock layout, all
 * kept as plain structs, arrays and strings. GrabCurrent copies the live state from RedshiftCore
 * into these fields, and MakeCurrent pushes them back by closing every document, reopening the
 * stored ones and then attaching breakpoints and bookmarks to lines of the reopened documents.
 * SaveXml and LoadXml turn the same fields into a session element and back, and Copy chains the
 * two to clone a session. The lock counter shared by MakeCurrent and GrabCurrent stops a grab from
 * running while a restore is in progress.
 */
using System;

using System.IO;

using System.Xml;

using System.Linq;
using System.Collections.Generic;

namespace Quasar.Redshift.GUI.Managers {
  using Quasar.Redshift.Core;
  
	public class Session {
	  #region Inner Types

	  /// <summary>
	  /// Each _TAG struct is a value copy of the persisted fields of one live object, holding only
	  /// strings, numbers and flags, so a stored session never points into the live workspace.
	  /// </summary>
	  [Serializable()]
	  public struct Document_TAG {
	    /// <summary>
	    /// Null or empty for an unsaved document; MakeCurrent then creates a new document instead
	    /// of opening a file.
	    /// </summary>
	    public String FileName;
	    /// <summary>
	    /// Cursor line at grab time; MakeCurrent raises values below 1 to 1 when reopening.
	    /// </summary>
	    public Int32 LineNumber;
	  }	  

	  [Serializable()]
	  public struct Breakpoint_TAG {
	    public Int32 LineNumber;
	    public String Filename;
	    /// <summary>
	    /// Written by SaveXml with Boolean.ToString as "True" or "False" and read back by LoadXml
	    /// with Boolean.Parse.
	    /// </summary>
	    public Boolean Active;
	    public Boolean ConditionActive;
	    public Boolean ActionActive;
	    public String ConditionalExpressionString;
	    public String ActionString;
	  }
	  
	  [Serializable()]
	  public struct Bookmark_TAG {
	    public Int32 LineNumber;
	    public String Filename;
	    public String Text;
	  }
	  
	  [Serializable()]
	  public struct WatchExpression_TAG {
	    public String Text;
	  }
	  
	  [Serializable()]
	  public struct FileDialog_TAG {
	    /// <summary>
	    /// Entries are keyed in fileDialogData by dialog name, which SaveXml writes as the name
	    /// attribute of each file-dialog element.
	    /// </summary>
	    public String lastExtension;
	    public String lastDirectory;
	  }
	  
    #endregion
	  
	  #region Fields
	  
	  /// <summary>
	  /// GrabCurrent and LoadXml replace these arrays wholesale instead of changing them in place.
	  /// </summary>
	  private Document_TAG[] openDocuments;
	  private Breakpoint_TAG[] breakpoints;
	  private Bookmark_TAG[] bookmarks;
	  /// <summary>
	  /// Raw XML of the dock layout; SaveXml writes it back unchanged with WriteRaw, and an empty
	  /// string writes nothing.
	  /// </summary>
	  private String workspaceLayoutXml;
	  private WatchExpression_TAG[] watchExpressions;
	  private String[] recentDirectories;
	  /// <summary>
	  /// Positions in openDocuments; -1 means no match was found at grab time, and MakeCurrent
	  /// ignores any value outside the reopened document range.
	  /// </summary>
	  private Int32 activeDocumentIndex;
	  private Int32 startupDocumentIndex;
	  private Dictionary<String, FileDialog_TAG> fileDialogData;
    
    /// <summary>
    /// Greater than zero while MakeCurrent runs; GrabCurrent then returns at once, so the stored
    /// snapshot isn't overwritten by a half-restored workspace.
    /// </summary>
    private int lockCount = 0;
  
    #endregion
    
    #region Properties
    
    public String Name { get; set; }
    
    #endregion
    
    #region Methods

    /// <summary>
    /// Empty arrays and an empty layout let a session that was never grabbed still be saved or made
    /// current without null checks; both indices start at 0 and Name at null.
    /// </summary>
    public Session() {
	    openDocuments = new Document_TAG[0];
	    breakpoints = new Breakpoint_TAG[0];
	    bookmarks = new Bookmark_TAG[0];
	    workspaceLayoutXml = String.Empty;
	    watchExpressions = new WatchExpression_TAG[0];
	    recentDirectories = new string[0];
	    fileDialogData = new Dictionary<string, FileDialog_TAG>();
    }
    
    /// <summary>
    /// Store current workspace, e.g. breakpoints, watches, ...
    /// </summary>
    public void GrabCurrent() {
      if(lockCount > 0)
        return;
      
      // Grab all the documents which are currently open
      openDocuments = (from document in RedshiftCore.Workspace.Documents
                       select new Document_TAG() {
                          FileName   = document.Filename,
                          LineNumber = document.CurrentLineNumber
                       }).ToArray();

      // Grab all the breakpoints which are currently set
      breakpoints = (from breakpoint in RedshiftCore.Breakpoints.All
                     select new Breakpoint_TAG() {
                        LineNumber            = breakpoint.LineNumber,
                        Filename              = breakpoint.Filename,
                        Active                = breakpoint.Active,
                        ActionActive          = breakpoint.ActionActive,
                        ActionString          = breakpoint.ActionString,
                        ConditionActive       = breakpoint.ConditionActive,
                        ConditionalExpressionString = breakpoint.ConditionalExpressionString
                     }).ToArray();        
      
      // Grab all bookmarks which are currently set
      bookmarks = (from bookmark in RedshiftCore.Bookmarks.All
                   select new Bookmark_TAG() {
                      LineNumber = bookmark.LineNumber,
                      Filename   = bookmark.Filename,
                      Text       = bookmark.Text
                   }).ToArray();
                   
      // Each watch string is wrapped in its own tag so SaveXml can write one watch element per
      // entry.
      watchExpressions = (from expression in RedshiftCore.VariableWatch.WatchExpressions
                          select new WatchExpression_TAG() {
                            Text = expression
                          }).ToArray();
                          
      // Stores the array the directory browser returns, as it is.
      recentDirectories = RedshiftCore.DirectoryBrowser.Directories;
      
      // Converting the open documents into a list which is easier to work with.
      var openDocumentsList = new List<Document>(RedshiftCore.Workspace.Documents);
      // IndexOf gives -1 when there is no active document or it isn't in the list; with three
      // documents and the second active the result is 1.
      activeDocumentIndex  = openDocumentsList.IndexOf(RedshiftCore.Workspace.ActiveDocument);
      // FirstOrDefault returns null when no document is flagged as startup program, and IndexOf
      // then finds no match and gives -1.
      startupDocumentIndex = openDocumentsList.IndexOf(
                               RedshiftCore.Workspace.Documents.FirstOrDefault(doc => doc.IsStartupProgram));
                               
      // Copies each entry field by field into a new dictionary keyed by the same name, so later
      // additions or removals in the system dictionary don't change this snapshot.
      fileDialogData = RedshiftCore.System.fileDialogRecentData.ToDictionary(f => f.Key,
                         f => new FileDialog_TAG() {
                           lastExtension = f.Value.lastExtension,
                           lastDirectory = f.Value.lastDirectory
                         });
      
      // Layout
      StringWriter writer = new StringWriter();
      // The layout is written as indented XML into an in-memory StringWriter rather than a file.
      XmlTextWriter xmlTextWriter = new XmlTextWriter(writer);
      xmlTextWriter.Indentation = 2;
      xmlTextWriter.Formatting = Formatting.Indented;
      var currentLayout = RedshiftCore.MainWindow.Dock.GetCurrentLayout();
      currentLayout.Name = "Session";
      currentLayout.Write(xmlTextWriter);
      // Closing flushes the XML writer, so the StringWriter holds the complete layout text when it
      // is read below.
      xmlTextWriter.Close();
      
      workspaceLayoutXml = writer.ToString();
    }
    
    /// <summary>
    /// Expects the reader on a session element and reads to its matching end tag; documents,
    /// breakpoints, bookmarks, watches, directories and dialog data are gathered in local lists and
    /// assigned only after the loop, so an exception partway, such as Int32.Parse on a missing
    /// linenumber, leaves those fields as they were.
    /// </summary>
    internal void LoadXml(XmlReader reader) {
      var openDocumentsList = new List<Document_TAG>();
      var breakpointsList = new List<Breakpoint_TAG>();
      var bookmarksList = new List<Bookmark_TAG>();
      var watchList = new List<WatchExpression_TAG>();
      var recentDirList = new List<String>();
      var fileDialogDataDict = new Dictionary<string, FileDialog_TAG>();

      // Read while the reader is still on the session element, because ReadStartElement moves past
      // it and its attributes.
      Name = reader.GetAttribute("name");
      reader.ReadStartElement("session");
      reader.MoveToContent();
      // A flat scan over every descendant: wrapper elements are entered and leaf elements are
      // consumed whole, until the closing session tag.
      while(reader.NodeType != XmlNodeType.EndElement || reader.Name != "session") {
        if(reader.NodeType == XmlNodeType.Element) {
          if(reader.LocalName == "document") {
            Document_TAG tag = new Document_TAG();
            tag.FileName = reader.GetAttribute("filename");
            // Int32.Parse throws on a missing or non-numeric attribute, and the exception leaves
            // this method.
            tag.LineNumber = Int32.Parse(reader.GetAttribute("linenumber"));
            openDocumentsList.Add(tag);
            reader.MoveToElement();
            // MoveToElement returns from any attribute to the element itself so Skip moves past
            // the whole element, children included.
            reader.Skip();
            
          } else if(reader.LocalName == "breakpoint") {
            Breakpoint_TAG tag = new Breakpoint_TAG();
            tag.Filename = reader.GetAttribute("filename");
            tag.LineNumber = Int32.Parse(reader.GetAttribute("linenumber"));
            // Boolean.Parse accepts the "True" and "False" written by SaveXml, ignoring case, and
            // throws on a missing attribute.
            tag.Active = Boolean.Parse(reader.GetAttribute("active"));
            tag.ConditionActive = Boolean.Parse(reader.GetAttribute("conditionActive"));
            tag.ActionActive = Boolean.Parse(reader.GetAttribute("actionActive"));
            tag.ConditionalExpressionString = reader.GetAttribute("condExpression");
            tag.ActionString = reader.GetAttribute("actionString");
            breakpointsList.Add(tag);
            reader.MoveToElement();
            reader.Skip();
            
          } else if(reader.LocalName == "bookmark") {
            Bookmark_TAG tag = new Bookmark_TAG();
            tag.Filename = reader.GetAttribute("filename");
            tag.LineNumber = Int32.Parse(reader.GetAttribute("linenumber"));
            tag.Text = reader.GetAttribute("text");
            bookmarksList.Add(tag);
            reader.MoveToElement();
            reader.Skip();
            
          } else if(reader.LocalName == "watch") {
            WatchExpression_TAG tag = new WatchExpression_TAG();
            tag.Text = reader.GetAttribute("text");
            watchList.Add(tag);
            reader.MoveToElement();
            reader.Skip();

          } else if(reader.LocalName == "layout") {
            reader.MoveToElement();
            // ReadOuterXml keeps the whole element text and already advances past it, so no Skip
            // follows.
            workspaceLayoutXml = reader.ReadOuterXml();

          } else if(reader.LocalName == "documents") {
            // TryParse sets the index to 0 when it fails, so a missing attribute gives index 0,
            // not -1.
            Int32.TryParse(reader.GetAttribute("activeDocumentIndex"), out activeDocumentIndex);
            Int32.TryParse(reader.GetAttribute("startupDocumentIndex"), out startupDocumentIndex);
            // Steps inside the documents element so its document children are handled by later
            // passes of this loop.
            reader.ReadStartElement();
            
          } else if(reader.LocalName == "recent-dir") {
            recentDirList.Add(reader.GetAttribute("dir-name"));
            reader.MoveToElement();
            reader.Skip();
            
          } else if(reader.LocalName == "file-dialog") {
            reader.MoveToElement();
            string name = reader.GetAttribute("name");
            string ext = reader.GetAttribute("ext");
            string dir = reader.GetAttribute("dir");
            // Dictionary.Add throws on a name that is already present or null.
            fileDialogDataDict.Add(name, new FileDialog_TAG() {
              lastExtension = ext,
              lastDirectory = dir
            });
            reader.Skip();
            
            
          } else {
            // Unknown elements, such as the breakpoints or bookmarks wrappers, are entered rather
            // than skipped, so their children are reached.
            reader.ReadStartElement();
          }
        } else {
          // Text, whitespace and the end tags of wrapper elements are passed over.
          reader.Skip();
        }
        
        // Moves over whitespace to the next content node so the loop condition tests a real
        // element or end tag.
        reader.MoveToContent();
      }
      
      // convert open collections to arrays and save them
      openDocuments = openDocumentsList.ToArray();
      breakpoints = breakpointsList.ToArray();
      bookmarks = bookmarksList.ToArray();
      watchExpressions = watchList.ToArray();
      recentDirectories = recentDirList.ToArray();
      fileDialogData = fileDialogDataDict;
    }
    
    /// <summary>
    /// Writes one session element whose attribute and element names must match what LoadXml looks
    /// for; the wrapper elements are read back by LoadXml's generic branch, and the documents
    /// wrapper also carries both document indices.
    /// </summary>
    internal void SaveXml(XmlWriter writer) {
      writer.WriteStartElement("session");
      
      writer.WriteAttributeString("name", Name);
      
      // write open documents
      writer.WriteStartElement("documents");
      // -1 is written as "-1" and restored by TryParse unchanged, so MakeCurrent still ignores it.
      writer.WriteAttributeString("activeDocumentIndex", activeDocumentIndex.ToString());
      writer.WriteAttributeString("startupDocumentIndex", startupDocumentIndex.ToString());
      foreach(var document in openDocuments) {
        writer.WriteStartElement("document");
        writer.WriteAttributeString("filename", document.FileName);
        writer.WriteAttributeString("linenumber", document.LineNumber.ToString());
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
      
      // write breakpoints
      writer.WriteStartElement("breakpoints");
      foreach(var breakpoint in breakpoints) {
        writer.WriteStartElement("breakpoint");
        writer.WriteAttributeString("filename", breakpoint.Filename);
        writer.WriteAttributeString("linenumber", breakpoint.LineNumber.ToString());
        writer.WriteAttributeString("active", breakpoint.Active.ToString());
        writer.WriteAttributeString("conditionActive", breakpoint.ConditionActive.ToString());
        writer.WriteAttributeString("actionActive", breakpoint.ActionActive.ToString());
        writer.WriteAttributeString("condExpression", breakpoint.ConditionalExpressionString);
        writer.WriteAttributeString("actionString", breakpoint.ActionString);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
      
      // write bookmarks
      writer.WriteStartElement("bookmarks");
      foreach(var bookmark in bookmarks) {
        writer.WriteStartElement("bookmark");
        writer.WriteAttributeString("filename", bookmark.Filename);
        writer.WriteAttributeString("linenumber", bookmark.LineNumber.ToString());
        writer.WriteAttributeString("text", bookmark.Text);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
      
      // write watches
      writer.WriteStartElement("watches");
      foreach(var watch in watchExpressions) {
        writer.WriteStartElement("watch");
        writer.WriteAttributeString("text", watch.Text);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
      
      // write recent folders
      writer.WriteStartElement("recent-dirs");
      foreach(var recentDir in recentDirectories) {
        writer.WriteStartElement("recent-dir");
        writer.WriteAttributeString("dir-name", recentDir);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      // write file dialog data
      writer.WriteStartElement("file-dialog-data");
      foreach(var f in fileDialogData) {
        writer.WriteStartElement("file-dialog");
        writer.WriteAttributeString("name", f.Key);
        writer.WriteAttributeString("ext", f.Value.lastExtension);
        writer.WriteAttributeString("dir", f.Value.lastDirectory);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();

      // write layout
      writer.WriteRaw(workspaceLayoutXml);
      
      writer.WriteEndElement();
    }
    
    /// <summary>
    /// Replaces the live workspace with the stored state; documents are reopened first because
    /// breakpoints and bookmarks are attached to editor lines of those reopened documents.
    /// </summary>
    internal void MakeCurrent() {
      // Maps each stored filename to the document reopened for it.
      Dictionary<string, Document> openDocumentMap = new Dictionary<string, Document>();
      
      // The finally block drops the counter even if a restore step throws, so GrabCurrent doesn't
      // stay disabled.
      System.Threading.Interlocked.Increment(ref lockCount);
      try {
        RedshiftCore.Workspace.CloseAllDocuments();
      
        // Open the previous opened files again
        foreach(var document in openDocuments) {
          if(String.IsNullOrEmpty(document.FileName)) {
            RedshiftCore.Workspace.NewDocument();
          } else {
            RedshiftCore.Workspace.OpenDocument(document.FileName, Math.Max(1, document.LineNumber), false);
          }
          // Takes whatever ActiveDocument is right after each open as the document for this
          // filename; a null filename can't be a dictionary key, and a repeated filename keeps the
          // last document.
          if(RedshiftCore.Workspace.ActiveDocument != null && document.FileName != null) {
            openDocumentMap[document.FileName] = RedshiftCore.Workspace.ActiveDocument;
          }
        }
        
        // active document and startup documents
        if(activeDocumentIndex >= 0 && activeDocumentIndex < RedshiftCore.Workspace.NumDocuments)
          RedshiftCore.Workspace.ActiveDocument = RedshiftCore.Workspace.GetDocument(activeDocumentIndex);
        
        // The indices assume reopened documents keep their grab-time order; with two stored
        // documents and a startup index of 1, the second reopened document is flagged.
        if(startupDocumentIndex >= 0 && startupDocumentIndex < RedshiftCore.Workspace.NumDocuments) {
          RedshiftCore.Workspace.GetDocument(startupDocumentIndex).IsStartupProgram = true;
        }
        
        // Cleared first so the result holds only the stored breakpoints.
        RedshiftCore.Breakpoints.Clear();
        // Load breakpoints and restore them into the breakpoint manager
        foreach(var breakpoint in breakpoints) {
          // Breakpoints in files that weren't reopened, or on lines GetEditorLine can't find, are
          // dropped without notice.
          if(openDocumentMap.ContainsKey(breakpoint.Filename)) {
            var editorLine = openDocumentMap[breakpoint.Filename].GetEditorLine(breakpoint.LineNumber);
            if(editorLine != null) {
              var b = RedshiftCore.Breakpoints.ToggleBreakpoint(
                editorLine, breakpoint.Filename);
              // The stored flags and strings are copied onto the breakpoint returned for that
              // line.
              b.ActionActive = breakpoint.ActionActive;
              b.ActionString = breakpoint.ActionString;
              b.Active       = breakpoint.Active;
              b.ConditionActive = breakpoint.ConditionActive;
              b.ConditionalExpressionString = breakpoint.ConditionalExpressionString;
            }
          }
        }
        
        // Bookmarks follow the same rules as breakpoints: only files that were reopened and lines
        // that exist.
        RedshiftCore.Bookmarks.Clear();
        // Load bookmarks and restore them into the bookmark manager
        foreach(var bookmark in bookmarks) {
          if(openDocumentMap.ContainsKey(bookmark.Filename)) {
            var editorLine = openDocumentMap[bookmark.Filename].GetEditorLine(bookmark.LineNumber);
            if(editorLine != null) {
              var b = RedshiftCore.Bookmarks.ToggleBookmark(
                editorLine, bookmark.Filename);
              b.Text = bookmark.Text;
            }
          }
        }
        
        RedshiftCore.VariableWatch.Clear();
        // Restore the watches
        foreach(var entry in watchExpressions) {
          RedshiftCore.VariableWatch.AddWatch(entry.Text, false);
        }
        // if there is no watch present just add an empty one to avoid errors
        if(!RedshiftCore.VariableWatch.WatchExpressions.Any())
          RedshiftCore.VariableWatch.AddWatch(String.Empty, false);
        
        // Restore the recent directories
        RedshiftCore.DirectoryBrowser.Directories = recentDirectories;
        
        // Turns the tags back into the system's recent-data type in a new dictionary.
        RedshiftCore.System.fileDialogRecentData = fileDialogData.ToDictionary(f => f.Key,
                                                     f => new SystemManager.FileDialogRecentData() {
                                                       lastExtension = f.Value.lastExtension,
                                                       lastDirectory = f.Value.lastDirectory
                                                     });
      } finally {
        System.Threading.Interlocked.Decrement(ref lockCount);
      }
    }
    
    /// <summary>
    /// Clones by writing this session to XML text and parsing that text into a new Session, so the
    /// two share no arrays.
    /// </summary>
    internal Session Copy() {
      StringWriter writer = new StringWriter();
      XmlTextWriter xmlTextWriter = new XmlTextWriter(writer);
      
      this.SaveXml(xmlTextWriter);
      
      Session newSession = new Session();
      newSession.Name = String.Format("{0} (Copy)", Name);
      
      XmlTextReader xmlTextReader = new XmlTextReader(new System.IO.StringReader(writer.ToString()));
      newSession.LoadXml(xmlTextReader);
      xmlTextReader.Close();
      
      writer.Close();
      
      return newSession; 
    }
    
    #endregion
	}
}
