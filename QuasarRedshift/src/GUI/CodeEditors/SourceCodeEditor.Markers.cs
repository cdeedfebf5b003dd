using System;
using System.Linq;
using Cairo;
using Mono.TextEditor;
using Quasar.Compiler;
using Quasar.Profiler;

namespace Quasar.Redshift.GUI.CodeEditors
{
	public partial class SourceCodeEditor
	{
		/// <summary>Gives the document line of a line number (of a listing or of the source).</summary>
		public delegate DocumentLine LineNumberToDocumentLineDelegate(int lineNumber);

		/// <summary>
		/// Maps a document line to the instruction pointer it stands for (-1 for none) and to the
		/// line number in the original source.
		/// </summary>
		public delegate int ConvertDocumentLineToIpDelegate(DocumentLine line, out int originalLineNumber);

		/// <summary>
		/// A margin of the editor that shows profiling results per line.
		/// </summary>
		public interface IProfilingMargin
		{
			double XOffset { get; }
			double Width { get; }
			/// <summary>The profiler whose results are shown.</summary>
			ExtendedProfiler Profiler { get; }
			/// <summary>The tooltip for a line, or null.</summary>
			TooltipItem GetTooltip(DocumentLine line);
			/// <summary>Redraws the margin (after its profiler's data changed).</summary>
			void QueueDraw();
		}

		/// <summary>
		/// A breakpoint, bookmark or the current debug location on a line: an icon in the
		/// editor's marker margin and a tinted line background.
		/// </summary>
		public class IconMarker : TextMarker, IBackgroundMarker
		{
			/// <summary>Markers of a line are drawn in the order of these values (later ones on top).</summary>
			public enum Types
			{
				Breakpoint,
				ActiveDebugLocation,
				Bookmark
			}

			readonly SourceCodeEditor editor;
			Color background;

			public IconMarker(SourceCodeEditor editor, DocumentLine line, Types type, object target)
			{
				this.editor = editor;
				this.Type = type;
				this.Target = target;
				this.LineSegment = line;
				UpdateColors();
			}

			public Types Type { get; private set; }

			/// <summary>The breakpoint or bookmark marked (null for the debug location).</summary>
			public object Target { get; private set; }

			/// <summary>
			/// Takes the colours from the state of the target (a disabled or inactive breakpoint is
			/// drawn pale).
			/// </summary>
			public void UpdateColors()
			{
				var bp = Target as Breakpoint;
				switch (Type)
				{
					case Types.ActiveDebugLocation:
						background = new Color(1.0, 0.95, 0.55);
						break;
					case Types.Breakpoint:
						background = bp != null && (!bp.Active || !bp.Enabled) ? new Color(0.97, 0.9, 0.9) : new Color(0.95, 0.72, 0.72);
						break;
					default:
						background = new Color(0, 0, 0, 0);
						break;
				}
				if (editor != null)
					editor.textEditor.QueueDraw();
			}

			/// <summary>Draws the icon of the marker into a square of the margin.</summary>
			internal void DrawIcon(Context cr, double x, double y, double size)
			{
				double r = size * 0.35, cx = x + size / 2, cy = y + size / 2;
				var bp = Target as Breakpoint;
				switch (Type)
				{
					case Types.Breakpoint:
						cr.Arc(cx, cy, r, 0, 2 * Math.PI);
						cr.SetSourceRGB(0.8, 0.1, 0.1);
						if (bp != null && (!bp.Active || !bp.Enabled))
						{
							cr.LineWidth = 1.5;
							cr.Stroke();
						}
						else
							cr.Fill();
						if (bp != null && (bp.ConditionActive || bp.ActionActive))
						{
							cr.Rectangle(cx - r * 0.4, cy - r * 0.4, r * 0.8, r * 0.8);
							cr.SetSourceRGB(1, 1, 1);
							cr.Fill();
						}
						break;
					case Types.Bookmark:
						cr.Rectangle(cx - r * 0.8, cy - r, r * 1.6, r * 2);
						cr.SetSourceRGB(0.2, 0.4, 0.85);
						cr.Fill();
						break;
					case Types.ActiveDebugLocation:
						cr.MoveTo(cx - r, cy - r * 0.5);
						cr.LineTo(cx, cy - r * 0.5);
						cr.LineTo(cx, cy - r);
						cr.LineTo(cx + r, cy);
						cr.LineTo(cx, cy + r);
						cr.LineTo(cx, cy + r * 0.5);
						cr.LineTo(cx - r, cy + r * 0.5);
						cr.ClosePath();
						cr.SetSourceRGB(0.95, 0.8, 0.1);
						cr.FillPreserve();
						cr.SetSourceRGB(0.4, 0.3, 0);
						cr.LineWidth = 1;
						cr.Stroke();
						break;
				}
			}

			public bool DrawBackground(TextEditor Editor, Context cr, TextViewMargin.LayoutWrapper layout, int selectionStart, int selectionEnd,
				int startOffset, int endOffset, double y, double startXPos, double endXPos, ref bool drawBg)
			{
				if (background.A <= 0)
					return false;
				cr.Rectangle(startXPos, y, endXPos - startXPos, Editor.LineHeight);
				cr.SetSourceRGBA(background.R, background.G, background.B, background.A);
				cr.Fill();
				drawBg = true;
				return true;
			}
		}

		/// <summary>
		/// One message shown by a <see cref="TextAnnotationMarker"/>.
		/// </summary>
		public class AnnotationText
		{
			/// <summary>The kind of message (the compiler's message types).</summary>
			public enum Types
			{
				Error,
				Warning,
				PerformanceHint,
				Information,
				Optimization,
				LoopTransform
			}

			/// <summary>Messages longer than this are cut; the full text is in the error list.</summary>
			const int MaxLength = 400;

			public AnnotationText(CompilerMessage message)
			{
				CompilerMessage = message;
				Type = (Types)message.type;
				string text = message.message ?? string.Empty;
				int eol = text.IndexOf('\n');
				IsTruncatedMessage = eol >= 0 || text.Length > MaxLength;
				if (eol >= 0)
					text = text.Substring(0, eol);
				Message = text.Length > MaxLength ? text.Substring(0, MaxLength) + "..." : text;
			}

			public CompilerMessage CompilerMessage { get; private set; }
			public Types Type { get; private set; }
			/// <summary>The text shown (first line of the message).</summary>
			public string Message { get; private set; }
			/// <summary>Whether <see cref="Message"/> shows only part of the compiler's message.</summary>
			public bool IsTruncatedMessage { get; private set; }
		}

		/// <summary>
		/// Compiler messages on a line: a wavy underline, and a tinted background unless an icon
		/// marker already colours the line.
		/// </summary>
		public class TextAnnotationMarker : TextMarker, IBackgroundMarker, IExtendingTextMarker
		{
			public readonly AnnotationText[] messages;
			/// <summary>Set when no icon marker shares the line, so this marker paints its background.</summary>
			public bool isOverdrawing;

			public TextAnnotationMarker(string filename, int lineNumber, AnnotationText[] messages)
			{
				Filename = filename;
				LineNumber = lineNumber;
				this.messages = messages;
			}

			public string Filename { get; private set; }
			public int LineNumber { get; private set; }

			Color MarkerColor
			{
				get
				{
					if (messages.Any(m => m.Type == AnnotationText.Types.Error))
						return new Color(0.85, 0.1, 0.1);
					if (messages.Any(m => m.Type == AnnotationText.Types.Warning))
						return new Color(0.85, 0.6, 0.0);
					return new Color(0.2, 0.5, 0.85);
				}
			}

			public bool DrawBackground(TextEditor Editor, Context cr, TextViewMargin.LayoutWrapper layout, int selectionStart, int selectionEnd,
				int startOffset, int endOffset, double y, double startXPos, double endXPos, ref bool drawBg)
			{
				if (!isOverdrawing)
					return false;
				Color c = MarkerColor;
				cr.Rectangle(startXPos, y, endXPos - startXPos, Editor.LineHeight);
				cr.SetSourceRGBA(c.R, c.G, c.B, 0.08);
				cr.Fill();
				drawBg = true;
				return true;
			}

			public void Draw(TextEditor editor, Context cr, int lineNr, Rectangle lineArea)
			{
				DocumentLine line = editor.GetLine(lineNr);
				if (line == null)
					return;
				string text = editor.GetLineText(lineNr);
				int indent = text.Length - text.TrimStart().Length;
				Cairo.Point start = editor.LocationToPoint(new DocumentLocation(lineNr, indent + 1));
				Cairo.Point end = editor.LocationToPoint(new DocumentLocation(lineNr, Math.Max(indent + 2, text.Length + 1)));
				double y = lineArea.Y + lineArea.Height - 2;
				Color c = MarkerColor;
				cr.SetSourceRGB(c.R, c.G, c.B);
				cr.LineWidth = 1;
				cr.MoveTo(start.X, y);
				for (double x = start.X; x < end.X; x += 2)
					cr.LineTo(x + 2, ((int)(x - start.X) / 2) % 2 == 0 ? y - 2 : y);
				cr.Stroke();
			}

			public double GetLineHeight(TextEditor editor)
			{
				return editor.LineHeight;
			}
		}

		/// <summary>
		/// The editor's icon strip: draws the icon markers of each line and reports clicks (the
		/// editor toggles a breakpoint on a left click).
		/// </summary>
		class MarkerMargin : Margin
		{
			readonly SourceCodeEditor owner;

			public MarkerMargin(SourceCodeEditor owner)
			{
				this.owner = owner;
			}

			public override double Width { get { return 18; } }

			protected override void Draw(Context cr, Rectangle area, DocumentLine line, int lineNumber, double x, double y, double lineHeight)
			{
				cr.Rectangle(x, y, Width, lineHeight);
				cr.SetSourceRGB(0.93, 0.93, 0.93);
				cr.Fill();
				double size = Math.Min(Width, lineHeight);
				foreach (var marker in line.Markers.OfType<IconMarker>().OrderBy(m => m.Type))
					marker.DrawIcon(cr, x + (Width - size) / 2, y + (lineHeight - size) / 2, size);
			}
		}

		/// <summary>
		/// Shows per line the time the profiled program spent there: a bar relative to the
		/// slowest line, green for GPU and red for CPU time.
		/// </summary>
		class ProfilingMargin : Margin, IProfilingMargin
		{
			readonly SourceCodeEditor owner;
			readonly ExtendedProfiler profiler;
			readonly ExtendedProfiler.ProgramProfileInformation data;
			readonly double maxTime;

			public ProfilingMargin(SourceCodeEditor owner, ExtendedProfiler profiler, ExtendedProfiler.ProgramProfileInformation data)
			{
				this.owner = owner;
				this.profiler = profiler;
				this.data = data;
				maxTime = Math.Max(1e-6, Math.Max(data.timeElapsedCPU.DefaultIfEmpty().Max(), data.timeElapsedGPU.DefaultIfEmpty().Max()));
			}

			public override double Width { get { return 64; } }

			public ExtendedProfiler Profiler { get { return profiler; } }

			public void QueueDraw()
			{
				owner.textEditor.QueueDraw();
			}

			double TimeAt(int lineNumber, out bool isGPU)
			{
				isGPU = false;
				if (lineNumber < 0 || lineNumber >= data.timeElapsedCPU.Length)
					return 0;
				double gpu = lineNumber < data.timeElapsedGPU.Length ? data.timeElapsedGPU[lineNumber] : 0;
				isGPU = gpu >= data.timeElapsedCPU[lineNumber] && gpu > 0;
				return Math.Max(gpu, data.timeElapsedCPU[lineNumber]);
			}

			public TooltipItem GetTooltip(DocumentLine line)
			{
				int n = line.LineNumber;
				if (n >= data.numCalls.Length || data.numCalls[n] == 0)
					return null;
				string text = string.Format("<b>Line {0}</b>\nCalls: {1}\nCPU time: {2:0.000} ms\nGPU time: {3:0.000} ms\nGPU calls: {4}",
					n, data.numCalls[n], data.timeElapsedCPU[n], n < data.timeElapsedGPU.Length ? data.timeElapsedGPU[n] : 0,
					n < data.gpuCalls.Length ? data.gpuCalls[n] : 0);
				return new TooltipItem(text, line.Offset, line.Length);
			}

			protected override void Draw(Context cr, Rectangle area, DocumentLine line, int lineNumber, double x, double y, double lineHeight)
			{
				bool isGPU;
				double t = TimeAt(lineNumber, out isGPU);
				if (t <= 0)
					return;
				double w = (Width - 4) * Math.Min(1.0, t / maxTime);
				cr.Rectangle(x + 2, y + 2, Math.Max(1, w), lineHeight - 4);
				if (isGPU)
					cr.SetSourceRGB(66 / 255.0, 244 / 255.0, 158 / 255.0);
				else
					cr.SetSourceRGB(222 / 255.0, 94 / 255.0, 125 / 255.0);
				cr.Fill();
			}
		}
	}
}
