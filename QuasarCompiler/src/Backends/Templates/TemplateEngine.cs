/*
 * Holds named text templates, read from a stream or registered as callbacks, and writes their
 * expanded text to an IndentedWriter. Load reads blocks between "@function" and "@end" lines into
 * TextTemplate objects, parsing each header as a function declaration to get its name and
 * arguments. Process looks up a template, binds its arguments over a copy of Settings, and expands
 * ${...} placeholders. A placeholder is replaced by a bound value, handled as an if/else/endif
 * directive, or expanded as a nested template call. ProcessToString swaps the writer for the
 * duration of one call and returns the captured text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.Templates
{
	public class TemplateEngine
	{
		protected Dictionary<string, Template> templates = new Dictionary<string, Template>();
		protected Dictionary<string, string> settings = new Dictionary<string, string>();

		protected Template defaultTemplate;
	
		/// <summary>
		/// Matches "${name}" or "${name(args)}"; the args group cannot contain ')', so nested calls
		/// cannot appear inside arguments.
		/// </summary>
		protected Regex regex = new Regex(@"\$\{(?<name>[\w\d\.]+)(\((?<args>[^\)]*)\))?\}", RegexOptions.Compiled);
		protected IndentedWriter outputWriter;

		public TemplateEngine(StreamReader inputStream, IndentedWriter outputWriter)
		{
			this.Load(inputStream);
			this.outputWriter = outputWriter;
		}

		public IndentedWriter OutputWriter
		{ get { return outputWriter; } }

		public Dictionary<string, string> Settings
		{ get { return settings; } }

		private void Load(StreamReader inputStream)
		{
			Regex specialRegex = new Regex(@"^@\w+");
			var curTemplate = new TextTemplate();
			var templateText = new StringBuilder();

			while (!inputStream.EndOfStream)
			{
				string line = inputStream.ReadLine();
				if (line.StartsWith("@"))
				{
					Match specialMatch = specialRegex.Match(line);
					if (specialMatch.Success)
					{
						string remainingLine = line.Substring(specialMatch.Length).Trim();
						var flatExpr = ExpressionCompiler.CompileExpression(remainingLine);
						switch(specialMatch.Value)
						{
						case "@function":
							// Argument types are resolved through TypeResolver, so any type name
							// in a template header is accepted.
							var funcDescr = ExpressionCompiler.ParseFunctionDeclaration(flatExpr,
									"template", TypeResolver, null, true);
							curTemplate = new TextTemplate() { name = funcDescr.name, inArgs = funcDescr.inArgs, outArgs = funcDescr.outArgs };
							templateText = new StringBuilder();
						break;
						case "@end":
							// finish the template
							curTemplate.text = templateText.ToString();
							// A single-line body such as "foo\n" holds one '\n', so it becomes
							// "foo" and can be substituted inline; longer bodies keep their
							// trailing newline.
							if(curTemplate.text.Count(c => c == '\n') <= 2)
								// trim tabs, spaces, newlines & carriage returns from the end of the template, but ONLY if the template fits one line (possibly with the carriage return)
								curTemplate.text = curTemplate.text.TrimEnd('\r', '\n', '\t', ' ');
							AddTemplate(curTemplate);
							curTemplate = null;
						break;
						}
					}
				}
				else
				{
					// Leading tabs and spaces are dropped from each body line, and every line is
					// closed with '\n'.
					templateText.Append(line.TrimStart('\t', ' '));
					templateText.Append('\n');
				}
			}
		}

		private static QTypeInfo TypeResolver(string typeName, TypeResolverFlags flags, out bool isLocal)
		{
			// Each type name becomes the instance type of a "template" object and is reported as
			// local, so lookup never fails here.
			isLocal = true;
			return new TypedObjectInfo("template", typeName).GetInstanceType();
		}

		private void AddTemplate(Template t)
		{
			// Registering a name again replaces the earlier template.
			templates[t.name] = t;
		}

		public void Add(string name, int numArgs, CallbackTemplateDelegate templateDel)
		{
			AddTemplate(new CallbackTemplate(name, numArgs, templateDel));
		}

		public void Add(string name, int numArgs, CallbackTemplateDelegate2 templateDel)
		{
			// Wraps the void callback so that it writes nothing into the template text.
			AddTemplate(new CallbackTemplate(name, numArgs, (n, a) => { templateDel(n, a); return string.Empty; }));
		}

		public void SetDefault(CallbackTemplateDelegate templateDel)
		{
			// Used for any name missing from templates; Process skips the argument-count check for
			// it.
			defaultTemplate = new CallbackTemplate("@default", 0, templateDel);
		}

		public void Process(string name, params string[] args)
		{
			Template t;
			if (!templates.TryGetValue(name, out t))
			{
				if(defaultTemplate == null)
					throw new ArgumentException(string.Format("Template is not defined: `{0}`!", name));
				t = defaultTemplate;
			}
			else if (t.inArgs.Length != args.Length)
				throw new ArgumentException(string.Format("Invalid number of arguments for template `{0}` (expected: {1}, got: {2})!",
					name, t.inArgs.Length, args.Length));

			string text = t.GetText(name, args);

			// Arguments are added to a copy so that the shared settings stay unchanged; Add throws
			// if an argument name equals a settings key.
			var dict = Utils.DeepCopy(settings);
			args.ForEach( (value, index) => { if (index < t.inArgs.Length) dict.Add(t.inArgs[index].name, value); });

			MatchCollection matches = regex.Matches(text);
			int nextCopyStart = 0;

			bool emit = true;
			var emitStack = new Stack<bool>();

			foreach(Match match in matches.OfType<Match>())
			{
				// Literal text is written only when the current branch and every enclosing branch
				// emit.
				if(emit && emitStack.All(e => e == true))
				{
					outputWriter.Write(text.Substring(nextCopyStart, match.Index - nextCopyStart));
				}

				string paramName = match.Groups["name"].Value;
				string paramArgs = match.Groups["args"].Value;

				switch(paramName)
				{
				case "if":
					emitStack.Push(emit);
					string value;
					// The condition must name a bound value that parses as a boolean: "True" or
					// "true" enables output, while "yes" or a missing name disables it.
					emit = (dict.TryGetValue(paramArgs, out value) && bool.TryParse(value, out bool isTrue)) && isTrue;
					nextCopyStart = match.Index + match.Length;
					// Whitespace after a directive is skipped, so an "${if(x)}" line leaves no
					// blank line behind.
					SkipWhiteSpace(text, ref nextCopyStart);
					continue;

				case "else":
					emit = !emit;
					nextCopyStart = match.Index + match.Length;
					SkipWhiteSpace(text, ref nextCopyStart);
					continue;

				case "endif":
					// Restores the emit state saved by the matching if.
					emit = emitStack.Pop();
					nextCopyStart = match.Index + match.Length;
					SkipWhiteSpace(text, ref nextCopyStart);
					continue;
				}

				if(dict.TryGetValue(paramName, out string paramValue))
				{
					if(emit && emitStack.All(e => e == true))
						outputWriter.Write(paramValue);
					nextCopyStart = match.Index + match.Length;
				}
				else
				{
					// "${foo(a, b)}" calls Process("foo", "a", "b"); the arguments are passed as
					// literal text and are not looked up in dict.
					string[] argv = !string.IsNullOrEmpty(paramArgs) ?
										CoreUtils.Map(paramArgs.Split(','), a => a.Trim()) : new string[0];

					if(emit && emitStack.All(e => e == true))
						this.Process(paramName, argv);
					nextCopyStart = match.Index + match.Length;
				}
			}

			// Copies the text after the last match, or the whole text when there were no matches.
			outputWriter.Write(text.Substring(nextCopyStart, text.Length - nextCopyStart));
		}

		private static bool IsTrue(bool arg)
		{
			bool expectedVal = true;
			return arg == expectedVal;
		}

		/// <summary>
		/// Advances offset past whitespace, stopping at the end of the text.
		/// </summary>
		private static void SkipWhiteSpace(string text, ref int offset)
		{
			while(offset < text.Length && char.IsWhiteSpace(text[offset]))
				offset++;
		}

		public string ProcessToString(string name, params string[] args)
		{
			var oldWriter = this.outputWriter;
			var sb = new StringBuilder();
			try
			{
				// The temporary writer starts at indent level 0; the finally block restores the
				// caller's writer even if expansion throws.
				outputWriter = new IndentedWriter(new StringWriter(sb), 0);
				Process(name, args);
			}
			finally
			{
				this.outputWriter = oldWriter;
			}
			// Carriage returns are removed so the returned text uses '\n' line endings only.
			return sb.ToString().Replace("\r", string.Empty);
		}

		public IEnumerable<Template> Templates
		{ get { return this.templates.Values; } }

		public abstract class Template
		{
			public string name;
			public ArgumentDecl[] inArgs;
			public ArgumentDecl[] outArgs;

			/// <summary>
			/// Builds a call expression named after the template, with one variable reference per
			/// input argument.
			/// </summary>
			public ExpressionTreeNode SearchExpression
			{
				get { return ExpressionTreeNodeUtils.MakeFunctionExpr(this.name, QTypeInfo.Unspecified,
						CoreUtils.Map(inArgs, (ArgumentDecl arg) => ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type))); }
			}
	
			public abstract string GetText(string name, params string[] args);
		}

		public class TextTemplate : Template
		{
			public string text;
			public override string GetText(string name, params string[] args)
			{
				return text;
			}
		}

		public class CallbackTemplate : Template
		{
			protected CallbackTemplateDelegate templateDel;

			public CallbackTemplate(string name, int numArgs, CallbackTemplateDelegate templateDel)
			{
				this.name = name;
				this.templateDel = templateDel;
				if (numArgs == 0)
					this.inArgs = new ArgumentDecl[0];
				else
					this.inArgs = Enumerable.Range(0, numArgs)
						.Select(index => new ArgumentDecl("arg" + index, QTypeInfo.Unspecified)).ToArray();
				this.outArgs = new[] { new ArgumentDecl("out", QTypeInfo.Unspecified) };
			}

			public override string GetText(string name, params string[] args)
			{
				return templateDel.Invoke(name, args);
			}
		}

		public delegate string CallbackTemplateDelegate(string functionName, string[] args);
		public delegate void CallbackTemplateDelegate2(string functionName, string[] args);
	}
}
