/*
 * Runs an ordered chain of kernel transforms over a growing set of kernel variants, branching
 * whenever a transform leaves behind "tuning_param" code attributes whose default is false. The
 * two-argument Transform feeds each transform's outputs into the next. Mux connectors merge all
 * current variants into one. Other transforms run once per variant, and each newly found tuning
 * parameter adds a cloned variant with that parameter's default set to true. A shared set of
 * already-handled parameter expressions stops the same attribute from branching twice, and the
 * shared log gets matching Begin/Next/EndBranch calls so each variant is recorded in its own
 * branch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;

namespace Quasar.Compiler.KernelTransforms.Connectors
{
    public class SelfTuningConnector : KernelTransformBase, IEnumerable<KernelTransformBase>, IDemuxConnector
    {
        #region Fields
        /// <summary>
        /// Transforms in the order they were added, which is the order Transform applies them.
        /// </summary>
        protected List<KernelTransformBase> kernelTransforms;
        #endregion

        #region Constructor
        public SelfTuningConnector()
        {
            this.kernelTransforms = new List<KernelTransformBase>();
        }
        #endregion

        #region Functions
        #region KernelTransformBase
        /// <summary>
        /// The single-input form cannot return several variants, so callers must use the overload
        /// with the out array.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            throw new NotSupportedException();
        }
        #endregion
        #endregion

        #region Methods
        /// <summary>
        /// Together with the IEnumerable implementation, this lets the connector be filled with C#
        /// collection-initializer syntax.
        /// </summary>
        public void Add(KernelTransformBase tf)
        {
            this.kernelTransforms.Add(tf);
        }

        public bool Transform(KernelTransformData inKtd, out KernelTransformData[] outKtd)
        {
            // Reference equality is used, so only the same node instance counts as already
            // processed, not a structurally equal one.
            var processedTuningParams = new HashSet<ExpressionTreeNode>(new ReferenceExpressionTreeNodeEqualityComparer());

            var wasApplied = false;
            var currentKtds = new List<KernelTransformData>() { inKtd };

            // Both queries are lazy and only run in the loop below, where the set is still empty.
            var rawUnprocessedTuningParams = inKtd.kernelBody.Expressions
                .Select(node => node.Expr)
                .Where(expr => expr.IsCodeAttribute() && !processedTuningParams.Contains(expr))
                .Select(expr => new { expr = expr, codeAttribute = new CodeAttribute(expr) });

            var unprocessedTuningParams = 
                from tuningParam in rawUnprocessedTuningParams
                where tuningParam.codeAttribute.name == "tuning_param" && !ParameterTuning.GetBoolean((ExpressionTreeNode)tuningParam.codeAttribute.@params["default"])
                select tuningParam;

            // Parameters already present in the input start as processed, so they never spawn a
            // branch of their own.
            foreach (var tuningParam in unprocessedTuningParams)
                processedTuningParams.Add(tuningParam.expr);

            foreach(var t in this.kernelTransforms) {
                var nextKtds = new List<KernelTransformData>();

                // A mux connector takes every current variant at once and yields a single result,
                // which becomes the only next variant.
                if (t is IMuxConnector) {
                    KernelTransformData currentKtd;
                    wasApplied |= t.ApplyTransform(currentKtds.ToArray(), out currentKtd, 
                        inKtd.log, inKtd.TargetPlatform);
                    nextKtds.Add(currentKtd);
                } else {
                    // With several variants, each one's passes are logged in a separate branch.
                    if (currentKtds.Count > 1)
                        inKtd.log.BeginBranch();

                    foreach (var currentKtd in currentKtds) {
                        var tfWasApplied =
                            t.ApplyTransform(currentKtd, out outKtd, inKtd.log, currentKtd.TargetPlatform);
                        nextKtds.AddRange(outKtd);
                        wasApplied |= tfWasApplied;

                        // Example: one output plus two unprocessed parameters p and q gives three
                        // next variants: the output, a clone with only p true, and a clone with
                        // only q true.
                        if (tfWasApplied) {
                            var unprocessed = true;
                            var rawTuningParams = currentKtd.kernelBody.Expressions
                                .Select(node => node.Expr)
                                .Where(expr => expr.IsCodeAttribute() && !processedTuningParams.Contains(expr))
                                .Select(expr => new { expr = expr, codeAttribute = new CodeAttribute(expr) });

                            var currentTuningParams =
                                from t2 in rawTuningParams
                                where t2.codeAttribute.name == "tuning_param" && !ParameterTuning.GetBoolean((ExpressionTreeNode)t2.codeAttribute.@params["default"])
                                select t2;

                            foreach (var tuningParam in currentTuningParams) {
                                var tuningParamName = (String)tuningParam.codeAttribute.@params["name"];

                                // On the first parameter, the plain outputs are logged once as
                                // "<unprocessed>" branches, before any tuned variant.
                                if (unprocessed) {
                                    inKtd.log.BeginBranch();
                                    foreach (var ktd in outKtd) {
                                        if (ktd != outKtd[0])
                                            inKtd.log.NextBranch();
                                        inKtd.log.BeginPass("<unprocessed>", string.Empty, currentKtd.TargetPlatform);
                                        inKtd.log.EndPass(true, ktd.codeBlock);
                                    }
                                    unprocessed = false;
                                }

                                inKtd.log.NextBranch();
                                // Marked before cloning, so later variants and later transforms
                                // skip this parameter.
                                processedTuningParams.Add(tuningParam.expr);

                                // The clone is taken from the transform's input variant and is
                                // found again by parameter name, since the clone's nodes are
                                // different instances.
                                var newKtd = (KernelTransformData)currentKtd.Clone();
                                var newTuningParam =
                                    from ins in newKtd.kernelBody.Expressions
                                    where ins.Expr.IsCodeAttribute()
                                    let codeAttribute = new CodeAttribute(ins.Expr)
                                    where codeAttribute.name == "tuning_param" && ((String)codeAttribute.@params["name"]) == tuningParamName
                                    select new { ins = ins, codeAttribute = codeAttribute };

                                foreach (var t2 in newTuningParam) {
                                    t2.codeAttribute.@params["default"] = (Expression)ExpressionTreeNodeUtils.MakeVariableRef("true");
                                    t2.ins.Expr = t2.codeAttribute.ToExpression();
                                }


                                // The finally block closes the log pass even if Transform throws.
                                // The clone is added whether or not Transform reports a change.
                                try {
                                    inKtd.log.BeginPass(t.Name, t.Description, currentKtd.TargetPlatform);

                                    tfWasApplied = t.Transform(newKtd);
                                    nextKtds.Add(newKtd);
                                } finally {
                                    inKtd.log.EndPass(tfWasApplied, 
                                        !tfWasApplied ? null : newKtd.codeBlock);
                                }
                            }

                            if (!unprocessed)
                                inKtd.log.EndBranch();
                        }

                        // Every variant except the last is followed by NextBranch, so the branches
                        // stay balanced.
                        if (currentKtd != currentKtds[currentKtds.Count - 1])
                            inKtd.log.NextBranch();
                    }

                    if (currentKtds.Count > 1)
                        inKtd.log.EndBranch();
                }

                currentKtds = nextKtds;
            }

            // Null entries, such as a null result from a transform, are dropped from the returned
            // array.
            var filteredKtds = currentKtds.Where(lfd => lfd != null);
            outKtd = filteredKtds.ToArray();
            return wasApplied;
        }
        #endregion

        #region IEnumerable implementation
        /// <summary>
        /// Enumerates the transforms in the order they will be applied.
        /// </summary>
        public IEnumerator<KernelTransformBase> GetEnumerator()
        {
            return this.kernelTransforms.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}
