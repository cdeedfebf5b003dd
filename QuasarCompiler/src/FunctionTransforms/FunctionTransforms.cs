/*
 * Holds the per-function state passed to every function transform, the base class that transforms
 * derive from, and the attribute that names them. FunctionTransformData refers to the function
 * node, or to global code, along with its code block, compiler, contexts and a local-variable map.
 * It exposes the content range from first to last and the body, plus helpers that keep that map,
 * the function's own locals and the compiler's LocalContext in step. FunctionTransformBase uses
 * reflection in its constructor to read its name, visibility and description from the subclass's
 * attributes, and its PostProcess and StreamProcess return false unless a subclass overrides them.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Interactivity;

namespace Quasar.Compiler.FunctionTransforms
{
    // Function transform data
    public class FunctionTransformData: IContextProvider, ILocalVariableTypeProvider
    {
        public string           moduleName;          // Module name
        public string           sourceFileName;      // Module source file name
        public InstructionNodes.Function
                                function;            // Local function being transformed or null if transforming global code
        public CodeBlock        codeBlock;           // Code block being transformed
        public Compiler         compiler;            // Compiler object
        internal Compiler.Context
                                globalContext;       // Global context
        internal Compiler.Context
                                context;             // Context after pushing this function's scope on it
        internal Compiler.Context
                                parentContext;       // Context prior to pushing this function's scope on it
        public LineNumberRange  lineNumber;
        public ITransformLogger log;                 // optional log

        /// <summary>
        /// Set only for global code, and for functions it stays null, so Body falls back to
        /// function.Body.
        /// </summary>
        private readonly InstructionRange body;               // Instruction nodes that make up the body of the function
        private readonly InstructionNode  first;              // "Content" instruction nodes start from `first`
        private readonly InstructionNode  last;               // "Content" instruction nodes end at `last`

        internal Dictionary<string, Compiler.VariableInfo>
                                localVariables;      // map of local variable name to qualified type

        /// <summary>
        /// For global code, body, first and last come from baseNode.List. Otherwise first is the
        /// Function node itself and last is its ReturnNode, so Content runs from the declaration to
        /// the return, and baseNode must then be a Function. The dictionary is kept by reference,
        /// not copied.
        /// </summary>
        public FunctionTransformData(InstructionNode baseNode, bool isGlobalLevel, 
                                    Dictionary<string, Compiler.VariableInfo> _localVariables)
        {
            this.function = baseNode as InstructionNodes.Function;

            if (isGlobalLevel)
            {
                this.body = baseNode.List.All;
                this.first = baseNode.List.First;
                this.last = baseNode.List.Last;
                this.localVariables = _localVariables;
            }
            else
            {
                this.first = this.function;
                this.last = this.function.ReturnNode;
                this.localVariables = _localVariables;
            }
        }

        /// <summary>
        /// A new range is built on each read from the current first and last nodes.
        /// </summary>
        public InstructionRange Content
        {
            get { return new InstructionRange(first, last); }
        }

        public InstructionRange Body
        {
            get { return body ?? function.Body; }
        }

        public FunctionDescriptor FunctionDescriptor
        {
            // Comes from context, so context must be assigned before this property is read.
            get { return context.fd; }
        }

        public InstructionNode First
        {
            get { return first; }
        }

        public InstructionNode Last
        {
            get { return last; }
        }

        /// <summary>
        /// Writes to both the local map and compiler.LocalContext, so a name that already exists is
        /// overwritten in both.
        /// </summary>
        public void AddLocalVariable(string name, QTypeInfo typeInfo)
        {
            Compiler.VariableInfo varInfo = new Compiler.VariableInfo(name, typeInfo, null, compiler.LocalContext);
            localVariables[name] = varInfo;
            compiler.LocalContext[name] = varInfo;
        }

        public void AddLocalFunction(string name, FunctionDescriptor fd, InstructionNode definingIns)
        {
            Compiler.VariableInfo varInfo = new Compiler.VariableInfo(name, new QValue(QValue.Types.QVT_FUNCTION, fd),
                                                                        definingIns, compiler.LocalContext);
            // The defining instruction's basic block is recorded as the place where the variable
            // was last written.
            varInfo.basicBlockLastWritten = definingIns.BasicBlock;
            compiler.LocalContext[name] = varInfo;
            localVariables[name] = varInfo;
        }

        public bool LocalVariableExists(string varName)
        {
            return localVariables.ContainsKey(varName);
        }

        public bool IsLocalVariableConstant(string varName)
        {
            return localVariables[varName].isClosureVariable;
        }

        public void RemoveLocalVariable(string varName)
        {
            localVariables.Remove(varName);
        }

        /// <summary>
        /// Returns false for global code or the $global$ descriptor. Flags can be combined: with
        /// In|Out, a name found in either argument list returns true.
        /// </summary>
        public bool IsFunctionParameter(string varName, FunctionParameterTypes paramType)
        {
            if (this.function == null || this.function.descriptor.name == "$global$")
            {
                return false;
            }

            return (paramType.HasFlag(FunctionParameterTypes.In) &&
                    this.function.descriptor.inArgs.Any(arg => arg.name == varName)) ||

                   (paramType.HasFlag(FunctionParameterTypes.Out) &&
                    this.function.descriptor.outArgs.Any(arg => arg.name == varName)) ||

                   (paramType.HasFlag(FunctionParameterTypes.Closure) &&
                    this.function.descriptor.closureVars.fields.ContainsKey(varName));
        }

        public IEnumerable<string> EnumLocalVariableNames()
        {
            return localVariables.Keys;
        }

        public QTypeInfo GetLocalVariableType(string varName)
        {
            Compiler.VariableInfo varInfo;
            // An unknown name gives QTypeInfo.Unspecified instead of throwing.
            if (localVariables.TryGetValue(varName, out varInfo))
            {
                return varInfo.TypeInfo;
            }

            return QTypeInfo.Unspecified;
        }

        public InstructionNode GetLocalVariableDefiningInstruction(string varName)
        {
            Compiler.VariableInfo varInfo;
            if (localVariables.TryGetValue(varName, out varInfo))
            {
                return varInfo.definingInstruction;
            }

            return null;
        }

        /// <summary>
        /// The order matters. Old arguments are removed from function.localVariables before the
        /// signature changes, then the arguments of the updated descriptor are added back, so a
        /// dropped argument does not remain as a local.
        /// </summary>
        public void ModifyFunctionArgs(Func<ArgumentDecl, bool> filter = null, Func<ArgumentDecl, ArgumentDecl> map = null, params ArgumentDecl[] newArgs)
        {
            RemoveArgsAsLocalVariables();
            CodeBlock.ModifyFunctionArgs(function, filter, map, newArgs);
            AddArgsAsLocalVariables();
        }

        public void ModifyFunctionArgs(Func<ArgumentDecl, bool> filter, Func<ArgumentDecl, ArgumentDecl> map, IEnumerable<ArgumentDecl> newArgs)
        {
            RemoveArgsAsLocalVariables();
            CodeBlock.ModifyFunctionArgs(function, filter, map, newArgs);
            AddArgsAsLocalVariables();
        }

        void RemoveArgsAsLocalVariables()
        {
            // delete all old function arguments as local variables
            foreach (var arg in function.descriptor.inArgs.Concat(function.descriptor.outArgs))
            {
                function.localVariables.Remove(arg.name);
            }
        }

        void AddArgsAsLocalVariables()
        {
            // alloc new function arguments as local variables
            foreach (var arg in function.descriptor.inArgs)
            {
                // Each argument gets a new VariableInfo whose defining instruction is the function
                // and whose context is null.
                function.localVariables[arg.name] = new Compiler.VariableInfo(arg.name, arg.type, function, null);
            }

            foreach (var arg in function.descriptor.outArgs)
            {
                function.localVariables[arg.name] = new Compiler.VariableInfo(arg.name, arg.type, function, null);
            }
        }

        /// <summary>
        /// Returns true if any function_transform attribute has an enable value equal to
        /// transformName, and the matching attributes are deleted only when deleteAttribute is
        /// true.
        /// </summary>
        public bool IsEnabled(string transformName, bool deleteAttribute = false)
        {
            bool enabled = false;
            codeBlock.FilterCodeAttributes(attr =>
            {
                if (attr.name == "function_transform" && attr.@params["enable"] == transformName)
                {
                    enabled = true;
                    if (deleteAttribute)
                    {
                        return CodeAttributeAction.Delete;
                    }
                }

                return CodeAttributeAction.None;
            });

            return enabled;
        }

        // IContextProvider
        Compiler IContextProvider.Compiler
        {
            get { return compiler; }
        }

        TypeCache IContextProvider.TypeCache
        {
            get { return compiler.TypeCache; }
        }

        TypeResolverDelegate IContextProvider.TypeResolver
        {
            get { return compiler.TypeResolver; }
        }

        string IContextProvider.GenerateClosureVarName()
        {
            return compiler.GenerateClosureVarName();
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are removed from builds where
        /// DEBUG is not defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void Verify(string msg)
        {
            if (function != null)
            {
            }
        }
    }

    // Function transform base class
    public abstract class FunctionTransformBase
    {
        // transform name
        public string Name;
        // should this transform be visible in the user-level compiler settings?
        public readonly bool UserVisible;
        // transform description
        public readonly string Description;

        /// <summary>
        /// GetType gives the runtime subclass, so its attributes are the ones read. Without them,
        /// Description and Name stay null and UserVisible stays false.
        /// </summary>
        protected FunctionTransformBase()
        {
            Type thisTransform = this.GetType();

            DescriptionAttribute descriptionAttribute = (DescriptionAttribute)
                Attribute.GetCustomAttribute(thisTransform, typeof(DescriptionAttribute));

            if (descriptionAttribute != null)
            {
                Description = descriptionAttribute.Description;
            }

            FunctionTransformAttribute transformAttribute = (FunctionTransformAttribute)
                Attribute.GetCustomAttribute(thisTransform, typeof(FunctionTransformAttribute));

            if (transformAttribute != null)
            {
                Name = transformAttribute.name;
                UserVisible = transformAttribute.userVisible;
            }
        }

        // Stream out the finalized AST of the function body
        public virtual bool StreamProcess(FunctionTransformData ftd)
        {
            // The default means the transform does no streaming.
            return false;
        }
        // Perform postprocessing on the AST tree.
        public virtual bool PostProcess(FunctionTransformData ftd)
        {
            return false;
        }
    }

    /// <summary>
    /// Attributes a transform with a name
    /// </summary>
    public class FunctionTransformAttribute : Attribute
    {
        public readonly string name;
        /// <summary>
        /// Defaults to true and can be changed with a named argument in the attribute usage.
        /// </summary>
        public bool userVisible = true;

        public FunctionTransformAttribute(string name)
        {
            this.name = name;
        }
    }
}
