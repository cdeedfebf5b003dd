/*
 * Turns C-style declaration text into a flat, ordered list of statement records. LoadFile reads
 * line by line and drops comments and continued preprocessor lines. It gathers text until a ';'
 * outside parentheses or a brace ends a statement, and ParseStatement then classifies that text
 * with regular expressions according to the innermost scope. Braces push and pop the last appended
 * statement on the scope stack, which is how field and enum-member lines find their owning struct
 * or enum. A second pass sets field visibility from '// public:' and '// private:' comments, and
 * static helpers map C type names and literal text to .NET types and values.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Quasar.Compiler;
using System.Diagnostics;


namespace Quasar.Compiler.Frontends.Cpp
{

	public class Parser
	{
		#region Members
		/// <summary>
		/// Aliases codeFile.statements once LoadFile starts, so every Add here lands in the
		/// ParsedCodeFile being built.
		/// </summary>
		protected List<StatementInfo>	statements;
		/// <summary>
		/// Character offset, from the start of the stream, where the pending statement began; kept
		/// across lines while statementText is non-empty.
		/// </summary>
		protected int					statementOffset;
		/// <summary>
		/// Reset to the current line's length at the start of every line and grown as text is
		/// consumed; copied into the length of each record ParseStatement creates.
		/// </summary>
		protected int					statementLength;
		/// <summary>
		/// Zero-based index of the line being scanned; recorded in every statement and in each
		/// ParserException.
		/// </summary>
		protected int					lineNumber;
		/// <summary>
		/// Running character count of all lines read so far, counting each line as followed by
		/// Environment.NewLine.
		/// </summary>
		protected int					streamPosition;
		/// <summary>
		/// Not set within this class; while false, statements inside function bodies are recorded
		/// as Unknown rather than ExecutableStatement.
		/// </summary>
		protected bool					parseExecutableStatements;
		/// <summary>
		/// Text of the statement being assembled; lines are appended with no separator between
		/// them, so a declaration split across lines is joined end to end.
		/// </summary>
		protected StringBuilder			statementText = new StringBuilder ();
		/// <summary>
		/// Open braces, innermost on top; each entry is the statement that was appended last when
		/// its '{' was read.
		/// </summary>
		protected Stack<StatementInfo>	scope = new Stack<StatementInfo>();
		/// <summary>
		/// Names from '#define NAME VALUE' lines with a single-word value, used by ParseDimension
		/// to resolve array sizes; not cleared between loads.
		/// </summary>
		protected Dictionary<string, string>	defines = new Dictionary<string, string>();
		/// <summary>
		/// Replaced by a new instance on each call to the stream overload of LoadFile.
		/// </summary>
		public  ParsedCodeFile			codeFile;	
		/// <summary>
		/// Lazily built lookup from C type spelling to a case number in ParseType; shared by all
		/// instances.
		/// </summary>
		private static Dictionary<string, int>	typeCaseIndices;
		#endregion

		public Parser ()
		{
		}

		/// <summary>
		/// Derives the class name from the file name without its extension, parses the file, and
		/// closes the reader even if a ParserException escapes.
		/// </summary>
		public void LoadFile (string fileName, string libName)
		{
			var reader = (StreamReader) null;
			var className = Path.GetFileNameWithoutExtension (fileName);
			try {
				reader		= new StreamReader (fileName);
				// The stream overload returns true whenever it returns normally, so fileName is
				// recorded after every completed parse.
				if (this.LoadFile (reader, libName, className)) {
					this.codeFile.fileName = fileName;
				}

			}
			finally {
				if (reader != null) {
					reader.Close ();
				}
			}
		}

		/// <summary>
		/// Resets the per-parse state, builds a new ParsedCodeFile in codeFile and fills it;
		/// malformed braces surface as ParserException. className is compared with struct names in
		/// the second pass.
		/// </summary>
		public bool LoadFile (TextReader reader, string libName, string className)
		{
			this.codeFile		= new ParsedCodeFile ();
			this.statements	 	= codeFile.statements;

			string 				line;
			int					endclosal, endquoal;
			// Used to advance streamPosition as if every line ended with the platform newline.
			int					NL_length						= Environment.NewLine.Length;

			this.streamPosition = 0;
			this.statementText.Length = 0;
			this.lineNumber = 0;
			this.scope.Clear ();
			statements.Clear ();

			var classes			= new List<StructDefinitionInfo>();

			// Characters that can end, open or change the meaning of text; everything between them
			// is copied into statementText unchanged.
			var	delims			= new char[] {
				'/',				// possible start of multi-line or single-line comment
				';',				// possible expression terminator
				'{',				// open scope
				'}',				// close scope
				'(',				// open parentheses
				')',				// close parentheses
				'"',				// double-quote
				'\\',				// backslash
			};

			bool multicom			= false;
			bool istringline		= false;

			// The loop header advances lineNumber, so inside the body it is the current line's
			// index and after the loop it equals the number of lines read.
			for (; (line = reader.ReadLine ()) != null; lineNumber++) {
				int line_start				= streamPosition;
				statementLength				= line.Length;
				streamPosition				+= line.Length + NL_length;
				if (statementText.Length == 0) {
					// Only a fresh statement takes this line's start; a statement continuing from
					// earlier lines keeps the offset of its first line.
					statementOffset			= line_start;
				}

				
				if (multicom) {
					endclosal = line.IndexOf ("*/");
					if (endclosal >= 0) {
						line = line.Substring(endclosal+2);
						multicom = false;
					} else {
						continue;
					}
				} else if (istringline)  {
					endquoal	= line.IndexOf ('\\');
					if (endquoal < 0) {
						istringline = false;
					}
					continue;
				}

				string curline 	= line.TrimStart ();

				// Whole-line comments first flush any pending statement, so the comment lands
				// after it in the list; the second pass reads these records for public:/private:
				// markers.
				if (curline.StartsWith ("//")) {
					ParseStatement ();
					statements.Add (new StatementInfo(StatementTypes.Comment, lineNumber, line_start, line.Length, line));
				}
				else if (curline.StartsWith ("#")) {
					// Preprocessor lines are recorded whole, after flushing pending text.
					ParseStatement ();
					statements.Add (new StatementInfo(StatementTypes.PreprocessorMacro, lineNumber, line_start, line.Length, line));
					// \G anchors at the start of the untrimmed line, so only an unindented define
					// with a single-word value is stored: '#define N 16' stores N as 16, while
					// '#define N (4*4)' stores nothing.
					var m = Regex.Match(line, @"\G#define\s+(?<define_name>\w+)\s+(?<value>\w+)");
					if (m.Success) {
						var define_name = m.Groups["define_name"].Value;
						var valuestring = m.Groups["value"].Value;
						defines[define_name] = valuestring;
					}
				
					// A trailing backslash continues the directive; the following lines are then
					// skipped by the istringline branch above.
					if (line.TrimEnd().EndsWith("\\")) {
						istringline = true;
					}
				}
				else
				{
					// track the number of open parentheses
					int openParens			= 0;

					// Consumes the line one delimiter at a time, moving text up to each delimiter
					// into statementText; openParens is counted only within this line and starts
					// again at zero on the next.
					while (!String.IsNullOrEmpty (line)) {

						// find the first delimiter from line
						int d = line.IndexOfAny (delims);

						// if delimiter is found
						if (d >= 0) {
							char ch			= line [d];

							switch (ch) {
							case '{':
							case '}':

								// Text before the brace is flushed first, so 'struct Foo {' yields
								// the struct declaration and then the scope record; the next
								// statement starts just after the brace.
								bool isOpen	= line [d] == '{';
								statementText.Append (line.Substring (0, d));
								statementLength += d;
								ParseStatement ();

								statementOffset	= line_start + d + 1;

								// see if we can find semicolon right after brace ... so we can output it right w
								string endbrace	= line.Substring(d,1);
								// A ';' right after the brace, as in '};', is folded into the
								// brace record so it does not become a separate ';' statement of
								// type Unknown.
								var semiMatch		= Regex.Match (line.Substring(d+1), @"\G\s*;");
								if (semiMatch.Success) {
									endbrace    += semiMatch.Value;
								}

								if (!isOpen && scope.Count == 0) {
									throw new ParserException (lineNumber, "'}' without '{'!");
								}
								
								if (isOpen) {
									// The scope owner is whatever statement was appended last,
									// normally the declaration just flushed; LastStatement throws
									// if nothing has been appended yet.
									scope.Push (this.LastStatement);
								} else {
									scope.Pop ();
								}
								// The record's length stays 1 even when endbrace also carries the
								// semicolon.
								statements.Add (
									new StatementInfo (isOpen ? StatementTypes.OpenScope : StatementTypes.CloseScope, 
									                   lineNumber,
									                   line_start + d,
									                   1,
									                   endbrace));
								line = line.Substring (d + endbrace.Length);
								break;


							// Copies the backslash and the character after it, so an escaped quote
							// or brace is not treated as a delimiter; a backslash at the very end
							// of the line makes the following lines be skipped.
							case '\\':
								var quote_offset = Math.Min(line.Length, d+2);
								statementText.Append (line.Substring (0, quote_offset));
								if (quote_offset == line.Length) {
									istringline				= true;
								}
								line = line.Substring (quote_offset);
								break;




							case '"':

								statementText.Append (line.Substring (0, d));
								endclosal = line.IndexOf ("\"", d);
								if (endclosal >= 0) {
									statementText.Append (line.Substring (d, endclosal - d + 1));
									line = line.Substring (endclosal + 1);
								} else {
									throw new ParserException (lineNumber, "Missing: '\"'!");
								}
								break;

							case ';':
								// A ';' outside parentheses ends the statement; inside them, as in
								// 'for (i = 0; i < n; i++)', it is ordinary text.
								if (openParens <= 0) {
									statementText.Append (line.Substring (0, d + 1));
									statementLength += d + 1;
									ParseStatement ();
									statementOffset	= line_start + d + 1;
									line = line.Substring (d + 1);
									break;
								} else {
									// semicolon is inside an open parentheses, 
									// so it is not an expression terminator
									goto default;
								}
								
							case '/':
								if (d < line.Length - 1) {
									char next = line [d + 1];
									if (next == '/') {
										statementText.Append (line.Substring (0, d));
										line	= null;
									}
									else if (next == '*') {
										statementText.Append (line.Substring (0, d));
										endclosal = line.IndexOf ("*/",d);
										if (endclosal >= 0) {
											line = line.Substring (endclosal + 2);
										} else {
											line = null;
											multicom = true;
										}
									}
									else
									{
										statementText.Append (line.Substring (0, d+1));
										statementLength	+= d;
										line = line.Substring (d + 1);
									}
								} else {
									// A '/' that ends the line is copied as plain text.
									goto default;
								}
								break;

							// Parentheses only adjust openParens and are otherwise copied like any
							// other character.
							case '(':
							case ')':
								bool openP		= line [d] == '(';
								openParens		+= openP ? +1 : -1;
								goto default;
								
							default:
								statementText.Append (line.Substring (0, d + 1));
								statementLength += d;
								line = line.Substring (d + 1);
								break;
							}

						} else {
							// No delimiter is left, so the remainder joins the pending statement,
							// which may continue on later lines.
							statementText.Append (line);
							line = null;
						}
					} // end of while
					if (line != null) {
						statementText.Append (line);
					}
				}
			} // end of for

			// Any brace still open at end of input is an error, reported with the total line count
			// as its line number.
			if (scope.Count != 0) {
				scope.Clear ();
				throw new ParserException (lineNumber, "Missing: '}'!");
			}

			// Second pass: isPublic starts true, resets to true at each struct definition and is
			// switched by '// private:' and '// public:' comments; each StructField record in the
			// list takes Public or Private from the current value.
			bool isFoundClass			= false;
			bool isPublic				= true;

			for (int i = 0; i < statements.Count; i++) {
				var s = statements [i];
				if (s.type == StatementTypes.StructDefinition) {
					if (scope.Count == 0) {
						if ( ((StructDefinitionInfo)s).name.Equals(className) ) {
							isFoundClass	= true;
						}
						isPublic = true;
						classes.Add ((StructDefinitionInfo)s);
					}
				}
				else if (s.type == StatementTypes.Comment) {
					// The markers may contain spaces, so '  // private :' matches, but they must
					// begin the comment text.
					var commentM			= Regex.Match(s.text, @"\G\s*//\s*private\s*:");
					if (commentM.Success) {
						isPublic			= false;
					}

					commentM				= Regex.Match(s.text, @"\G\s*//\s*public\s*:");
					if (commentM.Success) {
						isPublic			= true;
					}
				}
				else if (s.type == StatementTypes.StructField && !isFoundClass) {
					var sti					= (StructFieldInfo)s;
					sti.modifiers			= isPublic ? Modifiers.Public : Modifiers.Private;
				}
				else if (s.type == StatementTypes.StructField && isFoundClass != false) { 
					var sti					= (StructFieldInfo)s;
					sti.modifiers			= isPublic ? Modifiers.Public : Modifiers.Private;
				}
				else if (s.type == StatementTypes.FunctionDefinition && i < statements.Count - 1 && statements [i + 1].type == StatementTypes.OpenScope) {
				}
			}
						
				

			return true;

			
		}


		
		/// <summary>
		/// Maps a C type spelling to a .NET type by exact lookup: 'long' becomes int, 'long long'
		/// becomes long, 'char' becomes sbyte, and 'unsigned', 'unsigned long' and 'size_t' become
		/// uint. Spellings not in the table become IntPtr when they end in '*' and int otherwise,
		/// so 'const int' or 'struct S' also yield int. A null p skips the table and throws at
		/// EndsWith.
		/// </summary>
		public static Type ParseType (string p)
		{
			if (p != null) {
				Dictionary<string, int> typeCaseIndices;
				// Built on first use; later calls read the cached table.
				if (Parser.typeCaseIndices == null) {
					typeCaseIndices		= new Dictionary<string, int>(15);
					typeCaseIndices.Add ("float"			, 0);
					typeCaseIndices.Add ("real"				, 0);
					typeCaseIndices.Add ("double"			, 1);
					typeCaseIndices.Add ("int"				, 2);
					typeCaseIndices.Add ("long"				, 2);
					typeCaseIndices.Add ("short"			, 3);
					typeCaseIndices.Add ("char"				, 4);
					typeCaseIndices.Add ("bool"				, 5);
					typeCaseIndices.Add ("unsigned int"		, 6);
					typeCaseIndices.Add ("unsigned long"	, 6);
					typeCaseIndices.Add ("unsigned"			, 6);
					typeCaseIndices.Add ("size_t"			, 6);
					typeCaseIndices.Add ("unsigned short"	, 7);
					typeCaseIndices.Add ("unsigned char"	, 8);
					typeCaseIndices.Add ("long long"		, 9);
					Parser.typeCaseIndices	= typeCaseIndices;
				} else {
					typeCaseIndices			= Parser.typeCaseIndices;
				}
 
				int type;
				if (typeCaseIndices.TryGetValue (p, out type)) {
					switch (type) {
					case 0:			return typeof(float);
					case 1:			return typeof(double);
					case 2:			return typeof(int);
					case 3:			return typeof(short);
					case 4:			return typeof(sbyte);
					case 5:			return typeof(bool);
					case 6:			return typeof(uint);
					case 7:			return typeof(ushort);
					case 8:			return typeof(byte);
					case 9:			return typeof(long);
					}
				}
			}
						
			if (p.EndsWith ("*")) {
				return typeof(IntPtr);
			} else {
				if (p.StartsWith ("enum ")) {
					return typeof(int);
				}
				return typeof(int);
				
			}

			
		}

		/// <summary>
		/// Parses constant text with the TryParse of the requested .NET type; on success value
		/// holds the parsed object, otherwise it is null and the result is false. Types without a
		/// branch hit Debugger.Break before returning false.
		/// </summary>
		public static bool ParseConstant (string constant, Type type, out object value)
		{
			bool success;
			if (type == typeof(float)) {
                float r;
                // float.TryParse without a format provider uses the current culture's number
                // format.
                success = float.TryParse(constant, out r);
				if (success) {
					value = r;
					return true;
				}
			} else if (type == typeof(int) ||
			           type == typeof(uint) ||
			           type == typeof(sbyte) ||
			           type == typeof(byte) ||
			           type == typeof(short) ||
			           type == typeof(ushort)
			) {
                // All small integral types are parsed and boxed as int, so type byte with '300'
                // succeeds and yields the int 300.
                int r;
                success = int.TryParse(constant, out r);
				if (success) {
					value = r;
					return true;
				}
			} else if (type == typeof(bool)) {
                bool r;
                success = bool.TryParse(constant, out r);
				if (success) {
					value = r;
					return true;
				}
			} else if (type == typeof(string)) {
				// Takes the first double-quoted run, so '"abc"' gives abc.
				var m = System.Text.RegularExpressions.Regex.Match(constant, @"""(?<value>[^""]*)""");
				if (m.Success) {
					value = m.Groups["value"].Value;
					return true;
				}
			} else if (type == typeof(string[])) {
				// Expects a parenthesized, comma-separated list of quoted strings, and each
				// capture of the value group becomes one element: '("a", "b")' gives {"a", "b"}
				// and '()' gives an empty array.
				var m = System.Text.RegularExpressions.Regex.Match (constant, @"\((\s*""(?<value>[^""]*)""*\s*(\,)?)*\)");
				if (m.Success) {
					var groups = m.Groups ["value"];
					var values = new string[groups.Captures.Count];
					for (int i = 0; i < values.Length; i++) {
						values [i] = groups.Captures [i].Value;
					}
					value = values;
					return true;
				}
			} else if (type == typeof(double)) {
				double r;
				success = double.TryParse(constant, out r);
				if (success) {
					value = r;
					return true;
				}
			} else if (type == typeof(long)) {
				long r;
				success = long.TryParse(constant, out r);
				if (success) {
					value = r;
					return true;
				}
			} else
				Debugger.Break ();

			value = null;
			return false;
		}

		/// <summary>
		/// Reverses ParseConstant for strings and string arrays by wrapping values in quotes, so
		/// {"a", "b"} becomes '("a", "b")'; every other type uses ToString, which throws on a null
		/// value.
		/// </summary>
		public static string FormatConstant (Type type, object value)
		{
			if (type == typeof(string)) {
				return string.Format ("\"{0}\"", value);
			}
			else if (type == typeof(string[])) {
				var array = (string[])value;
				var values		= new StringBuilder();
				values.Append("(");
				for (int i = 0; i < array.Length; i++) {
					if (i > 0) {
						values.Append (", ");
					}
					values.AppendFormat ("\"{0}\"", array [i]);
				}
				values.Append(")");
				return values.ToString();
			}
			else
				return value.ToString();
		}


		/// <summary>
		/// The most recently appended statement; throws when the list is empty.
		/// </summary>
		protected StatementInfo LastStatement {
			get {
				return statements [statements.Count - 1];
			}
		}

		/// <summary>
		/// Matches '__mixed_t(' followed by two operands of word characters and spaces separated by
		/// a comma, capturing them as op1 and op2.
		/// </summary>
		public const string mixedtRegex = @"\G__mixed_t\(\s*(?<op1>[\s\w]+),\s*(?<op2>[\s\w]+)\)";

		/// <summary>
		/// Classifies the pending statementText, appends one record and starts a fresh builder;
		/// empty text adds nothing. Inside a struct or enum scope the member pattern is tried
		/// first. If it fails, or in any other scope, the declaration patterns are tried in the
		/// order struct, enum, union, extern "C", function, and whatever remains becomes
		/// ExecutableStatement or Unknown. Each record takes lineNumber, statementOffset and
		/// statementLength as they stand at the call.
		/// </summary>
		private void ParseStatement ()
		{
			var text	= statementText.ToString ();
			statementText = new StringBuilder ();

			if (text.Length == 0)
				return;

			// Declarations are recognized only at top level or directly inside a single extern "C"
			// block.
			bool declSpaceScope		= (scope.Count == 0 || scope.Count == 1 && scope.Peek() is Extern_C);
			
			if (scope.Count > 0 && scope.Peek() is StructDefinitionInfo) {
				// Matches one type followed by one or more comma-separated declarators, each with
				// up to three [n] dimensions. The empty alternatives give every declarator exactly
				// one capture in elem_count, dim2 and dim3, so capture i of each group belongs to
				// field i.
				var match = Regex.Match (text, @"\G\s*(?<type_name>(struct\s+)?[\s\w\*\&\<\>]+[^\s,])\s+(?<field_name>[\w\*\&]+)(\[(?<elem_count>[^\]]+)\]|(?<elem_count>))(\[(?<dim2>[^\]]+)\]|(?<dim2>))(\[(?<dim3>[^\]]+)\]|(?<dim3>))(,\s*(?<field_name>[\w\*\&_]+)(\[(?<elem_count>[^\]]+)\]|(?<elem_count>))(\[(?<dim2>[^\]]+)\]|(?<dim2>))(\[(?<dim3>[^\]]+)\]|(?<dim3>)))*");
				if (match.Success) {
					var structInfo			= (StructDefinitionInfo)scope.Peek();
					StructFieldInfo result	= null;

					var f_type			= match.Groups ["type_name"].Value.Trim();

					// For 'int a[4][2], *p;' field a gets type int and elemCount 8, and field p
					// gets type 'int*' and elemCount 1.
					for (int i = 0; i < match.Groups["field_name"].Captures.Count; i++) {
	
						var f_name			= match.Groups ["field_name"].Captures[i].Value.Trim();
						var f_elemcount		= match.Groups ["elem_count"].Captures[i].Value;
						var f_dim2			= match.Groups ["dim2"].Captures[i].Value;
						var f_dim3			= match.Groups ["dim3"].Captures[i].Value;

						var f_type2			= f_type;
						// Stars in the declarator move to the type, so '*p' under 'int' becomes
						// type 'int*' with name 'p'.
						if (f_name.IndexOf ("*") >= 0) {
							int starPos = f_name.LastIndexOf ("*");
							f_type2 += f_name.Substring(0, starPos+1);
							f_name = f_name.Substring (starPos + 1);
						}


						// dim3 is read only when dim2 is present. An empty or unresolved size
						// gives 0, which the Max below raises to 1.
						int f_elemcount_int	= ParseDimension (f_elemcount);
						if (f_dim2.Length > 0)
						{
							int f_dim2_int	= ParseDimension(f_dim2);
							f_elemcount_int *= f_dim2_int;

							if (f_dim3.Length > 0)
							{
								int f_dim3_int	= ParseDimension(f_dim3);
								f_elemcount_int *= f_dim3_int;
							}
						}

						f_elemcount_int			= Math.Max (f_elemcount_int,1);


						StandardizeField(ref f_type2, ref f_name);
						result					= new StructFieldInfo (
							lineNumber,
							statementOffset,
							statementLength,
							text,
							f_type2,
							f_name,
							structInfo);
						result.elemCount		= f_elemcount_int;
						// Every declarator is added to the struct's field list, but only the last
						// record is appended to statements below.
						structInfo.fields.Add (result);
					}
					statements.Add (result);
					return;
				}
			} else if (scope.Count > 0 && scope.Peek() is EnumDefinitionInfo) {
				// Matches comma-separated members, each with an optional decimal value; as with
				// fields, the empty alternative keeps the value captures aligned with member_name.
				var match = Regex.Match (text, @"\G\s*(?<member_name>[\w\*]+)\s*(=\s*(?<value>[\d]+)|(?<value>))(\s*,\s*(?<member_name>[\w\*]+)\s*(=\s*(?<value>[\d]+)|(?<value>)))*");
				if (match.Success) {
					var enumInfo			= (EnumDefinitionInfo)scope.Peek();
					EnumMemberInfo result	= null;

					for (int i = 0; i < match.Groups ["member_name"].Captures.Count; i++) {
						var memberName			= match.Groups ["member_name"].Captures[i].Value.Trim ();
						var memberValue			= match.Groups ["value"].Captures[i].Value.Trim ();

						result					= new EnumMemberInfo(
							lineNumber,
							statementOffset,
							statementLength,
							text,
							memberName,
							enumInfo);
						// Explicit values are used as given. Otherwise a member is one more than
						// the previous member of the same enum, even across statements, and the
						// first member defaults to 0, so 'A = 3, B' then 'C' gives 3, 4, 5.
						// int.Parse throws on a value beyond int range.
						if (memberValue.Length > 0) {
							result.value		= int.Parse (memberValue);
						} else if (enumInfo.members.Count > 0) {
							result.value		= enumInfo.members[enumInfo.members.Count-1].value + 1;
						} else {
							result.value		= 0;
						}
						enumInfo.members.Add (result);
					}
					statements.Add (result);
					return;
				}
			}

			
			

			// Matches 'struct Name' or 'typedef struct Name', optionally with one extra word
			// (which may carry a quoted argument, as in 'X("y")') before the name, and nothing
			// after; the extra word is stored as structClass. Text such as 'struct S s;' fails the
			// end anchor.
			var match2 = Regex.Match (text, @"\G\s*((struct\s+)|(typedef\s+struct\s+))((?<class>\w+(\(""\w+""\))?)\s+)?(?<struct_name>\w+)\s*\Z");
			if (declSpaceScope && match2.Success) {
				var struct_name			= match2.Groups["struct_name"].Value;
				var struct_class		= match2.Groups ["class"].Value;
				statements.Add (new StructDefinitionInfo (
					lineNumber,
					statementOffset,
					statementLength,
					text,
					struct_name,
					struct_class));
				return;
			}
			// Accepts 'enum Name' or 'typedef enum Name' with an optional ': type' suffix, and
			// nothing after.
			var m = Regex.Match (text, @"\G\s*((enum\s+)|(typedef\s+enum\s+))(?<enum_name>\w+)(\s*:[\s\w]+)?\s*\Z");
			if (declSpaceScope && m.Success) {
				var enum_name			= m.Groups["enum_name"].Value;
				statements.Add (new EnumDefinitionInfo (
					lineNumber,
					statementOffset,
					statementLength,
					text,
					enum_name));
				return;
			}


			// Unlike the struct and enum patterns this one has no end anchor; a union becomes a
			// StructDefinitionInfo flagged Union.
			var m3				= Regex.Match (text, @"\G\s*((union\s+)|(typedef\s+union\s+))(?<union_name>\w+)");
			if (declSpaceScope && m3.Success) {
				var union_name			= m3.Groups["union_name"].Value;
				var union				= new StructDefinitionInfo (
					lineNumber,
					statementOffset,
					statementLength,
					text,
					union_name,
					string.Empty);
				union.modifiers		|= StructModifiers.Union;
				statements.Add (union);
				return;
			}

			// Recognized only at the outermost level; the record then serves as a scope in which
			// declarations still count as top-level.
			var extern_C			= Regex.Match (text, @"\G\s*extern\s+""C""\s*$");
			if (scope.Count == 0 && extern_C.Success) {
				var ext_c			= new Extern_C (
					lineNumber,
					statementOffset,
					statementLength,
					text);
				statements.Add (ext_c);
				return;
			}

			if (declSpaceScope) {
				// Matches an optional extern "C", any of static, inline and extern each followed
				// by one space, a return type, a name optionally wrapped in ENTRY( ), and a
				// parenthesized argument list. The greedy arg_list runs to the last ')'. Both
				// prototypes such as 'int f(int a);' and definitions flushed before '{' match.
				var match3 = Regex.Match(text, @"\G\s*(extern\s*""C""\s*)?((?<modifier>(static|inline|extern)) )*(?<ret_type>[\s\w\*]+[^\s])\s+(ENTRY\()?(?<function_name>\w+)(\))?\s*\((?<arg_list>.*)\)", RegexOptions.Singleline);
				if (match3.Success) {
					var function_name	= match3.Groups["function_name"].Value;
					var ret_type		= match3.Groups["ret_type"].Value;
					var arg_list		= match3.Groups["arg_list"].Value.Trim();
					
					if (arg_list == "void") {
						arg_list		= string.Empty;
					}

					// Arguments are split on every comma.
					var args			= arg_list.Split (',');

					var modifiers		= FunctionModifiers.None;
					var modcaptures		= match3.Groups ["modifier"];
					for (int captureid		= 0; captureid < modcaptures.Captures.Count; captureid++) {
						var modifier		= modcaptures.Captures[captureid].Value;
						switch (modifier) {
						case "static":
							modifiers   |=  FunctionModifiers.Static;
							break;
						case "inline":
							modifiers   |=  FunctionModifiers.Inline;
							break;
						case "extern":
							modifiers   |=  FunctionModifiers.Extern;
							break;
						default:
							break;
						}
					}

					char[] delim		= new char[] {'*', '&'};

					var arginfos		= new ArgumentInfo[args.Length];
					for (int argid = 0; argid < args.Length; argid++) {
						match3				= Regex.Match(args[argid], @"\G\s*(?<type_name>(struct\s+)?[\s\w\*\&\<\>]+[^\s,])\s+(?<field_name>[\w\*\&]+)(\[(?<elem_count>[^\]]+)\]|(?<elem_count>))(\[(?<dim2>[^\]]+)\]|(?<dim2>))(\[(?<dim3>[^\]]+)\]|(?<dim3>))(,\s*(?<field_name>[\w\*\&_]+)(\[(?<elem_count>[^\]]+)\]|(?<elem_count>))(\[(?<dim2>[^\]]+)\]|(?<dim2>))(\[(?<dim3>[^\]]+)\]|(?<dim3>)))*");
						if (match3.Success) {
							var f_type			= match3.Groups["type_name"].Value.Trim();
							var f_name			= match3.Groups["field_name"].Value.Trim();

							// Any '*' or '&' in the name moves to the type, so 'int &x' becomes
							// type 'int&' with name 'x'.
							if (f_name.IndexOfAny(delim) >= 0)
							{
								int lst			= f_name.LastIndexOfAny(delim);
								f_type			+= f_name.Substring(0, lst+1);
								f_name			= f_name.Substring(lst+1);
							}

							int f_elemcount;
							// Only a plain integer size is read here; named or computed sizes fall
							// back to 1, unlike struct fields.
							if (!int.TryParse(match3.Groups["elem_count"].Value, out f_elemcount)) {
								f_elemcount			= 1;
							}

							StandardizeField(ref f_type, ref f_name);

							arginfos[argid]		= new ArgumentInfo(f_name, f_type, f_elemcount);
						} else {
							// An argument the pattern cannot read is kept as 'unknown' with an
							// empty type, so the array indices still match the split pieces.
							arginfos[argid]		= new ArgumentInfo("unknown", string.Empty, 1);
						}
					}

					var func		= new FunctionDefinitionInfo(
						lineNumber,
						statementOffset,
						statementLength,
						text,
						function_name,
						ret_type,
						modifiers,
						arginfos);


					statements.Add (func);
					return;
				}
			}

			// Stack.ToArray lists the top first, so the last element is the outermost scope;
			// executable statements are recorded only when parseExecutableStatements is set and
			// that outermost scope is a function definition.
			if (scope.Count > 0 && parseExecutableStatements && scope.ToArray()[scope.Count-1].type == StatementTypes.FunctionDefinition) {
				statements.Add (
					new StatementInfo (
						StatementTypes.ExecutableStatement,
						lineNumber,
						statementOffset,
						statementLength,
						text));
			} else {
				statements.Add (
					new StatementInfo (
						StatementTypes.Unknown,
						lineNumber,
						statementOffset,
						statementLength,
						text));
			}
		}

		/// <summary>
		/// Resolves an array size in this order: a decimal literal, then a #define whose value is a
		/// decimal literal, then CoreLibrary.eval with ToInt. With '#define N 16', 'N' gives 16. An
		/// empty string or any failure gives 0. Negative literal or defined sizes throw
		/// ParserException.
		/// </summary>
		private int ParseDimension (string strElemCount)
		{
			string derefstr;
			int dim = 0;
			if (strElemCount != string.Empty) {
				bool isSet				= false;
				if (int.TryParse (strElemCount, out dim)) {
					if (dim < 0) {
						throw new ParserException(lineNumber, "Array has negative dimension!!");
					}
					isSet				= true;
				}
				else if (defines.TryGetValue (strElemCount, out derefstr) && int.TryParse(derefstr, out dim))
				{
					if (dim < 0) {
						throw new ParserException(lineNumber, "Array has negative dimension!!");
					}
					isSet				= true;
				}

				if (!isSet) {
					// Exceptions from eval are swallowed, leaving dim at 0.
					try {
						var result			= Quasar.Computations.CoreLibrary.eval (strElemCount);
						dim					= result.ToInt ();
						isSet				= true;
					} catch (Exception) {}
				}
			}
			return dim;
		}

		/// <summary>
		/// Moves every leading '*' from the name to the type, so ('int', '**pp') becomes ('int**',
		/// 'pp').
		/// </summary>
		private static void StandardizeField (ref string typeName, ref string fieldName)
		{
			while (fieldName.StartsWith("*"))
			{
				typeName				= typeName + "*";
				fieldName				= fieldName.Substring(1);
			}
		}

		/// <summary>
		/// The compiler removes calls to this method unless DEBUG is defined.
		/// </summary>
		[Conditional("DEBUG")]
		public void Print ()
		{
			foreach (StatementInfo s in statements) {
			}
		}
	}
}
