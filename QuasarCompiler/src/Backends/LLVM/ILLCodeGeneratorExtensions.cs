/*
 * Adds an ILLCodeGenerator helper that leaves one value, chosen by a runtime condition, on the
 * generator stack, plus a holder for kernel value handles.
 */
using static LLVM.Generated.Core;
using System;
using Quasar.Compiler;
using Quasar.Compiler.Backends.CUDA;

namespace Quasar.Compiler.Backends.LLVM
{
    /// <summary>
    /// A plain holder of ValueRef handles, one per named kernel quantity; nothing in this file
    /// fills it.
    /// </summary>
    public class KernelVariables
    {
        public ValueRef pos;
        public ValueRef blkpos;
        public ValueRef blkdim;
        public ValueRef blkidx;
        public ValueRef blkcnt;
        public ValueRef warpsize;
        public ValueRef opencl11_sharedmem;
    }

    public static class ILLCodeGeneratorExtensions
    {
        /// <summary>
        /// With a null condition only ifAction runs, and elseAction is never emitted. In the
        /// high-level form each action must leave one value for Pop; that value is stored into a
        /// named variable of resultType, and the variable is pushed at the end. Otherwise the
        /// condition branches to blocks holding each action, and both paths join at a block that
        /// emits a phi named name.
        /// </summary>
        public static void GeneratePhiExpression(this ILLCodeGenerator gen, ValueRef testCondition, Action ifAction, Action elseAction, string name, TypeRef resultType, bool supportsHighLevelControlFlow)
        {
            if (testCondition == null)
            {
                ifAction();
                return;
            }
            if (supportsHighLevelControlFlow)
            {
                gen.alloc(resultType);
                gen.name(name);
                var res = gen.Pop();

                gen.beginControlStructureBlock(ControlStructures.If, testCondition);
                ifAction();
                var expr = gen.Pop();
                gen.push(res);
                gen.push(expr);
                gen.store();
                gen.beginControlStructureBlock(ControlStructures.Else, null);
                elseAction();
                expr = gen.Pop();
                gen.push(res);
                gen.push(expr);
                gen.store();
                gen.endControlStructureBlock(ControlStructures.If, null);

                gen.push(res);
            }
            else
            {
                gen.push(testCondition);

                string thenLabel = gen.blockName();
                string elseLabel = gen.blockName();
                // branchIfFalse jumps to thenLabel, so that block is the one that holds
                // elseAction.
                gen.branchIfFalse(thenLabel);
                ifAction();
                gen.branch(elseLabel);

                gen.beginBlock(thenLabel, addNop: false, addBranch: true);
                elseAction();
                gen.branch(elseLabel);

                gen.beginBlock(elseLabel, addNop: false, addBranch: true);
                gen.phi(name, new[] { thenLabel + "_alt", thenLabel });
            }
        }
    }
}
