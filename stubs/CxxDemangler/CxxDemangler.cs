// Stands in for the CxxDemangler library: CxxDemangler.Demangle turns an Itanium C++ ABI mangled name
// (what nvcc, clang and gcc give kernels) into readable C++, e.g. _ZN6quasar6kernelIfEEvPT_i into
// "void quasar::kernel<float>(float*, int)". Covered: nested and std names, substitutions, template
// arguments and parameters, literals, builtin, pointer, reference, cv-qualified, array and function types,
// operators, constructors and destructors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CxxDemangler
{
	/// <summary>Demangles Itanium C++ ABI names.</summary>
	public static class CxxDemangler
	{
		/// <summary>
		/// Demangles a name. With full, the result is the qualified name with the parameter list (and the
		/// return type of function templates), as c++filt prints it; with decodeParams only, the unqualified
		/// name with the parameter list; with neither, the unqualified name. A name that is not mangled, or
		/// that cannot be read, is returned as it is.
		/// </summary>
		public static string Demangle(string name, bool full = false, bool decodeParams = false)
		{
			if (string.IsNullOrEmpty(name) || !name.StartsWith("_Z"))
				return name;
			try
			{
				var parser = new Parser(name);
				var result = parser.ParseMangledName();
				if (full)
					return result.ToString(true, true);
				return result.ToString(false, decodeParams);
			}
			catch (FormatException)
			{
				return name;
			}
			catch (ArgumentOutOfRangeException)
			{
				return name;
			}
			catch (IndexOutOfRangeException)
			{
				return name;
			}
		}

		/// <summary>A demangled function or data name.</summary>
		sealed class Encoding
		{
			public string Scope = string.Empty;     // "a::b::" before the last name
			public string Name;                     // the last name, with its template arguments
			public string ReturnType;               // function templates only
			public List<string> Parameters;         // null for data names
			public string Qualifiers = string.Empty; // " const" of const member functions
			public string Suffix = string.Empty;     // " [clone .cold]" ...

			public string ToString(bool qualified, bool parameters)
			{
				var sb = new StringBuilder();
				if (qualified && ReturnType != null)
					sb.Append(ReturnType).Append(' ');
				if (qualified)
					sb.Append(Scope);
				sb.Append(Name);
				if (parameters && Parameters != null)
					sb.Append('(').Append(string.Join(", ", Parameters)).Append(')').Append(Qualifiers);
				if (qualified)
					sb.Append(Suffix);
				return sb.ToString();
			}

			public override string ToString() { return ToString(true, true); }
		}

		sealed class Parser
		{
			static readonly Dictionary<char, string> builtins = new Dictionary<char, string>
			{
				{ 'v', "void" }, { 'w', "wchar_t" }, { 'b', "bool" }, { 'c', "char" }, { 'a', "signed char" },
				{ 'h', "unsigned char" }, { 's', "short" }, { 't', "unsigned short" }, { 'i', "int" }, { 'j', "unsigned int" },
				{ 'l', "long" }, { 'm', "unsigned long" }, { 'x', "long long" }, { 'y', "unsigned long long" },
				{ 'n', "__int128" }, { 'o', "unsigned __int128" }, { 'f', "float" }, { 'd', "double" },
				{ 'e', "long double" }, { 'g', "__float128" }, { 'z', "..." }
			};

			static readonly Dictionary<char, string> builtinsD = new Dictionary<char, string>
			{
				{ 'n', "decltype(nullptr)" }, { 'h', "half" }, { 's', "char16_t" }, { 'i', "char32_t" }, { 'u', "char8_t" },
				{ 'a', "auto" }, { 'c', "decltype(auto)" }, { 'f', "decimal32" }, { 'd', "decimal64" }, { 'e', "decimal128" }
			};

			static readonly Dictionary<string, string> operators = new Dictionary<string, string>
			{
				{ "nw", "new" }, { "na", "new[]" }, { "dl", "delete" }, { "da", "delete[]" }, { "ps", "+" }, { "ng", "-" },
				{ "ad", "&" }, { "de", "*" }, { "co", "~" }, { "pl", "+" }, { "mi", "-" }, { "ml", "*" }, { "dv", "/" },
				{ "rm", "%" }, { "an", "&" }, { "or", "|" }, { "eo", "^" }, { "aS", "=" }, { "pL", "+=" }, { "mI", "-=" },
				{ "mL", "*=" }, { "dV", "/=" }, { "rM", "%=" }, { "aN", "&=" }, { "oR", "|=" }, { "eO", "^=" }, { "ls", "<<" },
				{ "rs", ">>" }, { "lS", "<<=" }, { "rS", ">>=" }, { "eq", "==" }, { "ne", "!=" }, { "lt", "<" }, { "gt", ">" },
				{ "le", "<=" }, { "ge", ">=" }, { "nt", "!" }, { "aa", "&&" }, { "oo", "||" }, { "pp", "++" }, { "mm", "--" },
				{ "cm", "," }, { "pm", "->*" }, { "pt", "->" }, { "cl", "()" }, { "ix", "[]" }, { "qu", "?" }
			};

			static readonly Dictionary<char, string> stdAbbreviations = new Dictionary<char, string>
			{
				{ 't', "std" }, { 'a', "std::allocator" }, { 'b', "std::basic_string" },
				{ 's', "std::string" }, { 'i', "std::istream" }, { 'o', "std::ostream" }, { 'd', "std::iostream" }
			};

			readonly string s;
			int p;
			readonly List<string> substitutions = new List<string>();
			List<string> templateArgs = new List<string>();

			public Parser(string s) { this.s = s; }

			char Peek(int offset = 0) { return p + offset < s.Length ? s[p + offset] : '\0'; }

			void Expect(char c)
			{
				if (Peek() != c)
					throw new FormatException();
				p++;
			}

			bool AtEnd { get { return p >= s.Length || s[p] == '.'; } }

			public Encoding ParseMangledName()
			{
				p = 2;
				var e = ParseEncoding();
				if (p < s.Length && s[p] == '.')
					e.Suffix = " [clone " + s.Substring(p) + "]";
				else if (p != s.Length)
					throw new FormatException();
				return e;
			}

			Encoding ParseEncoding()
			{
				var e = new Encoding();
				bool isTemplate;
				ParseName(e, out isTemplate);
				if (AtEnd || Peek() == 'E')
					return e;
				if (isTemplate)
					e.ReturnType = ParseType();
				e.Parameters = new List<string>();
				while (!AtEnd && Peek() != 'E')
					e.Parameters.Add(ParseType());
				if (e.Parameters.Count == 1 && e.Parameters[0] == "void")
					e.Parameters.Clear();
				return e;
			}

			long ParseNumber()
			{
				bool negative = Peek() == 'n';
				if (negative)
					p++;
				int start = p;
				while (char.IsDigit(Peek()))
					p++;
				if (start == p)
					throw new FormatException();
				long n = long.Parse(s.Substring(start, p - start));
				return negative ? -n : n;
			}

			string ParseSourceName()
			{
				int length = (int)ParseNumber();
				string id = s.Substring(p, length);
				p += length;
				return id.StartsWith("_GLOBAL__N") ? "(anonymous namespace)" : id;
			}

			// <unqualified-name>: source name, operator, constructor or destructor (lastName is the class).
			string ParseUnqualifiedName(string lastName)
			{
				char c = Peek();
				if (char.IsDigit(c))
					return ParseSourceName();
				if (c == 'C' && char.IsDigit(Peek(1)))
				{
					p += 2;
					return lastName;
				}
				if (c == 'D' && char.IsDigit(Peek(1)))
				{
					p += 2;
					return "~" + lastName;
				}
				if (c == 'c' && Peek(1) == 'v')
				{
					p += 2;
					return "operator " + ParseType();
				}
				if (c == 'l' && Peek(1) == 'i')
				{
					p += 2;
					return "operator\"\" " + ParseSourceName();
				}
				string op;
				if (p + 2 <= s.Length && operators.TryGetValue(s.Substring(p, 2), out op))
				{
					p += 2;
					return "operator" + (char.IsLetter(op[0]) ? " " : string.Empty) + op;
				}
				throw new FormatException();
			}

			static string LastName(string name)
			{
				int lt = name.IndexOf('<');
				string bare = lt < 0 ? name : name.Substring(0, lt);
				int colon = bare.LastIndexOf("::", StringComparison.Ordinal);
				return colon < 0 ? bare : bare.Substring(colon + 2);
			}

			// Splits a name into scope and last name and sets them on e.
			static void SetName(Encoding e, List<string> parts)
			{
				e.Name = parts[parts.Count - 1];
				e.Scope = parts.Count > 1 ? string.Join("::", parts.Take(parts.Count - 1)) + "::" : string.Empty;
			}

			void ParseName(Encoding e, out bool isTemplate)
			{
				isTemplate = false;
				var parts = new List<string>();
				char c = Peek();
				if (c == 'N')
				{
					p++;
					var quals = ParseCvQualifiers();
					if (Peek() == 'R' || Peek() == 'O')
						quals += Peek() == 'R' ? " &" : " &&";
					if (Peek() == 'R' || Peek() == 'O')
						p++;
					e.Qualifiers = quals;
					string prefix = null;
					while (Peek() != 'E')
					{
						char d = Peek();
						bool wasSubstitution = d == 'S';
						isTemplate = false;
						if (d == 'S')
						{
							prefix = ParseSubstitution();
							parts = new List<string> { prefix };
						}
						else if (d == 'I')
						{
							var args = ParseTemplateArgs();
							templateArgs = args;
							parts[parts.Count - 1] += TemplateArgsText(args);
							prefix += TemplateArgsText(args);
							isTemplate = true;
						}
						else if (d == 'T')
						{
							prefix = ParseTemplateParam();
							parts = new List<string> { prefix };
						}
						else
						{
							string name = ParseUnqualifiedName(prefix == null ? string.Empty : LastName(prefix));
							parts.Add(name);
							prefix = prefix == null ? name : prefix + "::" + name;
						}
						if (!wasSubstitution && Peek() != 'E')
							substitutions.Add(prefix);
					}
					p++;
				}
				else if (c == 'Z')
				{
					p++;
					var outer = ParseEncoding();
					Expect('E');
					string entity;
					if (Peek() == 's')
					{
						p++;
						entity = "string literal";
					}
					else
					{
						var inner = new Encoding();
						ParseName(inner, out isTemplate);
						entity = inner.Scope + inner.Name;
					}
					if (Peek() == '_')
					{
						p++;
						ParseNumber();
					}
					parts.Add(outer.ToString(true, true));
					parts.Add(entity);
				}
				else
				{
					string name;
					bool isStdName = c == 'S' && Peek(1) == 't';
					if (isStdName)
					{
						p += 2;
						name = "std::" + ParseUnqualifiedName(string.Empty);
					}
					else if (c == 'S')
						name = ParseSubstitution();
					else
						name = ParseUnqualifiedName(string.Empty);
					if (Peek() == 'I')
					{
						if (c != 'S' || isStdName)
							substitutions.Add(name);
						var args = ParseTemplateArgs();
						templateArgs = args;
						name += TemplateArgsText(args);
						isTemplate = true;
					}
					parts.Add(name);
				}
				SetName(e, parts);
			}

			string ParseCvQualifiers()
			{
				string q = string.Empty;
				while (true)
				{
					char c = Peek();
					if (c == 'r') q = " restrict" + q;
					else if (c == 'V') q = " volatile" + q;
					else if (c == 'K') q = " const" + q;
					else return q;
					p++;
				}
			}

			string ParseSubstitution()
			{
				Expect('S');
				char c = Peek();
				string abbreviation;
				if (stdAbbreviations.TryGetValue(c, out abbreviation))
				{
					p++;
					if (c == 't')
						return "std::" + ParseUnqualifiedName(string.Empty);
					return abbreviation;
				}
				int index = 0;
				if (c != '_')
				{
					int start = p;
					while (Peek() != '_')
						p++;
					string seq = s.Substring(start, p - start);
					foreach (char d in seq)
						index = index * 36 + (char.IsDigit(d) ? d - '0' : d - 'A' + 10);
					index++;
				}
				Expect('_');
				return substitutions[index];
			}

			string ParseTemplateParam()
			{
				Expect('T');
				int index = 0;
				if (Peek() != '_')
					index = (int)ParseNumber() + 1;
				Expect('_');
				return index < templateArgs.Count ? templateArgs[index] : "T" + index;
			}

			static string TemplateArgsText(List<string> args)
			{
				string text = "<" + string.Join(", ", args);
				return text + (text.EndsWith(">") ? " >" : ">");
			}

			List<string> ParseTemplateArgs()
			{
				Expect('I');
				var args = new List<string>();
				while (Peek() != 'E')
					args.Add(ParseTemplateArg());
				p++;
				return args;
			}

			string ParseTemplateArg()
			{
				char c = Peek();
				if (c == 'L')
					return ParseLiteral();
				if (c == 'J')
				{
					p++;
					var pack = new List<string>();
					while (Peek() != 'E')
						pack.Add(ParseTemplateArg());
					p++;
					return string.Join(", ", pack);
				}
				if (c == 'X')
					throw new FormatException();
				return ParseType();
			}

			string ParseLiteral()
			{
				Expect('L');
				string text;
				if (Peek() == '_' && Peek(1) == 'Z')
				{
					p += 2;
					text = ParseEncoding().ToString(true, false);
				}
				else
				{
					string type = ParseType();
					int start = p;
					while (Peek() != 'E')
						p++;
					string value = s.Substring(start, p - start).Replace('n', '-');
					if (type == "bool")
						text = value == "0" ? "false" : "true";
					else if (type == "int")
						text = value;
					else if (type == "unsigned int")
						text = value + "u";
					else if (type == "long")
						text = value + "l";
					else if (type == "unsigned long")
						text = value + "ul";
					else
						text = "(" + type + ")" + value;
				}
				Expect('E');
				return text;
			}

			string ParseType()
			{
				char c = Peek();
				string builtin;
				if (builtins.TryGetValue(c, out builtin))
				{
					p++;
					return builtin;
				}
				string type;
				switch (c)
				{
					case 'D':
						if (builtinsD.TryGetValue(Peek(1), out builtin))
						{
							p += 2;
							return builtin;
						}
						if (Peek(1) == 'v')
						{
							p += 2;
							long n = ParseNumber();
							Expect('_');
							type = ParseType() + " __vector(" + n + ")";
							break;
						}
						if (Peek(1) == 'p')
						{
							// A pack expansion: the pack's arguments are already written out, comma separated.
							p += 2;
							type = ParseType();
							break;
						}
						throw new FormatException();
					case 'r':
					case 'V':
					case 'K':
						string quals = ParseCvQualifiers();
						type = ParseType() + quals;
						break;
					case 'P':
						p++;
						type = Peek() == 'F' ? ParseFunctionType("(*)") : ParseType() + "*";
						break;
					case 'R':
						p++;
						type = Peek() == 'F' ? ParseFunctionType("(&)") : ParseType() + "&";
						break;
					case 'O':
						p++;
						type = ParseType() + "&&";
						break;
					case 'F':
						type = ParseFunctionType(string.Empty);
						break;
					case 'A':
						p++;
						string size = string.Empty;
						if (Peek() != '_')
							size = ParseNumber().ToString();
						Expect('_');
						type = ParseType() + " [" + size + "]";
						break;
					case 'M':
						p++;
						string cls = ParseType();
						type = ParseType() + " " + cls + "::*";
						break;
					case 'T':
						type = ParseTemplateParam();
						if (Peek() == 'I')
						{
							substitutions.Add(type);
							type += TemplateArgsText(ParseTemplateArgs());
						}
						break;
					case 'S':
						bool isStdName = Peek(1) == 't';
						type = ParseSubstitution();
						if (Peek() == 'I')
						{
							if (isStdName)
								substitutions.Add(type);
							type += TemplateArgsText(ParseTemplateArgs());
						}
						else if (!isStdName)
							return type;
						break;
					case 'u':
						p++;
						type = ParseSourceName();
						break;
					default:
						var e = new Encoding();
						bool isTemplate;
						var saved = templateArgs;
						ParseName(e, out isTemplate);
						templateArgs = saved;
						type = e.Scope + e.Name;
						break;
				}
				substitutions.Add(type);
				return type;
			}

			// F [Y] <return type> <parameter types> [R|O] E, written "ret (*)(params)" under a pointer.
			string ParseFunctionType(string declarator)
			{
				Expect('F');
				if (Peek() == 'Y')
					p++;
				string ret = ParseType();
				var parameters = new List<string>();
				while (Peek() != 'E')
				{
					if ((Peek() == 'R' || Peek() == 'O') && Peek(1) == 'E')
					{
						p++;
						continue;
					}
					parameters.Add(ParseType());
				}
				p++;
				if (parameters.Count == 1 && parameters[0] == "void")
					parameters.Clear();
				string function = ret + " " + (declarator.Length > 0 ? declarator : string.Empty) + "(" + string.Join(", ", parameters) + ")";
				if (declarator.Length > 0)
					substitutions.Add(ret + " (" + string.Join(", ", parameters) + ")");
				return function;
			}
		}
	}
}
