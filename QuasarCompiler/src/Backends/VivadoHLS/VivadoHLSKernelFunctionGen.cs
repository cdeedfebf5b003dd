using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using Quasar.Compiler.Backends.CUDA;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Backends.Templates;


namespace Quasar.Compiler.Backends.VivadoHLS
{
    using CuKernelFunctionGenAlias = CuKernelFunctionGen;

    /// <summary>
    /// A Vivado HLS kernel function generation utility.
    /// This class converts kernel functions from the binary instruction 
    /// form into C++ function form, ready for synthesis with Vivado HLS.
    /// </summary>
    public class VivadoHLSKernelFunctionGen : CuKernelFunctionGenAlias
    {

        protected Variable dataDims = null;
        protected TemplateEngine templateEngine = null;
        protected IndentedWriter indentedWriter = null;

        public const bool provideHumanReadableOutput = true;

        /// <summary>
        /// Creates a new back-end that generates Vivado HLS C++ code and registers the functions
        /// defined in the Vivado HLS template.
        /// </summary>
        /// <param name="program">The compiled program where this back-end is to be used.</param>
        public VivadoHLSKernelFunctionGen(CompiledProgram program, CompilerSettings compilerSettings, Quasar.Computations.PlatformTargets platformTarget, TextWriter stdOut)
            : base(program, compilerSettings, platformTarget, stdOut)
        {
            labelForLoops = true;

            var assembly = typeof(Quasar.Compiler.Compiler).Assembly;
            var resourceStream = assembly.GetManifestResourceStream("Quasar.src.Compiler.Backends.VivadoHLS.VivadoHLSTemplate.cpp");

            indentedWriter = new IndentedWriter(fileWriter);

            // The template is read in full while the reader is open; the engine must not go back
            // to the stream after this block disposes it.
            using (var reader = new StreamReader(resourceStream))
            {
                templateEngine = new TemplateEngine(reader, indentedWriter);
            }

            // The header template is written to the output before any function, so it comes first
            // in the generated file.
            templateEngine.Process("hls_insert_header");

            foreach (var hlsTemplate in templateEngine.Templates)
            {
                var pattern = hlsTemplate.SearchExpression;
                pattern.CaptureVariables();

                var functionName = (string)pattern.symbol.value;
                var numArgs = pattern.symbol.num_args;
                var retTypeInfo = hlsTemplate.outArgs.Length > 0 ? hlsTemplate.outArgs[0].type : null;

                BuiltinFunctionDescriptor.Generator generator = (args) =>
                {
                    // Each argument becomes a positional placeholder "{0}", "{1}", ... in the
                    // template output. ParametricExpression later swaps them for the argument
                    // variables, so the order of args must match the template.
                    var outArgString = templateEngine.ProcessToString(functionName, args.Select((a, i) => "{" + i + "}").ToArray());
                    var expression = new ParametricExpression(outArgString, args.Map(arg => (Expression) GetVariable(arg)));

                    // Templates with no output argument are emitted as bare statements and yield
                    // no values. Otherwise the result goes into a fresh variable whose type comes
                    // from the first output argument.
                    if (retTypeInfo == null)
                    {
                        AddMiscStatement(expression);
                        return new KRef[0];
                    }
                    else
                    {
                        var variable = CreateVariable(TypeConverter(retTypeInfo));
                        AddAssignmentStatement(variable, expression);
                        return new[] { variable.data };
                    }
                };

                var function = new BuiltinFunctionDescriptor(functionName, generator);
                function.numArgs = numArgs;                

                RegisterFunction(function);
            }

            // "hls_new" is registered by hand because it needs compile-time constant handling (see
            // CreateHLSType), which the generic template generator does not give.
            RegisterFunction(new BuiltinFunctionDescriptor("hls_new", new BuiltinFunctionDescriptor.Generator(CreateHLSType)));
        }

        private sealed class HLSFunctions : IEnumerable<Tuple<string, string, QTypeInfo>>
        {
            private List<Tuple<string, string, QTypeInfo>> items = new List<Tuple<string, string, QTypeInfo>>();

            public void Add(string search, string replace, QTypeInfo type)
            {
                items.Add(new Tuple<string, string, QTypeInfo>(search, replace, type));
            }

            public IEnumerator<Tuple<string, string, QTypeInfo>> GetEnumerator()
            {
                return items.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }

        private T GetConstantValue<T>(KRef kRef)
        {
            return (T)GetVariable(kRef).constant;
        }

        #region Abstract implementation

        protected override void WriteHeader()
        {
            fileWriter.WriteLine("/***************************************************/");
            fileWriter.WriteLine("/* Autogenerated Vivado HLS file                   */");
            fileWriter.WriteLine("/* Generated using the Quasar Vivado HLS back-end. */");
            fileWriter.WriteLine("/***************************************************/");
            fileWriter.WriteLine();
        }

        protected override string DecorateName(string decorator, string name)
        {
            return name;
        }

        protected string TranslateTypeName(KRef type)
        {
            switch (type.type)
            {
                case KTypeId.scalar:
                    return "scalar";

                case KTypeId.iscalar:
                    {
                        if (type.type_info != null)
                        {
                            // integers are handled separately from the scalars
                            var scalarIndex = ((int)type.type_info.flags & 0xF000) >> 12;
                            var scalarTypeNames = new[] { "int", "int8_t", "uint8_t", "int16_t", "uint16_t", "int32_t", "uint32_t", "int64_t", "uint64_t" };
                            return scalarTypeNames[scalarIndex];
                        }

                        // otherwise native C# integer
                        return "int";
                    }

                case KTypeId.cscalar:
                    return "complex";

                    // vector type
                case KTypeId.vecX:
                    {
                        // Lengths up to 4 use fixed names such as "scalar3"; longer vectors use
                        // the generic "scalarN<6> " form, which keeps a trailing space.
                        return string.Format(type.length > 4 ? "scalarN<{0}> " : "scalar{0}", type.length);
                    }

                case KTypeId.ivecX:
                    {
                        // generic integer
                        switch (type.precision)
                        {
                            case QTypeInfo.Flags.Integer_DefaultPrecision:
                            case QTypeInfo.Flags.Integer_int16:
                            case QTypeInfo.Flags.Integer_int32:
                                return string.Format(type.length > 4 ? "intN<{0}> " : "int{0}", type.length);
                            case QTypeInfo.Flags.Integer_int8:
                                return string.Format("vecTN<int8_t,{0}>", type.length);
                            case QTypeInfo.Flags.Integer_uint8:
                                return string.Format("vecTN<uint8_t,{0}>", type.length);
                            case QTypeInfo.Flags.Integer_uint64:
                                return string.Format("vecTN<uint64_t,{0}>", type.length);
                                return string.Format("vecTN<uint8_t,{0}>", type.length);
                            case QTypeInfo.Flags.Integer_uint16:
                                return string.Format("vecTN<uint16_t,{0}>", type.length);
                            case QTypeInfo.Flags.Integer_uint32:
                                return string.Format("vecTN<uint32_t,{0}>", type.length);
                            case QTypeInfo.Flags.Integer_int64:
                                return string.Format("vecTN<int64_t,{0}>", type.length);
                            default:
                                throw new NotSupportedException();
                        }
                    }

                case KTypeId.cvecX:
                    {
                        return string.Format(type.length > 4 ? "complexN<{0}> " : "complex{0}", type.length);
                    }

                case KTypeId.typed_object:
                    return string.Format(type.is_pointerref() ? "{0}*" : "{0}", DecorateClassName(type.type_info));

                case KTypeId.type_info:
                    if (type.type_info is HLSTypeInfo)
                    {
                        var hlsType = (HLSTypeInfo)type.type_info;                        
                        return hlsType.ToString();
                    }
                    break;
            }
            throw new KernelFunctionGeneratorException("The type `{0}` is not supported inside kernel functions!", type.ToString());
        }

        public override KRef EmitMatrixElementRead(KRef matrix, KRef[] indices)
        {
            var matrixVar = GetVariable(matrix);

            // Single-index access on short vector types goes through the vector indexer, not C
            // array syntax. The result type follows the vector family: SCALAR, INT or COMPLEX.
            if (indices.Length == 1 && matrix.type == KTypeId.vecX)
            {
                var indexVar = GetVariable(indices[0]);
                var resultVar = CreateVariable(new KRef(KTypeId.scalar));

                AddAssignmentStatement(resultVar, "{0}", GetVectorIndexer(matrixVar, indexVar, IndexerTypes.Get));

                return resultVar.data;
            }
            if (indices.Length == 1 && matrix.type == KTypeId.ivecX)
            {
                var indexVar = GetVariable(indices[0]);
                var resultVar = CreateVariable(new KRef(KTypeId.iscalar));

                AddAssignmentStatement(resultVar, "{0}", GetVectorIndexer(matrixVar, indexVar, IndexerTypes.Get));

                return resultVar.data;
            }
            if (indices.Length == 1 && matrix.type == KTypeId.cvecX)
            {
                var indexVar = GetVariable(indices[0]);
                var resultVar = CreateVariable(new KRef(KTypeId.cscalar));

                AddAssignmentStatement(resultVar, "{0}", GetVectorIndexer(matrixVar, indexVar, IndexerTypes.Get));

                return resultVar.data;
            }

            if (matrix.num_dims == indices.Length)
            {
                var elementType = matrix.get_elem_type();
                var resultVar = CreateVariable(elementType);

                var indexVars = new Variable[indices.Length];

                // Custom types that are not value types are bound by reference ("&name" in the
                // declarations), so that an element read aliases the array slot instead of copying
                // it.
                if (elementType.type == KTypeId.typed_object && ((elementType.type_info.flags & QTypeInfo.Flags.CUSTOM_VALUE_TYPE) == 0))
                {
                    resultVar.byRef = true;
                }

                for (int i = 0; i < indexVars.Length; i++)
                {
                    indexVars[i] = GetVariable(indices[i]);
                }

                // Only 1 to 3 dimensions emit an access. For any other matching dimension count no
                // statement is added, yet the result variable is still returned.
                switch (matrix.num_dims)
                {
                    case 1: AddAssignmentStatement(resultVar, "{0}[{1}]", matrixVar, indexVars[0]); break;
                    case 2: AddAssignmentStatement(resultVar, "{0}[{1}][{2}]", matrixVar, indexVars[0], indexVars[1]); break;
                    case 3: AddAssignmentStatement(resultVar, "{0}[{1}][{2}][{3}]", matrixVar, indexVars[0], indexVars[1], indexVars[2]); break;
                }

                return resultVar.data;
            }
            throw new KernelFunctionGeneratorException("Matrix element read: wrong arguments: indexing a variable of type `{0}` with {1} {2}!", matrix.type.ToString("F"), indices.Length, indices.Length != 1 ? "indices" : "index");
        }

        public override KRef EmitMatrixElementWrite(KRef matrix, KRef[] indices, KRefId value)
        {
            if (indices.Length == 1 && matrix.type == KTypeId.vecX)
            {
                var matrixVar = GetVariable(matrix);
                var indexVar = GetVariable(indices[0]);
                var valueVar = GetVariable(value);
                var resultVar = CreateVariable(new KRef(KTypeId.scalar));

                // The matrix is marked as written before the store is emitted, so later analysis
                // treats it as modified.
                OnVariableWrite(matrixVar);

                AddAssignmentStatement(resultVar, GetVectorIndexer(matrixVar, indexVar, IndexerTypes.Set, valueVar));

                return resultVar.data;
            }
            if (indices.Length == 1 && matrix.type == KTypeId.ivecX)
            {
                var matrixVar = GetVariable(matrix);
                var indexVar = GetVariable(indices[0]);
                var valueVar = GetVariable(value);
                var resultVar = CreateVariable(new KRef(KTypeId.iscalar));

                OnVariableWrite(matrixVar);

                AddAssignmentStatement(resultVar, GetVectorIndexer(matrixVar, indexVar, IndexerTypes.Set, valueVar));

                return resultVar.data;
            }
            if (indices.Length == 1 && matrix.type == KTypeId.cvecX)
            {
                var matrixVar = GetVariable(matrix);
                var indexVar = GetVariable(indices[0]);
                var valueVar = GetVariable(value);
                var resultVar = CreateVariable(new KRef(KTypeId.cscalar));

                OnVariableWrite(matrixVar);

                AddAssignmentStatement(resultVar, GetVectorIndexer(matrixVar, indexVar, IndexerTypes.Set, valueVar));

                return resultVar.data;
            }

            if (matrix.num_dims == indices.Length)
            {
                var elementType = matrix.get_elem_type();
                var matrixVar = GetVariable(matrix);
                var resultVar = CreateVariable(elementType);
                var valueVar = GetVariable(value);

                var indexVars = new Variable[indices.Length];

                for (int i = 0; i < indexVars.Length; i++)
                {
                    indexVars[i] = GetVariable(indices[i]);
                }

                OnVariableWrite(matrixVar);

                switch (matrix.num_dims)
                {
                    case 1: AddAssignmentStatement(resultVar, "{0}[{1}] = {2}", matrixVar, indexVars[0], valueVar); break;
                    case 2: AddAssignmentStatement(resultVar, "{0}[{1}][{2}] = {3}", matrixVar, indexVars[0], indexVars[1], valueVar); break;
                    case 3: AddAssignmentStatement(resultVar, "{0}[{1}][{2}][{3}] = {4}", matrixVar, indexVars[0], indexVars[1], indexVars[2], valueVar); break;
                }

                return resultVar.data;
            }
            throw new KernelFunctionGeneratorException("Matrix element write: wrong arguments!");
        }

        public override KRef EmitMatrixSliceRead(KRef matrix, KRef[] indices, bool aligned)
        {
            // d = matrix[m]
            if (indices.Length == 1 && indices[0].is_vec_of_length(matrix.num_dims))
            {
                var matrixVar = GetVariable(matrix);
                var resultVar = CreateVariable(matrix.get_elem_type());
                var indicesVar = GetVariable(indices[0]);

                switch (matrix.num_dims)
                {
                    case 1: AddAssignmentStatement(resultVar, "{0}[{1}]", matrixVar, indicesVar); break;
                    case 2: AddAssignmentStatement(resultVar, "{0}[{1}][{2}]", matrixVar, GetVectorIndexer(indicesVar, 0, IndexerTypes.Get), GetVectorIndexer(indicesVar, 1, IndexerTypes.Get)); break;
                    case 3: AddAssignmentStatement(resultVar, "{0}[{1}][{2}][{3}]", matrixVar, GetVectorIndexer(indicesVar, 0, IndexerTypes.Get), GetVectorIndexer(indicesVar, 1, IndexerTypes.Get), GetVectorIndexer(indicesVar, 2, IndexerTypes.Get)); break;
                }

                return resultVar.data;
            }

            int length;

            // d = matrix[?[3, 5, 2]] -> handle as a batch of matrix element reads            
            if (indices.Length == 1 && matrix.is_vecX() && IsValidSliceIndexer(indices, out length))
            {
                var results = new KRef[length];

                for (int i = 0; i < length; i++)
                {
                    var index = EmitConstant(i);
                    var varIndex = GetVariable(EmitMatrixElementRead(indices[0], new[] { index })).data;
                    results[i] = GetVariable(EmitMatrixElementRead(matrix, new [] { varIndex })).data;
                }

                return EmitMatrixConstructor(results);
            }

            // A single vector index counts its length as the dimension count. This keeps the error
            // message apart from a supported shape that needs real slicing.
            var dims = indices.Length == 1 ? indices[0].length : indices.Length;
            if (dims == matrix.num_dims)
            {
                throw new KernelFunctionGeneratorException("Matrix slice accessor - the slicing operation is not supported!");
            }
            throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}!", dims, matrix.num_dims);
        }

        public override KRef EmitMatrixSliceWrite(KRef matrix, KRef[] indices, KRef value, bool aligned)
        {
            // matrix[m] = d
            if (indices.Length == 1 && indices[0].is_vec_of_length(matrix.num_dims))
            {
                var matrixVar = GetVariable(matrix);
                var valueVar = GetVariable(value);
                var resultVar = CreateVariable(value);
                var indicesVar = GetVariable(indices[0]);

                OnVariableWrite(matrixVar);

                switch (matrix.num_dims)
                {
                    case 1: AddAssignmentStatement(resultVar, "{0}[{1}] = {2}", matrixVar, indicesVar, valueVar); break;
                    case 2: AddAssignmentStatement(resultVar, "{0}[{1}][{2}] = {3}", matrixVar, GetVectorIndexer(indicesVar, 0, IndexerTypes.Get), GetVectorIndexer(indicesVar, 1, IndexerTypes.Get), valueVar); break;
                    case 3: AddAssignmentStatement(resultVar, "{0}[{1}][{2}][{3}] = {4}", matrixVar, GetVectorIndexer(indicesVar, 0, IndexerTypes.Get), GetVectorIndexer(indicesVar, 1, IndexerTypes.Get), GetVectorIndexer(indicesVar, 2, IndexerTypes.Get), valueVar); break;
                }

                return resultVar.data;
            }
            int length;

            // matrix[?[3, 5, 2]] = ...
            if (indices.Length == 1 && matrix.is_vecX() && IsValidSliceIndexer(indices, out length))
            {
                // A scalar value is stored into every selected slot. A vector value must have
                // exactly one component per index.
                if (value.is_scalar() || value.is_vecX())
                {
                    var matrixVar = GetVariable(matrix);

                    if (value.is_vecX() && value.length != length)
                    {
                        throw new KernelFunctionGeneratorException("Matrix slice accessor: the type of 'value' ({0}) does not match the expected type ({1})!", value.GetTypeInfo().ToString(), matrixVar.data.get_elem_vec_type(length).ToString());
                    }

                    var results = new KRef[length];

                    for (int i = 0; i < length; i++)
                    {
                        var index = EmitConstant(i);
                        var varIndex = GetVariable(EmitMatrixElementRead(indices[0], new[] { index })).data;
                        var varValue = value.is_scalar() ? value : EmitMatrixElementRead(value, new[] { index });
                        results[i] = GetVariable(EmitMatrixElementWrite(matrix, new[] { varIndex }, varValue.ref_id)).data;
                    }

                    return EmitMatrixConstructor(results);

                }
            }

            // Scalar or vector values that fail here fall through to this dimension error too, as
            // do other value kinds.
            throw new KernelFunctionGeneratorException("Matrix slice accessor - the number of indices ({0}) does not match the dimension of the matrix {1}!", indices.Length != 1 ? indices.Length : indices[0].length, matrix.num_dims);
        }

        public override void BeginFunction(string contextName, string functionName, FunctionTypeInfo functionSignature, FunctionFlags functionFlags, TypedObjectInfo closureVars, int numDims)
        {
            base.BeginFunction(contextName, functionName, functionSignature, functionFlags, closureVars, numDims);
        }

        /// <summary>
        /// Writes the C++ function declaration and body of the current function to the output file
        /// and returns the descriptor of the generated function.
        /// </summary>
        /// <param name="retValues">The values returned by the function.</param>
        public override FunctionDescriptor EndFunction(KRef[] retValues)
        {
            writer.ReturnType = "void";

            // append the opening bracket for the output stream writer
            writer.WriteLine("{");


            int kernelDim = GetKernelDimension();

            // Closures have no HLS form, so they must already be lowered to plain parameters
            // before this point.
            if (closureVars.fields.Count > 0)
            {
                throw new NotSupportedException("Vivado HLS back-end: closure variables are not supported! Use a separate pass to promote closure variables to regular function parameters.");
            }

            var declaredArgs = new List<ArgumentDecl>();

            writer.ArgumentList = string.Empty;

            foreach (var inArg in inArgs)
            {
                string argName = inArg.name;

                // Special (thread index) arguments are dropped from the C++ signature;
                // GetKernelDimension reads them to set the kernel dimension.
                if (KernelFunctionDefs.IsSpecialArg(argName))
                    continue;

                switch (inArg.data.type)
                {
                    case KTypeId.mat:
                    case KTypeId.cmat:
                        // Matrix parameters become references to HLS stream types built from the
                        // element type, so arrays reach the kernel as streams.
                        writer.AddArgument("&" + argName, templateEngine.ProcessToString("hls_stream_type", TranslateTypeName(inArg.data.get_elem_type())));
                        break;

                    case KTypeId.vecX:
                    case KTypeId.ivecX:
                    case KTypeId.scalar:
                    case KTypeId.iscalar:
                        writer.AddArgument(argName, TranslateTypeName(inArg.data));
                        break;
                    case KTypeId.lambda_expression:                           
                    default:
                        throw new NotSupportedException(string.Format("Vivado HLS back-end: parameters of type `{0}` are not supported!", inArg.data.GetTypeInfo().ToString()));
                }

                if (functionType != FunctionTypes.KernelFunction || !KernelFunctionDefs.IsSpecialArg(argName))
                {
                    declaredArgs.Add(Utils_II.KValueToArgumentDecl(inArg.data, argName));
                }
            }

            var returnValues = new ArgumentDecl[retValues.Length];

            for (int i = 0; i < retValues.Length; i++)
            {
                // get the data variable for the output argument
                var returnVariable = GetVariable(retValues[i]);

                // make sure we have an output argument available
                string outArgName = outArgs.Count != 0 ? outArgs[i].name : string.Empty;

                // Names wrapped in ARG_VAR(...) are unwrapped. The Substring drops the prefix, the
                // opening bracket and the closing bracket. Example: "ARG_VAR(x)" becomes "x".
                if (outArgName.StartsWith(ARG_VAR))
                {                    
                    outArgName = outArgName.Substring(ARG_VAR.Length + 1, outArgName.Length - 2 - ARG_VAR.Length);
                }

                if (outArgs.Count == 0)
                {
                    returnValues[i] = Utils_II.KValueToArgumentDecl(retValues[i], string.Empty);
                }
                else
                {
                    // get the outArg description from the cache 
                    returnValues[i] = Utils_II.KValueToArgumentDecl(retValues[i], outArgName);
                }

                // Lambdas with several results return them through reference parameters, because
                // C++ has only one return value.
                if (returnValues.Length > 1 && functionType == FunctionTypes.HostFunction)
                {
                    writer.AddArgument(string.Format("{0}({1})", ARG_VAR, returnValues[i].name), TranslateTypeName(TypeConverter(returnValues[i].type)) + "&");
                }
            }

            // A lambda with a single result returns it directly; the "void" return type set at the
            // start is replaced with that result's type.
            if (retValues.Length == 1 && functionType == FunctionTypes.HostFunction)
            {
                var returnValue = GetVariable(retValues.Last());
                AddMiscStatement("return {0}", returnValue);
                var typeString = TranslateTypeName(returnValue.data, TypeConverter, false, false);
                writer.ReturnType = writer.ReturnType.Replace("void", typeString);
            }

            // perform optimizations            
            OptimizeStatements();

            var declarations = new Dictionary<string, List<string>>();

            foreach (var statement in statements)
            {
                if (statement is AssignmentStatement)
                {
                    var var = ((AssignmentStatement) statement).var;
                    // A variable is declared once, at the statement that defines it. Special
                    // arguments are also declared here because they were left out of the
                    // signature.
                    if (var != null && (var.definition == statement || KernelFunctionDefs.IsSpecialArg(var.originalName)))
                    {
                        // Multi-result ARG_VAR outputs are already parameters, and closure
                        // variables are excluded, so neither is declared again as a local.
                        if (!(returnValues.Length > 1 && var.name.StartsWith(ARG_VAR)) && !var.name.StartsWith(CLOSUREVAR_NAME))
                        {
                            var name = var.name;
                            var typeString = TranslateTypeName(var.data);
                            if (var.byRef)
                            {
                                name = "&" + name;
                            }

                            // Declarations are grouped by C++ type so that each type gets one
                            // line.
                            if (!declarations.ContainsKey(typeString)) declarations[typeString] = new List<string>();
                            declarations[typeString].Add(name);
                        }
                    }
                }
            }

            WriteVariableDeclarations(writer, declarations);

            // The label table is copied so that emitted labels can be removed while the original
            // stays whole for the next check and is cleared later.
            var referencedLabelsCopy = Utils.Copy(referencedLabels);

            foreach (var statement in statements)
            {

                // do we have a label attached to the beginning of a statement?
                if (referencedLabelsCopy.ContainsKey(statement.localAddress))
                {
                    // Labels are outdented one level and then the indent is restored, so the label
                    // stands out from the body.
                    writer.Outdent();
                    writer.WriteLine("{0}:", GetLabel(statement.localAddress));
                    writer.Indent();
                    referencedLabelsCopy.Remove(statement.localAddress);
                }

                string statementText = statement.ToString();

                if (statementText.Length > 0 && statementText != ";")
                {
                    writer.WriteLine(statementText);
                }
            }

            // do we have a label to the last instruction, so we need to stick it to the end of the function
            if (statements.Count > 0 && referencedLabelsCopy.ContainsKey(statements.Last().localAddress + 1))
            {
                var address = (statements.Last().localAddress + 1);
                writer.Outdent();
                writer.WriteLine("{0}: ;", GetLabel(address));
                writer.Indent();
            }

            // write the closing brace
            writer.WriteLine("}");

            // Ten or more statements raise the complexity level to at least 2.
            if (statements.Count >= 10) functionComplexity = Math.Max(functionComplexity, 2);

            var n = new FunctionDescriptor();
            n.name = writer.functionName; // use the name of the native function
            n.contextName = contextName;
            n.inArgs = declaredArgs.ToArray().Map(arg => new ArgumentDecl(
                arg.name.StartsWith(ARG_VAR) ? arg.name.Substring(ARG_VAR.Length + 1, arg.name.Length - ARG_VAR.Length - 2) : arg.name, arg.type) { typeId = arg.typeId });
            n.outArgs = returnValues;
            n.typeArgs = new TypeParameter[0];
            n.typeInfo = functionSignature;

            if (n.typeInfo != null)
            {
                n.typeInfo.functionType = functionType;
            }

            n.functionType = functionType;
            n.closureVars = closureVars;
            n.complexity_level = functionComplexity;

            // These checks run after the body is built, because the flags are set while the
            // statements are generated.
            if (useSharedMem == true)
            {
                throw new NotSupportedException("Vivado HLS back-end does not support shared memory!");
            }

            if (useBlockSynchronization == true)
            {
                throw new NotSupportedException("Vivado HLS back-end does not support thread synchronization!");
            }

            if (useDynamicMem== true)
            {
                throw new NotSupportedException("Vivado HLS back-end does not support dynamic memory allocation!");
            }

            if (kernelDim == 1)
            {
                n.flags |= FunctionFlags.Univariate;
            }
            else if (kernelDim == 2)
            {
                n.flags |= FunctionFlags.Bivariate;
            }

            n.flags |= FunctionFlags.Native;

            var stringBuilder = new StringBuilder();

            // Only kernels get a decorated native name; the descriptor keeps the undecorated one
            // set above.
            if (functionType == FunctionTypes.KernelFunction)
            {
                writer.functionName = DecorateFunctionName(n.name);
            }

            writer.Flush(stringBuilder);
            fileWriter.WriteLine(stringBuilder.ToString());
            referencedLabels.Clear();

            return n;
        }

        public override bool ProcessCodeAttribute(CodeAttribute attr)
        {
            switch(attr.name)
            {
                case "hls":
                    {
                        var sb = new StringBuilder("#pragma HLS ");
                        var args = new List<CuKernelFunctionGenAlias.Expression>();

                        Utils_II.ForEach(attr.@params, (param, index) =>
                        {
                            if (param.Value == null)
                            {
                                sb.Append(index != 0 ? param.Key : param.Key.ToUpper());
                            }
                            else
                            {
                                string varName;

                                sb.Append(param.Key);
                                sb.Append("=");

                                if (param.Value.IsVariableRef(out varName))
                                {
                                    sb.AppendFormat("{{{0}}}", args.Count);
                                    // The variable is found by its original source name. First
                                    // throws if no variable has that name.
                                    args.Add(new CuKernelFunctionGenAlias.VariableRefExpression(variables.Values.First(v => v.originalName == varName)));
                                }
                                else
                                {
                                    sb.Append(param.Value.ToString());
                                }
                            }
                            sb.Append(' ');
                        });

                        AddMiscStatement(new ParametricExpression(sb.ToString(), args.ToArray()));
                    }

                    break;
            }                        

            return base.ProcessCodeAttribute(attr);
        }

        int GetKernelDimension()
        {
            // The kernel dimension is the length of the first special argument. It is 0 for
            // non-kernels or when no such argument exists.
            int numThreads = 0;

            if (functionType == FunctionTypes.KernelFunction)
            {
                foreach (var inArg in inArgs)
                {
                    if (KernelFunctionDefs.IsSpecialArg(inArg.name))
                    {
                        numThreads = inArg.data.length;
                        break;
                    }
                }
            }

            return numThreads;
        }

        public override void CallExternalCompiler(BackEndTaskQueue taskQueue, string sourceFile, string[] linkFiles)
        {
            // save the resulting kernel file to disk
            var sourceFileCU = program.GetFileName(CompiledProgram.FileTypes.VivadoHLSFile, typeEnvironment.ScalarType);

            // close the file
            Close();

            using (var fileStream = new FileStream(sourceFileCU, FileMode.Create, FileAccess.Write))
            {
                outputStream.Seek(0, SeekOrigin.Begin);
                // GetBuffer can return extra capacity, so only Length bytes are written.
                fileStream.Write(outputStream.GetBuffer(), 0, (int)outputStream.Length);
                fileStream.Flush();
                fileStream.Close();
            }


            Console.WriteLine("Vivado HLS code generation successful!");
        }

        public override bool GetProperty(KernelFunctionGenProperties property, out object value)
        {
            var propertyGiven = false;
            value = null;

            switch (property)
            {
                case KernelFunctionGenProperties.SupportsHighlevelControlFlow:
                    value = true;
                    propertyGiven = true;
                    break;
            }
            return propertyGiven;
        }

        private KRef[] CreateHLSType(KRef[] args)
        {
            // The first argument must be a compile-time constant string naming the HLS type
            // expression. The rest fill its placeholders.
            var type = GetConstantValue<string>(args[0]);
            var parameters = new CuKernelFunctionGenAlias.Expression[args.Length - 1];

            for (int i = 0; i < parameters.Length; i++)
            {
                var arg = args[i + 1];

                // Type arguments are passed as their translated C++ type name, not as values.
                if (arg.type == KTypeId.type_info)
                {
                    parameters[i] = new CuKernelFunctionGenAlias.ConstantExpr<string>(TranslateTypeName(TypeConverter(arg.GetTypeInfo())));
                    continue;
                }                

                parameters[i] = GetVariable(arg);
            }

            var hlsType = new HLSTypeInfo();
            // The type expression is first bound to a variable, then instantiated with "()".
            // HLSTypeInfo keeps that variable so TranslateTypeName can print the type.
            var hlsTypeVar = GetVariable(EmitExpression(type, new KRef(KTypeId.type_info) { type_info = hlsType }, parameters));
            hlsType.type = hlsTypeVar;

            var hlsInstance = EmitExpression("{0}()", new KRef(KTypeId.type_info) { type_info = hlsType }, new CuKernelFunctionGenAlias.Expression[] { hlsTypeVar });

            return new KRef[] { hlsInstance };
        }

        protected class HLSTypeInfo : QTypeInfo
        {
            public Variable type;

            public HLSTypeInfo()
                : base(QValue.Types.QVT_TYPEINFO)
            {
            }

            public override string ToString()
            {
                // The C++ type name is the expression text that defined the type variable. Reading
                // it before 'type' is set throws.
                return type.definition.expr.ToString();
            }
        }
        #endregion
    }
}
