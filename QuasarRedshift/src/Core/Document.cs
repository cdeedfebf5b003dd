/*
 * Represents one open file in the editor: its name, dirty flag, startup-program flag and the
 * file's last known write time. Editor work such as saving, reverting, jumping to a line, reading
 * lines or text, building tooltips and taking focus is raised as an event for the subscribed
 * editor to perform. Query methods create an args object, raise the event and return whatever the
 * handler stored in it, or null if nobody answered. Dirty changes are also forwarded to the
 * workspace through RedshiftCore.Workspace.
 */
using System;
using System.IO;
using Mono.TextEditor;
using Quasar.Redshift.GUI.CodeEditors;

namespace Quasar.Redshift.Core
{
	public class Document
	{
		protected string filename;
		protected bool is_dirty;
		/// <summary>
		/// UTC write time of the file as last loaded, saved or accepted; IsModifiedExternally
		/// compares the disk against it.
		/// </summary>
		protected DateTime last_modificationtime;
		protected bool is_startupprogram;
		
		/// <summary>
		/// Text the editor starts with; empty for files opened from disk, and the template or
		/// supplied text for untitled documents.
		/// </summary>
		public string InitialText { get; set; }
		public bool HasBeenSavedInSession { get; set; }

		public Document (string filename)
		{
			this.filename = filename;
			this.InitialText = string.Empty;
			
			// A null or empty name reads no file time and marks the document untitled; otherwise
			// the file's current UTC write time is recorded.
			if(!string.IsNullOrEmpty(filename))
				last_modificationtime = File.GetLastWriteTimeUtc(filename);
			else
				this.IsUntitled = true;
		}
		
		public string Filename { 
			get {
				return filename;
			}
			set {
				// Renamed fires only on an actual change of name.
				if (filename != value) {
					filename = value;
					OnRenamed ();
				}
				
			}
		}

		public string Filetitle { 
			get {
				// For example "/work/main.q" while dirty gives "main.q*".
				return string.Format("{0}{1}", ShortFilename, (is_dirty?"*":string.Empty));
			}
		}
	
		public string Fileextension
		{ 
			get {
				// Lowercased so ".Q" and ".q" compare equal.
				return Path.GetExtension(filename).ToLower();
			}
		}
		
		public string ShortFilename {
			get {
				return Path.GetFileName(filename);
			}
		}
		
		public bool IsDirty {
			get {
				return is_dirty;
			}
			set {
				if (is_dirty != value) {
					is_dirty = value;
					OnIsDirtyChanged ();
					
				}
				
			}
		}
		
		/// <summary>
		/// Static so it can be passed directly as a predicate to Any and Where in
		/// CloseMultipleDocuments.
		/// </summary>
		public static bool Dirty(Document doc)
		{
			return doc.is_dirty;
		}
	
		public bool IsUntitled { get; internal set; }
		
		public bool IsStartupProgram {
			get { return is_startupprogram; }
			set { 
				if(is_startupprogram != value){

					is_startupprogram = value;
					if (OnStartupProgramChanged != null)
						OnStartupProgramChanged(this, EventArgs.Empty);
				}
		 	}
		}

		public DateTime LastModificationTime
		{
			get {
				return last_modificationtime;
			}
		}
		
		public bool IsModifiedExternally {
			get {
				// True only when the disk file was written after the recorded time; untitled
				// documents are never reported.
				return !IsUntitled && (File.GetLastWriteTimeUtc(filename) > last_modificationtime);
				
			}
		}
		
		public int CurrentLineNumber { get; set; }
		
		public event EventHandler IsDirtyChanged;
		public event EventHandler Renamed;
		
		public event EventHandler OnSave;
		public event EventHandler OnRevertToSaved;
		
		public class GotoLineEventArgs : EventArgs 
		{
			public int lineNumber;
		}

		public event EventHandler OnGrabFocus;
		public event EventHandler OnStartupProgramChanged;
		public event EventHandler<GotoLineEventArgs> OnGotoLine;
		
		public class GetEditorLineArgs : EventArgs 
		{
			public int lineNumber;
			public DocumentLine line;
		}
		
		public event EventHandler<GetEditorLineArgs> OnGetEditorLine;
		
		public class GetEditorTextDocumentArgs : EventArgs 
		{
			public TextDocument textDocument;
		}
		
		public event EventHandler<GetEditorTextDocumentArgs> OnGetEditorTextDocument;
		
		public class GetDynamicTextTooltipItemArgs : EventArgs 
		{
			public TextEditor editor;
			public int offset;
			public SourceCodeEditor.ConvertDocumentLineToIpDelegate convertDocumentLineToIp;
			public bool useOptimizedTypeInfo;
			public TooltipItem tooltipItem;
		}
		
		public event EventHandler<GetDynamicTextTooltipItemArgs> OnGetDynamicTextTooltipItem;
		
		/// <summary>
		/// Raises the local event first, then the workspace's OnDocumentDirtyChanged so
		/// workspace-level listeners see the change too.
		/// </summary>
		protected void OnIsDirtyChanged ()
		{
			if (IsDirtyChanged != null) {
				IsDirtyChanged (this, EventArgs.Empty);
			}
			RedshiftCore.Workspace.RaiseOnDocumentDirtyChanged (this);
		}
		
		protected void OnRenamed ()
		{
			if (Renamed != null) {
				Renamed (this, EventArgs.Empty);
			}
		}
		
		/// <summary>
		/// The OnSave handler does the writing; the new write time is recorded afterwards so this
		/// save is not later taken for an external change. Returns true only if the document ended
		/// clean and has a real name, so an untitled document yields false.
		/// </summary>
		public bool Save()
		{
			if(OnSave != null)
				OnSave(this, EventArgs.Empty);
			
			if(!IsUntitled && File.Exists(filename))
				last_modificationtime = File.GetLastWriteTimeUtc(filename);
			
			return !is_dirty && !IsUntitled && !string.IsNullOrEmpty(filename);
		}
		
		public void GotoLine(int lineNumber)
		{
			if(OnGotoLine != null)
				OnGotoLine(this, new GotoLineEventArgs() { lineNumber = lineNumber });
		}
		
		public DocumentLine GetEditorLine(int lineNumber)
		{
			// The line stays null unless a handler fills it in.
			GetEditorLineArgs args = new GetEditorLineArgs() { lineNumber = lineNumber, line = null};
			if(OnGetEditorLine != null)
				OnGetEditorLine(this, args);
			
			return args.line;
		}
		
		public TextReader GetEditorBufferReader()
		{
			return GetEditorTextDocument().CreateReader();
		}
		
		public TextDocument GetEditorTextDocument()
		{
			GetEditorTextDocumentArgs args = new GetEditorTextDocumentArgs() {};
			if(OnGetEditorTextDocument != null)
				OnGetEditorTextDocument(this, args);
			
			return args.textDocument;
		}
		
		public TooltipItem GetDynamicTextTooltipItem(TextEditor editor, int offset, 
			SourceCodeEditor.ConvertDocumentLineToIpDelegate convertDocumentLineToIp, bool useOptimizedTypeInfo)
		{
			var args = new GetDynamicTextTooltipItemArgs() { editor = editor, offset = offset, 
				convertDocumentLineToIp = convertDocumentLineToIp, useOptimizedTypeInfo = useOptimizedTypeInfo };
			if(OnGetDynamicTextTooltipItem != null)
				OnGetDynamicTextTooltipItem(this, args);
			
			return args.tooltipItem;
		}
		
		public void GrabFocus()
		{
			if(OnGrabFocus != null)
				OnGrabFocus(this, EventArgs.Empty);
		}
		
		/// <summary>
		/// The handler reloads the text; then the write time is recorded and the dirty field is
		/// cleared directly, so IsDirtyChanged and the workspace notification are not raised here.
		/// </summary>
		public void RevertToSaved()
		{
			if(OnRevertToSaved != null)
				OnRevertToSaved(this, EventArgs.Empty);

			AssumeUptoDate();
			is_dirty = false;
		}

		/// <summary>
		/// Accepts the current disk version as known, so IsModifiedExternally stays false until the
		/// file is written again.
		/// </summary>
		public void AssumeUptoDate()
		{
			last_modificationtime = File.GetLastWriteTimeUtc(filename);
		}

		/// <summary>
		/// Position in the workspace list, or -1 when the document is not in it.
		/// </summary>
		public int Index { get { return RedshiftCore.Workspace.Documents.IndexOf(this); } }
	}
}
