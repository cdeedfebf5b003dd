/*
 * Works out, per argument and closure variable of a non-global function, whether the body writes
 * to it, then tightens those types. PostProcess seeds a name-to-TransferMode map from
 * EnumParameters as ReadOnly and scans the body pushed onto codeBlock in three passes:
 * assignments, then calls and multi-assignments, then var-to-var copies that spread ReadWrite.
 * Non-kernel functions also turn constant scalar closure variables into leading local assignments.
 * The processParameter lambda reads the map to add const, hwtex_const or ConstantMatrixIndexer and
 * to report conflicting hardware modifiers; the result says whether any type changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.FunctionTransforms
{
    [FunctionTransform("Data transfer optimization pass")]
    [Description("Annotates kernel input/output arguments in order to improve\n" +
                   "                   the data transfer performance.")]
    public class FunctionDataTransferOptimizer : FunctionTransformBase
    {
        /// <summary>
        /// Bits are combined by SetFlag, so ReadOnly (0) is only the absence of any bit; a name
        /// both written and copied as a matrix holds ReadWrite|NonStatic = 6.
        /// </summary>
        [Flags]
        private enum TransferMode
        {
            ReadOnly = 0,
            ReadOnlyTex = 1,
            ReadWrite = 2,
            NonStatic = 4,
        }
        

        public FunctionDataTransferOptimizer() { }

        public override bool PostProcess(FunctionTransformData ktd)
        {
            if (ktd.context.IsGlobalContext)
                return false;

            // Input arguments and closure variables all start as ReadOnly; ToDictionary throws
            // ArgumentException if two share a name. The indexer lookups in processParameter rely
            // on this seeding having created each parameter's entry.
            var transferMode = EnumParameters(ktd.function.descriptor)
                .ToDictionary(arg => arg.name, _ => TransferMode.ReadOnly);

            // Determine access mode for kernel arguments
            // ReadOnly access mode is default, therefore we search for all
            // assignments, in which kernel arguments are changed:
            try
            {
                // The body is pushed so EnumAssignments and EnumExpressions see it; the PopRange
                // in finally keeps the range stack balanced even when a pass throws, such as the
                // NotSupportedException below.
                ktd.codeBlock.PushRange(ktd.Body);

                foreach (var assignment in ktd.codeBlock.EnumAssignments())
                {
                    var lhs = assignment.children[0];
                    switch (lhs.symbol.type)
                    {
                        // direct assignment to kernel argument
                        case SymbolTypes.ArrayIndexer:
                            string varName;
                            // An indexed store such as `A[i] = x` marks A ReadWrite.
                            if (IsMatrixIndexer(lhs, out varName))
                                SetFlag(transferMode, varName, TransferMode.ReadWrite);
                            break;

                        // multi-assignment:
                        case SymbolTypes.VariableAssignment:
                            // Each indexed target inside a multi-assignment is marked ReadWrite;
                            // plain variable targets in it are left alone here.
                            MarkNonReadOnlyMatrixIndexers(lhs.children, transferMode);
                            break;

                        // end-function tuple-assignment:
                            if (lhs.children[0].IsVariableRef(out varName) ||
                                lhs.children[0].IsArrayIndexer(out varName))
                            {
                                SetFlag(transferMode, varName, TransferMode.ReadWrite);
                            }
                            break;

                        // A named or member target is marked ReadWrite when it is a matrix written
                        // by an atomic operator, or any non-void non-matrix value; a plain `=` to
                        // a matrix-typed name leaves its mode unchanged.
                        case SymbolTypes.Variable:
                        case SymbolTypes.MemberReference:
                            if (Utils_II.IsMatrixType(lhs.TypeInfo) && assignment.symbol.IsAtomicAssignmentOperator())
                            {
                                varName = lhs.GetVariableName();
                                SetFlag(transferMode, varName, TransferMode.ReadWrite);
                            }
                            else if (lhs.TypeInfo.typeSpec != QValue.Types.QVT_VOID && !Utils_II.IsMatrixType(lhs.TypeInfo))
                            {
                                varName = lhs.GetVariableName();
                                SetFlag(transferMode, varName, TransferMode.ReadWrite);
                            }
                            break;
                    }

                    // Atomic updates to an output argument of a host function whose parent context
                    // is not a kernel are rewritten by UnatomizeScalarOperations, but only for a
                    // scalar named directly or a vector/cube reached through an indexer; other
                    // atomic targets stay as they are.
                    if (Utils_II.IsAtomicOperator((OperatorTypes)assignment.symbol.value))
                    {
                        if (lhs.symbol.type == Expressions.SymbolTypes.Variable ||
                            lhs.symbol.type == Expressions.SymbolTypes.ArrayIndexer)
                        {
                            if (ktd.function.descriptor.functionType == FunctionTypes.HostFunction &&
                                (ktd.function.descriptor.outArgs.Length > 0))
                            {
                                if (ktd.parentContext != null && ktd.parentContext.fd.functionType != FunctionTypes.KernelFunction)
                                {
                                    ArgumentDecl argDecl = ktd.function.descriptor.outArgs.FirstOrDefault(p => p.name == lhs.GetVariableName());

                                    if (argDecl != null)
                                    {
                                        if ((lhs.symbol.type == Expressions.SymbolTypes.Variable && argDecl.type.IsScalar()) ||
                                            (lhs.symbol.type == Expressions.SymbolTypes.ArrayIndexer && (argDecl.type.IsVecXType() || argDecl.type.IsCubeXType()))) // operator for OUT arguments in function without kernel context
                                        {
                                            CodeFactory.Transforms.UnatomizeScalarOperations.ProcessRoot(assignment);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    var rhs = assignment.children[1];
                    // Copying a matrix variable into an indexed or member target, such as `s.field
                    // = A`, marks A NonStatic, which later keeps ConstantMatrixIndexer off A.
                    if (assignment.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && // pure, non-atomic assignment
                        rhs.symbol.type == Expressions.SymbolTypes.Variable && // simple variable reference
                        lhs.symbol.type != Expressions.SymbolTypes.Variable && // not an assignment to simple variable
                        rhs.TypeInfo.IsMatrixType()) // assignment expression occurring on the right side is a matrix type
                    {
                        var varName = rhs.GetVariableName();
                        SetFlag(transferMode, varName, TransferMode.NonStatic);
                    }
                }

                // catch all function calls with output arguments that are
                // (usually only at call-site visible) kernel input parameters
                foreach (var node in ktd.codeBlock.EnumExpressions())
                {
                    switch (node.symbol.type)
                    {
                        // Calls decide which variable arguments may be written. Builtins without
                        // HasSideEffects are skipped; otherwise inArgTypes comes from the callee's
                        // function type, and if it stays null, as for a target LocateVariable
                        // can't find, every variable argument is marked ReadWrite.
                        case SymbolTypes.Function:
                            var funcName = node.GetFunctionName();
                            var overload = ktd.compiler.LookupBuiltinFunction(funcName, node.children.Length);

                            // if it is a builtin function that does not write to memory then continue
                            if (overload != null && !overload.type.HasFlag(BuiltInFunctionFlags.HasSideEffects))
                                break;

                            // resolve all types of function call target
                            Compiler.VariableInfo varInfo;
                            QTypeInfo[] inArgTypes = null;

                            // skip sub-range variables to avoid warning
                            if (funcName == "parallel_do" ||
                                funcName == "serial_do")
                            {
                                string lambdaVarName;

                                // When the last argument names a function variable, the types line
                                // up with the children: the first child's type made const, then
                                // the lambda's input types, then the lambda's own type for the
                                // last child, so the first argument is never marked.
                                if (Utils_II.Last<ExpressionTreeNode>(node.children).IsVariableRef(out lambdaVarName) && 
                                    ktd.compiler.LocateVariable(lambdaVarName, out varInfo) && 
                                    (varInfo.TypeInfo.typeSpec == QValue.Types.QVT_FUNCTION))
                                {
                                    FunctionTypeInfo functionInfo = (FunctionTypeInfo)varInfo.TypeInfo;
                                    inArgTypes = Utils_II.AddAccessModifier(node.children[0].TypeInfo, AccessModifiers.@const).ToEnumerable()
                                                                    .Concat(functionInfo.inArgTypes)
                                                                    .Concat(functionInfo.ToEnumerable()).ToArray();
                                    goto process;
                                }
                            }

                            if (ktd.compiler.LocateVariable(funcName, out varInfo) && (varInfo.TypeInfo.typeSpec == QValue.Types.QVT_FUNCTION))
                            {
                                // With OutputArgumentCarrier set the callee's last input type is
                                // dropped, so the matching final call argument lies past the end
                                // of inArgTypes and MarkNonReadOnlyVariables leaves it unmarked.
                                var lastArgTypeHasOutputFlag = varInfo.TypeInfo as FunctionTypeInfo;
                                if (lastArgTypeHasOutputFlag != null)
                                {
                                    // function calls with output arguments are only
                                    // finally resolved after going through all device code
                                    // optimization passes. Those functions end with
                                    // an input argument (and not output) that has
                                    // the output flag set. We shall not consider those
                                    // call-site resolved input arguments as the true
                                    // flags have yet to be resolved.
                                    inArgTypes = lastArgTypeHasOutputFlag.flags.HasFlag(QTypeInfo.Flags.OutputArgumentCarrier) ?
                                        Utils.Subarray(lastArgTypeHasOutputFlag.inArgTypes, 0, lastArgTypeHasOutputFlag.inArgTypes.Length - 1) : lastArgTypeHasOutputFlag.inArgTypes;
                                }
                                else
                                {
                                    // A function variable whose type is not a FunctionTypeInfo
                                    // uses the call arguments' own types.
                                    inArgTypes = node.children.Map(mchild => mchild.TypeInfo);
                                }
                            }
                            
                        process:
                            MarkNonReadOnlyVariables(node.children, transferMode, inArgTypes);
                            break;

                        case SymbolTypes.VariableAssignment:
                            // Every variable child after the first is marked ReadWrite, with no
                            // type check.
                            MarkNonReadOnlyVariables(node.children.Skip(1), transferMode, null);
                            break;
                    }
                }

                // process all assignments that are a simple variable assignment
                // (quick fix to consider simple variables as read-only; as they
                // are also assigned to LocalVariable args, that usually appear as TypedObject)
                foreach (var assignment in ktd.codeBlock.EnumAssignments().Where(assignment =>
                                           assignment.children[0].IsVariableRef() &&
                                           assignment.children[1].IsVariableRef()))
                {
                    // For `a = b`, b becomes ReadWrite only when a's mode equals ReadWrite
                    // exactly, so a name holding ReadWrite|NonStatic does not pass it on; one
                    // sweep in enumeration order is made.
                    var lhs = assignment.children[0];
                    var rhs = assignment.children[1];
                    TransferMode lhsMode;
                    if (transferMode.TryGetValue(lhs.GetVariableName(), out lhsMode) &&
                        lhsMode == TransferMode.ReadWrite)
                    {
                        // `lhs' is read-write, so `rhs' is read-write, too:
                        SetFlag(transferMode, rhs.GetVariableName(), TransferMode.ReadWrite);
                    }
                }

                // For non-kernel functions, each const scalar closure variable with a known
                // constant and without HasBeenCopiedLocally becomes a local `name = constant`
                // instruction inserted at the first instruction and is removed from the closure
                // fields.
                if (ktd.function.descriptor.functionType != FunctionTypes.KernelFunction)
                {
                    // The ToArray snapshot lets the loop remove entries from the fields
                    // dictionary, which would throw InvalidOperationException if removed while
                    // enumerating it directly.
                    var closureVars = ktd.function.descriptor.closureVars.fields.Values.ToArray();
                    foreach (var cv in closureVars)
                    {
                        if (cv.type.IsScalar() && cv.type.access_modifier.HasFlag(AccessModifiers.@const) &&
                            (cv.type.flags & (QTypeInfo.Flags.HasBeenCopiedLocally)) == 0 && cv.type.constantValue != null)
                        {
                            var cnst =  cv.type.constantValue.Value;

                            var exprBuilder = new PostFixExpressionBuilder();
                            exprBuilder.variableDecl(cv.name, cv.type);
                            switch (cnst.type)
                            {
                                case QValue.Types.QVT_SCALAR:
                                    // The Integer flag picks the literal: a constant 3 is emitted
                                    // as int 3 with the flag and as double 3.0 without it;
                                    // constants of other types end in NotSupportedException.
                                    if ((cv.type.flags & QTypeInfo.Flags.Integer) == 0)
                                        exprBuilder.constant(cnst.ToDouble());
                                    else
                                        exprBuilder.constant(cnst.ToInt());
                                    break;
                                case QValue.Types.QVT_COMPLEXSCALAR:
                                    exprBuilder.constant(cnst.ToComplex());
                                    break;
                                default:
                                    throw new NotSupportedException();
                            }
                            exprBuilder.assign(cv.type);

                            ktd.codeBlock.InsertExpressionInstruction(
                                ktd.codeBlock.First, ktd.function.LineNumber, exprBuilder
                            );

                            ktd.function.descriptor.closureVars.fields.Remove(cv.name);
                        }
                    }
                }
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }

            bool changed = false;
            bool throwErrors = false;

            // Applies the inferred modes to one parameter by replacing arg.type and always returns
            // true; changed records any modifier added and throwErrors any conflict found.
            Func<ArgumentDecl, bool> processParameter = arg =>
            {
                // If this is a device memory array (or LocalVariable or naked OpenCL/CUDA typed object) indexed by argument
                // that is read-only take_const flag to that argument in order to improve performance
                if (arg.typeId == KTypeId.DEVICE_ARRAY ||
                    arg.typeId == KTypeId.LOCAL_VARIABLE ||
                    arg.typeId == KTypeId.LOCAL_MEMORY ||
                    arg.typeId == KTypeId.OPENCL_TYPED_OBJECT) // naked OpenCL object-handle
                {
                    // Memory-object kinds get const only when never written, with the local
                    // variable declaration updated to match, and return before the matrix and
                    // hardware modifier checks.
                    if ((transferMode[arg.name] & TransferMode.ReadWrite) == 0)
                    {
                        arg.type = arg.type.Copy();
                        arg.type.access_modifier |= AccessModifiers.@const;

                        // update declaration:
                        Compiler.VariableInfo localVarInfo;
                        if (ktd.localVariables.TryGetValue(arg.name, out localVarInfo))
                        {
                            localVarInfo.TypeInfo = localVarInfo.TypeInfo.Copy();
                            localVarInfo.TypeInfo.access_modifier |= AccessModifiers.@const;
                        }
                        changed = true;
                    }
                    return true;
                }

                // Naked types..
                var arraySpec = arg.type.typedObjectDef;
                // Other parameters get const when read-only and not a naked memory pointer, or
                // when they are a MemObject typed array with no type parameters or a pointer first
                // parameter; hwtex_const follows only when the ReadOnlyTex bit is set.
                if ((transferMode[arg.name] & TransferMode.ReadWrite) == 0 && // if the argument is read-only
                    (arg.type.flags & QTypeInfo.Flags.NakedMemoryPointer) == 0// but is not a naked memory pointer
                    ||
                    (arraySpec != null && (arraySpec.flags & TypedObjectInfo.TypedObjectFlags.MemObject) >  0 && (arg.type.typeParameters.Length == 0 || arg.type.typeParameters[0].IsPointer)) //... or a typed array with full-indirection
                    ) // .. then we can mark it as a def. read-only array
                {
                    if (!arg.type.access_modifier.HasFlag(AccessModifiers.@const))
                    {
                        // create a clone object for this argument type
                        // as it is no longer consistent with the argument type further down the execution path
                        arg.type = arg.type.Copy();
                        arg.type.access_modifier |= AccessModifiers.@const;

                        // update declaration:
                        Compiler.VariableInfo localVarInfo;
                        if (ktd.localVariables.TryGetValue(arg.name, out localVarInfo))
                        {
                            localVarInfo.TypeInfo = localVarInfo.TypeInfo.Copy();
                            localVarInfo.TypeInfo.access_modifier |= AccessModifiers.@const;
                        }
                        changed = true;
                    }

                    if ((transferMode[arg.name] & TransferMode.ReadOnlyTex) > 0)
                    {
                        // create a clone object for this argument type
                        // as it is no longer consistent with the argument type further down the execution path
                        arg.type = arg.type.Copy();
                        arg.type.access_modifier |= AccessModifiers.hwtex_const;
                        changed = true;
                    }
                }

                // Matrix types never copied into an indexed or member target, so with no NonStatic
                // bit, get ConstantMatrixIndexer whether or not they are written.
                if (Utils_II.IsMatrixType(arg.type) && (transferMode[arg.name] & TransferMode.NonStatic) == 0)
                {
                    arg.type = arg.type.Copy();
                    arg.type.access_modifier |= AccessModifiers.ConstantMatrixIndexer;
                    changed = true;
                }

                // hwconst and hwtex_const require const, either declared or added above; without
                // it an error is raised for the parameter.
                if (!arg.type.access_modifier.HasFlag(AccessModifiers.@const) &&
                    arg.type.access_modifier.HasFlag(AccessModifiers.hwconst))
                {
                    ktd.context.RaiseError("Parameter `{0}` has 'hwconst modifier but does not appear to be constant!", arg.name);
                    throwErrors = true;
                }

                if (!arg.type.access_modifier.HasFlag(AccessModifiers.@const) &&
                    arg.type.access_modifier.HasFlag(AccessModifiers.hwtex_const))
                {
                    ktd.context.RaiseError("Parameter `{0}` has 'hwtex_const modifier but does not appear to be constant!", arg.name);
                    throwErrors = true;
                }

                // These three modifiers are rejected on device functions; the message names the
                // first one present, checked in the order hwconst, hwtex_nearest, hwtex_linear.
                if (arg.type.access_modifier.HasFlag(AccessModifiers.hwconst) ||
                    arg.type.access_modifier.HasFlag(AccessModifiers.hwtex_nearest) ||
                    arg.type.access_modifier.HasFlag(AccessModifiers.hwtex_linear))
                {
                    if (ktd.FunctionDescriptor.functionType == FunctionTypes.DeviceFunction)
                    {
                        ktd.context.RaiseError(
                            "Parameter `{0}`: modifier '{1} cannot be used for device functions!",
                            arg.name,
                            arg.type.access_modifier.HasFlag(AccessModifiers.hwconst)
                                ? "hwconst"
                                : arg.type.access_modifier.HasFlag(AccessModifiers.hwtex_nearest)
                                    ? "hwtex_nearest"
                                    : arg.type.access_modifier.HasFlag(AccessModifiers.hwtex_linear)
                                        ? "hwtex_linear"
                                        : null);
                        throwErrors = true;
                    }
                }
                return true;
            };

            // Arguments and closure variables go through the same lambda; errors are collected and
            // thrown together only after both are done.
            ktd.ModifyFunctionArgs(processParameter, null);
            ModifyClosureVariables(ktd, processParameter);

            if (throwErrors)
                ktd.compiler.ThrowErrors(true);

            return changed;
        }

        /// <summary>
        /// Wraps each closure field in a temporary ArgumentDecl so processParameter can treat it as
        /// an argument, then writes the resulting type back to the field.
        /// </summary>
        private void ModifyClosureVariables(FunctionTransformData ktd, Func<ArgumentDecl, bool> filter)
        {
            foreach (var closureTypeInfo in ktd.FunctionDescriptor.closureVars.fields.Values)
            {
                ArgumentDecl dummyArgDecl = new ArgumentDecl(closureTypeInfo.name, closureTypeInfo.type);
                if (filter(dummyArgDecl))
                {
                    closureTypeInfo.type = dummyArgDecl.type;
                }
            }
        }

        /// <summary>
        /// Marks variable children ReadWrite by position: all of them when inArgTypes is null,
        /// otherwise only where the index is inside inArgTypes and that type lacks const. With
        /// types [const T, U], the second child is marked and the first and any third are not.
        /// </summary>
        private static void MarkNonReadOnlyVariables(IEnumerable<ExpressionTreeNode> nodes, Dictionary<string, TransferMode> transferMode, QTypeInfo[] inArgTypes)
        {
            nodes.ForEach((node, index) =>
            {
                if (node.symbol.type == Expressions.SymbolTypes.Variable)
                    if (inArgTypes == null || index < inArgTypes.Length && !inArgTypes[index].access_modifier.HasFlag(AccessModifiers.@const)) // LocalVariable indexes might be passed to reference parameter
                    {
                        string varName = node.GetVariableName();
                        SetFlag(transferMode, varName, TransferMode.ReadWrite);
                    }
            });
        }

        private static void MarkNonReadOnlyMatrixIndexers(IEnumerable<ExpressionTreeNode> nodes, Dictionary<string, TransferMode> transferMode)
        {
            foreach (var node in nodes)
            {
                string varName;
                if (IsMatrixIndexer(node, out varName))
                    SetFlag(transferMode, varName, TransferMode.ReadWrite);
            }
        }

        /// <summary>
        /// ORs the flag into the stored value as integers, taking a missing key as default(T),
        /// which is 0, so the key is created on first use; ReadWrite (2) then NonStatic (4) leaves
        /// 6.
        /// </summary>
        private static void SetFlag<T>(Dictionary<string, T> dict, string varName, T flag) where T : struct, IConvertible
        {
            T val;
            if (!dict.TryGetValue(varName, out val))
                val = default(T);

            dict[varName] = (T)(object)(val.ToInt32(null) | flag.ToInt32(null));
        }

        /// <summary>
        /// Only an ArrayIndexer node matches, giving the name it indexes; any other node yields
        /// false with a null name.
        /// </summary>
        private static bool IsMatrixIndexer(ExpressionTreeNode node, out string matrixName)
        {
            bool matches = false;
            matrixName = null;
            switch (node.symbol.type)
            {
                case SymbolTypes.ArrayIndexer:
                    matrixName = node.GetVariableName();
                    matches = true;
                    break;

                    var variableExpr = node.children[0];
                    if (variableExpr.symbol.type == SymbolTypes.Variable)
                    {
                        matrixName = variableExpr.GetVariableName();
                        matches = true;
                    }
                    break;
            }
            return matches;
        }

        /// <summary>
        /// Lazily yields the input arguments, then a new ArgumentDecl per closure variable, so both
        /// kinds share one name space in the mode map.
        /// </summary>
        private static IEnumerable<ArgumentDecl> EnumParameters(FunctionDescriptor fd)
        {
            foreach (var arg in fd.inArgs)
                yield return arg;

            foreach (var field in fd.closureVars.fields.Values)
                yield return new ArgumentDecl(field.name, field.type);
        }
    }



}
