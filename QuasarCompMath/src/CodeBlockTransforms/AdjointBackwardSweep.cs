/*
 * Builds the backward (adjoint) sweep of a function body for automatic differentiation. Transform
 * first folds `copy` of input arguments into their sources and classifies the variables the
 * adjoint variable depends on. It then builds zero initializations for the scalar adjoints, plus
 * the non-scalar adjoint variable when the function takes scalar input. Next it runs a
 * control-flow analyzer over the block, passing each control structure, parent first, to
 * AutoDiffProvider.ReverseOrder and then to AdjointOperations. The body is rebuilt as the
 * initialization code followed by the analyzer's rewritten code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.CompMath.ControlFlow_v1;
using Quasar.TypeSystem;

namespace Quasar.CompMath.CodeBlockTransforms
{
    [CodeBlockTransformAttribute("Adjoint Backward Sweep", "AD_ADJOINTBWSWEEP")]
    internal class AdjointBackwardSweep : ICodeBlockTransform
    {
        /// <summary>
        /// Classifier for each variable node; Transform adds entries to this same dictionary
        /// object, so the caller's dictionary changes too.
        /// </summary>
        Dictionary<ExpressionTreeNode, AutoDiffProvider.VariableClassifiers> variableType;

        ExpressionTreeNode adjointVar;

        ReductionInfoCallback infoCallback;

        AutoDiffProvider autoDiffProvider;

        Function function;

        /// <summary>
        /// When true, a non-scalar adjointVar gets a zero-constructed initial value; otherwise
        /// non-scalar variables get no initializer.
        /// </summary>
        bool scalarInputFunction;

        public AdjointBackwardSweep(Function function,
            Dictionary<ExpressionTreeNode, AutoDiffProvider.VariableClassifiers> variableType,
            ExpressionTreeNode adjointVar,
            AutoDiffProvider autoDiffProvider,
            ReductionInfoCallback infoCallback,
            bool scalarInputFunction)
        {
            this.function = function;
            this.variableType = variableType;
            this.adjointVar = adjointVar;
            this.autoDiffProvider = autoDiffProvider;
            this.infoCallback = infoCallback;
            this.scalarInputFunction = scalarInputFunction;
        }

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }

        public Validity CanBeApplied(CodeBlock codeBlock,
            IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider funcCtxProvider)
        {
            // Maps each variable assigned `copy(inputArg)` to a copy of the input argument
            // expression, so its later uses read the input directly once the copy instruction is
            // erased.
            var copyReductionResults = new Dictionary<string, ExpressionTreeNode>();

            foreach (var e in cb.EnumAssignmentsByInstruction())
            { 
                if (IsAdjointVarCopy(e.Expr, variableType))
                {
                    copyReductionResults[e.Expr.children[0].GetVariableName()] = e.Expr.children[1].children[0].DeepCopy(); //the non-subscripted argument
                    e.Ins.Erase();
                }
            }

            // Substitution runs before data-flow analysis so that the dependency search below sees
            // the input arguments instead of the erased copies.
            cb.SubstituteExpressions(copyReductionResults);
            DataFlowAnalyzer.Analyze(cb, funcCtxProvider);

            var dependentVars = AutoDiffProvider.GetDependentVariables(cb, adjointVar.ToEnumerable(), null, funcCtxProvider, null);
            // A plain variable that the adjoint variable depends on and that has no classifier yet
            // is treated as an input argument; existing classifications are kept.
            foreach(var var in dependentVars.Where(var => var.symbol.type == SymbolTypes.Variable))
            {
                if(!variableType.ContainsKey(var))
                    variableType[var] = AutoDiffProvider.VariableClassifiers.InputArg;
            }
            
            // analyze control flow
            var lcfa = new LegacyControlFlowAnalyzer(cb);

            // calculate basic adjoint backsweep paths
            var tvs = new TruthValueSystem(new DefaultValidityChecker(), null, null);

            ForLoop.seed = Interface.seed = Interface.seed + 1000;

            var adjInitCode = new CodeBlock(true);

            string varName;
            // Each scalar variable gets an assignment of zero of its own kind (a Complex for
            // complex scalars, 0.0 otherwise); non-scalar variables are skipped, except the
            // adjoint variable itself under scalarInputFunction.
            foreach (var var in dependentVars.Concat(adjointVar))
            {
                if (var.IsVariableRef(out varName))
                {
                    if (!var.TypeInfo.IsScalar())
                    {
                        if (adjointVar.GetVariableName() == varName && scalarInputFunction)
                        {
                            var initializer = new PostFixExpressionBuilder();
                            initializer.val(var);
                            AutoDiffProvider.ZeroInitConstructor(var.TypeInfo, initializer);
                            initializer.assign();
                            adjInitCode.AppendExpressionInstruction(0, initializer);
                        }
                        continue;
                    }

                    var initialization = new PostFixExpressionBuilder();

                    initialization.val(var);
                    if (var.TypeInfo.IsComplexScalar()) initialization.constant(new Complex());
                    else initialization.constant(0.0);

                    initialization.assign();

                    adjInitCode.AppendExpressionInstruction(0, initialization);
                }
            }

            // The two visits run in this order so that AdjointOperations works on the statements
            // after ReverseOrder has processed them.
            lcfa.SplitInstructionBlocks(recursively: true);
            lcfa.AnalyzeDataFlow(true);
            lcfa.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, n => AutoDiffProvider.ReverseOrder(n, this.variableType, funcCtxProvider, adjointOnly: true), null, null);
            lcfa.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, n => AdjointOperations(n, variableType, infoCallback, tvs, funcCtxProvider), null, null);
 
            // The original statements are removed from the block, because the analyzer now holds
            // the rewritten code that is inserted below.
            cb.RemoveRange(cb.Range);
            cb.PopRange();
            cb.PopRange();
            
            cb.PushFunctionBody(function);
            // The initialization block goes in at the end first, and the analyzer's code is
            // inserted before the new end afterwards, so the zero initializations come before the
            // sweep.
            cb.InsertBlock(cb.End, adjInitCode);
            lcfa.InsertBefore(cb, cb.End);
            cb.PopRange();

            return true;
        }

        /// <summary>
        /// Matches `v = copy(a)` with exactly one argument where a is classified InputArg; an
        /// unclassified argument or any other classifier does not match.
        /// </summary>
        static bool IsAdjointVarCopy(ExpressionTreeNode expr, IDictionary<ExpressionTreeNode, AutoDiffProvider.VariableClassifiers> varClassifiers)
        {
            AutoDiffProvider.VariableClassifiers clsfr;
            return
                expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                expr.children[0].IsVariableRef() &&
                expr.children[1].IsFunction("copy", 1) &&
                varClassifiers.TryGetValue(expr.children[1].children[0], out clsfr) &&
                clsfr == AutoDiffProvider.VariableClassifiers.InputArg;
        }

        /// <summary>
        /// Called once for each control structure by the visitor. Only direct InstructionBlock
        /// children that IsActive reports as touching the classified variables are rewritten, and
        /// the method always returns true.
        /// </summary>
        bool AdjointOperations(ControlStructure cs,
            IDictionary<ExpressionTreeNode, AutoDiffProvider.VariableClassifiers> varClassifiers,
            ReductionInfoCallback infoCallback, TruthValueSystem tvs,
            IContextProvider contextProvider)
        {
            var varDict = new Dictionary<string, string>();
            // First throws when no entry has the classifier, so the map must hold at least one
            // InputArg and one OutputArg when this runs.
            var iavName = varClassifiers.First(v => v.Value == AutoDiffProvider.VariableClassifiers.InputArg).Key.GetVariableName();
            var oavName = varClassifiers.First(v => v.Value == AutoDiffProvider.VariableClassifiers.OutputArg).Key.GetVariableName();
            varDict[iavName] = oavName;

            foreach (var childBlock in cs.children.OfType<InstructionBlock>())
            {
                if (!AutoDiffProvider.IsActive(childBlock, varClassifiers.Keys, inspectInputs: true,
                    inspectOutputs: true))
                    continue;

                for (var ins = childBlock.First; ins != childBlock.End; )
                {
                    if (ins.Expr == null)
                    {
                        ins = ins.Next;
                        continue;
                    }
                    // skip $attributes because they are part of the function definition
                    if (ins.Expr.IsCodeAttribute())
                    {
                        ins = ins.Next;
                        continue;
                    }
                    // The successor is captured before the instruction may be removed, so the walk
                    // resumes from the original next instruction and never revisits the inserted
                    // adjoint instructions.
                    var nextIns = ins.Next;
                    // Variable initializations are left unchanged in place.
                    if (AutoDiffProvider.IsVariableInitialization(ins, false))
                    {
                        ins = nextIns;
                        continue;
                    }

                    var adjExprs = autoDiffProvider.AdjointExpression(ins.Expr, varClassifiers, infoCallback, tvs, contextProvider, true);
                    // A statement with no adjoint expressions stays as it is; otherwise each
                    // returned expression is inserted in order at its position, and the statement
                    // is removed.
                    if (adjExprs.Count > 0)
                    {
                        foreach (var adjExpr in adjExprs)
                        {
                            childBlock.InsertExpressionInstruction(ins, ins.LineNumber, adjExpr);
                        }
                        childBlock.Remove(ins);
                    }
                    ins = nextIns;
                }
            }
            return true;
        }
    }
}
