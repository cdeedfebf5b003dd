/*
 * Provides the base for kernel transform passes. Attributes give each pass a name, a visibility
 * flag and the transform types it requires or depends on, and the base constructor reads the name,
 * visibility and description off the subclass by reflection. Subclasses implement Transform and
 * use the protected helpers to read "kernel_transform" and "kernel_arg" code attributes, to make
 * sure a grid block starts with shared_init(), and to strip grid group and partitioning markers
 * from a range. ApplyTransform is the entry point: it hands off to a demux or mux connector, or
 * runs Transform between the logger's BeginPass and EndPass. Every helper that pushes a range onto
 * the code block pops it in a finally block, so the range stack stays balanced when parsing
 * throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.KernelTransforms.CodeAttributes;
using Quasar.Compiler.Interactivity;

namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Names a transform type that this transform needs; AllowMultiple lets one class list several,
    /// and Inherited passes them on to subclasses.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequiresAttribute : Attribute
    {
        public readonly Type type;
        public RequiresAttribute(Type requiredKernelTransformType) { type = requiredKernelTransformType; }
    }
    /// <summary>
    /// Marks a dependency on another transform type; with no AttributeUsage of its own it takes the
    /// default usage, so a class can carry it only once.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class DependsOnAttribute : Attribute
    {
        public readonly Type type;
        public DependsOnAttribute(Type dependentKernelTransformType) { type = dependentKernelTransformType; }
    }

    /// <summary>
    /// The KernelTransformBase constructor copies name and userVisible from this attribute;
    /// userVisible is a named argument that defaults to true.
    /// </summary>
    [Obfuscation(Exclude=true)]
    public class KernelTransformAttribute : Attribute
    {
        public readonly string name;
        public bool userVisible = true;

        public KernelTransformAttribute(string name) { this.name = name; }
    }

    public abstract class KernelTransformBase
    {
        public readonly string Name;
        public readonly bool UserVisible;
        public readonly string Description;
        /// <summary>
        /// Code attribute tags that bracket grid partitioning and grid group regions;
        /// AdjustGridGroupRange trims them off a range.
        /// </summary>
        protected const string BEGIN_GRID_PARTITIONING = "begin_grid_partitioning";
        protected const string END_GRID_PARTITIONING = "end_grid_partitioning";
        protected const string BEGIN_GRID_GROUP = "begin_grid_group";
        protected const string END_GRID_GROUP = "end_grid_group";
        /// <summary>
        /// Rewrites ktd in place and returns true when the code changed; ApplyTransform passes the
        /// code block to the logger only in that case.
        /// </summary>
        public abstract bool Transform(KernelTransformData ktd);

        /// <summary>
        /// Tells which marker kind AdjustGridGroupRange found; GridPartitioning wins when both
        /// kinds are present, because it is checked second.
        /// </summary>
        protected enum GridGroupType
        {
            None,
            GridGroup,
            GridPartitioning
        }

        /// <summary>
        /// GetType gives the runtime subclass, so a subclass's own attributes apply; without them
        /// Name and Description stay null and UserVisible false.
        /// </summary>
        protected KernelTransformBase()
        {
            Type t = GetType();
            var desc = (DescriptionAttribute)Attribute.GetCustomAttribute(t, typeof(DescriptionAttribute));
            if (desc != null)
                Description = desc.Description;

            var attrs = (KernelTransformAttribute)Attribute.GetCustomAttribute(t, typeof(KernelTransformAttribute));
            if (attrs != null)
            {
                Name = attrs.name;
                UserVisible = attrs.userVisible;
            }
        }

        /// <summary>
        /// Returns if the given transform should be disabled.
        /// </summary>
        /// <param name="ktd"></param>
        /// <param name="transformName"></param>
        /// <param name="deleteAttribute">If set, and the attribute is found, the attribute is deleted.</param>
        /// <returns></returns>
        public bool IsDisabled(KernelTransformData ktd, string transformName, bool deleteAttribute = false)
        {
            bool disabled = false;
            ktd.codeBlock.PushRange(ktd.kernelBody);
            try
            {
                // Matching goes on after the first hit, so with deleteAttribute set every matching
                // disable attribute in the kernel body is removed, not just the first.
                ktd.codeBlock.FilterCodeAttributes(attr =>
                {
                    if (attr.name == "kernel_transform")
                        if (attr.@params["disable"] == transformName)
                        {
                            disabled = true;
                            if (deleteAttribute)
                                return CodeAttributeAction.Delete;
                        }
                    return CodeAttributeAction.None;
                }, false);
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
            return disabled;
        }
        /// <summary>
        /// Overload for callers that don't need the line number of the enable attribute.
        /// </summary>
        protected KernelArgCodeAttribute[] ReadTransformParameters(KernelTransformData ktd, string transformName, bool defaultEnabled, out bool enabled, out CodeAttributeParameters transformParams)
        {
            LineNumberRange transformEnableLineNumber;
            return ReadTransformParameters(ktd, transformName, defaultEnabled, out enabled, out transformParams, out transformEnableLineNumber);
        }
        /// <summary>
        /// Scans each grid block of the kernel body, leaving out the body's last instruction. It
        /// collects every parsed kernel_arg attribute and tracks the enable and disable attributes
        /// for transformName in order, so the last one seen wins. For example, enable then disable
        /// gives enabled false, with the disable attribute's params, while
        /// transformEnableLineNumber still points at the enable. With no matching attribute,
        /// enabled is defaultEnabled, transformParams is null and the line number is default.
        /// </summary>
        protected KernelArgCodeAttribute[] ReadTransformParameters(KernelTransformData ktd, string transformName, bool defaultEnabled, out bool enabled, out CodeAttributeParameters transformParams, out LineNumberRange transformEnableLineNumber)
        {
            var kernelArgCodeAttributes = new List<KernelArgCodeAttribute>();
            // Warnings from kernel_arg parsing are reported at the kernel's line number rather
            // than at the attribute's.
            KernelArgCodeAttribute.WarningCallbackDelegate warningCallback = (msg, args) => ktd.compiler.ShowWarning(ktd.lineNumber, true, WarningTypes.Generic, msg, args);
            transformParams = null;
            enabled = defaultEnabled;
            transformEnableLineNumber = default(LineNumberRange);
            try
            {
                ktd.codeBlock.PushRange(ktd.kernelBody.WithoutLast);
                foreach (var gridBlock in ktd.codeBlock.EnumGridBlocks())
                {
                    try
                    {
                        // Narrowing the range to this grid block limits attribute enumeration to
                        // it, and the same block is handed to KernelArgCodeAttribute.Parse.
                        ktd.codeBlock.PushRange(gridBlock);
                        foreach (var ins_attr in ktd.codeBlock.EnumCodeAttributesByInstruction())
                        {
                            var attr = ins_attr.CodeAttribute;
                            if (attr.name == "kernel_arg")
                                kernelArgCodeAttributes.Add(KernelArgCodeAttribute.Parse(attr, gridBlock, warningCallback, ktd));
                            else if (attr.name == "kernel_transform" && attr.@params["enable"] == transformName)
                            {
                                transformParams = attr.@params;
                                enabled = true;
                                transformEnableLineNumber = ins_attr.Ins.LineNumber;
                            }
                            else if (attr.name == "kernel_transform" && attr.@params["disable"] == transformName)
                            {
                                transformParams = attr.@params;
                                enabled = false;
                            }
                        }
                    }
                    finally
                    {
                        ktd.codeBlock.PopRange();
                    }
                }
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
            return kernelArgCodeAttributes.ToArray();
        }
        /// <summary>
        /// Shorthand that treats the transform as disabled unless an enable attribute names it.
        /// </summary>
        protected KernelArgCodeAttribute[] ReadTransformParameters(KernelTransformData ktd, string transformName, out bool enabled)
        {
            CodeAttributeParameters transformParams;
            return ReadTransformParameters(ktd, transformName, false, out enabled, out transformParams);
        }

        /// <summary>
        /// Acts only when the block's first instruction is a non-nop expression. If that is not
        /// already shared_init(), a shared_init() call is appended to cb or inserted before it;
        /// otherwise the block is returned without its leading shared_init. In both cases the
        /// returned range leaves the shared_init out, because an inserted one sits before
        /// gridBlock.First.
        /// </summary>
        protected InstructionRange SetupSharedMemAdjustGridBlock(KernelTransformData ktd, CodeBlock cb, InstructionRange gridBlock, LineNumberRange defaultLineNumber, bool append = true)
        {
            InstructionNodes.Expression insExpr;
            if ((insExpr = gridBlock.First as InstructionNodes.Expression) != null)
            {
                if (!gridBlock.First.IsNop())
                {
                    if (!insExpr.Expr.IsFunction("shared_init", 0))
                    {
                        // add shared_init if not available
                        if (append)
                        {
                            cb.AppendExpressionInstruction(defaultLineNumber, ExpressionTreeNodeUtils.MakeFunctionExpr("shared_init", QTypeInfo.Unspecified));
                        }
                        else
                        {
                            // Checked before inserting: kernelBody must be widened to start at the
                            // new instruction, or the inserted shared_init would fall outside the
                            // kernel body.
                            bool gridBlockIsKernelBody = gridBlock.First == ktd.kernelBody.First;
                            var newIns = cb.InsertExpressionInstruction(gridBlock.First, defaultLineNumber, ExpressionTreeNodeUtils.MakeFunctionExpr("shared_init", QTypeInfo.Unspecified));
                            if (gridBlockIsKernelBody)
                                ktd.kernelBody = new InstructionRange(newIns, ktd.kernelBody.Last);
                        }
                    }
                    else
                    {
                        gridBlock = gridBlock.WithoutFirst;
                    }
                }
            }
            return gridBlock;
        }

        /// <summary>
        /// A begin_grid_group anywhere moves the start past it, and an end_grid_group anywhere
        /// after that ends the range before it. Partitioning markers are removed only at the first
        /// or last position. Example: [A, begin_grid_group, B, C, end_grid_group, D] gives [B, C]
        /// and GridGroup; [begin_grid_partitioning, B, end_grid_partitioning] gives [B] and
        /// GridPartitioning.
        /// </summary>
        protected static InstructionRange AdjustGridGroupRange(InstructionRange range, out GridGroupType gridGroupType)
        {
            var itemBegin = range.FirstOrDefault(ins => ins.IsCodeAttribute(BEGIN_GRID_GROUP));
            gridGroupType = GridGroupType.None;
            if (itemBegin != null)
            {
                range = new InstructionRange(itemBegin.Next, range.Last);
                gridGroupType = GridGroupType.GridGroup;
            }
            var itemEnd = range.FirstOrDefault(ins => ins.IsCodeAttribute(END_GRID_GROUP));
            if (itemEnd != null)
            {
                range = new InstructionRange(range.First, itemEnd.Previous);
            }
            if (!range.IsEmpty && range.First.IsCodeAttribute(BEGIN_GRID_PARTITIONING))
            {
                range = new InstructionRange(range.First.Next, range.Last);
                gridGroupType = GridGroupType.GridPartitioning;
            }
            if (!range.IsEmpty && range.Last.IsCodeAttribute(END_GRID_PARTITIONING))
            {
                range = new InstructionRange(range.First, range.Last.Previous);
            }
            return range;
        }
        /// <summary>
        /// For callers that only need the trimmed range.
        /// </summary>
        protected static InstructionRange AdjustGridGroupRange(InstructionRange range)
        {
            GridGroupType gridGroupType;
            return AdjustGridGroupRange(range, out gridGroupType);
        }

        /// <summary>
        /// A demux connector may split the input into several outputs and opens no logger pass.
        /// Otherwise Transform changes stageInKtd in place, and the single output is that same
        /// object. EndPass runs even if Transform throws; applied is then still false, so the
        /// logger gets a null code block.
        /// </summary>
        public bool ApplyTransform(KernelTransformData stageInKtd, out KernelTransformData[] stageOutKtds, ITransformLogger log, PlatformTargets targetPlatform)
        {
            bool result = false;
            bool applied = false;
            IDemuxConnector demuxConnector = this as IDemuxConnector;
            if (demuxConnector != null)
            {
                applied = demuxConnector.Transform(stageInKtd, out stageOutKtds);
                result |= applied;
            }
            else
            {
                try
                {
                    log.BeginPass(Name, Description, targetPlatform);
                    applied = Transform(stageInKtd);
                }
                finally
                {
                    log.EndPass(applied, !applied ? null : stageInKtd.codeBlock);
                    result |= applied;
                }
                stageOutKtds = new[] { stageInKtd };
            }
            foreach (var stageOutKtd in stageOutKtds)
            {
            }
            return result;
        }

        /// <summary>
        /// Must only be called on transforms that implement IMuxConnector, which merge several
        /// inputs into one output. The logger gets the merged code block only when the merge
        /// reports success and produces a result.
        /// </summary>
        public bool ApplyTransform(KernelTransformData[] stageInKtds, out KernelTransformData stageOutKtd, ITransformLogger log, PlatformTargets targetPlatform)
        {
            var cpjt = (this as IMuxConnector);
            bool result = false;
            stageOutKtd = null;
            try
            {
                log.BeginPass(Name, Description, targetPlatform);
                result = cpjt.Transform(stageInKtds, out stageOutKtd);
            }
            finally
            {
                log.EndPass(result, !result ? null : stageOutKtd != null ? stageOutKtd.codeBlock : null);
            }
            return result;
        }

        /// <summary>
        /// Hook that lets a transform adjust a function descriptor for a platform target; the base
        /// version leaves it unchanged.
        /// </summary>
        public virtual void PreprocessFunctionDescriptor(ref FunctionDescriptor fd, PlatformTargets platformTarget)
        {
        }
    }
}
