using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    /// <summary>
    /// Turns the value semantics of overwritten variables into a tape-drive like memory model:
    /// every top-level assignment that overwrites an input argument or an already defined local
    /// variable writes a fresh variable instead, and the later reads are redirected to it. The
    /// earlier values thereby stay available to the backward sweep, while the program computes
    /// the same results. Output arguments keep their names, so the function still returns its
    /// final values; assignments inside loops and branches write the current version in place.
    /// </summary>
    [CodeBlockTransform("Tape drive memory model", "TAPEDRIVE")]
    public sealed class TapeDriveTransform : ICodeBlockTransform
    {
        readonly HashSet<string> inArgs;
        readonly HashSet<string> outArgs;

        public TapeDriveTransform(string[] inArgs, string[] outArgs)
        {
            this.inArgs = new HashSet<string>(inArgs);
            this.outArgs = new HashSet<string>(outArgs);
        }

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresControlFlow; }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var statements = cb.Range.LocalStatements.ToArray();

            // Every name in use, so that the new versions collide with none of them.
            var usedNames = new HashSet<string>(inArgs.Concat(outArgs));
            foreach (var instr in statements)
                if (instr.Expr != null)
                    usedNames.UnionWith(CodeBlock.EnumVariableAccesses(instr.Expr).Select(ExpressionTreeNodeExt.GetVariableName));

            // The input arguments hold their values from the start.
            var defined = new HashSet<string>(inArgs);
            // Original name -> name of its current version.
            var versions = new Dictionary<string, string>();
            bool changed = false;

            foreach (var instr in statements)
            {
                var expr = instr.Expr;
                if (expr == null || instr.IsNop())
                    continue;

                string name;
                bool topLevel = instr.ControlStructure != null && instr.ControlStructure.parent == null;
                if (topLevel && instr.Type == InstructionTypes.II_EXPRESSION &&
                    expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                    expr.children[0].IsVariableRef(out name))
                {
                    // The right-hand side reads the versions that are current before this
                    // statement.
                    changed |= CodeBlock.SubstituteVariables(versions, expr.children[1]);

                    if (defined.Contains(name) && !outArgs.Contains(name))
                    {
                        // Overwriting: the statement starts a new version of the variable.
                        var lhs = expr.children[0];
                        string version = Utils_II.GetUniqueName(usedNames, name, "_");
                        versions[name] = version;
                        expr.children[0] = ExpressionTreeNodeUtils.MakeVariableRef(version, lhs.TypeInfo);
                        expr.children[0].parent = expr;
                        contextProvider.AddLocalVariable(version, lhs.TypeInfo);
                        changed = true;
                    }
                    else
                    {
                        changed |= CodeBlock.SubstituteVariables(versions, expr.children[0]);
                        defined.Add(name);
                    }
                }
                else
                {
                    // Statements nested in loops or branches (and all other statements) work on
                    // the current versions, reads and writes alike.
                    changed |= CodeBlock.SubstituteVariables(versions, expr);
                }
            }

            return changed;
        }
    }
}
