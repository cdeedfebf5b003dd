/*
 * Re-indents text with tabs. At a line start, leading whitespace is stripped and one tab is
 * written per nesting level, tracked from a trailing "{", a leading "}" and multi-line block
 * comments. Depth, a one-shot continuation level, the inside-a-comment flag and whether output
 * sits at a line start all persist between calls, so a partial Write is continued by the next
 * call.
 */
using System.IO;

namespace Quasar.Compiler
{
	/* text writer that indents code based on braces and block comments */
	public class IndentedWriter
	{
		private readonly TextWriter writer;
		private int indent;
		private int tempIndent;
		private bool commentIndent;
		private bool newLine;

		public IndentedWriter(TextWriter writer, int indent = 0)
		{
			this.writer = writer;
			this.indent = indent;
			this.newLine = true;
		}

		public void WriteLine(string text)
		{
			foreach (string rawLine in text.Split('\n'))
			{
				// Whitespace is trimmed only at a line start, so "if (x)\n{\nfoo();\n}" at depth 0
				// comes out as "if (x)", "{", a tab plus "foo();", then "}" back at depth 0.
				string line = (newLine ? rawLine.TrimStart('\t', ' ') : rawLine).TrimEnd();

				if (line.StartsWith("}"))
					indent--;

				/* closing line of a block comment */
				if (commentIndent && line.Contains("*/") && line.Length == 2)
				{
					commentIndent = false;
					indent--;
				}

				// At depth zero no tabs are written, and a pending tempIndent is kept for a later
				// line.
				if (newLine && indent > 0)
				{
					writer.Write(new string('\t', indent + tempIndent));
					tempIndent = 0;
				}

				writer.WriteLine(line);

				if (line.EndsWith("{"))
					indent++;

				/* continuation lines get one extra level */
				if (line.EndsWith(",") || line.EndsWith("\\"))
					tempIndent = 1;

				/* opening line of a block comment */
				if (newLine && !commentIndent && line.StartsWith("/*") && !line.EndsWith("*/"))
				{
					commentIndent = true;
					indent++;
				}

				if (commentIndent && line.Contains("*/") && line.Length > 2)
				{
					commentIndent = false;
					indent--;
				}

				newLine = true;
			}
		}

		public void WriteLine(string format, params object[] args)
		{
			WriteLine(string.Format(format, args));
		}

		public void WriteLine()
		{
			WriteLine(string.Empty);
		}

		public void Indent(int indent)
		{
			this.indent += indent;
		}

		public void Write(string text)
		{
			string[] lines = text.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string line = newLine ? lines[i].TrimStart('\t', ' ') : lines[i];

				if (newLine && line.StartsWith("}"))
					indent--;

				/* closing line of a block comment */
				if (commentIndent && line.Contains("*/") && line.Length == 2)
				{
					commentIndent = false;
					indent--;
				}

				if (newLine && indent > 0)
				{
					writer.Write(new string('\t', indent + tempIndent));
					tempIndent = 0;
				}

				// The final segment has no line end, so newLine becomes false and the next call
				// appends to it without trimming or indenting.
				if (i == lines.Length - 1)
				{
					/* last part stays on the current line */
					writer.Write(line);
					newLine = false;
				}
				else
				{
					line = line.TrimEnd();
					writer.WriteLine(line);

					if (line.EndsWith("{"))
						indent++;

					if (line.EndsWith(","))
						tempIndent = 1;

					newLine = true;
				}

				/* opening line of a block comment */
				if (newLine && !commentIndent && line.StartsWith("/*") && !line.EndsWith("*/"))
				{
					commentIndent = true;
					indent++;
				}

				if (commentIndent && line.Contains("*/") && line.Length > 2)
				{
					commentIndent = false;
					indent--;
				}
			}
		}

		public void Write(string format, params object[] args)
		{
			Write(string.Format(format, args));
		}
	}
}
