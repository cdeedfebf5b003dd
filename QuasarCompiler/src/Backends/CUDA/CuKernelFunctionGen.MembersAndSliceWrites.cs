/*
 * Generates CUDA source statements for a kernel's member accesses: reading, writing and atomically
 * updating struct fields, calling member functions on a few built-in typed objects, writing and
 * atomically updating matrix slices (with surface writes for hardware-texture-mapped matrices),
 * and unary operators. Each emitter turns its KRef operands into Variables with GetVariable,
 * allocates a result with CreateVariable, and appends a statement built from a format string whose
 * {n} placeholders are filled with the given expressions. Write paths call OnVariableWrite first,
 * so a const target throws before any statement is added. Slice operations that cannot be one call
 * are split into per-element reads, writes or inplace operations, and the per-element results are
 * packed back into a vector by EmitMatrixConstructor. Member-function generation can set the
 * generator's grid-synchronization flags as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;

using Quasar.Utils;
using Quasar.Compiler;
using Quasar.TypeSystem;

using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Picks one of three access forms from the field and source types: composite results are
        /// bound by reference through an lref cast, fields of plain objects are read directly, and
        /// any other source is read through a getter call. In every form, "." is used only when obj
        /// is not a pointer ref and the source variable is not held by reference; otherwise "-&gt;"
        /// is used.
        /// </summary>
        public KRef EmitStructFieldRead(KRef obj, TypedFieldInfo field)
        {
            Variable src = GetVariable(obj);
            Variable dst = CreateVariable(TypeConverter(field.type), null, false);

            // Typed-object and vector fields are not copied. dst is marked byRef and as a memory
            // reference, so it aliases the field's storage, and later member accesses on dst in
            // this class pick "->". Example: a by-ref source p with field f of type T yields
            // "((lref<T>)p->f)".
            if (dst.data.is_typedobject() || dst.data.is_vecX())
            {
                dst.byRef = true;
                dst.flags |= VariableFlags.IsMemoryReference;

                AddAssignmentStatement(dst, new StructFieldExpr(
                    !obj.is_pointerref() && !src.byRef ? "((lref<{2}>){0}.{1})" : "((lref<{2}>){0}->{1})",
                                                            src, DecorateFieldName(field.name), TranslateTypeName(dst.data, TypeConverter)));
            }
            else if (src.data.type == KTypeId.@object)
            {
                // For an object-typed source the field is read by value with a plain member access
                // and no cast.
                AddAssignmentStatement(dst, new StructFieldExpr(!obj.is_pointerref() && !src.byRef ? "{0}.{1}" : "{0}->{1}",
                                                            src, DecorateFieldName(field.name)));
            }
            else
            {
                // The remaining sources expose the field as an accessor method. Only the first
                // CuGenAttribute is consulted: its aliasName replaces the field name, and
                // DecorateFieldName is not applied to it. Without an attribute, the raw field name
                // is called as a method.
                var attributes = (CuGenAttribute[])field.boundField.GetCustomAttributes(typeof(CuGenAttribute), true);
                string aliasFieldName = field.name;
                if (attributes.Length > 0)
                {
                    aliasFieldName = attributes[0].aliasName;
                }

                // Placeholder {2} is the cast text and is placed before the source. With
                // castGetValueToInt set and alias "n", a by-value source s gives "(int)s.n()";
                // without the flag, the prefix is empty.
                var typeCast = attributes.Length > 0 && attributes[0].castGetValueToInt ? "(int)" : string.Empty;

                AddAssignmentStatement(dst, new StructFieldExpr(!obj.is_pointerref() && !src.byRef ? "{2}{0}.{1}()" : "{2}{0}->{1}()",
                                                    src, new ConstantExpr<string>(aliasFieldName), new ConstantExpr<string>(typeCast)));
            }
            return dst.data;
        }

        /// <summary>
        /// Emits a single "obj.field = value" (or "-&gt;") statement. It returns the value's own
        /// ref rather than a new variable, so the assignment evaluates to the value that was
        /// written.
        /// </summary>
        public KRef EmitStructFieldWrite(KRef obj, TypedFieldInfo field, KRef value)
        {
            var src = GetVariable(obj);
            var val = GetVariable(value);

            // Rejects const-qualified objects before the statement is appended, so no partial
            // write is generated.
            OnVariableWrite(src);

            AddStructOperationStatement(!obj.is_pointerref() && !src.byRef ? "{0}.{1} = {2}"
                                        : "{0}->{1} = {2}", src, ExpressionFlags.Default,
                                        DecorateFieldName(field.name), val);

            return val.data;
        }

        /// <summary>
        /// Emits an atomic read-modify-write on a field and returns the atomic call's result. When
        /// refvalue is undefined, val stands in for it, so the three-operand format always has an
        /// argument for placeholder {5}.
        /// </summary>
        public KRef EmitStructFieldInplaceOperation(KRef obj, TypedFieldInfo field, KRef value, KRef refvalue, OperatorTypes op)
        {
            var src = GetVariable(obj);
            var val = GetVariable(value);
            var refval = refvalue.is_defined ? GetVariable(refvalue) : val;

            OnVariableWrite(src);

            string nAtomic = GetAtomicOperationName(op);
            int nAtomicOperands = GetAtomicOperationNumArgs(op);

            // This test looks at the object's type, not the field's: when the object itself is an
            // integer scalar or integer vector, only add and subtract are accepted and every other
            // operator throws.
            if (src.data.type == KTypeId.iscalar || src.data.type == KTypeId.ivecX)
            {
                if (op != OperatorTypes.OP_ADD && op != OperatorTypes.OP_SUB)
                {
                    throw new KernelFunctionGeneratorException("Atomic operation `{0}` is not supported in this context!",
                                                                Utils.ToCustomString(op));
                }
            }

            // dst takes the field's converted type and receives whatever the atomic function call
            // evaluates to.
            var dst = CreateVariable(TypeConverter(field.type), null, true);

            // The single-call path covers non-vector fields and also 2-component vectors under
            // exchange or compare-exchange, which are handled as one call on the whole field. With
            // three operands the comparand comes before the value, e.g. "op(&s->f, refval, val)";
            // with two operands it is "op(&s->f, val)".
            if (!dst.data.is_vecX() || (dst.data.type == KTypeId.vecX && dst.data.length == 2
                && (op == OperatorTypes.OP_COMPAREEXCHANGE || op == OperatorTypes.OP_EXCHANGE)))
            {
                // inplace atomic operation on a single element of a typed object
                AddAssignmentStatement(dst, (nAtomicOperands != 2) ?
                                                "{0}(&{1}{2}{3}, {5}, {4})" : "{0}(&{1}{2}{3}, {4})",
                                        nAtomic, new StructFieldExpr("{0}", src),
                                        (!obj.is_pointerref() && !src.byRef ? "." : "->"),
                                        DecorateFieldName(field.name), val, refval);
            }
            else
            {
                // inplace atomic operation on each component of a vec/matrix type member
                var dstTuple = new KRef[dst.data.length];
                // Per-component path: a vector field of length 3 produces three atomic calls, one
                // on each component's address, and their results are packed into a new 3-vector.
                for (int dstIndex = 0; dstIndex < dst.data.length; dstIndex++)
                {
                    var dstElem = CreateVariable(dst.data.get_elem_type(), null, true);
                    // The field is re-read in every iteration through EmitStructFieldRead. For
                    // vector fields that read returns an lref alias, so &component addresses the
                    // field's storage and not a copy.
                    var src_field = GetVariable(EmitStructFieldRead(obj, field));

                    if (nAtomicOperands == 2)
                    {
                        AddAssignmentStatement(dstElem, "{0}(&{1}, {2})", nAtomic,
                                                                GetVectorIndexer(src_field, dstIndex, IndexerTypes.Ref),
                                                                GetVectorIndexer(val, dstIndex, IndexerTypes.Ref));
                    }
                    else
                    {
                        AddAssignmentStatement(dstElem, "{0}(&{1}, {2}, {3})", nAtomic,
                                                                GetVectorIndexer(src_field, dstIndex, IndexerTypes.Ref),
                                                                GetVectorIndexer(refval, dstIndex, IndexerTypes.Ref),
                                                                GetVectorIndexer(val, dstIndex, IndexerTypes.Ref));
                    }

                    dstTuple[dstIndex] = dstElem.data;
                }
                // In this branch the packed per-component results are returned, and dst is not.
                return EmitMatrixConstructor(dstTuple);
            }

            return dst.data;
        }

        /// <summary>
        /// Accepts only typed objects named thread_block, tensor_core or tensor_fragment. Because
        /// &amp;&amp; binds tighter than ||, the test reads "not a typed object, or a typed object
        /// with none of those names".
        /// </summary>
        public KRef[] EmitMemberFunction(KRef obj, TypedMethodInfo method, KRef[] args)
        {
            if (obj.type != KTypeId.typed_object ||
                obj.typed_object_def.name != "thread_block" &&
                obj.typed_object_def.name != "tensor_core" &&
                obj.typed_object_def.name != "tensor_fragment")
            {
                throw new InvalidOperationException("Internal error: call of a member function of an untyped object");
            }

            Variable src = GetVariable(obj);

            //Get Attribute
            var attributes = (CuGenAttribute[])method.boundMethod.GetCustomAttributes(typeof(CuGenAttribute), true);
            string methodName = method.name;
            bool vectorExtension = false;
            if (attributes.Length > 0)
            {
                // When the attribute names a helper class, the class is looked up in this class's
                // namespace, constructed with this generator as its only constructor argument, and
                // the method named by aliasName is invoked with (method, args). If that method
                // takes its parameters by ref, Invoke writes the new values back into the
                // parameters array, which is why method, args and methodName are read back from it
                // after the call.
                if (attributes[0].CuGenclass!=null)
                {
                    // A namespace-qualified name with no assembly part is resolved only in the
                    // calling assembly and the core library, and Type.GetType returns null when
                    // nothing matches.
                    Type type = Type.GetType(typeof(CuKernelFunctionGen).Namespace + '.' + attributes[0].CuGenclass);
                    var attrTypeInstance = Activator.CreateInstance(type, new object[] { this });
                    MethodInfo genFuncInfo = type.GetMethod(attributes[0].aliasName);
                    object[] parameters = new object[] { method, args };
                    genFuncInfo.Invoke(attrTypeInstance, parameters);
                    method = (TypedMethodInfo)parameters[0]; args= (KRef[])parameters[1];  methodName = method.name;
                }//custom class
                else {
                    // Without a helper class, the attribute only renames the call and may turn on
                    // the vector extension.
                    AttributeHandler(attributes[0], ref methodName, src, ref vectorExtension);
                }
            }

            Variable dst;
            // Short-circuiting means args[0] is inspected only when the vector extension is on. In
            // the normal case a void method gets no result variable.
            if (!vectorExtension || args[0].is_scalar())
            {
                dst = method.retType.typeSpec != QValue.Types.QVT_VOID
                        ? CreateVariable(TypeConverter(method.retType), null, true) : null;
            }
            else
            {
                // With the vector extension and a non-scalar first argument, the result takes that
                // argument's type and the call becomes a template instantiation. Example: alias
                // "op" with a 4-component first argument of element type T gives "op<T,4>".
                dst = CreateVariable(args[0], null, true);
                methodName = string.Format("{0}<{1},{2}>", methodName,
                                           TranslateTypeName(dst.data.get_elem_type().GetTypeInfo(), TypeConverter),
                                           dst.data.length);
            }

            // Builds the call as a format string whose placeholders index exprArgs: {0} is the
            // object, {1} the method name, and the arguments start at {2}. Two arguments on a
            // by-ref object give "{0}->{1}({2}, {3})".
            var exprMethod = !src.byRef ? new StringBuilder("{0}.{1}(")
                                         : new StringBuilder("{0}->{1}(");
            var exprArgs = new List<Expression>() { src, new ConstantExpr<string>(methodName) };

            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0) exprMethod.Append(", ");
                // "{{{0}}}" formats to a literal placeholder such as "{2}", because doubled braces
                // escape to single braces.
                exprMethod.AppendFormat("{{{0}}}", exprArgs.Count);
                exprArgs.Add(GetVariable(args[i]));
            }
            exprMethod.Append(")");

            // A non-void call is assigned to dst and returned as a one-element array. A void call
            // becomes a standalone statement and returns an empty array.
            if (dst != null)
            {
                AddAssignmentStatement(dst, exprMethod.ToString(), exprArgs.ToArray());
                return new[] { dst.data };
            }
            else
            {
                AddMiscStatement(exprMethod.ToString(), exprArgs.ToArray());
                return new KRef[] { };
            }
        }

        /// <summary>
        /// Replaces the method name with the attribute's alias and copies its arg1vecX flag into
        /// vectorExtension. The switch tests the alias, not the original method name.
        /// </summary>
        private void AttributeHandler(CuGenAttribute attr, ref string methodName, Variable tgt, ref bool vectorExtension)
        {
            methodName = attr.aliasName;
            vectorExtension = attr.arg1vecX;

            switch (methodName)
            {
                case "sync":
                    // A sync on this_grid sets the grid flag only when cooperative groups are
                    // enabled in the compiler settings. A sync on this_multi_grid sets its flag
                    // unconditionally. Any other target sets neither flag.
                    if (tgt.originalName == "this_grid" && compilerSettings.CUDATargetEnableCooperativeGroups)
                    {
                        useCTGridSynchronization = true;
                    }
                    else if (tgt.originalName == "this_multi_grid")
                    {
                        useCTMultiGridSynchronization = true;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Throws when the variable's modifiers include const. The message names originalName and
        /// falls back to the generated name when originalName is null.
        /// </summary>
        protected void OnVariableWrite(Variable mat)
        {
            if ((mat.data.modifiers & (AccessModifiers.@const)) > 0)
            {
                throw new KernelFunctionGeneratorException("Attempt to write to variable `{0}` that was declared as constant!",
                                                                mat.originalName ?? mat.name);
            }
        }

        /// <summary>
        /// Tries three index shapes in order: one index vector with as many components as the
        /// matrix has dimensions, a list of positions into a vector, or one indexer per dimension.
        /// Any other shape throws the dimension-mismatch error.
        /// </summary>
        public virtual KRef EmitMatrixSliceWrite(KRef matrix, KRef[] indices, KRef value, bool aligned)
        {
            // single vecX linear sequence accessor
            if (indices.Length == 1 && indices[0].is_vec_of_length(matrix.num_dims))
            {
                // First shape: for a 2-D matrix the index is a 2-vector such as [i, j], and the
                // whole value is written at that single position by one setter call taking the
                // index vector.
                var Source = GetVariable(matrix);
                var Value = GetVariable(value);
                var Target = CreateVariable(value, null, true);

                var Indexer = GetVariable(indices[0]); //IL Optimizer gurantees that this is a vecN

                // For texture-mapped matrices, the index vector is split into num_dims scalar
                // reads (components 0 to num_dims - 1) and the write is handed to
                // EmitMatrixElementWrite.
                if ((platformTarget & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_CUDA)) != 0
                            && (matrix.modifiers & (AccessModifiers.hwtex_any | AccessModifiers.hwtex_any | AccessModifiers.hwtex_2c | AccessModifiers.hwtex_4c)) > 0)
                {
                    // hardware texture mapping, switch to element-wise write
                    var indexers = Enumerable.Range(0, matrix.num_dims).Select(r => EmitMatrixElementRead(indices[0], new[] {EmitConstant(r)}))
                                                                                 .ToArray(); 
                    return EmitMatrixElementWrite(matrix, indexers, Value.ref_id);
                }

                OnVariableWrite(Source);
                // The setter name depends on the source's modifiers, dimension count and element
                // type. The statement is "setter(src, idx, value)", and Target has the value's
                // type.
                AddAssignmentStatement(Target, "{0}({1}, {2}, {3})", GetSetterName(Source.data.modifiers, matrix.num_dims, Source.data.get_elem_type()),
                                                                        Source, Indexer, Value);
                return Target.data;
            }
            
            // single vecX matrix accessor - a.get(..), a.set(..)
            if (indices.Length == 1 && matrix.is_vecX() && IsValidSliceIndexer(indices, out int numIndices))
            {
                // Second shape: only scalar and vector values are handled here, and any other
                // value falls through to the later checks. A vector value must have exactly
                // numIndices components, or it throws.
                if (value.is_scalar() || value.is_vecX())
                {
                    var Source = GetVariable(matrix);

                    if (value.is_vecX() && value.length != numIndices)
                    {
                        throw new KernelFunctionGeneratorException("Matrix slice accessor: the type of `value` (`{0}`) does not match the expected type (`{1}`)!",
                                                                       value.GetTypeInfo().ToString(), Source.data.get_elem_vec_type(numIndices).ToString());
                    }

                    // element-wise write
                    var indexTuple = new KRef[numIndices];
                    // Each position j reads the j-th index and writes either the scalar or the
                    // value's j-th component. Example: positions [4, 7] with scalar 5 produce
                    // writes of 5 at 4 and at 7, packed into a 2-vector of the write results.
                    for (int j = 0; j < numIndices; j++)
                    {
                        var idxrJ = EmitConstant(j);
                        var idxrN = GetVariable(EmitMatrixElementRead(indices[0], new[] { idxrJ })).data;
                        var valJ = value.is_scalar() ? value : EmitMatrixElementRead(value, new[] { idxrJ });

                        indexTuple[j] = GetVariable(EmitMatrixElementWrite(matrix, new[] { idxrN }, valJ.ref_id)).data;
                    }

                    return EmitMatrixConstructor(indexTuple);
                }
            }
            
            // a.set(..) - multi-dimensional matrix accessor
            if (indices.Length == matrix.num_dims && IsValidSliceIndexer(indices, out numIndices))
            {
                // Third shape: one indexer per dimension. Target is a vector of numIndices
                // components that receives the setter's result.
                var Source = GetVariable(matrix);
                var Value = GetVariable(value);
                var Target = CreateVariable(new KRef(KTypeId.vecX, numIndices), null, true);

                var Indexers = new Variable[indices.Length];
                int sliceLength = 0;

                // sliceLength ends up as the element count of the last indexer that is a
                // compile-time constant matrix, and stays 0 when none is constant.
                for (int i = 0; i < Indexers.Length; i++)
                {
                    Indexers[i] = GetVariable(indices[i]);

                    if (Indexers[i].mtx_constant != null)
                    {
                        sliceLength = Math2.LongToInt(Indexers[i].mtx_constant.numel);
                    }
                }

                OnVariableWrite(Source);

                var expr = new ExpressionBuilder();

                if (sliceLength > 0)
                {
                    // When the slice length is known, the value must be an element vector of
                    // exactly that length or a scalar of the element type. For a length-4 slice, a
                    // 4-vector or a scalar passes and a 3-vector throws.
                    if (value.type != Source.data.get_elem_vec_type(sliceLength).type || sliceLength != value.length)
                    {
                        if (value.type != Source.data.get_elem_type().type)
                        {
                            throw new KernelFunctionGeneratorException("Matrix slice accessor: the type of `value` (`{0}`) does not match the expected type (`{1}`)!",
                                                                        value.GetTypeInfo().ToString(), Source.data.get_elem_vec_type(sliceLength).ToString());
                        }
                    }
                }
                
                // The sequential setter is used when the matrix supports linear sequences and the
                // last indexer is a linear sequence longer than one element, for example a
                // contiguous range along the last dimension. Every other case goes through the
                // element-by-element path.
                if (SupportsLinearSequence(matrix) && !Indexers.Last().data.is_vec_of_length(1) && Indexers.Last().is_linear_sequence)
                {
                    // set slice linear sequence
                    if ((platformTarget & (PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_CUDA)) != 0
                            && (matrix.modifiers & (AccessModifiers.hwtex_any | AccessModifiers.hwtex_any | AccessModifiers.hwtex_2c | AccessModifiers.hwtex_4c)) > 0)
                    {
                        // we can use texture unit for writes
                        if ((Source.flags & VariableFlags.IsInputArg) == 0 || functionType != TypeSystem.FunctionTypes.KernelFunction)
                        {
                            // Surface writes are accepted only on input arguments of a kernel
                            // function. Local variables, and parameters of non-kernel functions,
                            // throw.
                            throw new KernelFunctionGeneratorException("Matrix element read: hardware texture mapping is only allowed on kernel function parameters!");
                        }

                        // The surface element width is 2 components for hwtex_2c, 4 for hwtex_4c,
                        // and 1 otherwise.
                        int vectorLength = (matrix.modifiers & AccessModifiers.hwtex_2c) > 0 ? 2
                                            : (matrix.modifiers & AccessModifiers.hwtex_4c) > 0 ? 4 : 1; // variables with RWN modifiers are loaded IN TOTO, like read_only(write_only) parameters in OpenCL

                        // A value shorter than the surface width is padded with zeros. For
                        // example, a 3-component value on a hwtex_4c matrix becomes (v0, v1, v2,
                        // 0.0) before it is written.
                        if (value.length < vectorLength)
                        {
                            var valTuple = new KRef[vectorLength];
                            Value.flags |= VariableFlags.IsProtected;
                            for (int i = 0; i < value.length; i++)
                            {
                                valTuple[i] = EmitMatrixElementRead(value, new[] { EmitConstant(i) });
                            }
                            for (int i = value.length; i < vectorLength; i++)
                            {
                                valTuple[i] = EmitConstant(0.0);
                            }
                            value = EmitMatrixConstructor(valTuple);
                            Value = GetVariable(value);
                        }

                        Expression srcval_expr = new VariableRefExpression(Value);
                        KRef webTextureVectype = Source.data.get_elem_vec_type(vectorLength);
                        string surfTypeName = TranslateTypeName(webTextureVectype, TypeConverter);

                        // For floating-point elements the precision bits are cleared and then
                        // reset. With 16-bit surface writes the value is cast to half, converted
                        // by half_to_ushort and written as ushortN. In a double scalar environment
                        // the value is autocast to the double vector type. Otherwise surfTypeName
                        // keeps the name computed before the bits were cleared.
                        if (!webTextureVectype.precision.HasFlag(QTypeInfo.Flags.Integer))
                        {
                            webTextureVectype.precision &= ~(QTypeInfo.Flags.Float_Single | QTypeInfo.Flags.Float_Double | QTypeInfo.Flags.Float_Half);

                            if (generate16bitSurfWrites)
                            {
                                webTextureVectype.precision |= QTypeInfo.Flags.Float_Half;
                                srcval_expr = new ParametricExpression("half_to_ushort(autocast<{0}>({1}))", RightAngleBracketFix(TranslateTypeName(webTextureVectype, TypeConverter)), srcval_expr);
                                surfTypeName = "ushort" + vectorLength;
                            }   
                            else if (typeEnvironment.ScalarType == ScalarTypes.Double)
                            {
                                webTextureVectype.precision |= QTypeInfo.Flags.Float_Double;
                                surfTypeName = TranslateTypeName(webTextureVectype, TypeConverter);
                                srcval_expr = new ParametricExpression("autocast<{0}>({1})", RightAngleBracketFix(surfTypeName), srcval_expr);
                            }
                            
                        }

                        var surfaceName = MakeSurfaceName(Source);
                        // The innermost index is the surface x coordinate, given in bytes and
                        // therefore scaled by sizeof of the surface type. The remaining indices
                        // follow in reverse order. For 2-D this gives surf2Dwrite<T>(v, surf,
                        // Indexers[1] * sizeof(T), Indexers[0], cudaBoundaryModeZero).
                        switch (matrix.num_dims)
                        {
                            case 1:
                                AddAssignmentStatement(Target, ExpressionFlags.DisableSubstitution, "surf1Dwrite<{3}>({0}, {1}, {2} * sizeof({3}), cudaBoundaryModeZero)",
                                                    srcval_expr, surfaceName, Indexers[0], surfTypeName);
                                break;
                            case 2:
                                AddAssignmentStatement(Target, ExpressionFlags.DisableSubstitution, "surf2Dwrite<{4}>({0}, {1}, {2} * sizeof({4}), {3}, cudaBoundaryModeZero)",
                                                    srcval_expr, surfaceName, Indexers[1], Indexers[0], surfTypeName);
                                break;
                            case 3:
                                AddAssignmentStatement(Target, ExpressionFlags.DisableSubstitution, "surf3Dwrite<{5}>({0}, {1}, {2} * sizeof({5}), {3}, {4}, cudaBoundaryModeZero)",
                                                    srcval_expr, surfaceName, Indexers[2], Indexers[1], Indexers[0], surfTypeName);
                                break;
                            default:    //note: parser detects this and throws an error first
                                throw new KernelFunctionGeneratorException("The hardware texturing unit only supports up to 3 dimensions!");
                        }

                        return Target.data;
                    }

                    // Builds "sliceSetter(src, sequentialIndex, vectorValue)". The setter name
                    // depends on the element type, the slice vector type and whether the access is
                    // aligned.
                    expr.Append(GetSliceSetterName(Source.data.modifiers, matrix.num_dims, matrix.get_elem_type(), matrix.get_elem_vec_type(numIndices), aligned));
                    expr.Append("({0},", Source);
                    expr.Append(MakeSequentialSliceIndex(matrix.num_dims, indices, Indexers));
                    expr.Append(", ");
                    // A scalar of the element type is broadcast by repeating it inside the vector
                    // constructor. With numIndices 3 this gives ctor(v,v,v), and the final "))"
                    // closes both the constructor and the setter call.
                    if (value.type == Source.data.get_elem_type().type)
                    {
                        // srcval -> vectorize
                        expr.Append(GetVectorConstrName(value.get_elem_vec_type(numIndices)));
                        for (int i = 0; i < numIndices; i++) //emit as tuple
                        {
                            expr.Append(i != 0 ? "," : "(");
                            expr.Append(Value);

                        }
                        expr.Append("))");
                    }
                    else
                    {
                        expr.Append("{0})", Value);
                    }
                }
                else
                {
                    // set slice with arbitrary indices, element by element
                    expr.Append(GetVectorConstrName(matrix.get_elem_vec_type(numIndices)));
                    if (!value.is_scalar())
                    {
                        // A non-scalar value is referenced once per component, so substitution of
                        // its defining expression is disabled and the variable is marked
                        // protected.
                        Value.definition?.expr.SetDisableSubstitution();
                        Value.flags |= VariableFlags.IsProtected;
                    }
                    for (int i = 0; i < numIndices; i++) //emit as tuple
                    {
                        expr.Append(i != 0 ? "," : "(");
                        expr.Append("(");
                        expr.Append(GetSetterName(Source.data.modifiers, matrix.num_dims, Source.data.get_elem_type()));
                        expr.Append("({0},", Source);
                        expr.Append(MakeNonSequentialSliceIndex(matrix.num_dims, indices, Indexers, i));
                        if (value.type == Source.data.get_elem_type().type)
                        {
                            if (value.is_scalar())
                            {
                                expr.Append(", {0})", Value);
                            }
                            else
                            {
                                // A non-scalar value whose type equals the element type is not
                                // expected on this path and is reported as an internal error.
                                throw new InvalidOperationException("Internal error: matrix slice write handled incorrectly by front-end");
                            }
                        }
                        else
                        {
                            expr.Append(", ");
                            expr.Append(GetVectorIndexer(Value, i, IndexerTypes.Get));
                            expr.Append(")");
                        }
                        expr.Append(")");
                    }
                    expr.Append(")");
                }

                AddAssignmentStatement(Target, expr);
                return Target.data;
            }


            // For a single index, the reported count is the index vector's length rather than the
            // number of indices.
            throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}!",
                    indices.Length == 1 ? indices[0].length : indices.Length, matrix.num_dims);
        }

        /// <summary>
        /// Mirrors EmitMatrixSliceWrite's three index shapes, but emits atomic operations and
        /// returns their results.
        /// </summary>
        public KRef EmitMatrixSliceInplaceOperation(KRef matrix, KRef[] indices, KRef value, KRef refvalue, OperatorTypes op, bool aligned)
        {
            // single vecX accessor - a.atomic_add(..), etc.
            if (indices.Length == 1 && indices[0].is_vec_of_length(matrix.num_dims))
            {
                // First shape: one templated atomic setter call at a single position given as an
                // index vector. Placeholder {7} is the modifier suffix, {6} the C element type and
                // {1} the atomic operation name, e.g. setter<sfx, T, op>(src, idx, val).
                // Three-operand operations put the comparand before the value.
                var Source = GetVariable(matrix);
                var Value = GetVariable(value);
                var RefValue = refvalue.is_defined ? GetVariable(refvalue) : Value;
                var Target = CreateVariable(value, null, true);
                var Indexer = GetVariable(indices[0]); //IL Optimizer gurantees that this is a vecN
                string atomic = GetAtomicOperationName(op);
                int natomicOperands = GetAtomicOperationNumArgs(op);
                string ctype = TranslateTypeName(matrix.get_elem_type(), TypeConverter, true, true);

                // Texture-mapped sources are rejected, because the texturing unit has no atomic
                // operations.
                if (Source.data.modifiers.HasFlag(AccessModifiers.hwtex_any) || Source.data.modifiers.HasFlag(AccessModifiers.hwtex_any))
                {
                    throw new KernelFunctionGeneratorException("The variable has type `{0}`, but the hardware texturing unit does not support atomic operations!", Source.data.type_info.ToString());
                }

                OnVariableWrite(Source);
                if (matrix.num_dims <= 3)
                {
                    AddAssignmentStatement(Target, (natomicOperands != 2) ?
                                           "{0}<{7}, {6}, {1}>({2}, {3}, {5}, {4})" : "{0}<{7}, {6}, {1}>({2}, {3}, {4})",
                                            GetAtomicSetterName(Source.data.modifiers, matrix.num_dims),
                                            atomic,
                                            Source, Indexer, Value, RefValue, ctype,
                                            GetModifierSuffix(Source.data.modifiers));
                }
                else
                {
                    // Above three dimensions, the dimension count becomes an extra template
                    // argument, e.g. setter<sfx, T, 4, op>(src, idx, val) for a 4-D matrix.
                    AddAssignmentStatement(Target, (natomicOperands != 2) ?
                                            "{0}<{8}, {6}, {7}, {1}>({2}, {3}, {5}, {4})" : "{0}<{8}, {6}, {7}, {1}>({2}, {3}, {4})",
                                            GetAtomicSetterName(Source.data.modifiers, matrix.num_dims),
                                            atomic,
                                            Source, Indexer, Value, RefValue, ctype, matrix.num_dims,
                                            GetModifierSuffix(Source.data.modifiers));
                }

                return Target.data;
            }

            // single vecX matrix accessor - a.atomic_add(..), etc.
            if (indices.Length == 1 && matrix.is_vecX() && IsValidSliceIndexer(indices, out int numIndices))
            {
                // Second shape: each position is updated with a separate element inplace
                // operation, and the results are packed into a vector. A vector value must match
                // the number of positions.
                if (value.is_scalar() || value.is_vecX())
                {
                    var Source = GetVariable(matrix);

                    if (value.is_vecX() && value.length != numIndices)
                    {
                        throw new KernelFunctionGeneratorException("Matrix slice accessor: the type of `value` (`{0}`) does not match the expected type (`{1}`)!",
                                                                       value.GetTypeInfo().ToString(), Source.data.get_elem_vec_type(numIndices).ToString());
                    }

                    // element-wise inplace
                    var indexTuple = new KRef[numIndices];
                    for (int j = 0; j < numIndices; j++)
                    {
                        var idxrJ = EmitConstant(j);
                        var idxrN = GetVariable(EmitMatrixElementRead(indices[0], new[] { idxrJ })).data;
                        var valJ = value.is_scalar() ? value : EmitMatrixElementRead(value, new[] { idxrJ });
                        // The comparand stays undefined unless a refvalue was given. When it was
                        // given, a scalar value takes refvalue whole and a vector value takes its
                        // j-th component; the choice depends on the value's shape, not the
                        // refvalue's.
                        var refvalJ = new KRef() { ref_id = KRefId.Undefined };
                        if (!refvalue.ref_id.Equals(KRefId.Undefined))
                        {
                            refvalJ = value.is_scalar() ? refvalue : EmitMatrixElementRead(refvalue, new[] { idxrJ });
                        }

                        indexTuple[j] = GetVariable(
                            EmitMatrixElementInplaceOperation(matrix,
                                                              new[] { idxrN },
                                                              valJ.ref_id,
                                                              refvalJ.ref_id,
                                                              op)).data;
                    }
                    
                    return EmitMatrixConstructor(indexTuple);
                }
            }

            // multi-dimensional matrix accessor - a.atomic_add(..), etc.
            if (indices.Length == matrix.num_dims && IsValidSliceIndexer(indices, out numIndices))
            {
                // element-wise slice inplace operation
                var indexTuple = new KRef[numIndices];
                // Third shape: for each j a full index tuple is built. Single-element indexers are
                // used as is, as fixed coordinates, and the others contribute their j-th element.
                // Indices ([2], [0,1,2]) at j = 1 give position (2, 1).
                for (int j = 0; j < numIndices; j++)
                {
                    var idxr = new KRef[indices.Length];
                    for (int i = 0; i < indices.Length; i++)
                    {
                        idxr[i] = (indices[i].is_vec_of_length(1)) ? indices[i] : EmitMatrixElementRead(indices[i], new[] { EmitConstant(j) });
                    }

                    if (!value.is_scalar())
                    {
                        // The value is read once per element, so its definition is kept from being
                        // substituted and the variable is protected.
                        GetVariable(value).definition?.expr.SetDisableSubstitution();
                        GetVariable(value).flags |= VariableFlags.IsProtected;
                    }

                    var val = value.is_scalar() ? value : EmitMatrixElementRead(value, new[] { EmitConstant(j) });
                    var refVal = new KRef() { ref_id = KRefId.Undefined };

                    // A comparand is taken only for compare-exchange, either the scalar refvalue
                    // or its j-th component. Every other operator passes an undefined ref.
                    if (op == OperatorTypes.OP_COMPAREEXCHANGE)
                    {
                        refVal = value.is_scalar() ? refvalue : EmitMatrixElementRead(refvalue, new[] { EmitConstant(j) });
                    }
                    indexTuple[j] = EmitMatrixElementInplaceOperation(matrix, idxr, val.ref_id, refVal.ref_id, op);
                }

                return EmitMatrixConstructor(indexTuple);
            }

            throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}!",
                    indices.Length == 1 ? indices[0].length : indices.Length, matrix.num_dims);
        }

        /// <summary>
        /// Emits a prefix unary operation. When the operand is a known constant, the folded value
        /// is also recorded on the result: negate gives -c, and invert gives 1 when c is zero and 0
        /// otherwise, so c = 3 folds to 0. The statement is still emitted either way.
        /// </summary>
        public KRefId EmitUnaryOperation(OperatorTypes op, KRef val)
        {
            var operand = GetVariable(val);
            var dst = CreateVariable(operand.data, null, true);

            double? constValue = operand.GetConstantDouble();
            if (constValue.HasValue) // in case we can propagate the introduced constant as a preprocessor macro
            {
                switch (op)
                {
                    case OperatorTypes.OP_NEGATE:
                        dst.constant = -constValue.Value;
                        break;
                    case OperatorTypes.OP_INVERT:
                        dst.constant = !Convert.ToBoolean(constValue.Value) ? 1 : 0;
                        break;
                    default:
                        break;
                }
            }

            // Operands without side effects keep that flag on the new statement. Any other operand
            // gets substitution disabled instead.
            ExpressionFlags hasSideEffect = operand.HasNoSideEffects ? ExpressionFlags.HasNoSideEffects : ExpressionFlags.DisableSubstitution;
            // Logical not on anything other than an integer scalar becomes a lognot(x) call. Every
            // other case prefixes the operator text stored at operatorList[(int)op] to the operand
            // inside parentheses.
            if (op == OperatorTypes.OP_INVERT && operand.data.type != KTypeId.iscalar)
            {
                AddAssignmentStatement(dst, hasSideEffect, "lognot({0})", operand);
            }
            else
            {
                AddAssignmentStatement(dst, hasSideEffect, "({0}{1})",
                                        operatorList[(int)op], operand);
            }
            return dst.ref_id;
        }
    }
}
