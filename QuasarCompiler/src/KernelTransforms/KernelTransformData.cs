/*
 * Holds the per-kernel state that transforms share: the instruction block, the ranges of the
 * kernel body and of each parallel_do or serial_do region, dimension expressions, and a
 * name-to-LoopVariable map that classes each variable as input, output or temp. Clone makes a deep
 * copy by pushing every range onto the code block's range stack before cloning it, then popping
 * the matching ranges from the copy. Methods that change kernel arguments first remove the
 * argument names from both variables and function.localVariables, then change the function, then
 * register the new arguments, so the two tables stay in step. The provider interfaces are served
 * by delegating to the compiler or to variables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.KernelTransforms.CodeAttributes;
using Quasar.Compiler.Interactivity;

namespace Quasar.Compiler.KernelTransforms
{
    [DebuggerDisplay("{name}:{typeInfo} {classification}")]
    public class LoopVariable : ICloneable
    {
        public readonly string name;
        public LoopVariableClassification classification;
        public QTypeInfo typeInfo;

        public LoopVariable(string name, QTypeInfo typeInfo, LoopVariableClassification classification)
        {
            this.name = name;
            this.classification = classification;
            this.typeInfo = typeInfo;
        }
        /// <summary>
        /// typeInfo is copied, so changing the clone's type leaves the original's alone.
        /// </summary>
        public object Clone()
        {
            return new LoopVariable(name, typeInfo.Copy(), classification);
        }
    }
    public class KernelTransformData : ICloneable, IContextProvider, ILocalVariableTypeProvider
    {
        public string moduleName;
        public string sourceFileName;
        public string kernelName;
        public LineNumberRange lineNumber;

        public CodeBlock codeBlock; // list of instructions

        /// <summary>
        /// Dimension count passed to AddSpecialArgsToKernelFunction when the special position and
        /// size arguments are added.
        /// </summary>
        public int dims;
        /// <summary>
        /// Not created by the constructor; it must be assigned before the argument or
        /// local-variable methods or Clone are used.
        /// </summary>
        public Dictionary<string, LoopVariable> variables;

        public InstructionNodes.Function function;
        public InstructionRange kernelBody;
        /// <summary>
        /// Each range holds one parallel_do or serial_do call, which GetParallelDoExpr and
        /// SetParallelDoExpr find by index.
        /// </summary>
        public InstructionRange[] parallelDos;
        public ExpressionTreeNode[] dataDimensions;
        public ExpressionTreeNode[] blockDimensions;
        public Compiler compiler;
        public KernelFlags flags;
        public FunctionTypes outerFunctionType;
        public ITransformLogger log;

        /// <summary>
        /// Starting the arrays empty lets Clone, NumParallelDoExpr and HasBlockDimensionsSet work
        /// without null checks; codeBlock, function and variables are left for the caller to set.
        /// </summary>
        public KernelTransformData()
        {
            parallelDos = new InstructionRange[0];
            dataDimensions = new ExpressionTreeNode[0];
            blockDimensions = new ExpressionTreeNode[0];
        }

        public object Clone()
        {
            // MemberwiseClone shares compiler, log and the other references; the members below are
            // replaced with deep copies.
            var result = (KernelTransformData)MemberwiseClone();

            // The pushed ranges travel with the cloned block, which lets the clone pop ranges that
            // point at its own copied instructions.
            codeBlock.PushRange(kernelBody);
            parallelDos.ForEach(p => codeBlock.PushRange(p));
            result.codeBlock = (CodeBlock)codeBlock.Clone();
            result.variables = Utils.DeepCopy(variables);
            result.dataDimensions = dataDimensions.Map(c => c != null ? c.DeepCopy() : null);
            result.blockDimensions = blockDimensions.Map(c => c != null ? c.DeepCopy() : null);
            result.parallelDos = new InstructionRange[parallelDos.Length];
            // Pops run in reverse push order. With two regions, the pushes are body, P0, P1, so
            // the pops yield P1 into index 1, then P0 into index 0, and finally the body.
            for (int n = result.parallelDos.Length - 1; n >= 0; --n)
                result.parallelDos[n] = result.codeBlock.PopRange();
            result.kernelBody = result.codeBlock.PopRange();
            // Relies on the Function node being the first instruction of the cloned block.
            result.function = (InstructionNodes.Function)result.codeBlock.First;
            // Pops the same number of ranges from the original so its stack returns to where it
            // was.
            parallelDos.ForEach((_) => codeBlock.PopRange());
            codeBlock.PopRange();

            return result;
        }

        public int NumParallelDoExpr { get { return parallelDos.Length; } }

        /// <summary>
        /// Searches the expression trees of the region's expression instructions and returns the
        /// first parallel_do or serial_do call, or null if there is none.
        /// </summary>
        public ExpressionTreeNode GetParallelDoExpr(int index)
        {
            return parallelDos[index]
                        .Expressions
                        .SelectMany(node => node.Expr)
                        .FirstOrDefault(child => child.symbol.type == SymbolTypes.Function &&
                                                 (child.GetFunctionName() == "parallel_do" || child.GetFunctionName() == "serial_do"));
        }
        /// <summary>
        /// Unlike GetParallelDoExpr, this overwrites every matching call in the region in place
        /// with CopyFrom, not just the first.
        /// </summary>
        public void SetParallelDoExpr(int index, ExpressionTreeNode newParallelDoExpr)
        {
            var c = parallelDos[index]
                .Expressions
                .SelectMany(node => node.Expr
                                .Where(child => child.symbol.type == SymbolTypes.Function && 
                                                (child.GetFunctionName() == "parallel_do" || child.GetFunctionName() == "serial_do")));
            foreach (var x in c)
            {
                x.CopyFrom(newParallelDoExpr);
            }
        }


        /// <summary>
        /// Stored on the function's descriptor, so anything that holds the same descriptor sees the
        /// change.
        /// </summary>
        public PlatformTargets TargetPlatform
        {
            get { return function.descriptor.platformTargets; }
            set { function.descriptor.platformTargets = value; }
        }

        /// <summary>
        /// Calls to this method, along with their argument evaluation, are left out of builds
        /// without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public void Verify(string msg)
        {
            InstructionList snippet = (InstructionList)codeBlock;
            parallelDos.ForEach((parallelDo, index) =>
                {
                });
        }

        /// <summary>
        /// Modify the arguments of a Kernel function.
        /// The previous arguments as declared as locals in 'variables' are removed, and the new ones are declared as input loop variables.
        /// </summary>
        /// <param name="filter">arguments that are selected get modified with 'map'</param>
        /// <param name="map">function that returns the replacement argument</param>
        /// <param name="newArgs">additional arguments appended after modification</param>
        public void ModifyKernelFunctionArgs(Func<ArgumentDecl, bool> filter = null, Func<ArgumentDecl, ArgumentDecl> map = null, params ArgumentDecl[] newArgs)
        {
            // The old names are removed first so that dropped or renamed arguments don't linger in
            // either table.
            RemoveArgsAsLocalVariables();
            CodeBlock.ModifyFunctionArgs(function, filter, map, newArgs);
            AddArgsAsLocalVariables();
        }

        /// <summary>
        /// Modify the arguments of a Kernel function.
        /// The previous arguments as declared as locals in 'variables' are removed, and the new ones are declared as input loop variables.
        /// </summary>
        /// <param name="filter">arguments that are selected get modified with 'map'</param>
        /// <param name="map">function that returns the replacement argument</param>
        /// <param name="newArgs">additional arguments appended after modification</param>
        public void ModifyKernelFunctionArgs(Func<ArgumentDecl, bool> filter, Func<ArgumentDecl, ArgumentDecl> map, IEnumerable<ArgumentDecl> newArgs)
        {
            RemoveArgsAsLocalVariables();
            CodeBlock.ModifyFunctionArgs(function, filter, map, newArgs);
            AddArgsAsLocalVariables();
        }

        /// <summary>
        /// Add additional arguments to the Kernel function representing system constants such as DATA_POS, DATA_DIM, BLK_POS etc.
        /// </summary>
        /// <param name="flags"></param>
        public FunctionDescriptor AddSpecialArgsToKernelFunction(CodeBlock.AddSpecialArgsFlags flags = CodeBlock.AddSpecialArgsFlags.Pos | CodeBlock.AddSpecialArgsFlags.BlkPos | CodeBlock.AddSpecialArgsFlags.BlkDim)
        {
            // Uses the same remove-then-register pattern as ModifyKernelFunctionArgs, since the
            // special arguments change the function's argument list.
            RemoveArgsAsLocalVariables();
            var retval = codeBlock.AddSpecialArgsToKernelFunction(function, dims, flags);
            AddArgsAsLocalVariables();
            return retval;
        }

        private void RemoveArgsAsLocalVariables()
        {
            foreach (var arg in function.descriptor.inArgs.Concat(function.descriptor.outArgs))
            {
                function.localVariables.Remove(arg.name);
                variables.Remove(arg.name);
            }
        }
        /// <summary>
        /// In-arguments become Input, and a non-const matrix in-argument is also classed Output;
        /// for example, a const matrix argument stays Input only. Out-arguments are Output, and
        /// because they are handled second, a name found in both lists ends up Output.
        /// </summary>
        private void AddArgsAsLocalVariables()
        {
            foreach (var arg in function.descriptor.inArgs)
            {
                function.localVariables[arg.name] = new Compiler.VariableInfo(arg.name, arg.type, function, null);
                var cls = LoopVariableClassification.Input;
                if ((arg.type.IsMatrixType()) && !arg.type.IsConst)
                    cls |= LoopVariableClassification.Output;
                variables[arg.name] = new LoopVariable(arg.name, arg.type, cls);
            }
            foreach (var arg in function.descriptor.outArgs)
            {
                function.localVariables[arg.name] = new Compiler.VariableInfo(arg.name, arg.type, function, null);
                variables[arg.name] = new LoopVariable(arg.name, arg.type, LoopVariableClassification.Output);
            }
        }

        /// <summary>
        /// Inserts at the start of the kernel body with the kernel's line number; the second
        /// overload takes a ready-made attribute.
        /// </summary>
        public InstructionNode AddTopLevelCodeAttribute(string tag, CodeAttributeParameters @params)
        {
            return codeBlock.InsertCodeAttribute(kernelBody.First, lineNumber, tag, @params);
        }

        public InstructionNode AddTopLevelCodeAttribute(CodeAttribute attr)
        {
            return codeBlock.InsertCodeAttribute(kernelBody.First, lineNumber, attr);
        }

        /// <summary>
        /// The same context is pushed onto both the compiler's stack and CodeBlock.Compiler's, so
        /// each call must be matched by PopLoopContext, which pops both.
        /// </summary>
        public void PushLoopContext()
        {
            var lc = new Compiler.Context(compiler, function.descriptor);
            compiler.Contexts.Push(lc);
            CodeBlock.Compiler.Contexts.Push(lc);
        }
        public void PopLoopContext()
        {
            compiler.Contexts.Pop(true);
            CodeBlock.Compiler.Contexts.Pop(true);
        }

        /// <summary>
        /// Overwrites any existing entry of that name in both variables and
        /// function.localVariables.
        /// </summary>
        public LoopVariable AddLocalVariable(string varName, QTypeInfo typeInfo, LoopVariableClassification classification)
        {
            var result = new LoopVariable(varName, typeInfo, classification);
            variables[varName] = result;
            function.localVariables[varName] = new Compiler.VariableInfo(varName, typeInfo, null, null);
            return result;
        }
        public void AddLocalVariable(string varName, QTypeInfo type)
        {
            AddLocalVariable(varName, type, LoopVariableClassification.Temp);
        }
        /// <summary>
        /// Registers only the function's type, as a Temp variable; definingIns and the rest of fd
        /// are not stored.
        /// </summary>
        public void AddLocalFunction(string name, FunctionDescriptor fd, InstructionNode definingIns)
        {
            AddLocalVariable(name, fd.typeInfo);
        }

        public void RemoveLocalVariable(string varName)
        {
            variables.Remove(varName);
            function.localVariables.Remove(varName);
        }

        public IEnumerable<string> EnumLocalVariableNames()
        {
            return variables.Keys;
        }
        public IEnumerable<LoopVariable> EnumLocalVariables()
        {
            return variables.Values;
        }
        public bool LocalVariableExists(string varName)
        {
            return variables.ContainsKey(varName);
        }
        /// <summary>
        /// An unknown name yields QTypeInfo.Unspecified, and the const bit of that type's access
        /// modifier decides the answer.
        /// </summary>
        public bool IsLocalVariableConstant(string varName)
        {
            return (GetLocalVariableType(varName).access_modifier & AccessModifiers.@const) != 0;
        }
        /// <summary>
        /// Temp variables never count. A variable classed Input|Output matches a request for In or
        /// for Out, so a non-const matrix argument answers true to both.
        /// </summary>
        public bool IsFunctionParameter(string varName, FunctionParameterTypes paramType)
        {
            LoopVariable lv;
            if (!variables.TryGetValue(varName, out lv))
                return false;
            return lv.classification != LoopVariableClassification.Temp &&
                   ((lv.classification.HasFlag(LoopVariableClassification.Input) && paramType.HasFlag(FunctionParameterTypes.In)) ||
                    (lv.classification.HasFlag(LoopVariableClassification.Output) && paramType.HasFlag(FunctionParameterTypes.Out)));
        }
        public QTypeInfo GetLocalVariableType(string varName)
        {
            LoopVariable lv;
            if (variables.TryGetValue(varName, out lv))
                return lv.typeInfo;
            return QTypeInfo.Unspecified;
        }
        public InstructionNode GetLocalVariableDefiningInstruction(string varName)
        {
            return null;
        }
        Compiler IContextProvider.Compiler { get { return compiler; } }
        TypeCache IContextProvider.TypeCache { get { return compiler.TypeCache; } }

        /// <summary>
        /// Each read wraps compiler.TypeResolver in a new delegate.
        /// </summary>
        TypeResolverDelegate IContextProvider.TypeResolver { get { return new TypeResolverDelegate(compiler.TypeResolver); } }

        /// <summary>
        /// False when the array is empty or every entry is null.
        /// </summary>
        public bool HasBlockDimensionsSet
        {
            get { return blockDimensions.Any(arg => arg != null); }
        }

        string IContextProvider.GenerateClosureVarName()
        {
            return compiler.GenerateClosureVarName();
        }

        /// <summary>
        /// Resolves with no flags and discards the fatal flag the resolver reports.
        /// </summary>
        public QTypeInfo LookupType(string typeName)
        {
            bool fatal;
            return compiler.TypeResolver(typeName, TypeResolverFlags.None, out fatal);
        }
    }
}
