using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Ensures dynamic memory is handled properly by kernel functions.
    /// </summary>
    [FunctionTransform("Dynamic memory handler")]
    [Description("The kernel dynamic memory handler checks whether dynamic memory is used\n" +
                 "           appropriately, maintaining the correct semantics of Quasar code.")]
    internal sealed class KernelDynamicMemHandler : FunctionTransformBase
    {
        #region Construction        
        /// <summary>
        /// Initializes the dynamic memory handler.
        /// </summary>
        public KernelDynamicMemHandler()
        {
        }
        #endregion


        #region Properties
        #endregion


        #region FeedStreams
        /// <summary>
        /// Processes the pre/post streams in a single pass.
        /// </summary>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            // Nothing below sets this, so the type-inference branch does not run and the method
            // always returns false.
            bool anyChanges = false;   // was any change made?
            var fd = ftd.FunctionDescriptor;

            // General functions skip this check; only kernel and other non-general function types
            // are examined.
            if (fd.functionType == FunctionTypes.HostFunction)
                return false;

            var fn = (InstructionNodes.Function)ftd.First;

            var localVarMap = new Dictionary<string, bool>();

            // 0) Check if the function has dynamic memory in its output args. If so, output args must 
            // be dynamically allocated.
            if (fd.typeInfo.outArgTypes.Any(IsDynamicallyAllocatedType))
            {
                // Marks the function without forcing it; the loop below is skipped because the
                // flag is now set.
                fd.flags |= FunctionFlags.UseDynamicMemory;    // but not forced
            }

            // 1) if variable/function creation is matrix-based, and its dimensions cannot
            // be deducted, /or/ 2) it is larger than a fixed limit, then it must be migrated
            // to the dynamic memory (that belongs to its caller).
            if (!fd.flags.HasFlag(FunctionFlags.UseDynamicMemory))
            {
                // figure out which expressions exist

                foreach (var expr in ftd.codeBlock.EnumExpressions().SelectMany(node => node))
                {
                    // try to find assignments or constructors for anything that is
                    // dynamically allocated
                    if ((expr.symbol.type == SymbolTypes.CellArrayConstructor || expr.IsMatrixConstructor()) &&
                        IsDynamicallyAllocatedType(expr.TypeInfo))
                        {
                            fd.flags |= FunctionFlags.UseDynamicMemory;
                            break;
                        }

                    // matrix multiplication has dynamically allocated memory, while component-wise is
                    // just the same as in-place (the l-value is user-provided)
                    if (expr.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) ||
                        expr.symbol.IsOperator(OperatorTypes.OP_DIVIDE))
                    {
                        // A matrix product with no static length needs a result buffer of unknown
                        // size (a product of scalars needs none).
                        if(Utils_II.IsMatrixType(expr.TypeInfo) && expr.TypeInfo.typeLength == null)
                        {
                            fd.flags |= FunctionFlags.UseDynamicMemory;
                            break;
                        }
                    }
                        

                    // check if it is function with unknown attributes
                    string funcName;
                    if(expr.IsFunction(out funcName))
                    {
                        // this cannot be a constructor unless the output is a reference
                        // since constructions are made using explicit assignment
                        // therefore, only references or functions can belong here
                        // the state of all variables are known.
                        Compiler.VariableInfo funcRef;
                        if (ftd.compiler.LocateVariable(funcName, out funcRef))
                        {
                            // if the function type is known
                            if (funcRef.type.value is QTypeInfo)
                            {
                                // only if there this expression isn't a pointer (source is known)
                                // this is ensured since usage is like i = abc(i), meaning
                                // we're using C++ references

                                if (Utils_II.IsMatrixType(funcRef.TypeInfo) ||
                                    (funcRef.TypeInfo.typeSpec == QValue.Types.QVT_VARIABLE_REF && !funcRef.TypeInfo.IsPointer))
                                {
                                    fd.flags |= FunctionFlags.UseDynamicMemory;
                                    break;
                                }
                            }
                            else
                            {
                                // the function type is delegated, so maybe our output args
                                // cannot be evaluated in stack. it must then be checked
                                FunctionTypeInfo funcType;
                                // For function-typed variables, the signature decides: any
                                // dynamically allocated output argument sets the flag.
                                if((funcType = funcRef.TypeInfo as FunctionTypeInfo) != null)
                                {
                                    if(funcType.outArgTypes.Any(IsDynamicallyAllocatedType))
                                    {
                                        fd.flags |= FunctionFlags.UseDynamicMemory;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // for functions this is a bit more tricky. we must check if
                            // it is an assignment or constructor to any output arg
                            // or dynamically allocated types
                            // try first to resolve it as a builtin function
                            var cpuEngine = ftd.compiler.ExpressionOptimizer.cpuEngine;
                            var desc = cpuEngine.LookupBuiltinFunction(funcName, expr.children.Length);
                            var exprReturnType = expr.TypeInfo;
                            // Only builtins that use dynamic kernel memory, not allocation functions, count here;
                            // their result type decides.
                            if (desc != null &&
                                (desc.type & BuiltInFunctionFlags.UseDynamicKernelMemory) > 0 &&
                                (desc.type & BuiltInFunctionFlags.IsAllocationFunction) == 0 &&
                                IsDynamicallyAllocatedType(exprReturnType))
                            {
                                fd.flags |= FunctionFlags.UseDynamicMemory;
                            }
                        }
                    }
                    else if (expr.symbol.type == SymbolTypes.ArrayIndexer)
                    {
                        // check if it is referencing an array
                        string varName;
                        Compiler.VariableInfo varRef;
                        // Indexing into a variable whose declared type is a matrix type sets the
                        // flag regardless of size.
                        if(expr.children[0].IsArrayIndexer(out varName) &&
                            ftd.compiler.LocateVariable(varName, out varRef) &&
                            varRef.type.type == QValue.Types.QVT_TYPEINFO &&
                            Utils_II.IsMatrixType((QTypeInfo)varRef.type.value))
                        {
                            // if any assignments were made, notify it is.
                            fd.flags |= FunctionFlags.UseDynamicMemory;
                        }
                    }                    
                }
            }

            if (anyChanges)
            {
                // Type inference runs only on the function content; the range is restored even if
                // inference throws.
                try
                {
                    ftd.codeBlock.PushRange(ftd.Content);
                    ftd.codeBlock.PerformTypeInference(ftd.compiler);
                }
                finally
                {
                    ftd.codeBlock.PopRange();
                }
            }

            return anyChanges;
        }

        /// <summary>
        /// Checks whether the specified type is dynamically allocated.
        /// </summary>
        static bool IsDynamicallyAllocatedType(QTypeInfo typeInfo)
        {
            // if the number of elements exceeds 64 or can't be determined
            if (Utils_II.IsMatrixType(typeInfo))
            {
                var size = typeInfo.InferMatrixSize();
                // An unknown size counts as int.MaxValue, so undeterminable sizes are dynamic; for
                // example a 8x8 matrix (64) stays static while 8x9 (72) does not.
                if ((size?.Prod() ?? int.MaxValue) > 64)
                    return true;
            }

            // Non-pointer code and reference values are always treated as dynamically allocated,
            // whatever their size.
            return (typeInfo.typeSpec == QValue.Types.QVT_FUNCTION && !typeInfo.IsPointer) ||
                   (typeInfo.typeSpec == QValue.Types.QVT_VARIABLE_REF && !typeInfo.IsPointer);
        }
        #endregion
    }
}
