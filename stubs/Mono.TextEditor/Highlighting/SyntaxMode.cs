// Stands in for Mono.TextEditor.Highlighting.SyntaxMode: a syntax highlighting definition read from Mono's
// syntax mode XML (top-level Span, EolSpan, Keywords and Match elements), applied as TextBuffer tags.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Gtk;

namespace Mono.TextEditor.Highlighting
{
	/// <summary>
	/// A syntax mode: spans (strings, block comments), end-of-line spans (line comments), keyword lists and
	/// regular-expression matches, each with a colour name. Span rules and delimiters are not used.
	/// </summary>
	public class SyntaxMode
	{
		class Rule
		{
			public string Color, Begin, End, Escape;
			public bool StopAtEol;
		}

		const string TagPrefix = "syntax:";
		readonly List<Rule> rules = new List<Rule>();
		Regex scanner;

		/// <summary>Reads a syntax mode from Mono.TextEditor's XML format.</summary>
		public static SyntaxMode Read(XmlReader reader)
		{
			XElement root = XDocument.Load(reader).Root;
			SyntaxMode mode = new SyntaxMode();
			List<string> patterns = new List<string>();
			foreach (XElement e in root.Elements())
			{
				string color = (string)e.Attribute("color");
				string pattern = null;
				switch (e.Name.LocalName)
				{
					case "Span":
						string begin = (string)e.Element("Begin"), end = (string)e.Element("End");
						if (string.IsNullOrEmpty(begin))
							continue;
						mode.rules.Add(new Rule { Color = color, Begin = begin, End = end, Escape = (string)e.Attribute("escape"), StopAtEol = (string)e.Attribute("stopateol") == "true" });
						pattern = Regex.Escape(begin);
						break;
					case "EolSpan":
						if (string.IsNullOrEmpty(e.Value))
							continue;
						mode.rules.Add(new Rule { Color = color, Begin = e.Value, End = null, StopAtEol = true });
						pattern = Regex.Escape(e.Value);
						break;
					case "Keywords":
						string[] words = e.Elements("Word").Select(w => Regex.Escape(w.Value.Trim())).Where(w => w.Length > 0).ToArray();
						if (words.Length == 0)
							continue;
						mode.rules.Add(new Rule { Color = color });
						pattern = @"(?<![\w.])(?:" + string.Join("|", words.OrderByDescending(w => w.Length)) + @")(?!\w)";
						break;
					case "Match":
						string expression = e.Value.Trim();
						if (expression == "CSharpNumber" || expression == "Number")
							expression = @"(?<!\w)(?:0[xX][0-9a-fA-F]+|\d+\.?\d*(?:[eE][+-]?\d+)?)[a-zA-Z]*";
						mode.rules.Add(new Rule { Color = color });
						pattern = expression;
						break;
					default:
						continue;
				}
				patterns.Add("(?<r" + (mode.rules.Count - 1) + ">" + pattern + ")");
			}
			mode.scanner = new Regex(string.Join("|", patterns), RegexOptions.Multiline);
			return mode;
		}

		/// <summary>
		/// Colours the document from the line of the given offset on (backing up to the start of a string or comment
		/// that runs into that line), with text tags named after the colour names.
		/// </summary>
		internal void Highlight(TextDocument document, bool dark, int fromOffset)
		{
			TextBuffer buffer = document.Buffer;
			if (fromOffset >= buffer.CharCount && buffer.CharCount > 0)
				fromOffset = buffer.CharCount - 1;
			TextIter start = buffer.GetIterAtOffset(Math.Max(0, fromOffset));
			start.LineOffset = 0;
			foreach (TextTag t in start.Tags.Where(t => t.Name != null && t.Name.StartsWith(TagPrefix)))
			{
				TextIter begin = start;
				if (!begin.BeginsTag(t))
					begin.BackwardToTagToggle(t);
				if (begin.Offset < start.Offset)
					start = begin;
			}
			List<TextTag> old = new List<TextTag>();
			buffer.TagTable.Foreach(t => { if (t.Name != null && t.Name.StartsWith(TagPrefix)) old.Add(t); });
			foreach (TextTag t in old)
				buffer.RemoveTag(t, start, buffer.EndIter);
			if (rules.Count == 0)
				return;
			string text = buffer.GetText(buffer.StartIter, buffer.EndIter, true);
			int pos = start.Offset;
			while (pos < text.Length)
			{
				Match m = scanner.Match(text, pos);
				if (!m.Success)
					break;
				int index = Enumerable.Range(0, rules.Count).First(i => m.Groups["r" + i].Success);
				Rule rule = rules[index];
				int end = m.Index + Math.Max(1, m.Length);
				if (rule.Begin != null)
					end = SpanEnd(text, m.Index + rule.Begin.Length, rule);
				TextTag tag = GetTag(buffer, rule.Color, dark);
				if (tag != null)
					buffer.ApplyTag(tag, buffer.GetIterAtOffset(m.Index), buffer.GetIterAtOffset(end));
				pos = end;
			}
		}

		static int SpanEnd(string text, int from, Rule rule)
		{
			for (int i = from; i < text.Length; i++)
			{
				if (rule.StopAtEol && text[i] == '\n')
					return i;
				if (!string.IsNullOrEmpty(rule.Escape) && string.CompareOrdinal(text, i, rule.Escape, 0, rule.Escape.Length) == 0)
				{
					i += rule.Escape.Length - 1;
					continue;
				}
				if (!string.IsNullOrEmpty(rule.End) && string.CompareOrdinal(text, i, rule.End, 0, rule.End.Length) == 0)
					return i + rule.End.Length;
			}
			return text.Length;
		}

		static TextTag GetTag(TextBuffer buffer, string color, bool dark)
		{
			Cairo.Color? c = StyleColor(color, dark);
			if (c == null)
				return null;
			string name = TagPrefix + color;
			TextTag tag = buffer.TagTable.Lookup(name);
			if (tag == null)
			{
				tag = new TextTag(name);
				buffer.TagTable.Add(tag);
			}
			tag.ForegroundGdk = EditorColors.ToGdk(c.Value);
			return tag;
		}

		/// <summary>The colour for a style name of the syntax XML ("Keyword(Type)", "Comment(Line)", "#rrggbb" ...).</summary>
		static Cairo.Color? StyleColor(string name, bool dark)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			string s = name.ToLowerInvariant();
			if (s.StartsWith("#") && s.Length == 7)
			{
				int v = Convert.ToInt32(s.Substring(1), 16);
				return new Cairo.Color(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0);
			}
			if (s.Contains("comment"))
				return dark ? new Cairo.Color(0.45, 0.75, 0.45) : new Cairo.Color(0.2, 0.55, 0.2);
			if (s.Contains("string") || s.Contains("char"))
				return dark ? new Cairo.Color(0.95, 0.65, 0.45) : new Cairo.Color(0.7, 0.2, 0.15);
			if (s.Contains("number") || s.Contains("digit"))
				return dark ? new Cairo.Color(0.85, 0.6, 0.95) : new Cairo.Color(0.55, 0.15, 0.6);
			if (s.Contains("preprocessor") || s.Contains("directive"))
				return dark ? new Cairo.Color(0.6, 0.8, 0.8) : new Cairo.Color(0.3, 0.45, 0.5);
			if (s.Contains("type"))
				return dark ? new Cairo.Color(0.45, 0.85, 0.85) : new Cairo.Color(0.1, 0.5, 0.55);
			if (s.Contains("keyword"))
				return dark ? new Cairo.Color(0.5, 0.7, 1) : new Cairo.Color(0.15, 0.3, 0.75);
			return null;
		}
	}
}
