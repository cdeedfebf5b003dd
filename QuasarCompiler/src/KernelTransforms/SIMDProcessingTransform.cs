/*
 * Chooses a SIMD width for a kernel, emits it as a kernel_tiling attribute ahead of the function
 * body, and removes the simdprocessing attribute that requested it. Transform either validates a
 * constant width or derives default widths from the element types of the matrix inputs, which may
 * differ between CPU and GPU. GenerateKernelTilingAttribute turns a width into a tiling vector
 * over the kernel's dimensions.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.TypeSystem;

namespace Quasar.Compiler.KernelTransforms
{
    [KernelTransformAttribute("SIMD processing")]
    [RequiresAttribute(typeof(KernelTilingTransform))]
    [Description("Enables SIMD processing for the specified target")]
    public class SIMDProcessingTransform: KernelTransformBase
    {
        /// <summary>
        /// Name used both to read this transform's parameters and to delete its attribute from the
        /// body afterwards.
        /// </summary>
        const string TransformName = "simdprocessing";

        public SIMDProcessingTransform()
        { }

        public override bool Transform(KernelTransformData ktd)
        {
			bool isEnabled;
			CodeAttributeParameters transformParams;
			ReadTransformParameters(ktd, TransformName, false, out isEnabled, out transformParams);
			if(!isEnabled)
			{
                ktd.log.Log("The SIMD processing transform is not enabled.");
				return false;
			}

			var target = (string)transformParams["target"];
            var simdWidth = (int?)transformParams["simd_width"] ?? 0;
            var simdWidthExpr = (ExpressionTreeNode)transformParams["simd_width"];
			var platform = Compiler.ParsePlatformTargets(target);
            int? simdWidthExprCpu = null, simdWidthExprGpu = null;
            // An unspecified target falls back to the kernel's own platform, which matters only
            // when CPU and GPU widths differ.
            if(platform == PlatformTargets.Default)
                platform = ktd.TargetPlatform;

            if(simdWidthExpr == null || !simdWidthExpr.IsConstantScalar())
            {
                // The default width is 4. It drops to 2 if any matrix input has half-float
                // elements, or if every input is a complex scalar matrix with single-precision
                // scalars (All is also true with no inputs). Any int8 matrix input sets CPU 16 and
                // GPU 4, and the ?? lines below keep those values over the default.
                if(simdWidth == 0)
                {
                    simdWidth = 4; // default simdWidth
                    if(ktd.function.descriptor.inArgs.Any(arg => arg.type.typeSpec == QValue.Types.QVT_MATRIX && IsHalfFloatType(arg.type.GetElementType())))
                        simdWidth = 2;

                    if(ktd.function.descriptor.inArgs.All(arg => arg.type.typeSpec == QValue.Types.QVT_MATRIX && arg.type.IsComplexScalarMatrix()) &&
                            ktd.compiler.Settings.typeEnvironment.ScalarType == ScalarTypes.Single)
                    {
                        simdWidth = 2;
                    }

                    if(ktd.function.descriptor.inArgs.Any(arg => arg.type.typeSpec == QValue.Types.QVT_MATRIX && IsInt8Type(arg.type.GetElementType())))
                    {
                        simdWidthExprCpu = 16;
                        simdWidthExprGpu = 4;
                    }

                    simdWidthExprCpu = simdWidthExprCpu ?? simdWidth;
                    simdWidthExprGpu = simdWidthExprGpu ?? simdWidth;
                }
                simdWidthExpr = null;
            }
            else
            {
                // A constant width must be a power of two no greater than 64: 8 passes and 12
                // throws. A width of 1 means no SIMD, so the transform declines.
                if(simdWidth < 0 || !Math2.IsPow2(simdWidth) || simdWidth > 64)
                    throw new GenericCompilerException("SIMD processing transform: invalid SIMD width (got {0})", simdWidth);
                if(simdWidth == 1)
                {
                    ktd.log.Log("The SIMD processing transform is disabled because the SIMD width is 1.");
                    return false;
                }
            }

            if(simdWidthExpr != null)
                GenerateKernelTilingAttribute(ktd, target, simdWidthExpr);
            else
            if(simdWidthExprCpu == simdWidthExprGpu)
                GenerateKernelTilingAttribute(ktd, target, ExpressionTreeNodeUtils.MakeConstant(simdWidthExprCpu.Value));
            else
            {
                GenerateKernelTilingAttribute(ktd, (platform & PlatformTargets.CPU).ToString(), ExpressionTreeNodeUtils.MakeConstant(simdWidthExprCpu.Value));
                GenerateKernelTilingAttribute(ktd, (platform & PlatformTargets.GPU).ToString(), ExpressionTreeNodeUtils.MakeConstant(simdWidthExprGpu.Value));
            }

            // Deleting the simdprocessing attribute within the function body stops it from being
            // read again.
            ktd.codeBlock.PushRange(ktd.function.Body);
            ktd.codeBlock.FilterCodeAttributes(delegate(CodeAttribute attr)
            {
                return attr.name == TransformName ? CodeAttributeAction.Delete : CodeAttributeAction.None;
            }, false);
            ktd.codeBlock.PopRange();

            return true;
        }

        static void GenerateKernelTilingAttribute(KernelTransformData ktd, string targetString, ExpressionTreeNode simdWidthExpr)
        {
            var builder = new PostFixExpressionBuilder();
            // Builds the tiling vector in postfix form, with ones for the leading dimensions and
            // the width last: dims 3 and width 8 give (1, 1, 8). A one-dimensional kernel gets the
            // bare width.
            for(int i = 0; i < ktd.dims - 1; ++i)
                builder.constant(1);
            builder.val(simdWidthExpr);
            if(ktd.dims > 1)
                builder.vectorCtor(ktd.dims, TypeUtils.VectorType(ktd.dims, true));

            const string AttributeName = "kernel_tiling";
            var attr = new CodeAttribute(AttributeName, new CodeAttributeParameters() { { "dims", builder }, { "mode", "local" } });
            if(targetString != null)
                attr.@params.Add("target", ExpressionTreeNodeUtils.MakeConstant(targetString));
            // Inserts the attribute before the first statement and moves kernelBody.First to it,
            // so the kernel body begins with the tiling attribute.
            ktd.kernelBody.First = ktd.codeBlock.InsertCodeAttribute(ktd.function.Body.First, ktd.function.Body.First.LineNumber, attr);
        }

        static bool IsHalfFloatType(QTypeInfo typeInfo)
        {
            return typeInfo.typeSpec == QValue.Types.QVT_SCALAR && ((typeInfo.flags & QTypeInfo.Flags.Float_Half) > 0);
        }

        static bool IsInt8Type(QTypeInfo typeInfo)
        {
            // Compares all the integer precision bits at once, so only exact int8 precision
            // matches.
            return typeInfo.typeSpec == QValue.Types.QVT_SCALAR && ((typeInfo.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int8);
        }
    }
}
