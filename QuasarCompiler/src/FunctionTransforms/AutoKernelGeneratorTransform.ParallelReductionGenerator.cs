/*
 * Declares the parallel reduction generator, whose fields carry the reduction kind, the dimension
 * reduced over, the output dimensionality and a normalization constant expression, along with the
 * constant name $nc. A static table maps the reduction function names any and all to ids 0 and 1.
 * The constructor passes every setting to GeneratorBase unchanged.
 */
namespace Quasar.Compiler.FunctionTransforms
{
    using System.Collections.Generic;
    
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.Expressions;
    using Quasar.TypeSystem;
    using Quasar.Computations;

    partial class AutoKernelGeneratorTransform
    {
        private sealed partial class ParallelReductionGenerator : GeneratorBase
        {
            private AutoKernelGeneratorTransform.ParallelReductionType parallelReductionType;
            private int reductionDimension, outputDimensionality;
            private ExpressionTreeNode normalizationConstant;
            private const string NORM_CONST = "$nc";

            /// <summary>
            /// Keys are function names; a name missing from the table has no id.
            /// </summary>
            private static Dictionary<string, int> reductionFunctionIds = new Dictionary<string, int>
            {
                { "any", 0x0 }, { "all", 0x1 }  
            };
            
            public ParallelReductionGenerator(Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number, InstructionNode insertionPoint, bool addToGlobalContext, bool isHostFunction, bool performChecks, bool autoInlining, bool reportInfoAndWarnings, GenerateReductionModes generateReduction, int simdWidth, string candidateName, IContextProvider contextProvider, GeneratorTypes generatorType)
                : base(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType)
            {

            }
        }
    }
}
