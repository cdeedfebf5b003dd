/*
 * Translates stack-based code generation requests into C++ expression and statement objects for
 * the high-level C++ backend. Most methods pop operands from the code block's expression stack and
 * push one result back, or append finished statements to cb.statements. PushTypeName recurses over
 * pointer targets, generic parameters, type-class options and function argument types, and each
 * nested call pushes exactly one expression that the caller pops at once. Symbols become literals,
 * lambdas or variable references. EmitAssignment pops the value first and then the Reference, so
 * the Reference from PushReference must be pushed before the value. Branches emit goto statements
 * and record their target offsets in referencedLabels.
 */
using System;
using System.Collections.Generic;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.CodeGenerator;
using Quasar.Compiler.Backends.Cpp;
using System.Text;
using System.Linq;
using Quasar.TypeSystem;
using Quasar.Computations;
using static Quasar.Computations.CoreUtils;
using Quasar.Computations.Math;
using Quasar.Utils;

namespace Quasar.Compiler.Backends.Cpp
{
	internal partial class HLCppBackend : ICodeGeneratorBackend
	{
		/// <summary>
		/// Every path pushes exactly one expression onto cb.stack, which is what GetTypeName and
		/// the recursive lambdas rely on when they pop right after calling it.
		/// </summary>
		private void PushTypeName(CodeGenerator.CodeBlock _cb, QTypeInfo typeInfo, TypeTranslatorDelegate typeTranslator = null)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;
			Expression exp = null;
			// The translator sees the type before the local modifier is stripped; converted stays
			// null when no translator is given, and only a true result short-circuits.
			bool? converted = typeTranslator != null ? typeTranslator (typeInfo, out exp) : (bool?)null;
			// This value is threadOnly. We can safely remove this access modifier
			// as this is already a part (e.g. argument) of another access modifier.
			if ((typeInfo.access_modifier & AccessModifiers.local) > 0)
			{
				// RemoveAccessModifier returns a new value, so every later branch works on the
				// stripped type.
				typeInfo = typeInfo.RemoveAccessModifier (AccessModifiers.local);
			}
			if (converted.HasValue && converted.Value)
			{
				cb.stack.Push (exp);
				return;
			}
			else if (typeInfo.IsPointer)
			{
				// Convert all pointer references to Pointer<T>
				var ptrInfo = typeInfo.Copy ();
				// Clearing PointerReference keeps the recursive call from taking this branch
				// again; its result is then wrapped as "<type>.PointerType()".
				ptrInfo.flags &= ~QTypeInfo.Flags.PointerReference;
				PushTypeName (_cb, ptrInfo, typeTranslator);
				cb.stack.Push (new ParametrizedExpression (QTypeInfo.TypeInfo, "{0}.PointerType()", cb.stack.Pop ()));
				return;
			}
			else if (typeInfo.typeSpec == QValue.Types.QVT_TYPEINFO || typeInfo.typeSpec == QValue.Types.QVT_VARIABLE_REF)
			{
				if (typeInfo.typedObjectDef != null)
				{
					var type_obj = typeInfo.typedObjectDef;
					CodeGenerator.Context ctx;
					// The type object is looked up by name; if no variable is found, control falls
					// through to the generic handling below.
					var obj = (VariableInfo)cb.context.findVar (type_obj.name, out ctx, false);
					if (obj != null)
					{
						// A non-generic type object, or one used without type arguments, is
						// emitted as a plain reference to its variable.
						if (type_obj.GenericTypeParamCount == 0 || typeInfo.typeParameters.Length == 0)
						{
							cb.stack.Push (ExprFromVariable(obj));
						}
						else
						{
							var generics = typeInfo.typeParameters.Map (t =>
								{
									this.PushTypeName(cb, t, typeTranslator);
									return cb.stack.Pop ();
								});
							var type = typeInfo.Copy ();
							// Clearing the parameters on a copy lets the translator map the bare
							// generic type; without a translation the variable reference is used
							// as the base.
							type.typeParameters = new QTypeInfo[0];
							bool? isConverted = typeTranslator != null ? typeTranslator (type, out exp) : (bool?)null;
							if (!(isConverted.HasValue && isConverted.Value))
								exp = ExprFromVariable (obj);
							// string.Format turns "{{0}}" into "{0}" and each "{{{{" into "{{", so
							// the template keeps placeholder 0 for the base expression and escaped
							// braces around a list starting at index 1; the arguments are the
							// generics with exp prepended to match.
							cb.stack.Push (new ParametrizedExpression (QTypeInfo.TypeInfo, string.Format ("{{0}}[{{{{{0}}}}}]", MakeParameterList (generics.Length, 1)), generics.Prepend (exp)));
						}
						return;
					}
				}
				// This is an unknown type object. We treat this the same as objects of built-in types.
			}
			// Generic types not resolved through a type object above are emitted by their full
			// textual name.
			if (typeInfo.typeParameters != null && typeInfo.typeParameters.Length > 0)
			{
				cb.stack.Push (new Expression(QTypeInfo.TypeInfo, "Type(_T(\"{0}\"))".Fmt (EscapeTrigraphs (typeInfo.ToString ()))));
				return;
			}
			if (typeInfo is TypeClass) // Class instantiation call (type object)
			{
				var type_class = (TypeClass)typeInfo;
				// Each option of the type class is translated recursively through GetTypeName.
				var subtypes = type_class.options.ToArray ().Map (t =>
					{
						return GetTypeName(t, typeTranslator, cb);
					});
				// The list starts at offset 0 because the subtypes are the only arguments.
				cb.stack.Push(new ParametrizedExpression(QTypeInfo.TypeInfo, "Type::TypeClass({{{{{0}}}}})".Fmt(MakeParameterList(subtypes.Length, 0)), subtypes));
			}
			else if (typeInfo.typeSpec == QValue.Types.QVT_VOID) // void-type (not Quasar native)
			{
				cb.stack.Push(new Expression(QTypeInfo.TypeInfo, "coreLib->any_type"));
			}
			else if (typeInfo is FunctionTypeInfo)
			{
				var fun_ty = (FunctionTypeInfo)typeInfo;
				var inArgs = fun_ty.inArgTypes.Map (t =>
					{
						this.PushTypeName(cb, t, typeTranslator);
						return cb.stack.Pop();
					});
				var outArgs = fun_ty.outArgTypes.Map (t =>
					{
						this.PushTypeName(cb, t, typeTranslator);
						return cb.stack.Pop();
					});
				// Any function type other than host or device is emitted as a kernel.
				var typeCode = fun_ty.functionType == FunctionTypes.HostFunction ? "FUNCTIONTYPE_HOST" : fun_ty.functionType == FunctionTypes.DeviceFunction ? "FUNCTIONTYPE_DEVICE" : "FUNCTIONTYPE_KERNEL";
				// Any non-None flag value is emitted as FTF_VARIADIC.
				var ftflags = fun_ty.functionFlags != FunctionTypeFlags.None ? "FTF_VARIADIC" : "FTF_NONE";
				// Input types take placeholders 0..n-1 and outputs continue at n; for 2 inputs and
				// 1 output the outputs list is {2}, matching inArgs followed by outArgs.
				cb.stack.Push(new ParametrizedExpression(QTypeInfo.TypeInfo, "Type::FunctionType({2}, {{{{{0}}}}}, {{{{{1}}}}}, {3})".Fmt(MakeParameterList(inArgs.Length, 0), MakeParameterList(outArgs.Length, inArgs.Length), typeCode, ftflags), inArgs.Concat(outArgs).ToArray()));
			}
			else
			{
				// Not a type class
				string preDefInternalTypeName;
				// Types with a predefined name in internalTypes use the core library member; all
				// others fall back to a type built from the escaped type string.
				if (internalTypes.TryGetValue (typeInfo, out preDefInternalTypeName))
				{
					cb.stack.Push(new Expression(QTypeInfo.TypeInfo, "coreLib->{0}".Fmt(preDefInternalTypeName)));
				}
				else
				{
					cb.stack.Push(new Expression(QTypeInfo.TypeInfo, "Type(_T(\"{0}\"))".Fmt(EscapeTrigraphs(typeInfo.ToString()))));
				}
			}
		}

		Expression GetTypeName(QTypeInfo t, TypeTranslatorDelegate typeTranslator, HLCppBackend.CodeBlock cb)
		{
			this.PushTypeName(cb, t, typeTranslator);
			return cb.stack.Pop();
		}

		public void PushSymbol(CodeGenerator.CodeBlock _cb, Symbol symbol, QTypeInfo sType)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;

			var symbolExpression = ExprFromSymbol (cb.context, symbol, sType);

			cb.stack.Push(symbolExpression);
		}

		/// <summary>
		/// Builds the C++ text for a literal or variable symbol; the Variable case can return early
		/// with a lambda wrapper.
		/// </summary>
		private Expression ExprFromSymbol(Context context, Symbol symbol, QTypeInfo sType)
		{
			var sb = new StringBuilder ();
			Expression symbolExpression;

			switch (symbol.type)
			{
				case SymbolTypes.String:
					// The string is escaped for a C literal and wrapped in _T(...).
					symbolExpression = new Expression(QTypeInfo.Unspecified, string.Format("_T(\"{0}\")", EscapeCString((string)symbol.value)));
					break;
				case SymbolTypes.Scalar:
				{
					// Create full precision floating point string
					var value = Convert.ToDouble(symbol.value);
					// Negative literals are parenthesised so they cannot merge with a preceding
					// operator, e.g. -2 becomes "(-2.0)".
					if (value < 0) sb.Append("(");
					if ((sType.flags & QTypeInfo.Flags.Integer) > 0) {
						// Integer-typed constants are truncated through long, so 3.9 is emitted as
						// 3.
						sb.Append ((long)value);
					}
					else if (double.IsPositiveInfinity (value)) {
						sb.Append ("INFINITY");
					}
					else if (double.IsNegativeInfinity (value)) {
						sb.Append ("-INFINITY");
					}
					else if (double.IsNaN (value)) {
						sb.Append ("NAN");
					}
					else {
						// The format keeps at least one and up to twelve decimals, e.g. 2 gives
						// "2.0" and 0.25 gives "0.25"; an "f" suffix is appended only when the
						// scalar type is Single.
						sb.Append(value.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture) + (typeEnvironment.ScalarType != ScalarTypes.Single ? string.Empty : "f"));
					}
					if (value < 0) sb.Append(")");
					// For large floats, print the number in scientific notation
					if (sb.Length > 64)
					{
						// Text longer than 64 characters is rebuilt in "E" notation, e.g. 1e70
						// becomes "1.000000E+070"; this path adds no "f" suffix.
						sb = new StringBuilder ();
						if (value < 0) sb.Append("(");
						sb.Append(value.ToString("E", System.Globalization.CultureInfo.InvariantCulture));
						if (value < 0) sb.Append(")");
					}
					var ctype = sType.Copy ();
					// The constant value is attached to a copy, so the caller's sType is left
					// unchanged.
					ctype.constantValue = QValue.FromSymbol (symbol);
					symbolExpression = new ConstantExpression (ctype,
						sb.ToString (),
						value);
					break;
				}
				case SymbolTypes.ComplexScalar:
				{
					var ctype = QTypeInfo.Cscalar.Copy ();
					ctype.constantValue = QValue.FromSymbol (symbol);
					// Real and imaginary parts are generated recursively as scalars, so negative
					// parts get their own parentheses inside make_cscalar.
					symbolExpression = new ConstantExpression (ctype, string.Format ("make_cscalar({0}, {1})",
						ExprFromSymbol (context, new Symbol (((Complex)symbol.value).re), QTypeInfo.Scalar),
						ExprFromSymbol (context, new Symbol (((Complex)symbol.value).im), QTypeInfo.Scalar)
						), symbol.value);
					break;
				}
				case SymbolTypes.Variable:
				{
					var variableName = (string)symbol.value;
					// The symbol ":" stands for a full range and becomes Range().
					if (variableName == ":")
						symbolExpression = new Expression (QTypeInfo.Unspecified, "Range()");
					else
					{
						CodeGenerator.Context ctx;
						var variable = (VariableInfo)context.findVar(variableName, out ctx, true);

						// A function variable not flagged UseLambdaExpression is wrapped as
						// Function::CreateLambda(Type(...), <std function name>(alias)) and
						// returned directly.
						if (variable.type == VariableTypes.Function && !variable.flags.DefinedIn (VariableFlags.UseLambdaExpression))
						{
							sb = new StringBuilder ();
							sb.Append ("Function::CreateLambda(Type(_T(\"");
							sb.Append (FunctionTypeToString (variable.typeInfo, false));
							sb.Append ("\")), ");
							sb.Append (GetCppStdFunctionName ((FunctionTypeInfo)variable.typeInfo));
							sb.Append ("(");
							sb.Append (variable.alias);
							sb.Append ("))");
							return new Expression (variable.typeInfo, sb.ToString ());
						}
						else
						{
							symbolExpression = ExprFromVariable(variable);
						}
					}
					break;
				}
				default:
					throw new NotSupportedException();
			}
			return symbolExpression;
		}

		static Expression ExprFromVariable(CodeGenerator.VariableInfo _variable)
		{
			var variable = (VariableInfo)_variable;
			// The reference is built from the variable's alias, not its declared name.
			return new Reference (variable, new Symbol (SymbolTypes.Variable, variable.alias));
		}

		public void PushReference(CodeGenerator.CodeBlock _cb, Symbol symbol)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;
			switch(symbol.type)
			{
				case SymbolTypes.Variable:
				case SymbolTypes.ArrayIndexer:
				case SymbolTypes.MemberReference:
				{
					CodeGenerator.VariableInfo varInfo;
					CodeGenerator.Context ctx;
					// The current context is checked first; only on a miss is findVar used to
					// search outward.
					if (!cb.context.TryGetValue((string)symbol.value, out varInfo))
						varInfo = cb.context.findVar ((string)symbol.value, out ctx, false);
					cb.stack.Push (new Reference((HLCppBackend.VariableInfo)varInfo, symbol));
					break;
				}
				case SymbolTypes.Referencer:
				{
					// A Referencer pops num_args expressions, each of which must be a Reference,
					// and groups them into one MultiReference.
					var references = this.ReadArgs (cb, symbol.num_args);
					var multiRef = references.Map (x => (Reference)x);
					cb.stack.Push (new MultiReference (multiRef));
					break;
				}
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Cases A and B append statements; cases C and D instead push an expression marked
		/// HasEffect and ignore pushToStack.
		/// </summary>
		public void EmitAssignment(CodeGenerator.CodeBlock _cb, bool pushToStack, QTypeInfo sType)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;
			var exp = cb.stack.Pop ();
			var reference = (Reference)cb.stack.Pop ();
			switch(reference.symbol.type)
			{
				// Case A): Normal variable reference
				case SymbolTypes.Variable:
				{
					var varName = (string)reference.symbol.value;
					CodeGenerator.VariableInfo variable;
					if (!cb.context.TryGetValue (varName, out variable))
					{
						// Assigning to an unknown name defines it in the current context with the
						// assignment's type.
						variable = DefineVariable (VariableTypes.Variable, varName, sType);
						cb.context.Add (variable);
					}
					var varInfo = (HLCppBackend.VariableInfo)variable;
					cb.statements.Add(new VariableAssignmentStatement (cb.ip, this, varInfo, new AutoCastExpression(this, exp, varInfo.typeInfo, true), false));
					if (pushToStack)
						cb.stack.Push(ExprFromVariable(varInfo));
					break;
				}
				// Case B): Multi reference (multiple variables at the same time)
				case SymbolTypes.Referencer:
				{
					var mref = (MultiReference)reference;
					var code = new StringBuilder ();
					// If any element is a subclass of Reference rather than a plain Reference,
					// every element gets a fresh temporary, and the values are copied from the
					// temporaries afterwards.
					if (mref.references.Any (r => r.GetType () != typeof(Reference))) {
						// Create a dummy variable for each reference marked as temporary
						var trefs = new Reference[mref.references.Length];
						for (int i = 0; i < mref.references.Length; ++i)
						{
							var refType = mref.references [i].typeInfo ?? QTypeInfo.Unspecified;
							// GetUniqueVariableName gives each temporary a distinct name with the
							// "_ref" prefix in this context.
							var dummy_var = (HLCppBackend.VariableInfo)DefineVariable (VariableTypes.Variable, GetUniqueVariableName (cb.context, "_ref", false), refType);
							cb.context.Add (dummy_var);
							trefs [i] = new Reference (refType, new Symbol (SymbolTypes.Variable, dummy_var.name));
						}
						// Assign temporary references
						code.Append ("std::tie(");
						// Placeholder 0 is the assigned value; the tie targets use the
						// placeholders from index 1.
						code.Append (MakeParameterList(reference.symbol.num_args, 1));
						code.Append (") = ");
						// A FixedCellTypeInfo value is assigned as is; any other value is cast to
						// QValue and unpacked into the listed C++ types.
						code.Append (exp.typeInfo is FixedCellTypeInfo ? "{0};" : "((QValue){0}).Unpack<" + String.Join (", ", trefs.Map (r => GetCppTypeName (r.typeInfo, false, false, false))) + ">();");
						code.AppendLine ();
						// Assign to actual reference
						for (int i = 0; i < mref.references.Length; ++i)
						{
							// With two references the temporaries are {1},{2} and the real targets
							// {3},{4}, giving "{3} = {1};" and "{4} = {2};".
							code.AppendFormat ("{{{0}}} = {{{1}}};\n", 1 + trefs.Length + i, 1 + i);
						}
						var exps = new List<Expression> ();
						exps.Add (exp);
						// Add temporary references
						exps.AddRange (trefs);
						// Add usual references
						exps.AddRange (mref.references);
						// The argument order value, temporaries, real references must match the
						// placeholder indices used above.
						cb.statements.Add (new ExpressionStatement (cb.ip, sType, code.ToString (), exps.ToArray ()));
					} else {
						// No temporary variables needed
						code.Append ("std::tie(");
						code.Append (MakeParameterList(reference.symbol.num_args, 1));
						code.Append (") = ");
						code.Append (exp.typeInfo is FixedCellTypeInfo ? "{0};" : "((QValue){0}).Unpack<" + String.Join (", ", mref.references.Map (r => GetCppTypeName (r.typeInfo ?? QTypeInfo.Unspecified, false, false, false))) + ">();");
						cb.statements.Add(new ExpressionStatement(cb.ip, exp.typeInfo, code.ToString(), (new[] { exp }).Concat(mref.references).ToArray ()));
					}
					break;
				}
				// Case C): Write inside matrix element
				case SymbolTypes.ArrayIndexer:
				{
					var me = (MatrixElemReference)reference;
					var sliceRef = me.matrixElem as VecXSliceReference;
					// Case C.1): Normal variable element
					if (sliceRef == null)
					{
						// A plain element write is emitted as "elem = value" with the value cast
						// to sType.
						cb.stack.Push(new ParametrizedExpression("{0} = {1}", me, new AutoCastExpression(this, exp, sType)) { HasEffect = true });
					}
					// Case C.2): Slicing of VecX
					else
					{
						// Slice writes are typed as cell elements, on a copy so the caller's sType
						// is unchanged.
						if (!(sType.sizeFlags.DefinedIn (QTypeInfo.SizeFlags.CellElement))) {
							sType = sType.Copy ();
							sType.sizeFlags = QTypeInfo.SizeFlags.CellElement;
						}
						// Template arguments are the scalar C++ type, the vector length, the index
						// element type and the index length; both lengths must have a value or
						// .Value throws.
						cb.stack.Push(new ParametrizedExpression(sType, "vecX_set_slice<{0}, {1}, {2}, {3}, Default>({{0}}, {{1}}, {{2}})".Fmt(GetCppTypeName(QTypeInfo.Scalar, false, false, false), sliceRef.vector.typeInfo.typeLength.Value, GetCppTypeName(sliceRef.index.typeInfo.GetElementType(), false, false, false), sliceRef.index.typeInfo.typeLength.Value), sliceRef.vector, sliceRef.index, new AutoCastExpression(this, exp, sType)) { HasEffect = true });
					}
					break;
				}
				// Case D): Assignment to object member
				case SymbolTypes.MemberReference:
				{
					var ma = (MemberReference)reference;
					// A member without indices is written through SetField by name; an indexed
					// member gets a direct assignment.
					if (ma.indices.Length == 0)
						cb.stack.Push(new ParametrizedExpression(sType, "{{0}}.SetField(_T(\"{0}\"), {{1}})".Fmt(ma.fieldName), ma.obj, exp) { HasEffect = true });
					else
						cb.stack.Push(new ParametrizedExpression("{0} = {1}", reference, new AutoCastExpression(this, exp, sType)) { HasEffect = true });
					break;
				}
				default:
					// Other symbol types emit nothing, and both popped values are discarded.
					break;
			}
		}

		/// <summary>
		/// Emits nothing for a released variable.
		/// </summary>
		public void EmitVariableRelease(CodeGenerator.CodeBlock cb, CodeGenerator.VariableInfo variable)
		{
		}

		public void EmitComment(CodeGenerator.CodeBlock _cb, string text, bool userComment)
		{
			// Only user comments reach the output; each line becomes its own "// " statement.
			if (!userComment)
				return;
			var cb = (HLCppBackend.CodeBlock)_cb;
			foreach(var line in text.Split('\n'))
				cb.statements.Add(new MiscStatement(cb.ip, "// " + line));
		}

		public void ConvertToBoolean(CodeGenerator.CodeBlock _cb)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;
			var value = cb.stack.Pop ();
			var bexp = value as BooleanExpression;
			if (bexp != null) {
				// An existing boolean expression is re-wrapped with its own type, template and
				// arguments.
				cb.stack.Push(new ParametrizedExpression(bexp.typeInfo, bexp.value, bexp.args));
			} else if (IsScalar (value)) {
				// Scalars are compared with zero; any other value is converted through QValue's
				// bool cast.
				cb.stack.Push (new ParametrizedExpression ("{0}!=0", value));
			} else {
				cb.stack.Push (new ParametrizedExpression ("(bool)QValue({0})", value));
			}
		}

		public void EmitBranchIfFalse(CodeGenerator.CodeBlock _cb, int offset)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;
			// The condition is popped and the label offset recorded so the label is emitted later.
			cb.statements.Add(new ExpressionStatement(cb.ip, QTypeInfo.Unspecified, "if (!{{0}}) goto {0};".Fmt(GetLabel(offset)), cb.stack.Pop()));
			referencedLabels.Add(offset);
		}

		public void EmitBranch(CodeGenerator.CodeBlock _cb, int offset)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;
			cb.statements.Add(new MiscStatement(cb.ip, "goto {0};".Fmt(GetLabel(offset))));
			referencedLabels.Add(offset);
		}

		public void PushAtomicOperation(CodeGenerator.CodeBlock _cb, OperatorTypes op, QTypeInfo sType)
		{
			var cb = (HLCppBackend.CodeBlock)_cb;
			var val = cb.stack.Pop ();
			// The stack holds reference, then the second value for compare-exchange, then the
			// value on top, so they are popped in reverse.
			var val2 = (op == OperatorTypes.OP_COMPAREEXCHANGE) ? cb.stack.Pop () : null;
			var mref = (Reference)cb.stack.Pop ();
			// Cast expression to appropriate type
			val = AutoCast(val, mref.typeInfo);
			if (val2 != null)
			{
				val2 = AutoCast(val2, mref.typeInfo);
			}
			string opstr;
			if (IsAtomicOperator(op) && IsScalarOrVecX(mref.typeInfo))
			{
				// The table is indexed by the byte value of op.FromAtomic(), e.g. 0 gives "+=" and
				// 13 gives "max".
				opstr = new[] { "+=", "-=", "*=", "/=", "/=", "pow", "*=", "/=", "pow", "^=", "|=", "&=", "min", "max" } [(byte)op.FromAtomic()];
			}
			else
			{
				// Custom operators (CUDA atomics) for primitive and complex scalors
				if (IsScalarOrVecX(mref.typeInfo) && (op == OperatorTypes.OP_COMPAREEXCHANGE || op == OperatorTypes.OP_EXCHANGE)) {
					if (op == OperatorTypes.OP_COMPAREEXCHANGE) {
						// Scalar and VecX exchange operations call free functions taking the
						// target's address.
						cb.stack.Push (new ParametrizedExpression (sType, "inplaceCAS(&{0}, {1}, {2})", mref, val, val2));
					} else {
						cb.stack.Push (new ParametrizedExpression (sType, "inplaceExch(&{0}, {1})", mref, val));
					}
					return;
				}
				// Atomic member operators (only for quasar special cells)
				if (op == OperatorTypes.OP_COMPAREEXCHANGE || op == OperatorTypes.OP_EXCHANGE) {
					if (op == OperatorTypes.OP_COMPAREEXCHANGE) {
						// For other types the exchange operations are member calls on the target.
						cb.stack.Push (new ParametrizedExpression (sType, "{0}.InplaceCAS({1}, {2})", mref, val, val2));
					} else {
						cb.stack.Push (new ParametrizedExpression (sType, "{0}.InplaceExch({1})", mref, val));
					}
					return;
				}
				// Default atomic operator
				opstr = new[] { ".InplaceAdd", ".InplaceSubtract", ".InplaceMultiply", ".InplaceDivide", ".InplaceRDivide", ".InplacePow", ".InplacePwMultiply", ".InplacePwDivide", ".InplacePwPow", ".InplaceXor", ".InplaceOr", ".InplaceAnd", ".InplaceMin", ".InplaceMax" } [(byte)op.FromAtomic()];
			}
			// Custom member atomic functions
			if (opstr == "pow" || opstr == "min" || opstr == "max") {
				if (mref.typeInfo.typeSpec != QValue.Types.QVT_VOID && mref.typeInfo.GetType () == typeof(Reference)) {
					// Use C++ std
				} else {
					// Only the scalar table yields bare pow, min or max; in the case tested here
					// they are qualified with coreLib->.
					opstr = "coreLib->" + opstr;
				}
			}
			// The result stays on the stack as an AtomicOperationReference rather than being
			// emitted as a statement here.
			cb.stack.Push(new AtomicOperationReference(this, mref, val, opstr));
		}
	}
}
