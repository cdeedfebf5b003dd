/*
 * Converts between a "kernel_arg" code attribute and a typed description of one kernel argument:
 * its name, the grid block it belongs to, its resolved type and how the kernel accesses it. Parse
 * reads the attribute's "name", "type" and "access" parameters. For local windows it also derives
 * an inclusive window-size expression and checks the optional vector slice. Malformed localwindow
 * or shared syntax is reported through the warning callback and then degrades to random access.
 * Create writes local-window and other non-shared arguments back out with the same parameter
 * names, and the two window helpers count how many dimensions a window actually spans.
 */
using System;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.TypeSystem;
using Quasar.Compiler;

namespace Quasar.Compiler.KernelTransforms.CodeAttributes
{
    [System.Diagnostics.DebuggerDisplay("{name} {type} {accessType} {windowMin} {windowMax} {vectorSlice}")]
    public class KernelArgCodeAttribute
    {     
        /// <summary>
        /// Receives a composite-format message plus its arguments; Parse only reports when a
        /// callback is supplied, so passing null silences warnings without changing the parsed
        /// result.
        /// </summary>
        public delegate void WarningCallbackDelegate(string msg, params object[] args);
        
        /// <summary>
        /// Stores every value as given without validation; vectorLength defaults to 1 and opType to
        /// OP_INVALID, so only shared arguments built by Parse carry a real operator.
        /// </summary>
        public KernelArgCodeAttribute(string argName, InstructionRange gridBlock, QTypeInfo typeInfo,
                                      ExpressionTreeNode windowMin, ExpressionTreeNode windowMax, ExpressionTreeNode windowSize, ExpressionTreeNode vectorSlice,
                                      WindowingTypes windowingType, KernelArgAccessTypes accessType,
                                      KernelArgTypes type, int vectorLength = 1,
                                      OperatorTypes opType = OperatorTypes.OP_INVALID, ExpressionTreeNode numel = null, ExpressionTreeNode lanes = null)
        {
            this.name = argName;
            this.gridBlock = gridBlock;
            this.typeInfo = typeInfo;

            this.windowMin = windowMin;
            this.windowMax = windowMax;
            this.windowSize = windowSize;
            this.vectorSlice = vectorSlice;
                        
            this.windowingType = windowingType;
            this.accessType = accessType;
            this.type = type;
            this.vectorLength = vectorLength;
            this.opType = opType;
            this.numel = numel;
            this.lanes = lanes;
        }

        /// <summary>
        /// Builds an argument with no window bounds, size or slice, so the window helpers, which
        /// read windowMin.children, cannot be used on instances created this way.
        /// </summary>
        public KernelArgCodeAttribute(string argName, InstructionRange gridBlock, QTypeInfo typeInfo,
                                      KernelArgTypes type, KernelArgAccessTypes accessType)
            : this(argName, gridBlock, typeInfo, null, null, null, null, WindowingTypes.Scalar, accessType, type)
        {
        }

        public readonly string name;
        
        /// <summary>
        /// Per-dimension bounds relative to the current element, held as the children of a vector
        /// expression; both ends are inclusive, which is why the derived size adds one.
        /// </summary>
        public readonly ExpressionTreeNode windowMin;
        public readonly ExpressionTreeNode windowMax;

        public readonly WindowingTypes windowingType;
        public readonly KernelArgAccessTypes accessType;
        /// <summary>
        /// Number of consecutive components taken from the vector slice, computed as col2 - col1 +
        /// 1, and 1 for scalar windows and all non-window access types.
        /// </summary>
        public readonly int vectorLength;

        /// <summary>
        /// Derived in Parse as max - min + 1 per component; for min (-1,-1) and max (1,1) it yields
        /// (3,3).
        /// </summary>
        public readonly ExpressionTreeNode windowSize;
        /// <summary>
        /// For local windows this holds the "vec" slice expression; for shared arguments Parse
        /// stores the "cache_slices" expression in this same slot.
        /// </summary>
        public readonly ExpressionTreeNode vectorSlice;        
        public readonly KernelArgTypes type;
        public readonly OperatorTypes opType;
        public readonly ExpressionTreeNode numel;
        public readonly ExpressionTreeNode lanes;

        public readonly QTypeInfo typeInfo;
        public readonly InstructionRange gridBlock;

        /// <summary>
        /// A dimension counts as singleton when it lies beyond the bounds vector, or when its
        /// minimum is a constant scalar and the maximum expression equals it; for min (0,-1) and
        /// max (0,1), dimension 0 is singleton and dimension 1 is not.
        /// </summary>
        public bool IsSingletonDimension(int index)
        {
            return index >= windowMin.children.Length || (windowMin.children[index].IsConstantScalar()
                                                         && windowMax.children[index].Equals(windowMin.children[index]));
        }

        /// <summary>
        /// Counts the non-singleton dimensions up to typeInfo.max_dims; with the example bounds
        /// above and max_dims 3, dimensions 0 and 2 are singleton and the result is 1.
        /// </summary>
        public int GetWindowDimensionality()
        {
            int numDims = 0;
            for (int i = 0; i < typeInfo.max_dims; i++)
            {
                if (!IsSingletonDimension(i)) numDims++;
            }

            return numDims;
        }


        /// <summary>
        /// Emits lower-cased enum names so that Pointwise becomes "pointwise", matching the strings
        /// Parse switches on. windowSize and numel are never written, so a parsed round trip
        /// recomputes the size from min and max and leaves numel null.
        /// </summary>
        public CodeAttribute Create()
        {
            CodeAttributeParameters parameters;
            if (accessType == KernelArgAccessTypes.Localwindow)
            {
                if (vectorSlice == null)
                {
                    parameters = new CodeAttributeParameters();
                    parameters.Add("name", name.MakeVariableRef());
                    parameters.Add("type", type.ToString().ToLower());
                    parameters.Add("access", accessType.ToString().ToLower());
                    parameters.Add("min", windowMin);
                    parameters.Add("max", windowMax);
                    return new CodeAttribute("kernel_arg", parameters);
                }
                else
                {
                    parameters = new CodeAttributeParameters();
                    parameters.Add("name", name.MakeVariableRef());
                    parameters.Add("type", type.ToString().ToLower());
                    parameters.Add("access", accessType.ToString().ToLower());
                    parameters.Add("min", windowMin);
                    parameters.Add("max", windowMax);
                    parameters.Add("vec", vectorSlice);
                    return new CodeAttribute("kernel_arg", parameters);
                }
            }
            else if (accessType == KernelArgAccessTypes.Shared)
            {
                // Shared arguments carry an operator, lane count and cache slices that this writer
                // has no parameter mapping for, so they are rejected rather than silently dropped.
                throw new NotSupportedException("Shared kernel arguments cannot be written as an attribute.");
            }
            else
            {
                // Pointwise and random-access arguments carry no window data, so only the three
                // identifying parameters are written.
                parameters = new CodeAttributeParameters();
                parameters.Add("name", name.MakeVariableRef());
                parameters.Add("type", type.ToString().ToLower());
                parameters.Add("access", accessType.ToString().ToLower());
                return new CodeAttribute("kernel_arg", parameters);
            }
        }

        /// <summary>
        /// The name parameter must be a variable reference, otherwise an ArgumentException is
        /// thrown. An unknown variable resolves to QTypeInfo.Unspecified instead of failing, and a
        /// missing or unrecognised access value ends in a GenericCompilerException.
        /// </summary>
        public static KernelArgCodeAttribute Parse(CodeAttribute attr, InstructionRange gridBlock, WarningCallbackDelegate warningCallback, IContextProvider contextProvider)
        {
            ExpressionTreeNode name = (ExpressionTreeNode)attr.@params["name"];
            if (name.symbol.type != SymbolTypes.Variable)
                throw new System.ArgumentException("!kernel_arg: name must be a string!");

            QTypeInfo typeInfo = contextProvider.GetLocalVariableType(name.GetVariableName());
            if (typeInfo == null)
                typeInfo = QTypeInfo.Unspecified;

            // A missing "type" defaults to inout; matching is case-insensitive, and Enum.Parse
            // throws for a name that matches no KernelArgTypes member.
            KernelArgTypes type = (KernelArgTypes)Enum.Parse(typeof(KernelArgTypes), attr.@params["type"] == null ? "inout" : (string)attr.@params["type"], true);
            string baseName = (string)name.symbol.value;

            string accessType = (string)attr.@params["access"];
            if (accessType != null)
            {
                switch (accessType)
                {
                    case "localwindow":
                        {
                            ExpressionTreeNode min = (ExpressionTreeNode)attr.@params["min"];
                            ExpressionTreeNode max = (ExpressionTreeNode)attr.@params["max"];
                            ExpressionTreeNode vecSlice = (ExpressionTreeNode)attr.@params["vec"];
                            ExpressionTreeNode numel = (ExpressionTreeNode)attr.@params["numel"];

                            // The window rank comes from the length of the min vector type, with 1
                            // used when that type has no fixed length.
                            int ndims = min.TypeInfo.typeLength.HasValue ? min.TypeInfo.typeLength.Value : 1;
                            // Builds max - min + (1,…,1) in postfix order; for ndims 2 the
                            // operands are max, min, OP_SUB, then 1, 1 packed into a two-element
                            // vector, then OP_ADD.
                            PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                            builder.val(max);
                            builder.val(min);
                            builder.op(OperatorTypes.OP_SUB, max.TypeInfo);
                            for (int i = 0; i < ndims; i++)
                                builder.constant(1);
                            builder.vectorCtor(ndims, TypeUtils.VectorType(ndims, true));
                            builder.op(OperatorTypes.OP_ADD, max.TypeInfo);
                            ExpressionTreeNode wndSize = (ExpressionTreeNode)builder;

                            WindowingTypes winType;
                            int veclen;
                            // Without a slice the window is scalar. A valid slice is a call on
                            // this argument or an unnamed one, with 3 or 4 arguments, whose first
                            // two are bare ":" and whose third is a constant range starting at 0;
                            // for example x(:, :, 0...3) gives veclen 4.
                            if (vecSlice == null)
                            {
                                winType = WindowingTypes.Scalar;
                                veclen = 1;
                            }
                            else if (vecSlice.symbol.type == SymbolTypes.Function
                                    && (string.IsNullOrEmpty((string)vecSlice.symbol.value) || (string)vecSlice.symbol.value == baseName)
                                    && (vecSlice.symbol.num_args == 3 || vecSlice.symbol.num_args == 4)
                                    && IsSlicer(vecSlice.children[0])
                                    && IsSlicer(vecSlice.children[1])
                                    && vecSlice.children[2].symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT)
                                    && vecSlice.children[2].children[0].IsConstantInt(out int col1)
                                    && vecSlice.children[2].children[1].IsConstantInt(out int col2)
                                    && col1 == 0)
                            {
                                winType = WindowingTypes.Vector;
                                veclen = col2 - col1 + 1;
                            }
                            else
                            {
                                if (warningCallback != null)
                                    warningCallback("Invalid syntax for attribute: '{0}'", attr.ToString());

                                // Any other slice shape abandons the window entirely and yields a
                                // random-access argument, so min, max and numel are discarded.
                                goto case "randomaccess";
                            }

                            return new KernelArgCodeAttribute(baseName, gridBlock, typeInfo, min, max, wndSize, vecSlice, winType,
                                                                KernelArgAccessTypes.Localwindow, type, veclen, numel: numel);
                        }

                    case "shared":
                        {
                            ExpressionTreeNode cacheSlices = (ExpressionTreeNode)attr.@params["cache_slices"];
                            ExpressionTreeNode numel = (ExpressionTreeNode)attr.@params["numel"];
                            ExpressionTreeNode op = (ExpressionTreeNode)attr.@params["op"];
                            ExpressionTreeNode lanes = (ExpressionTreeNode)attr.@params["lanes"];

                            OperatorTypes opType;
                            // The op parameter must be a constant string naming a known operator;
                            // otherwise a warning is issued and the argument falls back to random
                            // access.
                            if (op == null || !op.IsConstantString(out string opTypeString) || !ParseOperator(opTypeString, out opType))
                            {
                                if (warningCallback != null)
                                    warningCallback("Invalid syntax for attribute: '{0}'", attr.ToString());
                            }
                            else
                            {
                                // cache_slices travels in the vector-slice position, and windowing
                                // stays Scalar for shared arguments.
                                return new KernelArgCodeAttribute(baseName, gridBlock, typeInfo,
                                        null, null, null, cacheSlices, WindowingTypes.Scalar, KernelArgAccessTypes.Shared, type, opType: opType, numel: numel, lanes: lanes);
                            }

                            goto case "randomaccess";
                        }

                    case "pointwise":
                        {
                            return new KernelArgCodeAttribute(baseName, gridBlock, typeInfo, null, null, null, null, WindowingTypes.Scalar, KernelArgAccessTypes.Pointwise, type);
                        }

                    case "randomaccess":
                        {
                            return new KernelArgCodeAttribute(baseName, gridBlock, typeInfo, null, null, null, null, WindowingTypes.Scalar, KernelArgAccessTypes.Randomaccess, type);
                        }

                    default:
                        break;
                }
            }

            // Reached when access is absent or names none of the four supported kinds.
            throw new GenericCompilerException("Invalid attribute: '{0}'!", (string)attr.@params["access"]);
        }

        private static bool ParseOperator(string opTypeString, out OperatorTypes opType)
        {
            // The operator's position in Compiler.operatorList is cast directly to OperatorTypes,
            // so the order of that list defines the mapping; a string that is not found yields
            // OP_INVALID and false.
            int pos = ExpressionCompiler.FindString(opTypeString, Compiler.operatorList);
            if (pos < 0)
            {
                opType = OperatorTypes.OP_INVALID;
                return false;
            }
            else
            {
                opType = (OperatorTypes)(byte)pos;
                return true;
            }
        }

        /// <summary>
        /// A slicer is a bare ":" parsed as a variable symbol, meaning the whole extent of that
        /// dimension.
        /// </summary>
        private static bool IsSlicer(ExpressionTreeNode node)
        {
            return (node.symbol.type == SymbolTypes.Variable && (string)node.symbol.value == ":");
        }
    }
}
