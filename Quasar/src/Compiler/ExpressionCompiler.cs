/*
 * Turns parsed postfix symbol sequences into the compiler's declaration objects: function, lambda,
 * type, macro and reduction descriptors, argument declarations and module import records. The
 * CompileExpression overloads run PostFixExpressionParser on a source line, and the Parse* methods
 * then read either the flat symbol array or an ExpressionTree built from it. Argument and type
 * text is resolved through a caller-supplied TypeResolverDelegate, which several methods wrap in a
 * local resolver so that names declared in the construct itself (lambda arguments, generic type
 * parameters, reduction variables) resolve to TypeParameter objects before falling back to the
 * outer resolver. Malformed input is reported by throwing ApplicationException or
 * InvalidOperationException rather than by returning a status, except for
 * ParseFunctionClosureArgs, whose bool result tells whether a closure was set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quasar;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler
{
	public static class ExpressionCompiler
	{
		#region Fields & Constants
		public const string ReturnValuePlaceholder = "_";
		public const string RuntimeObjectName = "$rt";

		/// <summary>
		/// Operator spellings known to the compiler; unary forms are stored through unary(), so
		/// unary minus becomes "`-´" and cannot collide with the binary "-" entry.
		/// </summary>
		public static readonly string[] operatorList = new string[]{		"+", "-", "*", "/", "\\", "^", ".*", "./", ".^",
																			"xor", "||", "&&", "__", "^^",
																			"<", "<=", ">", ">=", "==", "!=", "=",
																			unary('-'), unary('!'),
																			"..", "../..", unary("..."),
																			"->", "->|",
																			"+=", "-=", "*=", "/=", "\\=", "^=", ".*=", "./=", ".^=", "~=", "|=", "&=", "__=", "^^=",
																			"?", unary('|'),
																			":=",
																			"|>", "<|", "?<", ">?",
																			"where",  "mod", "shl", "shr",
																			"<--", "<-", 
		 																	};
		/// <summary>
		/// Parallel to keywordHasArgument: both arrays hold 23 entries, and the entry at index k
		/// there describes the keyword at index k here (for example "end." at index 6 maps to No),
		/// so adding a keyword means inserting into both at the same position.
		/// </summary>
		public static readonly string[] keywordList = new string[]{ "import", "print", "using", "locate", "def", "type", "end.", "return", "throw", "catch", "function", 
			"syncthreads", "error", "switch", "reduction", "operator", "symbolic", "stop", "nop", "break", "continue", "macro", "memfence"};

		public static readonly KeywordHasArgument[] keywordHasArgument = new KeywordHasArgument[]{KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.No, KeywordHasArgument.No,
																	KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Optionally, KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Always, KeywordHasArgument.Always,
																	KeywordHasArgument.Always, KeywordHasArgument.No, KeywordHasArgument.No, KeywordHasArgument.No, KeywordHasArgument.No, KeywordHasArgument.Always, KeywordHasArgument.Optionally};

		/// <summary>
		/// Matches a bare word optionally followed by a bracketed, comma separated word list, such
		/// as "vec" or "Base[T, U]"; text with spaces between words, such as "mutable class", or
		/// with any other operator fails the match.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex ClassInheritanceRegex = new System.Text.RegularExpressions.Regex(@"^\w+\s*(\[\s*\w+\s*(,\s*\w+\s*)*\])?\s*$");

		/// <summary>
		/// Finds ${NAME} placeholders, with the name made of word characters and dots, in import
		/// paths; GetModuleImportInfo replaces each match or throws on unknown names.
		/// </summary>
		private static System.Text.RegularExpressions.Regex importReplacementRegex = new System.Text.RegularExpressions.Regex(@"\$\{(?<name>[\w\d\.]+)\}", System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Bit flags combined by callers of GetModuleImportInfo and tested with HasFlag.
		/// </summary>
		[Flags]
		public enum ModuleImportParseFlags : int
		{
			None = 0,
			ResolveModule = 1,
			ThrowExceptionIfNotFound = 2,
			ResolveModuleIfLibrary = 4,
		}

		#endregion

		#region Functions
		/// <summary>
		/// Wraps an operator character in a backtick and an acute accent to form the spelling of
		/// its unary variant in operatorList.
		/// </summary>
		private static string unary(char c)
		{
			return new string(new char[]{'`', c, '´'});
		}

		private static string unary(string c)
		{
			return "`" + c + "´";
		}
		#endregion

		#region Public Interface
		/**
		 *	Compare if word is any of the strings given and return the index or -1
		 */
		public static int FindString(string word, params string[] choices)
		{
			if (word == null)
				return -1;

			for (int i=0; i<choices.Length; i++) {
				if (word.Equals(choices[i]))
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Passes the line straight to the parser's constructor with no separate Parse call, and
		/// wraps the parser's symbol list as an array.
		/// </summary>
		public static PostFixExpression CompileExpression(string line)
		{
			PostFixExpressionParser ppe = new PostFixExpressionParser(line);
			return new PostFixExpression(ppe.symbols.ToArray());
		}

		public static PostFixExpression CompileExpression(string line, SymbolCache symbolCache, bool acceptInternalVars)
		{
			// acceptInternalVars is set in the initializer so it is already in effect when Parse
			// runs on the next line.
			PostFixExpressionParser ppe = new PostFixExpressionParser(symbolCache) { acceptInternalVars = acceptInternalVars };
			ppe.Parse(line);
			return new PostFixExpression(ppe.symbols.ToArray());
		}

		public static PostFixExpression CompileExpression(string line, bool acceptInternalVars)
		{
			PostFixExpressionParser ppe = new PostFixExpressionParser() { acceptInternalVars = acceptInternalVars };
			ppe.Parse(line);
			return new PostFixExpression(ppe.symbols.ToArray());
		}

		/// <summary>
		/// Builds a host, kernel or device FunctionDescriptor for the lambda whose start symbol
		/// sits at index i; arguments occupy the symbols between i and the end marker, the body is
		/// copied out as its own PostFixExpression, and if the lambda is assigned to a variable the
		/// function takes that variable's name and, for a typed declaration, its declared function
		/// type.
		/// </summary>
		public static FunctionDescriptor ParseLambdaExpression(PostFixExpression expression, string module_name,
			int i, TypeResolverDelegate typeResolver, TypeCache typeCache)
		{
			var inArgs = new List<ArgumentDecl>();
			// Lambda argument names resolve as type parameters, so an argument can be used as the
			// type of a later argument; an argument whose own type is still void is retyped to
			// TypeInfo on first such use.
			TypeResolverDelegate localTypeResolver = (string typeName, TypeResolverFlags flags, out bool isLocal) => {

				ArgumentDecl arg = inArgs.FirstOrDefault(a => a.name == typeName);
				if (arg != null)
				{
					isLocal = true;

					if (arg.type.typeSpec == QValue.Types.QVT_VOID)
						arg.type = QTypeInfo.TypeInfo;

					return new TypeParameter(arg.name);
				}

				return typeResolver(typeName, flags, out isLocal);
			};

			FunctionDescriptor fd = new FunctionDescriptor();
			Symbol s;
			int end_i, expIn, argEndIndex;
			// Yields end_i (index just past the argument symbols), fd.end_marker (end of the body)
			// and argEndIndex (the argument count checked after the loop).
			PostFixExpressionParser.ExtractLambdaExpressionEndMarker(expression, i, out end_i, out fd.end_marker, out argEndIndex);
			fd.functionType = FunctionTypes.HostFunction;
			fd.declaring_module = module_name;
			for (int k = end_i, l = i + 1; l < k; l++)
			{
				s = expression.symbols[l];
				// A function symbol directly before end_i carries the lambda modifier, read below
				// through refSymbol, not an argument.
				if (s.type == SymbolTypes.Function && l == k - 1)
					continue;
				if (s.IsOperator(OperatorTypes.OP_SPREAD)) 
				{
					// The spread operator only counts when it is the last argument symbol, or last
					// before the modifier; a spread elsewhere is silently passed over.
					if (l == k - 1 || (l == k - 2 && expression.symbols[l + 1].type == SymbolTypes.Function))
						fd.flags |= FunctionFlags.VariadicArguments;
				}
				else
				{
					ArgumentDecl ad;
					if (TryParseArgumentDeclaration(s, localTypeResolver, typeCache, out ad, false))
						inArgs.Add(ad);
					else
						throw new ApplicationException("Syntax error in function declaration");
				}
			}

			// Every argument symbol must have produced one declaration, so the count has to equal
			// argEndIndex from the end-marker scan.
			if (inArgs.Count != argEndIndex)
				throw new ApplicationException("Syntax error in lamda expression declaration");

			fd.refSymbol = expression.symbols[end_i - 1];
			// Only __kernel__ and __device__ are accepted as modifiers; both switch the function
			// type and clear the name, since a lambda is anonymous unless named by an assignment.
			fd.name = fd.refSymbol.type == SymbolTypes.Function ? (string)fd.refSymbol.value : string.Empty;
			switch (fd.name)
			{
				case "__kernel__":
					fd.functionType = FunctionTypes.KernelFunction;
					fd.name = string.Empty;
					break;
				case "__device__":
					fd.functionType = FunctionTypes.DeviceFunction;
					fd.name = string.Empty;
					break;
				case "":
					break;
				default:
					throw new ApplicationException(string.Format("Unknown modifier for lambda expression: '{0}'!", fd.name));
			}
			fd.inArgs = inArgs.ToArray(); 
			// Starts with a single untyped output named "_out"; a typed variable declaration
			// further down may replace it.
			fd.outArgs = new[] { new ArgumentDecl() { name = "_out" } };
			fd.typeArgs = new TypeParameter[0];
			fd.expression = new PostFixExpression(expression.symbols.Subarray(end_i, fd.end_marker - end_i));
			fd.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(fd, true);
			fd.closureVars = new TypedObjectInfo() {module_name = module_name};

			// Detects the form "name = (args) -> body" or "name : type = ...": the symbol before
			// the lambda is the target and an assignment follows the end marker.
			if (i > 0 && fd.end_marker + 1 < expression.symbols.Length && expression.symbols[fd.end_marker + 1].IsOperator(OperatorTypes.OP_ASSIGN))
			{
				Symbol varDecl = expression.symbols[i - 1];
				switch (varDecl.type)
				{
					case SymbolTypes.Variable:
						fd.name = (string)expression.symbols[i - 1].value;
						break;
					case SymbolTypes.VariableDecl:
						VariableDeclaration vd = (VariableDeclaration)varDecl.value;
						fd.name = vd.variableName;

						// Parsed with the outer-plus-argument resolver, so the declared type may
						// name lambda arguments; anything that is not a function type leaves the
						// inferred descriptor unchanged.
						FunctionTypeInfo qti = QTypeInfo.Parse(vd.typeString, localTypeResolver, typeCache, true, false) as FunctionTypeInfo;
						if (qti != null)
						{
							// A declared type with several outputs, such as two, replaces "_out"
							// by out0 and out1 of unspecified type, but only when the inferred
							// single output is void.
							if (qti.outArgTypes.Length > 1 && fd.typeInfo.outArgTypes[0].typeSpec == QValue.Types.QVT_VOID)
							{
								fd.outArgs = CoreUtils.Map(qti.outArgTypes, (QTypeInfo t, int index) => {
										return new ArgumentDecl("out" + index, QTypeInfo.Unspecified);
									});

								fd.typeInfo.outArgTypes = Enumerable.Repeat(QTypeInfo.Unspecified, qti.outArgTypes.Length).ToArray();
							}

							// Only full compliance is accepted; afterwards the declared in and out
							// types overwrite the argument types one by one and the declared type
							// becomes the function's type info.
							if (fd.typeInfo.SpecificationMatches(qti) != TypeComparisonResult.Comply)
								throw new ApplicationException(string.Format("Type of lambda expression '{0}' does not match its specification '{1}'!", qti, fd.typeInfo));

							for (int u = 0; u < fd.inArgs.Length; u++)
								fd.inArgs[u].type = qti.inArgTypes[u];

							for (int u = 0; u < fd.outArgs.Length; u++)
								fd.outArgs[u].type = qti.outArgTypes[u];

							if ((qti.functionFlags & FunctionTypeFlags.VariadicArguments) > 0)
								fd.flags |= FunctionFlags.VariadicArguments;

							fd.typeInfo = qti;
						}
						break;
				}
			}
			
			return fd;
		}


		/// <summary>
		/// Accepts either a single variable declaration "Name : spec" or the generic form whose
		/// symbols are the type parameters, then a named indexer whose argument count equals that
		/// number of parameters, then the type check; e.g. [T, U, Pair(2 args), TypeCheck] has
		/// length 4 and num_args 2.
		/// </summary>
		public static TypeDescriptor ParseTypeDescriptor(PostFixExpression expression, TypeResolverDelegate typeResolver, TypeCache typeCache)
		{
			string typeName, name;
			TypeParameter[] typeParams = null;
			if (expression.symbols.Length == 1 && expression.symbols[0].type == SymbolTypes.VariableDecl)
			{
				VariableDeclaration vd = (VariableDeclaration)expression.symbols[0].value;
				name = vd.variableName;
				typeName = vd.typeString;
			}
			else if (expression.symbols.Last().type == SymbolTypes.TypeCheck
			    && expression.symbols[expression.symbols.Length - 2].type == SymbolTypes.ArrayIndexer
			    && expression.symbols[expression.symbols.Length - 2].num_args == expression.symbols.Length - 2)
			{
				typeName = ((TypeCheck)expression.symbols.Last().value).typeString;
				name = (string)expression.symbols[expression.symbols.Length - 2].value;					

				typeParams = new TypeParameter[expression.symbols.Length - 2];
				for (int i = 0; i < typeParams.Length; i++) 
				{
					// Each generic parameter must be a plain variable name, so a typed or
					// composite parameter throws.
					if (expression.symbols[i].type != SymbolTypes.Variable)
						throw new System.InvalidOperationException("Invalid type declaration!");
					typeParams[i] = new TypeParameter((string)expression.symbols[i].value);
				}
			}
			else
				throw new System.InvalidOperationException("Invalid type declaration!");
			
			bool isMutable = false, isAlias = true, isEnum = false, isDynamic = false;
			string parentClass = null;
			// The four keyword specs set the kind flags; any other spec is kept as a possible
			// parent class and the descriptor starts out as an alias.
			switch (typeName)
			{
				case "class":
					isAlias = false;
					break;
				case "mutable class":
					isMutable = true;
					isAlias = false;
					break;
				case "dynamic class":
					isMutable = true;
					isAlias = false;
					isDynamic = true;
					break;
				case "enum":
					isEnum = true;
					isAlias = false;
					break;
				default:
					parentClass = typeName;
					break;
			}

			// Specs failing the regex, including "mutable class" and "dynamic class" because of
			// the inner space, return here as alias-named descriptors carrying all kind flags.
			if (!ClassInheritanceRegex.IsMatch(typeName)) //if type name definition contains expression, then we have to construct new typespec
				return new TypeDescriptor(name) { aliasName = typeName, isMutable = isMutable, genericTypeParams = typeParams, isAlias = isAlias, isDynamic = isDynamic, isEnum = isEnum };
			
			// Only simple names reach the type resolver; a resolved object or void type means
			// inheritance or a new class, and in that branch only name, parent, mutability and
			// type parameters are set.
			QValue.Types ts = QTypeInfo.Parse(typeName, typeResolver, typeCache, false, false).typeSpec;
			if (ts == QValue.Types.QVT_TYPEDOBJECT || ts == QValue.Types.QVT_VOID)
				return new TypeDescriptor(name) { parentClassName = parentClass, isMutable = isMutable, genericTypeParams = typeParams }; //this handles class inheritance as well
			return new TypeDescriptor(name) { aliasName = typeName, isMutable = isMutable, genericTypeParams = typeParams, isAlias = isAlias, isDynamic = isDynamic, isEnum = isEnum };
		}

		/// <summary>
		/// Derives the function's type signature from its argument declarations, reusing each
		/// declaration's type object.
		/// </summary>
		public static FunctionTypeInfo FunctionTypeInfoFromDescriptor(FunctionDescriptor fd, bool filterSpecialKernelArgs = true)
		{
			// For kernels with filtering on, arguments that KernelFunctionDefs marks as special
			// are left out of the signature, and the variadic flag is not carried over.
			if (fd.functionType == FunctionTypes.KernelFunction && filterSpecialKernelArgs) 
			{
				return new FunctionTypeInfo()
					{
						inArgTypes = Array.ConvertAll(fd.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray(), TypeInfoFromArgDecl),
						outArgTypes = Array.ConvertAll(fd.outArgs, TypeInfoFromArgDecl),
						functionType = fd.functionType,
						typeParameters = fd.typeArgs,
						functionFlags = 0
					};
			}

			return new FunctionTypeInfo()  
				{
					inArgTypes = Array.ConvertAll(fd.inArgs, TypeInfoFromArgDecl),
					outArgTypes = Array.ConvertAll(fd.outArgs, TypeInfoFromArgDecl),
					functionType = fd.functionType,
					typeParameters = fd.typeArgs,
					functionFlags = (fd.flags & FunctionFlags.VariadicArguments) > 0 ? FunctionTypeFlags.VariadicArguments : 0
				};
			
		}

		public static QTypeInfo TypeInfoFromValue(QValue value)
		{
			QTypeInfo ret;
			// A value that already holds a QTypeInfo is its own type; the switch below only
			// applies otherwise.
			QTypeInfo qti = value.value as QTypeInfo;
			if (qti != null)
			{
				ret = qti;
			}
			else
			{
				switch (value.type)
				{
					case QValue.Types.QVT_LAMBDAEXPRESSION:
					case QValue.Types.QVT_FUNCTION:
						{
							FunctionDescriptor fd = (FunctionDescriptor)value.value;
							
							ret = fd.typeInfo;
							break;
						}
					case QValue.Types.QVT_VOID:
						ret = QTypeInfo.Unspecified;
						break;
					case QValue.Types.QVT_MULTIVAR_REF:
					case QValue.Types.QVT_VARIADIC_VALS:
						// A multi-variable reference becomes a fixed 1-by-n cell type whose
						// element types come from recursing on each reference; three references
						// give dimensions {1, 3}.
						ret = FixedCellTypeInfo.Create(1, new [] { 1, ((QMultiVarRef)value.value).refs.Length }, CoreUtils.Map(((QMultiVarRef)value.value).refs, TypeInfoFromValue), true);
						break;
					default:
						ret = new QTypeInfo(value.type);
						break;
				}
			}

			return ret;
		}

		internal static QValue ValueFromTypeInfo(QTypeInfo typeInfo)
		{
			return new QValue(typeInfo.typeSpec, typeInfo);
		}
			
		#endregion

		#region Static Methods
		private static QTypeInfo TypeInfoFromArgDecl(ArgumentDecl decl)
		{
			return decl.type;
		}

		/// <summary>
		/// Returns false for any symbol that is neither a plain nor a typed variable, leaving decl
		/// as a fresh empty declaration; only typed variables get a typeId.
		/// </summary>
		private static bool TryParseArgumentDeclaration(Symbol symbol, TypeResolverDelegate typeResolver, TypeCache typeCache, out ArgumentDecl decl, bool enableVec1Types = false)
		{
			decl = new ArgumentDecl();
			switch (symbol.type)
			{
				case SymbolTypes.Variable:
					decl.name = (string)symbol.value;
					decl.type = new QTypeInfo();
					break;
				case SymbolTypes.VariableDecl:
					VariableDeclaration vd = (VariableDeclaration)symbol.value;
					decl.name = vd.variableName;
					// Leading underscores are dropped from the type text before parsing, so
					// "__vec" is parsed as "vec".
					decl.type = QTypeInfo.Parse(vd.typeString.TrimStart('_'), typeResolver, typeCache, true, enableVec1Types);
					decl.typeId = GetTypeId(decl.type);
					break;
				default:
					return false;
			}

			return true;
		}

		/// <summary>
		/// Maps a static type to a kernel type id; when throwEx is false, unsupported specs fall
		/// back to void instead of throwing.
		/// </summary>
		public static KTypeId GetTypeId(QTypeInfo typeInfo, bool throwEx = true)
		{
			switch (typeInfo.typeSpec)
			{
				case QValue.Types.QVT_VOID: return KTypeId.@void;
				case QValue.Types.QVT_SCALAR:
					return typeInfo.flags.HasFlag(QTypeInfo.Flags.Integer) ? KTypeId.iscalar : KTypeId.scalar;
				case QValue.Types.QVT_COMPLEXSCALAR: 
					return KTypeId.cscalar;
				case QValue.Types.QVT_MATRIX:
					{
						// Matrices with an inferable element count of at most 64 use the small
						// fixed-size ids; a 4-by-4 matrix has 16 elements and gives vecX, or ivecX
						// if it or its first type parameter is integer.
						int? numel = typeInfo.InferMatrixSize()?.Prod();

						if (numel.HasValue && numel.Value <= 64)
							return typeInfo.flags.HasFlag(QTypeInfo.Flags.Integer) || (typeInfo.typeParameters.Length != 0 && typeInfo.typeParameters[0].flags.HasFlag(QTypeInfo.Flags.Integer)) ? KTypeId.ivecX : KTypeId.vecX;
						// Otherwise the id follows the maximum dimension count: 1 vector, 2
						// matrix, 3 cube, more an n-dimensional cube.
						if (typeInfo.max_dims == 1)
							return KTypeId.vec;
						if (typeInfo.max_dims == 2)
							return KTypeId.mat;
						if (typeInfo.max_dims == 3)
							return KTypeId.cube;
						return KTypeId.ncube;
					}
				case QValue.Types.QVT_COMPLEXMATRIX: 
					{
						int? numel = typeInfo.InferMatrixSize()?.Prod();

						if (numel.HasValue && numel.Value <= 64)
							return KTypeId.cvecX;

						if (typeInfo.max_dims == 1)
							return KTypeId.cvec;
						if (typeInfo.max_dims == 2)
							return KTypeId.cmat;
						if (typeInfo.max_dims == 3)
							return KTypeId.ccube;
						return KTypeId.cncube;
					}
				// Cell matrices share the real matrix ids by dimension count and have no
				// fixed-size case.
				case QValue.Types.QVT_CELLMATRIX:
					if (typeInfo.max_dims == 1)
						return KTypeId.vec;
					if (typeInfo.max_dims == 2)
						return KTypeId.mat;
					if (typeInfo.max_dims == 3)
						return KTypeId.cube;
					return KTypeId.ncube;
				case QValue.Types.QVT_UNTYPEDOBJECT: 
					return KTypeId.@object;
				case QValue.Types.QVT_LAMBDAEXPRESSION: 
					return KTypeId.lambda_expression;
				case QValue.Types.QVT_TYPEDOBJECT: 
					return KTypeId.typed_object;
				case QValue.Types.QVT_TYPEINFO: 
					return KTypeId.type_info;
				case QValue.Types.QVT_STRING: 
					return KTypeId.@string;
				default:
					if (throwEx)
						throw new NotSupportedException(string.Format("Unsupported type: '{0}'!", typeInfo));
					else
						return KTypeId.@void;
			}
		}

		/// <summary>
		/// Throwing wrapper over TryParseArgumentDeclaration with vector-1 types disabled.
		/// </summary>
		public static ArgumentDecl ParseArgumentDeclaration(Symbol symbol, TypeResolverDelegate typeResolver, TypeCache typeCache)
		{
			ArgumentDecl decl;
			if (TryParseArgumentDeclaration(symbol, typeResolver, typeCache, out decl))
				return decl;
			else
				throw new ApplicationException("Syntax error in argument declaration!");			
		}

		#region new QuasarCompiler related methods

		/// <summary>
		/// True only for an indexer with a non-empty name; unnamed indexers are bracket lists.
		/// </summary>
		private static bool IsArrayIndexer(Symbol symbol) { return symbol.type == SymbolTypes.ArrayIndexer && !string.IsNullOrEmpty((string)symbol.value); }

		/// <summary>
		/// Parses "[outs] = [modifier] name[TypeParams](ins) [keywords]" into a descriptor:
		/// trailing keywords are stripped into flags, the rest is built into an expression tree,
		/// and outputs, inputs and type parameters are read from the tree's assignment node.
		/// </summary>
		public static FunctionDescriptor ParseFunctionDeclaration(PostFixExpression expr, string module_name,
			TypeResolverDelegate typeResolver, TypeCache typeCache, bool filterSpecialKernelArgs = true)
		{
			// A trailing empty function symbol is dropped so the assignment operator ends up last.
			if (expr.symbols.Last().type == SymbolTypes.Function && (string)expr.symbols.Last().value == string.Empty)
				expr = new PostFixExpression(expr.symbols.Subarray(0, expr.symbols.Length - 1));

			if (expr.symbols.Last().type != SymbolTypes.Operator || (OperatorTypes)expr.symbols.Last().value != OperatorTypes.OP_ASSIGN)
				throw new ApplicationException("Wrong function declaration (assignment is missing, incorrectly placed or did you forget to add output parameters '[] = '?)");

			FunctionDescriptor fd = new FunctionDescriptor();

			int j = 0;
			string param;
			// Walks backwards from just before the final assignment over plain variables, treating
			// each as a keyword modifier; e.g. "... concealed static =" sets Concealed and
			// NoGeneralization with j = 2.
			for (int i = expr.symbols.Length - 2; i > 0 && expr.symbols[i].type == SymbolTypes.Variable; i--)
			{
				param = (string)expr.symbols[i].value;
				switch (param)
				{
					case "concealed":
						fd.flags |= FunctionFlags.Concealed;
						break;
					case "builtin":
						break;
					case "static":
						fd.flags |= FunctionFlags.NoGeneralization;
						break;
					default:
						throw new ApplicationException(string.Format("Unknown function modifier: '{0}'!", param));
				}

				//prepare for multi output arguments
				if (i > 0 && expr.symbols[i - 1].type == SymbolTypes.Function && IsArrayIndexer(expr.symbols[i - 2 - expr.symbols[i - 1].num_args]))
					expr.symbols[i - 1] = new Symbol(SymbolTypes.ArrayIndexer, null, expr.symbols[i - 1].num_args);

				j++; //skip concealed symbol supposed to be at the end of the function declaration
			}
			// Removes the j keyword symbols that sat before the assignment while keeping the
			// assignment as the last symbol.
			if (j > 0)
				expr = new PostFixExpression(Utils.Subarray(expr.symbols, 0, expr.symbols.Length - 1 - j).Append(expr.symbols.Last()));

			ExpressionTreeNode tree = ExpressionTree.Build(expr, null, null, typeCache);
			// The root is either the assignment itself or a two-argument function node, the latter
			// being a modifier applied around the declaration.
			if (tree.symbol.IsOperator(OperatorTypes.OP_ASSIGN) || (tree.symbol.type == SymbolTypes.Function && tree.symbol.num_args == 2))
			{
				ExpressionTreeNode outParam = tree.children[0], callExpr = tree.children[1];
				if (tree.symbol.type == SymbolTypes.Function)
				{
					// The modifier node's first child must be a variable naming __kernel__ or
					// __device__; its second child is the real call expression.
					if (callExpr.children[0].symbol.type != SymbolTypes.Variable)
						goto throw_syntax_error;

					string name = (string)callExpr.children[0].symbol.value;
					switch (name)
					{
						case "__kernel__":
							fd.functionType = FunctionTypes.KernelFunction;
							break;
						case "__device__":
							fd.functionType = FunctionTypes.DeviceFunction;
							break;
						default:
							throw new System.ArgumentException(string.Format("Unsupported function modifier: '{0}'!", name));
					}
					callExpr = callExpr.children[1];
				}
				else //assume host function
					fd.functionType = FunctionTypes.HostFunction;


				if (callExpr.symbol.type == SymbolTypes.Function || callExpr.symbol.type == SymbolTypes.Function2ndLevelEval)
				{
					// A second-level evaluation marks a generic declaration "name[T, U](...)",
					// whose first child is the named indexer carrying the type parameters.
					bool useTypeParams = callExpr.symbol.type == SymbolTypes.Function2ndLevelEval;
					fd.typeArgs = new TypeParameter[0];
					if (useTypeParams) 
					{
						ExpressionTreeNode ti=callExpr.children[0];
						if (ti.symbol.type != SymbolTypes.ArrayIndexer)
							goto throw_syntax_error;
						
						fd.name = (string)ti.symbol.value;
						fd.refSymbol = ti.symbol;

						TypeResolverDelegate resolver = typeResolver;
						// The wrapper reads fd.typeArgs when invoked, so it sees the empty array
						// while the type parameters themselves are parsed and the full list for
						// the inputs and outputs parsed afterwards; each hit marks the parameter
						// as used.
						typeResolver = (string typename, TypeResolverFlags flags, out bool isLocal) => {
							QTypeInfo qti;
							qti = fd.typeArgs.FirstOrDefault(t => t.name == typename); 
							if (qti != null)
							{
								isLocal = true; 
								qti.flags |= QTypeInfo.Flags.TypeParameterUsed; 
								return qti;
							}

							return resolver(typename, flags, out isLocal);
						};

						fd.typeArgs = Array.ConvertAll(ti.children, arg => {
							ArgumentDecl ad;
							// The return value is ignored here, so a parameter symbol that is not
							// a variable yields an empty declaration.
							TryParseArgumentDeclaration(arg.symbol, typeResolver, typeCache, out ad);
							return TypeParameter.New(ad);
						});

						if (fd.typeArgs.Length > 0)
							fd.flags |= FunctionFlags.GenericFunction;
					}
					else
					{
						fd.name = (string)callExpr.symbol.value;
						fd.refSymbol = callExpr.symbol;
					}

					fd.declaring_module = module_name;

					fd.closureVars = new TypedObjectInfo() { module_name = fd.declaring_module };

					//outParam can be:
					//	 - variable/vardecl ->	means one out parameter
					//	 - specific indexer ->	takes the name (returning variables) and arguments (passed to the return variable)
					//							&	= reference sign is translated to an indexer
					//	 - "[a, b, ...]" ->		equals multiple returns

					if (outParam.symbol.type == SymbolTypes.Variable || outParam.symbol.type == SymbolTypes.VariableDecl)
					{
						fd.outArgs = new ArgumentDecl[1];
						// Output declarations are parsed with vector-1 types enabled, unlike the
						// inputs.
						if (!TryParseArgumentDeclaration(outParam.symbol, typeResolver, typeCache, out fd.outArgs[0], true))
							goto throw_syntax_error;
					}
					else if (outParam.symbol.type == SymbolTypes.Referencer || outParam.symbol.type == SymbolTypes.ArrayIndexer)
					{
						// Only an unnamed bracket list or reference is accepted as a list of
						// outputs; a named indexer is a syntax error.
						if (string.IsNullOrEmpty((string)outParam.symbol.value))
						{
							fd.outArgs = new ArgumentDecl[outParam.children.Length];
							for (int i = 0; i < outParam.children.Length; i++)
								if (!TryParseArgumentDeclaration(outParam.children[i].symbol, typeResolver, typeCache, out fd.outArgs[i], true))
									throw new ApplicationException(string.Format("Syntax error in function declaration (expression '{0}')", outParam.children[i].ToString()));
						}
						else
							goto throw_syntax_error;
					}
					else
						goto throw_syntax_error;

					// In the generic form, child 0 is the type-parameter indexer, so input
					// arguments start at child 1.
					int offset = useTypeParams ? 1 : 0;
					fd.inArgs = new ArgumentDecl[callExpr.symbol.num_args];
					for (int i = 0; i < fd.inArgs.Length; i++) 
					{
						ExpressionTreeNode inParam = callExpr.children[i+offset];
						ArgumentDecl arg;
						switch (inParam.symbol.type)
						{
							case SymbolTypes.Variable:
							case SymbolTypes.VariableDecl:
								if (TryParseArgumentDeclaration(inParam.symbol, typeResolver, typeCache, out arg))
								{
									fd.inArgs[i] = arg;
									continue;
								}
								break;
							case SymbolTypes.Operator:
								if (inParam.symbol.IsOperator(OperatorTypes.OP_SPREAD))
								{
									// A spread is only valid on the last input; elsewhere it falls
									// through to the syntax error thrown after the switch.
									if (i != fd.inArgs.Length - 1)
										break;

									if (TryParseArgumentDeclaration(inParam.children[0].symbol, typeResolver, typeCache, out arg))
									{
										fd.inArgs[i] = arg;
										fd.flags |= FunctionFlags.VariadicArguments;
										continue;
									}
								}
								else if (inParam.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
								{
									if (TryParseArgumentDeclaration(inParam.children[0].symbol, typeResolver, typeCache, out arg))
									{
										ExpressionTreeNode child = inParam.children[1];
										// "x = expr" gives an optional input whose default
										// expression is kept from the right-hand subtree.
										arg.defaultValue = (PostFixExpression)child;
										fd.inArgs[i] = arg;
										continue;
									}
								}
								break;
						}
						throw new ApplicationException(string.Format("Syntax error in function declaration (expression '{0}')", inParam.ToString()));
					}

					// Rejects name clashes between each input and the outputs, the type
					// parameters, or another input; reference comparison keeps an input from
					// matching itself.
					foreach (var a in fd.inArgs)
					{
						string name = a.name;
						if (fd.outArgs.Any(s => s.name == name))
							throw new ApplicationException(string.Format("Output argument '{0}' is already specified as an input argument!", name));
						if (fd.typeArgs.Any(s => s.name == name))
							throw new ApplicationException(string.Format("Type argument '{0}' is already specified as an input argument!", name));

						if (fd.inArgs.Any(s => (object)s != (object)a && s.name == name))
							throw new ApplicationException(string.Format("Input argument '{0}' is already specified!", name));
					}

					fd.typeInfo = FunctionTypeInfoFromDescriptor(fd, filterSpecialKernelArgs);
					return fd;
				}
			}
			
		throw_syntax_error: 
			throw new ApplicationException("Syntax error in function declaration");
		}

		/// <summary>
		/// Returns false without touching the descriptor when the instruction has no closure data
		/// and force is not set; otherwise it rebuilds closureVars and returns true, even when the
		/// closure list is empty.
		/// </summary>
		public static bool ParseFunctionClosureArgs(FunctionDescriptor fd, Instruction ins, string closureName, TypeResolverDelegate typeResolver, TypeCache typeCache, bool force = false)
		{
			if (ins.data == null && !force) //default is empty closure
				return false;

			fd.closureVars = new TypedObjectInfo(fd.declaring_module, closureName);
			if (fd.functionType == FunctionTypes.KernelFunction)
			{
				// always add the output variables as closure vars
				foreach (var o in fd.outArgs)
					fd.closureVars.fields[o.name] = new TypedFieldInfo(o.name, o.type, TypedFieldFlags.WriteAccessed);
			}
			else if (fd.functionType == FunctionTypes.HostFunction)
			{
				// a host function's outputs are closure fields by reference (as the compiler adds
				// them); being known values, the written closure leaves them out
				foreach (var o in fd.outArgs)
					fd.closureVars.fields[o.name] = new TypedFieldInfo(o.name, o.type, TypedFieldFlags.VariableLengthArray);
			}

			// With force set the data may be null, leaving only the output fields added above.
			PostFixExpression @closure = (PostFixExpression)ins.data;
			if (closure == null) //empty closure
				return true;

			foreach (var s in closure.symbols) 
			{
				TypedFieldInfo tfi;
				switch (s.type) {
					case SymbolTypes.Variable:
						tfi = new TypedFieldInfo((string)s.value, QTypeInfo.Unspecified);
						break;
					case SymbolTypes.VariableDecl:
						VariableDeclaration vd = (VariableDeclaration)s.value;
						QTypeInfo qti = QTypeInfo.Parse(vd.typeString, typeResolver, typeCache, true, false);
						tfi = new TypedFieldInfo(vd.variableName, qti);
						break;
					default: 
						throw new System.InvalidOperationException();
				}

				TypedFieldInfo found;
				// A listed name that is already a field, such as an output, keeps its entry and
				// gains read and write access; new names are added as fields.
				if (fd.closureVars.fields.TryGetValue(tfi.name, out found))
					found.flags |= TypedFieldFlags.ReadAccessed | TypedFieldFlags.WriteAccessed;
				else
					fd.closureVars.AddField(tfi);
			}

			return true;
		}

		//only prepares node for matching and property access
		public static void ParseReductionExpression(ExpressionTreeNode node, out ExpressionTreeNode parameters,
			out ExpressionTreeNode searchExpr, out ExpressionTreeNode replacementExpr, out ExpressionTreeNode whereClause,
			TypeResolverDelegate typeResolver, TypeCache typeCache)
		{
			parameters = null;
			// innermost call to 'parameters'
			if (node.symbol.type == SymbolTypes.Function && node.symbol.num_args == 2 && string.IsNullOrEmpty((string)node.symbol.value))
			{
				parameters = node.children[0];
				node = node.children[1];
			}

			var hasWhereClause = node.symbol.IsOperator(OperatorTypes.OP_WHERE);
			var lambdaNode = hasWhereClause ? node.children[0] : node;

			if (!lambdaNode.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
				throw new ApplicationException("Syntax error in reduction definition! Did you forget or misspell '->'?");

			// The last child of the lambda node is a pair holding the search pattern and the
			// replacement.
			searchExpr = lambdaNode.children.Last().children[0];
			replacementExpr = lambdaNode.children.Last().children[1];
			whereClause = hasWhereClause ? node.children[1] : null;

			// Pattern variables in declaration order; the replacement later shares this same
			// dictionary.
			var vars = new OrderedDictionary<string, QTypeInfo>();
			searchExpr.parent = null;
			searchExpr.variables = vars;
			searchExpr.flags = ExpressionTreeNode.Flags.User; // mark tree that we can throw exceptions
		
			// Pattern variable names resolve as type parameters, so a later variable's type may
			// refer to an earlier variable.
			TypeResolverDelegate localTypeResolver = (string typeName, TypeResolverFlags flags, out bool isLocal) => {
				QTypeInfo qti;
				if (vars.TryGetValue(typeName, out qti)) 
				{
					isLocal = true; 
					return new TypeParameter(typeName);
				}

				return typeResolver(typeName, flags, out isLocal);
			};

			// Variable declarations sit at children 1 through j; j excludes the final pair and
			// also a function-typed second-to-last child, so with 5 children and a function at
			// index 3, j is 2.
			for (int i = 0, j = lambdaNode.children.Length >= 3 && lambdaNode.children[lambdaNode.children.Length - 2].symbol.type == SymbolTypes.Function ? 
			                            lambdaNode.children.Length - 3 :
			                            lambdaNode.children.Length - 2; i < j; i++) 
			{
				// A spread marks the pattern as variadic and flags the most recently declared
				// variable, so it cannot come first.
				if (lambdaNode.children[1 + i].symbol.IsOperator(OperatorTypes.OP_SPREAD)) {
					if (vars.Count == 0)
						throw new ApplicationException("Syntax error in reduction definition!");
					searchExpr.flags |= ExpressionTreeNode.Flags.IsVariadic;
					vars.Last().Value.flags |= QTypeInfo.Flags.Variadic;
				} else {
					ArgumentDecl decl = ParseArgumentDeclaration(lambdaNode.children[1+i].symbol, localTypeResolver, typeCache);
					if (!vars.ContainsKey(decl.name))
						vars.Add(decl.name, decl.type);
					else
						throw new ApplicationException(string.Format("Reduction: variable '{0}' is defined twice!", decl.name));
				}
			}

			// process types to find out what type variables (e.g. :integer or :complexscalar) or function variables (e.g. :1->1) have
			ExpressionTree.AddTypeSpec(searchExpr, searchExpr); // parameters are added to searchExpr
			ExpressionTree.AddTypeSpec(replacementExpr, searchExpr);
			if (whereClause != null)
				ExpressionTree.AddTypeSpec(whereClause, searchExpr);

			replacementExpr.parent = null;
			replacementExpr.variables = searchExpr.variables;
		}

		//will throw exceptions when invalid modulename, isNativeModule == true if '.32' or '.64' is contained in name
		public static ModuleImportInfo GetModuleImportInfo(string moduleFileName, ICompiledProgram containingProgram, 
			ModuleImportParseFlags flags)
		{
			ModuleImportInfo r = new ModuleImportInfo();
			bool isNativeBinary = false;
			
			// A ".32.dll" or ".64.dll" suffix marks a native library even without placeholders.
			if (moduleFileName.EndsWith(".32.dll") || moduleFileName.EndsWith(".64.dll")) // native libraries have .32 or .64 in their name 
			{
				isNativeBinary = true;
				r.moduleName = Path.GetFileName(moduleFileName).RemoveFileExtension();
			} else {
				r.moduleName = Path.GetFileNameWithoutExtension(moduleFileName);
			}

			// Placeholders also mark the module as native; any ${...} other than the three handled
			// ones throws.
			moduleFileName = importReplacementRegex.Replace(moduleFileName, (System.Text.RegularExpressions.Match match) => {
				switch (match.Value)
				{
					case "${BITNESS}":
						isNativeBinary = true;
						return (IntPtr.Size * 8).ToString();
					case "${ARCH}":
						isNativeBinary = true;
						// On ARM the architecture includes the pointer width, e.g. "ARM64";
						// elsewhere only "32" or "64".
						if (RuntimeSystem.IsARM())
							return "ARM" + (IntPtr.Size * 8).ToString();
						else
							return IntPtr.Size == 4 ? "32" : "64";
					case "${NATIVEEXT}": 
						isNativeBinary = true;
						// Windows maps to "dll", Unix to "so", and any other platform to "dylib".
						return RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows ? "dll" : RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix ? "so" : "dylib";
				}
				
				throw new ApplicationException(string.Format("Invalid parameter in import statement: '{0}'!", match.Value));
			});
		

			// An extension not listed leaves the module type at its default value.
			switch (Path.GetExtension(moduleFileName).ToLower()) // parse file extension
			{
				case ".q":
					r.type = ModuleTypes.SourceCodeModule;
					break;
				case ".c": case ".cpp": // cpp modules are stored as code
					r.type = ModuleTypes.CppSourceCodeModule;
					break;
				case ".cu": case ".cxx":
					r.type = ModuleTypes.CudaSourceCodeModule;
					break;
				case ".dll":
					if (isNativeBinary)
					{
						// remove architecture information if not already done by RuntimeSystem
						if (r.moduleName.EndsWith(".32") || r.moduleName.EndsWith(".64"))
							r.moduleName = r.moduleName.Substring(0, r.moduleName.Length - 3); // len(".32")==len(".64")
						r.type = ModuleTypes.NativeLibrary;
					} else
						r.type = ModuleTypes.ManagedLibrary;
					break;
				case ".so":
				case ".dylib":
					// remove architecture information if not already done by RuntimeSystem
					if (r.moduleName.EndsWith(".32") || r.moduleName.EndsWith(".64"))
						r.moduleName = r.moduleName.Substring(0, r.moduleName.Length - 3);
					r.type = ModuleTypes.NativeLibrary;
					break;
				case ".qlib":
				case ".exe":
					r.type = ModuleTypes.ManagedLibrary;
					break;
				case ".py":
					r.type = ModuleTypes.PythonModule;
					break;
			}
			
			// resolve native or local compiled modules
			if ((flags.HasFlag(ModuleImportParseFlags.ResolveModule) && r.type != ModuleTypes.NativeLibrary) || 
			    (flags.HasFlag(ModuleImportParseFlags.ResolveModuleIfLibrary) && r.type == ModuleTypes.ManagedLibrary))
				moduleFileName = RuntimeSystem.ResolveModule(containingProgram, moduleFileName, flags.HasFlag(ModuleImportParseFlags.ThrowExceptionIfNotFound)) ?? moduleFileName;
			
			r.moduleFileName = moduleFileName;
			
			return r;
		}

		public static ModuleImportInfo GetModuleImportInfo(string moduleName)
		{
			return GetModuleImportInfo(moduleName, null, ModuleImportParseFlags.None);
		}

		/// <summary>
		/// Collects every quoted module first and calls importModule for each only after the whole
		/// expression parsed, so an unknown option throws before anything is imported; all modules
		/// get the same option set.
		/// </summary>
		public static void ParseImportExpression(PostFixExpression pfe, 
		                                         ModuleImportParseFlags flags, 
		                                         ICompiledProgram containingProgram,
		                                         Action<ModuleImportInfo, ModuleImportOptions> importModule)
		{
			List<ModuleImportInfo> modules = new List<ModuleImportInfo>();
			List<string> options = new List<string>();

			ModuleImportOptions importOptions = ModuleImportOptions.None;
			foreach (var symbol in pfe.symbols)
			{
				switch (symbol.type)
				{
					case SymbolTypes.String:
						modules.Add(GetModuleImportInfo((string)symbol.value, containingProgram, flags));
						continue;
					case SymbolTypes.Variable:
						string option = (string)symbol.value;
						options.Add(option);
						switch (option) 
						{
							case "late_binding":
								importOptions |= ModuleImportOptions.UseLateBinding;
								break;
							case "with":
								break;
							default:
								throw new ApplicationException(string.Format("import: unknown option: '{0}'!", option));
						}
						//ignore read names/parse of with statement
						if (pfe.symbols.Last().type == SymbolTypes.Variable && (string)pfe.symbols.Last().value == "with")
							continue;
						break;
				}
				throw new ApplicationException("Import: string expected!");
			}
			modules.ForEach(module => importModule(module, importOptions));
		}


		/// <summary>
		/// Accepts only "[outs] = name(ins)": an unnamed reference on the left and a function call
		/// on the right, whose name becomes the macro name.
		/// </summary>
		public static MacroDescriptor ParseMacroDeclaration(PostFixExpression expr, TypeResolverDelegate typeResolver, TypeCache typeCache)
		{
			var tree = ExpressionTree.Build(expr, null, null, typeCache);
			if (!tree.symbol.IsOperator(OperatorTypes.OP_ASSIGN) || tree.children[0].symbol.type != SymbolTypes.Referencer || !string.IsNullOrEmpty((string)tree.children[0].symbol.value) || tree.children[1].symbol.type != SymbolTypes.Function)
				throw new ApplicationException("Syntax error in macro definition!");
			
			var outArgsTree = tree.children[0];
			var funcTree = tree.children[1];

			return new MacroDescriptor((string)funcTree.symbol.value) {
				inArgs = funcTree.children.Map(c => ParseArgumentDeclaration(c.symbol, typeResolver, typeCache)),
				outArgs = outArgsTree.children.Map(c => ParseArgumentDeclaration(c.symbol, typeResolver, typeCache))};
		}

		#endregion

		#endregion
	}	
}
