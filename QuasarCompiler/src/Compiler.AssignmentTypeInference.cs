/*
 * Infers and checks types for assignment statements while compiling. The operator-level method
 * pops the right side and an optional target from the evaluation stack and branches on the kind of
 * target: a named variable, a list of several targets, a matrix element, a matrix slice or an
 * object member. It reports const, type and dimension conflicts through LocalContext, and each
 * path that completes pushes exactly one result value back. Named targets go to the name-based
 * overload, which finds or creates the VariableInfo in LocalContext, then rejects, merges or
 * replaces its recorded type, records history and returns the resulting type. Compound operators
 * are lowered by pushing both operands and running function-call or operation inference, then
 * assigning the popped result. Element, slice and member targets inside multi-assignments or
 * indexed members re-enter the operator-level method, which depends on that one-push rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quasar.Compiler.Expressions;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Compiler.Logic;
using Quasar.Runtime;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Expects the target beneath the value on the stack. It leaves a single QValue describing
        /// the assigned result, which is Unspecified after most errors so that later inference can
        /// still go on.
        /// </summary>
        private void TypeInferenceForAssignment(OperatorTypes op, Expressions.Symbol assignmentSymbol)
        {
            // The value is popped first because it was pushed last. The target is optional: if
            // nothing else is on the stack, QValue.Empty is used and goes through the switch
            // below.
            QValue rhs = stack.PopValue();
            QValue lhs = stack.CanPop(1) ? stack.Pop<QValue>() : QValue.Empty;
            // For multi-assignments this flag is passed to the name overload as its
            // atomic-operation argument. Compound forms therefore require each named target to
            // exist already.
            bool warnOnRedefinition = op != OperatorTypes.OP_ASSIGN;

            // A spread result cannot be bound directly. An Unspecified placeholder is still pushed
            // so the caller pops the single value it expects.
            if (rhs.type == QValue.Types.QVT_VARIADIC_VALS)
            {
                LocalContext.RaiseError("For this assignment, the result of the spread operator needs to be encapsulated in a vector!");
                stack.Push(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            switch (lhs.type)
            {
                case QValue.Types.QVT_VARIABLE_REF:
                    {
                        // A variable reference carries the variable's name as its payload.
                        string varName = (string)lhs.value;
                        // Plain assignment binds the name directly. The returned type is ignored,
                        // and the unchanged right side is pushed at the end.
                        if (op == OperatorTypes.OP_ASSIGN)
                            TypeInferenceForAssignment(varName, rhs, false, assignmentSymbol);
                        else if (op >= OperatorTypes.OP_XOR_ASSIGN && op <= OperatorTypes.OP_MAX_ASSIGN)
                        {
                            stack.PushValue(lhs);
                            stack.PushValue(rhs);
                            // The function name is picked by the operator's offset from
                            // OP_XOR_ASSIGN, so the enum must keep xor, or, and, min, max
                            // contiguous and in this order. For example, OP_XOR_ASSIGN + 3 selects
                            // "min". The two pushed operands become the call's arguments, and the
                            // call leaves one result.
                            TypeInferenceForFunctionCall(new string[] { "xor", "or", "and", "min", "max" }[op - OperatorTypes.OP_XOR_ASSIGN], 2, assignmentSymbol);
                            rhs = stack.Pop<QValue>();
                            // Passing true makes the name overload report an undefined variable
                            // instead of declaring one, because a compound operator reads the
                            // target first.
                            TypeInferenceForAssignment(varName, rhs, true, assignmentSymbol);
                        }
                        else
                        {
                            stack.PushValue(lhs);
                            stack.PushValue(rhs);
                            // FromAtomic turns the compound operator into its binary form, for
                            // example `+=` into `+`. Operation inference pops the two pushed
                            // operands and pushes the combined result.
                            TypeInferenceForOperation(Utils_II.FromAtomic(op), assignmentSymbol);
                            var computed = stack.Pop<QValue>();
                            // The pushed result is the variable's type after the write, not the
                            // raw computed value, so merged or polymorphic types carry through.
                            rhs = ValueFromTypeInfo(TypeInferenceForAssignment(varName, computed, true, assignmentSymbol));
                        }
                    }
                    break;
                case QValue.Types.QVT_MULTIVAR_REF:
                    {
                        // A bracketed list of targets such as `[a, b] = ...`. Each entry may be a
                        // name, a string name, an element, a slice or a member.
                        var refs = (QMultiVarRef)lhs.value;

                        // A multi-reference on the right side typically stands for several
                        // returned values; its entries pair with the targets by position.
                        if (rhs.type == QValue.Types.QVT_MULTIVAR_REF)
                        {
                            if (rhs.value is QMultiVarRef)
                            {
                                var refs2 = (QMultiVarRef)rhs.value;
                                // For example, `[a, b] = f()` where f yields three values reports
                                // "Expected: 3 ... (got 2)", and the result becomes Unspecified.
                                if (refs.refs.Length != refs2.refs.Length)
                                {
                                    LocalContext.RaiseError(assignmentSymbol, "Expected: {0} output variables for multi-assignment (got {1})!", refs2.refs.Length, refs.refs.Length);
                                    rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                                }
                                else
                                    for (int i = 0; i < refs.refs.Length; i++)
                                    {
                                        // Named targets are bound directly; element, slice and
                                        // member targets are pushed and re-enter this method,
                                        // which pushes one result that is popped again here.
                                        switch (refs.refs[i].type)
                                        {
                                            // String entries are treated as variable names, the
                                            // same as variable references.
                                            case QValue.Types.QVT_VARIABLE_REF: case QValue.Types.QVT_STRING:
                                                TypeInferenceForAssignment((string)refs.refs[i].value, refs2.refs[i], warnOnRedefinition, assignmentSymbol);
                                                break;
                                            case QValue.Types.QVT_MATRIXEL_REF:
                                            case QValue.Types.QVT_MATRIXSLICE_REF:
                                            case QValue.Types.QVT_MEMBER_REF:
                                                // The popped result is discarded because the pushed
                                                // value describes the whole multi-assignment.
                                                stack.PushValue(refs.refs[i]);
                                                stack.PushValue(refs2.refs[i]);
                                                TypeInferenceForAssignment(op, assignmentSymbol);
                                                stack.Pop<QValue>();
                                                break;
                                        }
                                    }
                            }
                            else
                                for (int i = 0; i < refs.refs.Length; i++)
                                {
                                    // When the right side's payload is not a QMultiVarRef, every
                                    // target is bound to Unspecified, so each is declared with an
                                    // unknown type.
                                    TypeInferenceForAssignment((string)refs.refs[i].value, ValueFromTypeInfo(QTypeInfo.Unspecified), warnOnRedefinition, assignmentSymbol);
                                }
                        }
                        else if (rhs.type == QValue.Types.QVT_MATRIX || rhs.type == QValue.Types.QVT_MATRIX)
                        {
                            // For a matrix right side the payload is its type info, not a runtime
                            // value.
                            var vti = (QTypeInfo)rhs.value;
                            // The count is checked only when the length is known. A vector of
                            // length 3 assigned to `[a, b]` is an error, while an unknown length
                            // lets every target through.
                            if (vti.typeLength.HasValue && vti.typeLength.Value != refs.refs.Length)
                            {
                                LocalContext.RaiseError(assignmentSymbol, "Expected: {0} output variables for multi-assignment (got {1})!", vti.typeLength.Value, refs.refs.Length);
                                rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                            }
                            else
                                for (int i = 0; i < refs.refs.Length; i++)
                                {
                                    // Target i receives the inferred type of element i of the
                                    // vector.
                                    var val = ValueFromTypeInfo(vti.GetElementTypeAtPosition(new int[] { i }));
                                    switch (refs.refs[i].type)
                                    {
                                        case QValue.Types.QVT_VARIABLE_REF: case QValue.Types.QVT_STRING:
                                            TypeInferenceForAssignment((string)refs.refs[i].value, val, warnOnRedefinition, assignmentSymbol);
                                            break;
                                        case QValue.Types.QVT_MATRIXEL_REF:
                                        case QValue.Types.QVT_MATRIXSLICE_REF:
                                        case QValue.Types.QVT_MEMBER_REF:
                                            stack.PushValue(refs.refs[i]);
                                            stack.PushValue(val);
                                            TypeInferenceForAssignment(op, assignmentSymbol);
                                            stack.Pop<QValue>();
                                            break;
                                    }
                                }
                        }
                        else
                        {
                            // Any other right side cannot be split by position, so every target
                            // receives Unspecified and so does the pushed result.
                            for (int i = 0; i < refs.refs.Length; i++)
                            {
                                switch (refs.refs[i].type)
                                {
                                    case QValue.Types.QVT_VARIABLE_REF: case QValue.Types.QVT_STRING:
                                        TypeInferenceForAssignment((string)refs.refs[i].value, ValueFromTypeInfo(QTypeInfo.Unspecified), warnOnRedefinition, assignmentSymbol);
                                        break;
                                    case QValue.Types.QVT_MATRIXEL_REF:
                                    case QValue.Types.QVT_MATRIXSLICE_REF:
                                    case QValue.Types.QVT_MEMBER_REF:
                                        stack.PushValue(refs.refs[i]);
                                        stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                                        TypeInferenceForAssignment(op, assignmentSymbol);
                                        stack.Pop<QValue>();
                                        break;
                                }
                            }
                            rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                    }
                    break;
                case QValue.Types.QVT_MATRIXEL_REF:
                    {
                        // `A[i, j] = y`: the element type of A is compared with the type of y.
                        QMatrixElemRef eref = (QMatrixElemRef)lhs.value;

                        QTypeInfo mat = TypeInfoFromValue(eref.matrix);
                        QTypeInfo el = mat.GetElementType();
                        QTypeInfo Y = TypeInfoFromValue(rhs);

                        QValue.Types specA = el.typeSpec;
                        QValue.Types specY = Y.typeSpec;

                        // The const error is reported but the checks below still run, so further
                        // mismatches are also reported.
                        if ((mat.access_modifier & AccessModifiers.@const) > 0)
                            LocalContext.RaiseError(assignmentSymbol, "Writing to a constant matrix is not permitted!");

                        // Writing a complex value into a real matrix is rejected. The opposite
                        // case, complex element and real value, is a widening and skips the
                        // comparison below.
                        if (specA == QValue.Types.QVT_SCALAR && specY == QValue.Types.QVT_COMPLEXSCALAR)
                        {
                            LocalContext.RaiseError(assignmentSymbol, "Cannot assign a complex scalar value to a real-valued matrix!");
                            rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                        else if (specA != QValue.Types.QVT_COMPLEXSCALAR || specY != QValue.Types.QVT_SCALAR)
                        {
                            // A void specification means the value's type is unknown, so nothing
                            // can be compared.
                            if (specY != QValue.Types.QVT_VOID)
                            {
                                // Only plain assignment reports a mismatch here. Compound
                                // operators leave the check to the operation inference that
                                // combined the operands.
                                if (!CheckTypeWithMildComparison(Y.CompareToSpecification(el)) && op == OperatorTypes.OP_ASSIGN)
                                {
                                    LocalContext.RaiseError(assignmentSymbol, "Type mismatch for assignment: cannot convert from `{0}` to `{1}`!", Y.ToString(), el.ToString());
                                    rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                                }
                            }
                        }
                    }
                    break;
                case QValue.Types.QVT_MATRIXSLICE_REF:
                    {
                        // `A[idx...] = Y`: the whole matrix type is compared with Y, and then the
                        // slice shape is compared with Y's dimensions.
                        QMatrixSliceRef mref = (QMatrixSliceRef)lhs.value;

                        QTypeInfo mat = TypeInfoFromValue(mref.matrix);
                        QTypeInfo Y = TypeInfoFromValue(rhs);

                        QValue.Types specA = mat.typeSpec;
                        QValue.Types specY = Y.typeSpec;

                        // A non-scalar value is replaced by the evaluation of the slice reference
                        // itself. Y and specY were taken beforehand, so every check below still
                        // uses the original value's type.
                        if (!Utils_II.IsScalar(Y))
                            rhs = stack.Evaluate(lhs);

                        if ((mat.access_modifier & AccessModifiers.@const) > 0)
                            LocalContext.RaiseError(assignmentSymbol, "Writing to a constant matrix is not permitted!");

                        if (specA == QValue.Types.QVT_SCALAR && specY == QValue.Types.QVT_COMPLEXSCALAR)
                        {
                            LocalContext.RaiseError(assignmentSymbol, "Cannot assign a complex matrix to a slice of a real-valued matrix!");
                            rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                        else if (!(specA == QValue.Types.QVT_COMPLEXSCALAR && specY == QValue.Types.QVT_SCALAR || // ok
                                   specA == QValue.Types.QVT_MATRIX && specY == QValue.Types.QVT_SCALAR || // ok
                                   specA == QValue.Types.QVT_MATRIX && specY == QValue.Types.QVT_COMPLEXSCALAR || // ok
                                   specA == QValue.Types.QVT_MATRIX && specY == QValue.Types.QVT_SCALAR || // ok
                                   specY == QValue.Types.QVT_VOID))
                        {
                            TypeComparisonResult compResult = Y.GetElementType().CompareToSpecification(mat.GetElementType());
                            // An error is raised only when the comparison is not mildly compatible
                            // and its result is neither DoesnotComply nor TypeMismatch.
                            if (!CheckTypeWithMildComparison(compResult) && compResult != TypeComparisonResult.DoesnotComply && compResult != TypeComparisonResult.TypeMismatch)
                            {
                                LocalContext.RaiseError(assignmentSymbol, "Type mismatch for assignment: cannot convert from `{0}` to `{1}`!", Y.ToString(), mat.ToString());
                                rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                            }
                        }

                        // The shape checks apply only when the value is a matrix; a scalar fills
                        // any slice.
                        if (Utils_II.IsMatrixType(Y))
                        {
                            bool dimMismatch = false;
                            bool fullDimReq = false;

                            // A single index into a matrix with more than one dimension is treated
                            // as linear indexing. Both flags are set, so the message naming the
                            // expected element type is raised.
                            if (mref.indices.Length == 1 && mat.max_dims > 1) // assume linear indexing is used, throw an error only if the number of elements do not match
                            {
                                dimMismatch = true;
                                fullDimReq = true;
                            }
                            else if (Y.max_dims == 1 && mref.indices.All(ind => ind.type != QValue.Types.QVT_VOID))
                            {
                                var inferredVectorLengths = mref.indices.Select(TypeInfoFromValue).Where(Utils_II.IsVector).ToArray();
                                int sliceNumel;
                                int numel;
                                if (inferredVectorLengths.Length == 1 && inferredVectorLengths[0].TryInferNumel(out sliceNumel) && Y.TryInferNumel(out numel))
                                    dimMismatch = sliceNumel != numel;// the only vector length does not equal Numel of the lhs, "A[[...,[n,1],...,[1,n]]] = 0"
                            }
                            else if (mref.indices.All(ind => ind.type != QValue.Types.QVT_VOID)) // ignore partial indices
                            {
                                // Otherwise the indices are walked in order, and j counts only the
                                // vector indices, so the k-th vector index is matched against
                                // dimension k of the value. For example, `A[v3, 0, w4] = Y` where
                                // Y is 2x4 compares 3 with 2 and stops at the first mismatch.
                                for (int i = 0, j = 0; i < mref.indices.Length && !dimMismatch; i++)
                                {
                                    if (Utils_II.IsVector(TypeInfoFromValue(mref.indices[i])))
                                    {
                                        int sliceNumel;
                                        int numel;
                                        dimMismatch |= TypeInfoFromValue(mref.indices[i]).TryInferNumel(out sliceNumel) && Y.TryInferMatrixSizeAlongDim(j, out numel) && sliceNumel != numel;
                                        j++;
                                    }
                                }
                            }

                            // The index list in the message shows each index's inferred element
                            // count, or ":" when it cannot be inferred. The first message uses
                            // arguments {0} and {1}, and the second uses {0} and {2}.
                            if (dimMismatch)
                                LocalContext.RaiseError(assignmentSymbol, !fullDimReq ?
                                    "Type mismatch for assignment: the dimensions of the value `{0}` do not match the array slice ({1})!" :
                                    "Type mismatch for assignment: the value has type `{0}` while a value of type `{2}` is expected!",
                                    Y.ToString(), string.Join(",", mref.indices.Select(ind =>
                                    {
                                        int Numel;
                                        return TypeInfoFromValue(ind).TryInferNumel(out Numel) ? Numel.ToString() : ":";
                                    })), mat.GetElementType().ToString());
                        }

                        // With a compound operator, the pushed result is the slice's own evaluated
                        // value rather than the right side.
                        if (Utils_II.IsAtomicOperator(op))
                        {
                            // variable is read before it is written
                            stack.PushValue(mref);
                            rhs = stack.Evaluate(stack.Pop<QValue>());
                        }
                    }
                    break;
                case QValue.Types.QVT_MEMBER_REF:
                    {
                        // Writes to `obj.field` or `obj.field[...]`. An untyped object can gain
                        // fields when they are first assigned.
                        QMemberRef mref = (QMemberRef)lhs.value;
                        QTypeInfo Y = TypeInfoFromValue(rhs);
                        var pq = Y.typeSpec;

                        // When the object is a null pointer, no checks run and the right side
                        // passes through unchanged.
                        if (IsNullPointer(mref.obj))
                            break;

                        TypedObjectInfo oi;

                        var objType = TypeInfoFromValue(mref.obj);
                        // Only typed and untyped objects can hold members; any other object kind
                        // throws instead of reporting a compile error.
                        switch (mref.obj.type)
                        {
                            case QValue.Types.QVT_TYPEDOBJECT:
                                oi = objType.GetTypedObjectInfo();
                                break;
                            case QValue.Types.QVT_UNTYPEDOBJECT:
                                {
                                    oi = objType.GetTypedObjectInfo();
                                    // With no type info for an untyped object, Unspecified is
                                    // pushed and the method returns early. This also skips the
                                    // unconst step at the end.
                                    if (oi == null)
                                    {
                                        rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                                        stack.PushValue(rhs);
                                        return;
                                    }
                                }
                                break;
                            default:
                                throw new InvalidOperationException();
                        }

                        TypedFieldInfo fi;
                        // If the field is missing from a typed object, the optimizer is asked
                        // whether it exists elsewhere. If it does, the result is Unspecified; if
                        // not, an error is reported. An untyped object instead gets a new field
                        // typed from the value with const removed.
                        if (!oi.fields.TryGetValue(mref.memberName, out fi))
                        {
                            if (mref.obj.type == QValue.Types.QVT_TYPEDOBJECT)
                            {
                                if (expressionOptimizer.FieldExists(oi, mref.memberName))
                                {
                                    rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                                    break;
                                }
                                LocalContext.RaiseError(assignmentSymbol, "Class `{0}` does not contain a field with name `{1}`!", oi.name, mref.memberName);
                            }
                            else
                                oi.AddField(new TypedFieldInfo(mref.memberName, TypeInfoFromValue(Unconst(ValueFromTypeInfo(Y), rhs.type))));
                            // Each missing-field case, including the reported error, continues
                            // with the value's type as the result.
                            rhs = ValueFromTypeInfo(Y);
                        }
                        else if (mref.indices.Length == 0)
                        {
                            // Immutability is reported but does not stop the type check below.
                            if ((oi.flags & TypedObjectInfo.TypedObjectFlags.Immutable) > 0)
                                LocalContext.RaiseError(assignmentSymbol, "Class `{0}` is immutable - cannot modify its members! (maybe you intended to declare a `mutable class`?)", oi.name);

                            // On a mismatch, a typed object reports an error, while an untyped
                            // object widens the field to Unspecified so it can hold either type.
                            if (pq != QValue.Types.QVT_VOID && !CheckTypeWithMildComparison(Y.CompareToSpecification(fi.type)))
                            {
                                if (mref.obj.type == QValue.Types.QVT_TYPEDOBJECT)
                                    LocalContext.RaiseError(assignmentSymbol, "Type mismatch for assignment: cannot convert from `{0}` to `{1}`!", Y.ToString(), fi.type.ToString());
                                else
                                    fi.type = QTypeInfo.Unspecified;
                                rhs = ValueFromTypeInfo(QTypeInfo.Unspecified);
                            }
                        }
                        else
                        {
                            // Indexed field write: the field's type and the indices are pushed for
                            // the indexer inference. Its result stays beneath the right side and
                            // becomes the nested call's target, and the nested call's single push
                            // is popped as the result.
                            stack.PushValue(ValueFromTypeInfo(fi.type));
                            stack.Push(mref.indices);
                            TypeInferenceForArray2ndLevelIndexer(mref.indices.Length, assignmentSymbol);
                            stack.Push(rhs);
                            TypeInferenceForAssignment(op, assignmentSymbol);
                            rhs = stack.Pop<QValue>();
                        }
                    }
                    break;
                // A void or matrix target has no checks, and the right side passes through
                // unchanged.
                case QValue.Types.QVT_VOID:
                case QValue.Types.QVT_MATRIX:
                    break;
                default:
                    // Any other target type, including the Empty placeholder if its type lands
                    // here, is reported as an invalid assignment, and the right side is still
                    // pushed.
                    LocalContext.RaiseError(assignmentSymbol, "Invalid assignment (the left handed side is `{0}`)!", lhs);
                    break;
            }

            // enforce that computed type will remain const
            if (Utils_II.IsAtomicOperator(op))
                rhs = Unconst(rhs, rhs.type);

            // This single push is what every caller of this method, including its recursive calls,
            // pops.
            stack.PushValue(rhs);
        }

        /// <summary>
        /// Binds a value to a named variable in LocalContext and returns the variable's resulting
        /// type. isAtomicOperation is true for compound writes, which require the variable to exist
        /// and change how the stored value is replaced.
        /// </summary>
        private QTypeInfo TypeInferenceForAssignment(string name, QValue value, bool isAtomicOperation, Expressions.Symbol assignmentSymbol)
        {
            // A multi-value result cannot bind to one name. For example, a function with no return
            // values reports "Function has no return values!". Processing continues with the value
            // as given.
            if (value.type == QValue.Types.QVT_MULTIVAR_REF)
            {
                if (!(value.value is QMultiVarRef))
                    LocalContext.RaiseError(assignmentSymbol, "Multi-variable reference [...] expected!");
                else
                {
                    var varRef = (QMultiVarRef)value.value;
                    LocalContext.RaiseError(assignmentSymbol, varRef.refs.Length == 0 ? "Function has no return values!" : 
                    "Expected: {0} output variables for multi-assignment (got only one).", varRef.refs.Length);
                }
            }

            bool declaration;
            VariableInfo var;
            if (LocalContext.TryGetValue(name, out var))
            {
                declaration = false;

                QTypeInfo varType = var.TypeInfo;
                QTypeInfo valType = TypeInfoFromValue(value);

                // True when this instruction is the variable's defining one and the variable was
                // not only declared in advance, for example the first `x = 1` itself.
                bool variableFirstEncounteredHere = var.definingInstruction == LocalContext.currentInstruction && (var.flags & VariableInfo.Flags.DeclaredOnly) == 0;

                // Writing to the variable clears any declaration barrier set on it.
                var.flags &= ~VariableInfo.Flags.DeclarationBarrier;
                
                // variable has been auto-promoted to constant type
                if (varType.typeSpec == QValue.Types.QVT_VOID && varType.access_modifier != AccessModifiers.none && var.definingInstruction == LocalContext.currentInstruction)
                {
                    valType = valType.Copy();
                    valType.access_modifier = varType.access_modifier;
                    var.TypeInfo = valType;
                    return valType;
                }
                else if (var.isClosureVariable && (var.flags & VariableInfo.Flags.IsReturnValue) == 0)
                {
                    // The error text quotes the line of the variable's first recorded access.
                    LocalContext.RaiseError("Variable `{0}` is already used as a closure variable on line {1}. Closure variables are read-only and cannot be changed!", name, var.accesses[0].LineNumber);
                }
                else if ((varType.access_modifier & AccessModifiers.@const) > 0 && (var.flags & VariableInfo.Flags.IsArgument) > 0 && var.definingInstruction != LocalContext.currentInstruction)
                {
                    LocalContext.RaiseError(assignmentSymbol, "Attempt to alter the constant value `{0}`!", name);
                }
                else if ((var.flags & VariableInfo.Flags.IsClass) > 0 && !variableFirstEncounteredHere)
                {
                    LocalContext.RaiseError(assignmentSymbol, "Variable `{0}` is constant and cannot be overwritten!", name);
                }
                else if (!isAtomicOperation && (varType.access_modifier & valType.access_modifier & AccessModifiers.@const) > 0 && var.definingInstruction == LocalContext.currentInstruction)
                {
                    // When both sides are const and this is a plain write at the defining
                    // instruction, the constant value is written onto a copy of the type info.
                    var.TypeInfo = var.TypeInfo.Copy();
                    var.TypeInfo.constantValue = valType.constantValue;
                }

                // When the value's type is void (unknown), no comparison or merge is possible, so
                // only the access and storage steps below run.
                if (valType.typeSpec != QValue.Types.QVT_VOID) // is the new value explicitly typed?
                {
                    if (!variableFirstEncounteredHere || (var.flags & VariableInfo.Flags.KnownGoodType) > 0 || varType.typeSpec != QValue.Types.QVT_VOID)// if the value has been implicitly typed, we don't need to go further
                    {
                        // A conflict is any of: the types are not mildly compatible; a known-good
                        // variable receives a value of a different kind; the value has more
                        // dimensions; or the value has fewer dimensions outside host functions.
                        // For example, a 2-D matrix variable given a vector inside a kernel
                        // function is a narrowing conflict.
                        if (!CheckTypeWithMildComparison(valType.CompareToSpecification(varType)) ||
                            ((var.flags & VariableInfo.Flags.KnownGoodType) > 0 && value.type != varType.typeSpec) ||
                            (valType.max_dims > varType.max_dims ||
                            (valType.max_dims < varType.max_dims && LocalContext.fd.functionType != FunctionTypes.HostFunction)))
                        {
                            if (!variableFirstEncounteredHere || (var.flags & VariableInfo.Flags.KnownGoodType) > 0) // has the variable been explicitly typed?
                            {
                                if (varType.typeSpec != QValue.Types.QVT_VOID)
                                {
                                    // the types don't match  => throw error
                                    if (LocalContext.fd.functionType != FunctionTypes.HostFunction || ((var.flags & VariableInfo.Flags.KnownGoodType) > 0 && 
                                        (valType.CompareToSpecification(varType) == TypeComparisonResult.SizeMismatch || !CheckTypeSpec(value.type, varType.typeSpec) && !CheckTypeWithMildComparison(valType.CompareToSpecification(varType)))))
                                    {
                                        // Instructions without a valid line number report nothing.
                                        if (CurrentInstruction.LineNumber.IsValid)
                                        {
                                            // In host functions, compound writes never report
                                            // here.
                                            if (LocalContext.fd.functionType != FunctionTypes.HostFunction || !isAtomicOperation)
                                            {
                                                if (valType.max_dims < varType.max_dims)
                                                    LocalContext.RaiseError(assignmentSymbol, "`{0}`: variable first declared as `{2}` - type narrowing from `{2}` to `{1}` is not supported within the context of this {3} function!", name, value.value, var.TypeInfo, GetFunctionTypeString(LocalContext.fd.functionType));
                                                else if (valType.CompareToSpecification(varType) == TypeComparisonResult.ConstantMismatch)
                                                {
                                                    // The suggested annotation is the declared type with
                                                    // its fixed size, and any dimension expression,
                                                    // removed.
                                                    QTypeInfo decay = var.TypeInfo.Copy();
                                                    decay.fixedMatrixSize = null;
                                                    if (decay is ConstrainedMatrixTypeInfo)
                                                        (decay as ConstrainedMatrixTypeInfo).dimsExpr = null;
                                                    LocalContext.RaiseError(assignmentSymbol, "`{0}`: variable first declared as `{2}` - now inferred `{1}`, which is not supported within the context of this {3} function! Consider adding the type annotation `:{4}` at the first definition on line {5}", name, value.value, var.TypeInfo, GetFunctionTypeString(LocalContext.fd.functionType), decay, var.definingInstruction?.LineNumber);
                                                }
                                                else
                                                    LocalContext.RaiseError(assignmentSymbol, "`{0}`: the type of the rhs `{1}` does not match its definition `{2}`!", name, value.type != QValue.Types.QVT_TYPEINFO ? (object)value.value : "type", var.TypeInfo);
                                            }
                                        }
                                    }
                                }
                                // Even after an error the types are merged unless the variable is
                                // forced non-polymorphic. If the merge gives a TypeClass, the
                                // variable is marked polymorphic.
                                if ((var.flags & VariableInfo.Flags.ForceNonPolymorphic) == 0)
                                {
                                    var promotedValType = TypeClass.Merge(varType, valType);
                                    if (promotedValType is TypeClass) 
                                        var.flags |= VariableInfo.Flags.IsPolymorphic;
                                    value = ValueFromTypeInfo(promotedValType);
                                }
                            }
                            else
                            {
                                // At first encounter with no known-good flag, only class-instance
                                // variables report the mismatch. Other variables simply continue
                                // with the new value.
                                if (varType.typeSpec != QValue.Types.QVT_VOID) // standard variable != type
                                {
                                    if (varType.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT || varType.typeSpec == QValue.Types.QVT_TYPEDOBJECT) // a class instance and the new value does not match
                                        LocalContext.RaiseError(assignmentSymbol, "`{0}`: the type of the rhs `{1}` does not match its definition `{2}`!", name, value.value, var.TypeInfo);
                                }
                            }
                        }
                        else // if ok, try to merge the types
                        {
                            // Compatible types are merged only when they differ and the value is
                            // neither of lower rank nor non-compliant.
                            if ((!variableFirstEncounteredHere || varType.typeSpec != QValue.Types.QVT_VOID) && !valType.Equals(varType) && valType.CompareToSpecification(varType) != TypeComparisonResult.LowerRank && valType.CompareToSpecification(varType) != TypeComparisonResult.DoesnotComply)
                            {
                                // A value that complies but differs only in const-ness leaves the
                                // variable unchanged.
                                if (valType.CompareToSpecification(varType) == TypeComparisonResult.Comply && valType.IsConst != varType.IsConst) // special case for implicit constant variables
                                { }
                                else if (variableFirstEncounteredHere)
                                {
                                    // don't promote const if variable previously didn't have that property
                                    var newType = valType.Copy();
                                    // The modifier is ORed, so a const recorded earlier survives,
                                    // while the value's own modifiers are also kept.
                                    newType.access_modifier |= var.TypeInfo.access_modifier;
                                    
                                    var.TypeInfo = newType;
                                    value = ValueFromTypeInfo(valType);
                                }
                                else
                                {
                                    // On later writes the stored type is not replaced. The value
                                    // becomes the merged type, which the storage step below may
                                    // store.
                                    var promotedValType = TypeClass.Merge(varType, valType);
                                    value = ValueFromTypeInfo(promotedValType);
                                }
                            }
                        }
                    }
                }

                // Records this instruction as a write access.
                var.MarkAccess(true, LocalContext.currentInstruction);

                TruthValueSystem tvs = LocalContext.currentInstruction.TVS;
                // Assertions in the current basic block that mention this variable are withdrawn,
                // because the write may make them false.
                if (tvs != null && tvs.Expression != BooleanExpr.True)
                    tvs.UnassertTrue(tvs.GetAllAssertions(LocalContext.currentInstruction.BasicBlock, new HashSet<ExpressionTreeNode>() { ExpressionTreeNodeUtils.MakeVariableRef(name) }));
            }
            else // variable declared for the first time
            {
                if (isAtomicOperation)
                {
                    // A compound write to an undeclared name is always an error. Closure names
                    // additionally get the read-only message, and no variable is created.
                    if (LocalContext.fd.closureVars != null && LocalContext.fd.closureVars.fields.ContainsKey(name))
                        LocalContext.RaiseError(assignmentSymbol, "The non-local variable `{0}` is read-only. Make a local copy instead.", name);
                    // variable is not declared, but the operator requires it to exist
                    LocalContext.RaiseError(assignmentSymbol, "Undefined variable: `{0}`!", name);
                    return QTypeInfo.Unspecified;
                }

                // `_` discards the value: nothing is recorded, and the type is Unspecified.
                if (name == "_")
                    return QTypeInfo.Unspecified;

                declaration = true;

                // identifier is a possible match with a reserved symbol; throw an error
                if (IsReservedName(name))
                    LocalContext.RaiseError(assignmentSymbol, "Variable name `{0}` is reserved! Please choose another name.", name);

                QTypeInfo valType = TypeInfoFromValue(value);

                var = new VariableInfo(name, value, LocalContext.currentInstruction, LocalContext);
                var.MarkAccess(true, LocalContext.currentInstruction);

                // Outside host functions a static type pins the variable, so later writes skip the
                // storage step below.
                if (LocalContext.fd.functionType != FunctionTypes.HostFunction && valType.IsStatic)
                    var.flags |= VariableInfo.Flags.ForceNonPolymorphic;

                // Assigning to a closure name creates a local shadow and warns instead of failing.
                if (LocalContext.fd.closureVars != null && LocalContext.fd.closureVars.fields.ContainsKey(name))
                    ShowWarning(linenumber, assignmentSymbol, true, WarningTypes.WriteToClosureVariable, "Warning: variable name `{0}` is defined in a non-local context of the function `{1}`. Changes to the variable are only visible locally.", name, LocalContext.fd.name);
                else
                {
                    // search for name conflicts (another module defined a class with same name)
                    VariableInfo previousDef;
                    // Checked only when the name is not a closure variable. A class with the same
                    // name in another module is an error.
                    if (LocateVariable(name, out previousDef) && (previousDef.flags & VariableInfo.Flags.IsClass) > 0)
                        LocalContext.RaiseError(assignmentSymbol, "Variable `{0}` has the same name as type `{0}` defined in '{1}.q' line {2}.", name, previousDef.definingContext.fd.declaring_module, previousDef.definingInstruction?.LineNumber);
                }

                LocalContext[name] = var;
            }

            // only store if object is not a const value type
            if (declaration || (var.flags & VariableInfo.Flags.ForceNonPolymorphic) == 0)
            {
                // A snapshot of the type, access count, flags without IsArgument, and closure
                // status is pushed before the variable changes.
                if (!declaration)
                {
                    // track previous state of the variable
                    LocalContext.variableHistory.Push(new VariableHistoryItem()
                    {
                        varName = name,
                        varType = var.type,
                        accessCount = var.accesses.Count,
                        flags = var.flags & ~VariableInfo.Flags.IsArgument,
                        isClosureVariable = var.isClosureVariable
                    });
                }

                var.basicBlockLastWritten = LocalContext.currentInstruction.BasicBlock;

                // if the variable is not assigned in an atomic assignment (x += a) or both the variable and the right side are not matrices
                if (!isAtomicOperation || var.type.type == QValue.Types.QVT_VOID || IsScalar(var.type) && (!IsScalar(value) || (TypeInfoFromValue(var.type).access_modifier & AccessModifiers.@const) > 0))
                {
                    // Null-pointer values never replace the stored value, and stored values have
                    // const removed.
                    if (!IsNullPointer(value))
                        var.type = Unconst(value, value.type);
                }
            }

            // The type returned may differ from the value passed in, after merging or adoption.
            return var.TypeInfo;
        }

        /// <summary>
        /// Used in error messages. Host and kernel map to their names, and every other function
        /// type reads "device".
        /// </summary>
        private static string GetFunctionTypeString(FunctionTypes functionType)
        {
            if (functionType == FunctionTypes.HostFunction)
                return "host";
            else if (functionType == FunctionTypes.KernelFunction)
                return "kernel";
            return "device";
        }

        internal InstructionNode CurrentInstruction
        {
            // Null when no context is active, so callers must check before using it.
            get { return contexts.IsEmpty ? null : contexts.LocalContext.currentInstruction; }
        }

        internal InstructionList Instructions { get { return instructions; } set { instructions = value; } }

        public CompilerSettings Settings { get { return settings; } }

        public ExpressionOptimizer ExpressionOptimizer { get { return expressionOptimizer; } }

        /// <summary>
        /// Exposes the context stack's shared type cache.
        /// </summary>
        public TypeCache TypeCache { get { return contexts.typeCache; } }
    }
}
