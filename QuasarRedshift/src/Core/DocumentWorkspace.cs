/*
 * Keeps the list of open documents and the active one, announcing additions, removals, activation,
 * dirty changes and renames through its events. OpenDocument routes files by extension: debugger
 * data, profiler and figure files go to their viewers, other files become Documents, and an
 * already open file is only activated. Untitled documents get unique names from
 * GetUntitledFileName, and a lone untouched untitled document is dropped when a real one opens.
 * Closing several documents asks for confirmation when any is dirty, and CheckForModifications
 * reconciles open documents with changes made on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

using Gtk;
using Mono.Unix;
using Quasar.Compiler;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.GUI.Managers;
using Quasar.Redshift.QuasarLink;
using Quasar.Runtime;
using Quasar.Runtime.GUI;

namespace Quasar.Redshift.Core
{
	public class DocumentWorkspace
	{
		/// <summary>
		/// Changed only through ActiveDocument so that OnDocumentActivate fires.
		/// </summary>
		Document activeDocument;
		List<Document> documents = new List<Document>();
		
		public delegate void OnDocumentActivateDelegate(Document previousDoc, Document document);
		public delegate void OnDocumentAddedDelegate(Document document);
		public delegate void OnDocumentDirtyChangedDelegate(Document document);
		public delegate void OnDocumentRemovedDelegate(Document document);
		public delegate void OnDocumentRenamedDelegate(Document document, string oldFileName);
		
		public event OnDocumentAddedDelegate OnDocumentAdded;
		public event OnDocumentRemovedDelegate OnDocumentRemoved;
		public event OnDocumentActivateDelegate OnDocumentActivate;
		public event OnDocumentDirtyChangedDelegate OnDocumentDirtyChanged;
		public event OnDocumentRenamedDelegate OnDocumentRenamed;
		
		public event EventHandler OnConfigurationChanged;
		
		public DocumentWorkspace ()
		{
		}
		
		public string ColorThemeName
		{
			get {
				return (string)RedshiftCore.Settings["EDITOR_COLORSCHEME"];
			}
			set {
				RedshiftCore.Settings["EDITOR_COLORSCHEME"] = value;
			}
		}
		
		public void RaiseOnConfigurationChanged()
		{
			if(OnConfigurationChanged != null)
				OnConfigurationChanged(this, EventArgs.Empty);
		}
		
		/// <summary>
		/// Appends, notifies, then makes the new document active; while the debugger is paused its
		/// state-changed notification is raised again.
		/// </summary>
		public void Add(Document doc)
		{
			documents.Add(doc);
			if(OnDocumentAdded != null)
				OnDocumentAdded(doc);
			
			ActiveDocument = doc;
			if(RedshiftCore.Debugger.State == DebuggerManager.States.Paused)
				RedshiftCore.Debugger.RaiseStateChanged();
		}

		public void Remove(Document doc)
		{
			// ActiveDocument is left as it was here.
			documents.Remove(doc);
			if(OnDocumentRemoved != null)
				OnDocumentRemoved(doc);
		}

		public bool OpenDocument(string fileName, LineNumberRange lineNumber, bool saveNavigationPoint = true)
		{
			// Opens at the last line of the range (both 1-based).
			return OpenDocument(fileName, lineNumber.end, saveNavigationPoint);
		}

		/// <summary>
		/// A line number of 0 or less means no jump. Returns false for missing files, .dll files
		/// and files whose opening throws.
		/// </summary>
		public bool OpenDocument(string fileName, int lineNumber = 0, bool saveNavigationPoint = true)
		{
			// Saved before switching so navigation history can return to where the user was.
			if(saveNavigationPoint)
				RedshiftCore.NavigationHistory.SaveCurrent();

			var doc = FindDocument(fileName);
			if(doc != null){
				
				ActiveDocument = doc;
				
			}
			else if(File.Exists(fileName)){
				// Runs before the extension switch, so a lone blank document is removed even for
				// data files that open no Document.
				NewDocumentReplacesBlankDocument();
				try {
					switch(Path.GetExtension(fileName).ToLower()){
					case ".qd":
						RedshiftCore.Debugger.ImportVariables(fileName);
						break;
					case ".qprof":
					case ".qacc":
						RedshiftCore.Profiler.Pad.OpenFile((GUI.ProfilerPad.ProfileIdentifier)fileName);
						RedshiftCore.Profiler.Pad.Present (true);
						break;
					case ".qfig":
						Plot fig = Plot.load_fig (fileName);
						fig.Show (true);
						break;
					case ".dll":
						return false;
					default:
						var doc2 = new Document(fileName);
						Add(doc2);
						break;
					}
				} catch(AltSerialize.AltSerializeException)
				{
					RedshiftCore.System.ShowErrorMsg("Error while opening file!", "This file was possibly saved in an older version of Quasar Redshift and could not be opened due to a change of the data structures. Apologies for the inconvenience.");
					return false;
				} catch(Exception e)
				{
					RedshiftCore.System.ShowErrorMsg("Error while opening file!", e.Message);
					return false;
				}
			}else
				return false;
			
			// ActiveDocument is the found or newly added document; the data-file branches add
			// none, so the jump goes to whichever document was already active.
			if (lineNumber > 0)
				ActiveDocument.GotoLine(lineNumber);

			return true;
		}
		
		void NewDocumentReplacesBlankDocument()
		{
			// Only a single untitled, clean document qualifies, such as the empty one created at
			// startup; any typing or a second open document keeps it.
			if(documents.Count == 1 && documents[0].IsUntitled && !documents[0].IsDirty)
				Remove(documents[0]);
		}
		
		/// <summary>
		/// The template's text becomes the initial text of a new untitled document with the
		/// template's extension, marked dirty. Returns true even when the template file does not
		/// exist.
		/// </summary>
		public bool NewFromTemplate(string fileName)
		{
			if(File.Exists(fileName))
			{
				NewDocumentReplacesBlankDocument();
				
				string templateContent = File.ReadAllText(fileName);
				
				var doc = new Document(string.Empty) { InitialText = templateContent,  
						Filename = GetUntitledFileName(Path.GetExtension(fileName).ToLower()), IsUntitled = true, 
							IsDirty = true };
				Add(doc);
				doc.GrabFocus();
			}
			
			return true;
		}
		
		public Document FindDocument(string fileName)
		{
			// Compares full paths, ignoring case when the system reports case-insensitive
			// filenames; an empty name never matches. Untitled names are relative, so
			// "untitled1.q" resolves against the current directory on both sides and still
			// matches.
			return documents.Find(d => 
				!string.IsNullOrEmpty(fileName)
					&& !string.IsNullOrEmpty(d.Filename) 
						&& string.Compare(Path.GetFullPath(fileName), Path.GetFullPath(d.Filename), 
							!RedshiftCore.System.IsFilenameCaseSensitive) == 0);
		}
		
		public bool OpenDocumentFromText(string text)
		{
			var doc = new Document(string.Empty) { Filename = GetUntitledFileName(".q"), IsUntitled = true, InitialText = text,
			    IsDirty = text.Length > 0 };
			Add(doc);
			doc.GrabFocus();
			
			return true;
		}
		
		/// <summary>
		/// Returns the lowest free number: with untitled1.q and untitled2.q open it gives
		/// untitled3.q, and with only untitled2.q open it gives untitled1.q.
		/// </summary>
		string GetUntitledFileName(string fileExt)
		{
			int num = 1;
			string f;
			while(true)
			{
				f = string.Format("untitled{0}{1}", num, fileExt);
				if(FindDocument(f) == null)
					break;
				num++;
			}
			
			return f;
		}
		
		public void NewDocument()
		{
			OpenDocumentFromText(string.Empty);
			// Clears the startup-program flag on every open document, the new one included.
			UnsetStartupProgram();
		}
		
		public IList<Document> Documents
		{
			get {
				// Returns the live list; changing it directly bypasses the add and remove events.
				return documents;
			}
		}

		public Document ActiveDocument {
			get {return activeDocument;}
			set {
				// Fires only on an actual change, passing the previous document, which may be
				// null.
				if (activeDocument != value) {
					Document oldDoc = activeDocument;
					activeDocument = value;
					
					if (OnDocumentActivate != null) {
						OnDocumentActivate(oldDoc, value);
					}
				}
			}
		}

		public Document GetDocument(int index)
		{
			return documents [index];
		}

		public int NumDocuments {
			get {
				return documents.Count;
			}
		}

		bool ConfirmDocumentClose(string message)
		{
			return RedshiftCore.System.ConfirmWithDialog(message);
		}
		
		public void CloseActiveDocument()
		{
			// Removes without any dirty-check confirmation.
			Remove(ActiveDocument);
		}
		
		public void CloseAllDocuments()
		{
			CloseMultipleDocuments(documents.ToArray());
		}
		
		public void CloseAllDocumentsExcept(Document document)
		{
			CloseMultipleDocuments(documents.Where(doc => doc != document).ToArray());
		}
		
		/// <summary>
		/// The parameter hides the field; looping over this array lets Remove change the list
		/// without disturbing the loop.
		/// </summary>
		public void CloseMultipleDocuments(Document[] documents)
		{
			if(documents.Any(Document.Dirty))
			{
				var str = new StringBuilder();
				foreach(var doc in documents.Where(Document.Dirty))
					str.AppendFormat("{0}\n", doc.ShortFilename);
					
				// The singular or plural wording follows how many documents are being closed, not
				// how many are dirty: three passed with one dirty gives the plural text. Declining
				// leaves every document open.
				if(!ConfirmDocumentClose(string.Format(
					documents.Length == 1 
					? "{0}\n" +
					  "The above document has unsaved changes.\n" + 
					  " Are you sure you want to close this document?"
					: "{0}\n" +
					  "The above documents have unsaved changes.\n" + 
					  " Are you sure you want to close these documents?", str.ToString())))
					return;
			}
			
			foreach(var doc in documents)
				Remove(doc);
			// History is cleared after any successful close, including CloseAllDocumentsExcept.
			RedshiftCore.NavigationHistory.Clear();
		}
		
		public void SaveAllDocuments()
		{
			foreach(var doc in documents)
			{
				// Untitled documents are saved even when clean; an exception is reported per
				// document and the loop continues, and Save's return value is not used.
				if(doc.IsDirty || doc.IsUntitled)
					try { doc.Save(); }
					catch(Exception e)
					{
						RedshiftCore.System.ShowErrorMsg(
							string.Format(Catalog.GetString("An error occurred wile saving \"{0}\"!"), doc.ShortFilename), e.Message);
					}
			}
		}
		
		/// <summary>
		/// An open document whose short name equals fileName wins first and fileName becomes its
		/// full path. Otherwise the name is resolved as a runtime module and the result is whether
		/// that path exists.
		/// </summary>
		public bool ResolveDocument(ref string fileName)
		{
			if(fileName == string.Empty)
				return false;
			
			foreach(var doc in documents)
				if(doc.ShortFilename == fileName)
				{
					fileName = doc.Filename;
					return true;
				}
			
			fileName = RuntimeSystem.ResolveModule(null, fileName, true);
			return File.Exists(fileName);
		}
		
		public bool GetEditor<T>(out T result) where T: class
		{
			// When the focus is a text editor, only the source-code editor or command window
			// wrapping it is tried; if neither matches, the tab page is not checked.
			var textEditor = RedshiftCore.MainWindow.Window.Focus as Mono.TextEditor.TextEditor;
			if(textEditor != null)
			{
				result = (SourceCodeEditor.Get(textEditor) as T);
				if(result != null)
					return true;
				
				result = (CommandWindowPad.Get(textEditor) as T);
				if(result != null)
					return true;
				
				return false;
			}else if(ActiveDocument != null)
			{
				// Without focus in a text editor, the widget of the current tab page is tried as
				// T.
				var activePage = RedshiftCore.Canvas.TabControl.CurrentPageWidget;
				
				result = (activePage as T);
				if(result != null)
					return true;
			}
			
			result = default(T);
			return false;
		}
		
		/// <summary>
		/// Clean documents changed on disk are reverted silently; dirty ones are listed in one
		/// dialog.
		/// </summary>
		public void CheckForModifications()
		{
			StringBuilder sb = new StringBuilder();
			bool rep = false;
			
			sb.AppendLine("Some of the documents have been modified externally.");
			sb.AppendLine();
			
			foreach(var doc in documents)
			{
				if(doc.IsModifiedExternally)
				{
					if(doc.IsDirty) //ask if the user wants to discard the changes
					{
						sb.AppendLine(doc.ShortFilename);
						rep = true;
					}else //we can safely revert to saved
						doc.RevertToSaved();
				}
			}
			
			// Clean ones were already reverted, so these loops reach only the dirty documents.
			// Declining marks them up to date, so they are not asked about again until the next
			// external write.
			if(rep) //ask if the user wants to revert
			{
				sb.AppendLine();
				sb.AppendLine("Would you like to reload these files?");
				if(RedshiftCore.System.ConfirmWithDialog(sb.ToString()))
				{
					foreach(var doc in documents)
					{
						if(doc.IsModifiedExternally)
							doc.RevertToSaved();
					}
				}else
				{
					foreach(var doc in documents)
					{
						if(doc.IsModifiedExternally)
							doc.AssumeUptoDate();
					}
				}
			}
		}
		
		internal void UnsetStartupProgram()
		{			
			documents.ForEach(delegate(Document doc)
				{
					// Each document's setter raises its event only where the flag was set.
					doc.IsStartupProgram = false;
				});
		}
		
		internal void RaiseOnDocumentDirtyChanged(Document document)
		{
			// Called from Document.OnIsDirtyChanged for every document.
			if(OnDocumentDirtyChanged != null)
				OnDocumentDirtyChanged(document);
		}
		
		internal void RaiseOnDocumentRenamed(Document document, string oldFileName)
		{
			if(OnDocumentRenamed != null)
				OnDocumentRenamed(document, oldFileName);
		}

		/// <summary>
		/// Gets a boolean that reflects whether or not the workspace will automatically save before compilation.
		/// </summary>
		public bool AutoSaveBeforeCompilation
		{
			// The cast requires the setting to be stored as a bool.
			get { return (bool)RedshiftCore.Settings["ENVIRONMENT_AUTOSAVEBEFORECOMPILE"]; }
		}
	}
}
