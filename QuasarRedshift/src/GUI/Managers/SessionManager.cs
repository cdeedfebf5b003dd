/*
 * Keeps a list of Session snapshots, one of them current, persisted in the application file
 * sessions.xml. Setting CurrentSession first grabs the live workspace into the outgoing session,
 * then restores the incoming one. Load reads the file and applies the current session, while Save
 * grabs the current state and writes every session. The locked counter makes Save return at once
 * while Load or another Save is running.
 */
using System;

using System.IO;
using System.Text;
using System.Threading;

using System.Xml;

using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Managers {
  /// <summary>
  /// Sessions are a state of quasar redshift. The optimize the navigation throw the code one can jump between different
  /// states of the application state.
  /// </summary>
  
	public class SessionManager : IEnumerable<Session> {
	  #region Fields
	  
	  private Session currentSession;
	  /// <summary>
	  /// Greater than zero while Load or Save runs; Save checks it and returns early.
	  /// </summary>
	  private Int32 locked = 0;
	  private List<Session> sessions = new List<Session>();
	  
	  #endregion
	  
	  #region Properties
	  
	  public Session CurrentSession {
	    get { return currentSession; }
	    set {
	      if(currentSession != value) {
	        // The outgoing session is grabbed before the switch, since MakeCurrent replaces the
	        // very workspace it would record; assigning the same session again does nothing.
	        currentSession.GrabCurrent();
	        
	        currentSession = value;
	        value.MakeCurrent();
	      }
	    }
	  }
	  
	  private String SessionFilename {
      get {
        return RedshiftCore.System.LocateApplicationFile("sessions.xml");
      }
    }
	  
	  #endregion
	  
  	#region Methods
  	
  	public SessionManager() {
  	  Reset();
  	}
  	
	  /// <summary>
	  /// Creates a new session. The session will also be remembered.
	  /// </summary>
	  public Session CreateNew() {
	    Session newSession = new Session();
	    newSession.GrabCurrent();
	    newSession.Name = MakeUniqueName("Session {0}");

	    sessions.Add(newSession);
	    return newSession;
	  }
	  
	  /// <summary>
	  /// Delete the given session.
	  /// </summary>
	  public void Delete(Session session) {
	    sessions.Remove(session);
	  }
	  
	  /// <summary>
	  /// Duplicates a given session and sets a unique name.
	  /// </summary>
	  public Session Duplicate(Session old) {
	    Session session = old.Copy();
	    // Braces in the old name are doubled so String.Format keeps them as text: "A{b}" becomes
	    // "A{{b}} (Copy {0})" and formats to "A{b} (Copy 1)".
	    session.Name = MakeUniqueName(old.Name.Replace("{", "{{").Replace("}", "}}") + " (Copy {0})");

	    sessions.Add(session);
	    return session;
	  }
	  
	  private void Reset() {
	    currentSession = new Session() {
	      Name = "default"
	    };
	    
	    sessions.Add(currentSession);
	  }

    public void Load() {
      Interlocked.Increment(ref locked);
      try {
        if(File.Exists(SessionFilename)) {
          LoadXml(SessionFilename);
          
          // An empty sessions root leaves the list empty, so a default session is created.
          if(sessions.Count == 0)
            Reset();

          currentSession.MakeCurrent();
        }
      } finally {
        Interlocked.Decrement(ref locked);
      }
    }

    public void Save() {
      // A Save called during Load or another Save is ignored rather than queued.
      if(locked > 0)
        return;
        
      Interlocked.Increment(ref locked);
      try {
        currentSession.GrabCurrent();
        SaveXml(SessionFilename);
      } finally {
        Interlocked.Decrement(ref locked);
      }      
    }
    
    public IEnumerator<Session> GetEnumerator() {
      return sessions.GetEnumerator();
    }
    
    IEnumerator IEnumerable.GetEnumerator() {
      return sessions.GetEnumerator();
    }


    private void LoadXml(String xmlFilename) {
      XmlTextReader reader = null;
      try {
        Int32 currentSessionIndex;
        reader = new XmlTextReader(xmlFilename);
        reader.XmlResolver = null;

        sessions.Clear();
        reader.MoveToContent();
        // An empty root element has no currentSessionIndex attribute, so reading stops here with
        // the list cleared.
        if(reader.IsEmptyElement) {
          reader.Skip();
          return;
        }

        // Int32.Parse throws if the attribute is missing, which lands in the catch below.
        currentSessionIndex = Int32.Parse(reader.GetAttribute("currentSessionIndex"));
        reader.ReadStartElement("sessions");
        reader.MoveToElement();

        reader.MoveToContent();
        // Session elements are handed to Session.LoadXml, which reads through their end tags;
        // other nodes are skipped.
        while(reader.NodeType != XmlNodeType.EndElement || reader.Name == "session") {
          if(reader.NodeType == XmlNodeType.Element && reader.Name == "session") {
            Session session = new Session();
            session.LoadXml(reader);
            sessions.Add(session);

          } else {
            reader.Skip();
          }
          reader.MoveToContent();
        }
        reader.ReadEndElement();
        reader.Close();

        // An out-of-range index, such as -1, keeps the current session as it was.
        if(currentSessionIndex >= 0 && currentSessionIndex < sessions.Count)
          currentSession = sessions[currentSessionIndex];
      } catch(Exception ex) {
        RedshiftCore.System.ShowErrorMsg(String.Format("Parsing error while reading the Redshift session file '{0}'!", xmlFilename), ex.Message);
        // On any error, Reset appends a new default session and makes it current.
        Reset();
      } finally {
        if(reader != null)
          reader.Close();
      }
    }

    private void SaveXml(String xmlFilename) {
      try {
        XmlTextWriter writer = new XmlTextWriter(xmlFilename, System.Text.Encoding.UTF8);
        writer.Formatting = Formatting.Indented;
        writer.Indentation = 2;
        writer.WriteStartDocument();
        writer.WriteStartElement("sessions");

        // IndexOf gives -1 if the current session isn't in the list.
        writer.WriteAttributeString("currentSessionIndex", sessions.IndexOf(currentSession).ToString());
        foreach(Session session in sessions) {
          session.SaveXml(writer);
        }
        writer.WriteEndElement();
        writer.WriteEndDocument();
        writer.Close();
      } catch(Exception ex) {
        RedshiftCore.System.ShowErrorMsg(String.Format("Error while saving the Redshift session file '{0}'!", xmlFilename), ex.Message);
      }
    }
    
    private String MakeUniqueName(String format) {
      int counter = 1;

      // Tries counter values from 1 upward: with "Session 1" and "Session 2" taken, "Session {0}"
      // yields "Session 3".
      while(sessions.Any(session => session.Name == String.Format(format, counter))) {
        counter++;
      }

      return String.Format(format, counter);
    }

    #endregion
    
	  
		
	}
}
