/*
 * Routes console output into a Gtk text editor's document. Write(char) buffers characters until a
 * newline, then inserts the line at a tracked write offset. Writes from other threads are
 * re-posted to the UI thread with Application.Invoke. The caret follows the output only when it
 * was sitting at the write point.
 */
using System;
using System.Text;

using Gtk;


using Cairo;
using Mono.TextEditor;
using System.Threading;
using ICSharpCode.NRefactory.Editor;

namespace Quasar.Redshift.GUI
{
	public class TextBoxStreamWriter : IConsoleListener
	{
		TextEditor _output;
		/// <summary>
		/// Holds characters from Write(char) until a newline makes Flush insert them.
		/// </summary>
		StringBuilder lineBuffer = new StringBuilder ();
		/// <summary>
		/// Document position for the next insert, advanced by each text's length.
		/// </summary>
		public int WriteOffset { get; set; }

		public event System.EventHandler OnChanged;

		public TextBoxStreamWriter(TextEditor output)
		{
			_output = output;
		}

		public void Write(char value)
		{
			// Carriage returns are dropped, so "\r\n" yields one newline.
			if (value == '\r' || _output.Document == null)
				return;
			if (value == '\n') {
				lineBuffer.Append ('\n');
				Flush ();
			} else {
				lineBuffer.Append (value);
			}
		}

		public void Flush()
		{
			Write(lineBuffer.ToString());
			lineBuffer.Clear ();
		}

		public void Write(string text)
		{
			if (text == null)
				return;
			if (Thread.CurrentThread == MainClass.UIThread) {
				int offset = WriteOffset;
				int newOffset = WriteOffset + text.Length;

				// For example, with the caret at offset 10, inserting "ab" moves it to 12.
				bool caretIsAtEnd = _output.Caret.Offset == offset;

				try {
					_output.Document.Insert (offset, text, AnchorMovementType.Default);
				} catch (Exception) {
				}
				// The offset advances even if the insert threw.
				WriteOffset = newOffset;
				if (caretIsAtEnd) {
					_output.Caret.Offset = newOffset;
				}
				_output.Document.CommitMultipleLineUpdate (offset, newOffset);
				if (text.EndsWith ("\r") || text.EndsWith ("\n")) {
					if (caretIsAtEnd)
						_output.ScrollToCaret ();

				}

				if (OnChanged != null)
					OnChanged (this, EventArgs.Empty);
			} else {
				// Reruns this call on the UI thread, where it takes the branch above.
				Application.Invoke (
					delegate {
					Write(text);
				});
			}
		}

		public void WriteLine()
		{
			Write("\n");
		}

		public void WriteLine(string text)
		{
			Write(text);
			WriteLine();
		}

		public void WriteLine(string format, params object[] args)
		{
			Write(string.Format(format, args));
			WriteLine();
		}
	}
}
