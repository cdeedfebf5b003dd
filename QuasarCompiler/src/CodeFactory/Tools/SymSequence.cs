/*
 * Models an arithmetic index range start..step..end as three expression trees, so the bounds may
 * be symbolic. For IsEmpty, Validity.Valid means surely empty, Unsatisfiable means surely
 * non-empty and Satisfiable means unknown, and Contains uses the same scale for membership.
 * Expressions come in through FromExpr and go out through the implicit conversion, where the
 * variable reference ":" stands for All, the value whose three fields are null. Union and
 * Intersection combine ranges only when their steps are structurally equal. Constant bounds are
 * used directly, symbolic ones go through the private Compare, and the result falls back to All
 * when bounds cannot be ordered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler.CodeFactory.Tools
{
    public struct SymSequence
    {
        /// <summary>
        /// All three null means the All sequence; the constructors set all three, with start equal
        /// to end for a single value.
        /// </summary>
        public readonly ExpressionTreeNode start, step, end;

        /// <summary>
        ///  start..step..end, or start..end (step==1), or start..end (no step), or start (singleton -> end==start), or null? (all)
        /// </summary>
        public SymSequence(ExpressionTreeNode start, ExpressionTreeNode end, ExpressionTreeNode step = null)
        {
            // Each node goes through DeepCopy before PrecalculateConstants runs on it, and a
            // missing step becomes constant 1, so MinValue, MaxValue and StepValue can read folded
            // constants.
            this.start = start.DeepCopy();
            this.end   = end.DeepCopy();
            this.step  = (step == null) ? ExpressionTreeNodeUtils.MakeConstant(1) : step.DeepCopy();

            CodeBlock.PrecalculateConstants(this.start);
            CodeBlock.PrecalculateConstants(this.end);
            CodeBlock.PrecalculateConstants(this.step);
        }

        /// <summary>
        /// Builds constant nodes directly with no precalculation; Empty uses this form.
        /// </summary>
        public SymSequence(double start, double end, double step)
        {
            this.start = ExpressionTreeNodeUtils.MakeConstant(start, false);
            this.step  = ExpressionTreeNodeUtils.MakeConstant(step, false);
            this.end   = ExpressionTreeNodeUtils.MakeConstant(end, false);
        }

        /// <summary>
        /// Maps ":" to All, a..b to start a, end b and step 1, and a..s..b (three children, with
        /// the step in the middle) to start a, step s and end b; any other expression becomes the
        /// singleton node..node.
        /// </summary>
        public static SymSequence FromExpr(ExpressionTreeNode node)
        {
            string var;
            if (node.IsVariableRef(out var) && var == ":")
                return All;
            else if (node.symbol.IsOperator(OperatorTypes.OP_DOTDOT))
                return new SymSequence(node.children[0], node.children[1], null);
            else if (node.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT))
                return new SymSequence(node.children[0], node.children[2], node.children[1]);
            else
                return new SymSequence(node, node, null);
        }

        public bool IsAll
        {
          get { return start == null && step == null && end == null; }
        }

        /// <summary>
        /// All is tested before the constant case because its null bounds yield no values. With all
        /// three parts constant, the range is empty when start lies past end in the step's
        /// direction: Empty (0..1..-1) gives 0 &gt; -1, so Valid, while 5..-1..1 gives -5 &gt; -1,
        /// false, so non-empty. A zero step makes both sides 0 and counts as non-empty.
        /// </summary>
        public Validity IsEmpty
        {
            get
            {
                double? vstart   = MinValue;
                double? vend     = MaxValue;
                double? vstep    = StepValue;

                if (IsAll)
                    return Validity.Unsatisfiable;

                if (vstart.HasValue && vend.HasValue && vstep.HasValue)
                    return (vstart.Value * Math.Sign(vstep.Value) > vend.Value * Math.Sign(vstep.Value))
                        ? Validity.Valid
                        : Validity.Unsatisfiable;

                if (start.Equals(end))
                    return Validity.Unsatisfiable;

                return Validity.Satisfiable;
            }
        }

        public double? MinValue
        {
            get
            {
                double val;
                if (start != null && start.IsConstantScalar(out val))
                    return val;
                else
                    return null;
            }
        }

        public double? MaxValue
        {
            get
            {
                double val;
                if (end != null && end.IsConstantScalar(out val))
                    return val;
                else
                    return null;
            }
        }

        public double? StepValue
        {
            get
            {
                double val;
                if (step != null && step.IsConstantScalar(out val))
                    return val;
                else
                    return null;
            }
        }

        /// <summary>
        /// Walks the same values backwards: the ends swap and the step is negated (folded when
        /// constant), so 1..2..7 becomes 7..-2..1.
        /// </summary>
        public static SymSequence operator -(SymSequence a)
        {
            var start = a.start;
            var end = a.end;
            var step = a.step;

            double stepV;
            if (a.step.IsConstantScalar(out stepV))
                step = ExpressionTreeNodeUtils.MakeConstant(-stepV, false);
            else
                step = ExpressionTreeNodeUtils.Minus(step, step.TypeInfo);

            return new SymSequence(end, start, step);
        }

        public static SymSequence operator +(SymSequence a, SymSequence b)
        {
            return new SymSequence(
                a.start.DeepCopy().Add(b.start.DeepCopy(), a.start.TypeInfo),
                a.end.DeepCopy().Add(b.end.DeepCopy(), a.end.TypeInfo),
                a.step.DeepCopy().Add(b.step.DeepCopy(), null));
        }

        /// <summary>
        /// When exactly one step is known to be negative, that operand is reversed so both run
        /// upward; a symbolic step counts as non-negative. For 1..1..3 plus 10..-1..8, b becomes
        /// 8..1..10 and the result is 9..1..13. If the steps still differ structurally,
        /// stepSizeIncompatible is set and the default value, which is All, is returned.
        /// </summary>
        public static SymSequence TransformAdd(SymSequence a, SymSequence b, out bool stepSizeIncompatible)
        {
            bool aNeg = ((a.StepValue ?? 0) < 0);
            bool bNeg = ((b.StepValue ?? 0) < 0);

            if (aNeg != bNeg)
            {
                if (aNeg)
                    a = -a;
                if (bNeg)
                    b = -b;
            }

            if (!a.step.Equals(b.step))
            {
                stepSizeIncompatible = true;
                return new SymSequence();
            }
            else
            {
                stepSizeIncompatible = false;
                return new SymSequence(
                    a.start.DeepCopy().Add(b.start.DeepCopy(), a.start.TypeInfo),
                    a.end.DeepCopy().Add(b.end.DeepCopy(), a.end.TypeInfo),
                    a.step.DeepCopy());
            }
        }

        /// <summary>
        /// A negative integer constant reverses the order, so -2 * (1..1..3) gives start -6 from
        /// the old end, end -2 and step abs(1*-2). Zero collapses to the singleton 0, and any other
        /// factor, symbolic ones included, scales all three parts as they stand.
        /// </summary>
        public static SymSequence operator *(ExpressionTreeNode a, SymSequence b)
        {
            int avalue;
            if (a.IsConstantInt(out avalue) && avalue == 0)
                return new SymSequence(0, 0, 1);
            else if (a.IsConstantInt(out avalue) && avalue < 0)
                return new SymSequence(
                b.end.DeepCopy().Multiply(a.DeepCopy(), b.end.TypeInfo),
                b.start.DeepCopy().Multiply(a.DeepCopy(), b.start.TypeInfo),
                ExpressionTreeNodeUtils.MakeFunctionExpr("abs", b.step.TypeInfo, b.step.DeepCopy().Multiply(a.DeepCopy(), b.step.TypeInfo)));
            else
                return new SymSequence(
                b.start.DeepCopy().Multiply(a.DeepCopy(), b.start.TypeInfo),
                b.end.DeepCopy().Multiply(a.DeepCopy(), b.end.TypeInfo),
                b.step.DeepCopy().Multiply(a.DeepCopy(), b.step.TypeInfo));
        }

        public static SymSequence operator +(SymSequence a, ExpressionTreeNode b)
        {
            return new SymSequence(
                a.start.DeepCopy().Add(b.DeepCopy(), a.start.TypeInfo),
                a.end.DeepCopy().Add(b.DeepCopy(), a.end.TypeInfo),
                a.step.DeepCopy());
        }

        /// <summary>
        /// Returns the smallest single range covering both inputs, so gaps are filled: 1..5 with
        /// 3..8 gives 1..8, and 1..2 with 5..6 gives 1..6. A surely empty side yields the other
        /// side. All, differing steps or bounds that Compare cannot order give All, and the result
        /// takes seq1's step.
        /// </summary>
        public static SymSequence Union(SymSequence seq1, SymSequence seq2)
        {
            if (seq1.IsEmpty == Validity.Valid)
                return seq2;
            if (seq2.IsEmpty == Validity.Valid)
                return seq1;

            if (seq1.IsAll || seq2.IsAll || !seq1.step.Equals(seq2.step))
                return SymSequence.All;

            double? seq1min = seq1.MinValue;
            double? seq2min = seq2.MinValue;
            double? seq1max = seq1.MaxValue;
            double? seq2max = seq2.MaxValue;

            ExpressionTreeNode min, max;
            if (seq1min.HasValue && seq2min.HasValue)
                min = ExpressionTreeNodeUtils.MakeConstant(Math.Min(seq1min.Value, seq2min.Value), true);
            else if (!Compare(seq1.start, seq2.start, false, out min))
                return SymSequence.All;

            if (seq1max.HasValue && seq2max.HasValue)
                max = ExpressionTreeNodeUtils.MakeConstant(Math.Max(seq1max.Value, seq2max.Value), true);
            else if (!Compare(seq1.end, seq2.end, true, out max))
                return SymSequence.All;

            return new SymSequence(
                min,
                max,
                seq1.step);
        }

        /// <summary>
        /// All is the neutral element here, and an empty side or differing steps give Empty. The
        /// result takes the larger start and the smaller end, so 1..6 with 3..9 gives 3..6, while
        /// symbolic bounds that cannot be ordered give All.
        /// </summary>
        public static SymSequence Intersection(SymSequence seq1, SymSequence seq2)
        {
            if (seq1.IsAll)
                return seq2;
            if (seq2.IsAll)
                return seq1;
            if (seq1.IsEmpty == Validity.Valid || seq2.IsEmpty == Validity.Valid || !seq1.step.Equals(seq2.step))
                return SymSequence.Empty;

            double? seq1min = seq1.MinValue;
            double? seq2min = seq2.MinValue;
            double? seq1max = seq1.MaxValue;
            double? seq2max = seq2.MaxValue;

            ExpressionTreeNode min, max, resmax;
            if (seq1min.HasValue && seq2min.HasValue)
                min = ExpressionTreeNodeUtils.MakeConstant(Math.Max(seq1min.Value, seq2min.Value), true);
            else if (!Compare(seq1.start, seq2.start, true, out min))
                return SymSequence.All;

            if (seq1max.HasValue && seq2max.HasValue)
                max = ExpressionTreeNodeUtils.MakeConstant(Math.Min(seq1max.Value, seq2max.Value), true);
            else if (!Compare(seq1.end, seq2.end, false, out max))
                return SymSequence.All;

            // Compare picks the smaller of min and max; if that is not min and is not a constant
            // scalar, the overlap is reported as Empty, and otherwise min..max is returned
            // unchanged.
            if (Compare(min, max, false, out resmax))
            {
                if (!resmax.Equals(min))
                {
                    double resmaxc;
                    if (!resmax.IsConstantScalar(out resmaxc) || !resmax.IsConstantScalarWithValue(resmaxc))
                        return SymSequence.Empty;
                }
            }

            return new SymSequence(
                min,
                max,
                seq1.step);
        }

        /// <summary>
        /// An empty input gives Empty; otherwise the pairwise Union is folded left to right, and
        /// seqs is enumerated by both Any and Aggregate.
        /// </summary>
        public static SymSequence Union(IEnumerable<SymSequence> seqs)
        {
            if (!seqs.Any())
                return SymSequence.Empty;
            return seqs.Aggregate(new Func<SymSequence, SymSequence, SymSequence>((a, b) => SymSequence.Union(a, b)));
        }

        public static SymSequence Union(IEnumerable<ExpressionTreeNode> values)
        {
            return SymSequence.Union(values.Select(v => FromExpr(v)));
        }

        /// <summary>
        /// An empty input gives All, the neutral element of Intersection.
        /// </summary>
        public static SymSequence Intersection(IEnumerable<SymSequence> seqs)
        {
            if (!seqs.Any())
                return SymSequence.All;
            return seqs.Aggregate(new Func<SymSequence, SymSequence, SymSequence>((a, b) => SymSequence.Intersection(a, b)));
        }

        /// <summary>
        /// Exact answer when both ends and the value are constants; otherwise the answer comes from
        /// whether the intersection with value..value is empty. Only the sign of a constant step is used.
        /// </summary>
        public Validity Contains(ExpressionTreeNode value)
        {
            if (IsEmpty == Validity.Valid)
                return Validity.Unsatisfiable;

            if (IsAll)
                return Validity.Valid;

            double? vstart = MinValue;
            double? vend   = MaxValue;
            double vval;

            // With constant ends, the bounds are ordered by the step's sign: for 5..-1..1, lo is 1
            // and hi is 5, so 3 gives Valid and 7 gives Unsatisfiable; a symbolic step counts as
            // ascending.
            if (vstart.HasValue && vend.HasValue && value.IsConstantScalar(out vval))
            {
                bool descending = (StepValue ?? 0) < 0;
                double lo = descending ? vend.Value : vstart.Value;
                double hi = descending ? vstart.Value : vend.Value;
                return (vval >= lo && vval <= hi) ? Validity.Valid : Validity.Unsatisfiable;
            }

            // Otherwise membership is the negation of whether this range's overlap with
            // value..value is empty.
            return TruthValueSystem.Not(SymSequence.Intersection(this, SymSequence.FromExpr(value)).IsEmpty);
        }

        /// <summary>
        /// Orders two bounds only when they differ by a constant. Both are expanded as polynomials
        /// over the variable references found in either tree, every coefficient must be
        /// structurally equal, and the constant offsets then decide. For n+2 and n+5 with
        /// returnMaximum, the result is the polynomial n+5. Differing coefficients or non-constant
        /// offsets return false with c null.
        /// </summary>
        private static bool Compare(ExpressionTreeNode a, ExpressionTreeNode b, bool returnMaximum, out ExpressionTreeNode c)
        {
            if (a.Equals(b))
            {
                c = a;
                return true;
            }

            var vars = a.Where(n => n.IsVariableRef()).Union(b.Where(n => n.IsVariableRef())).ToArray();

            var aPoly = SymMath.GetPolynomialCoefficients(a, vars);
            var bPoly = SymMath.GetPolynomialCoefficients(b, vars);

            var ca = new ExpressionTreeNode[vars.Length];
            c = null;

            int i;
            for (i = 0; i < vars.Length; i++)
                if (aPoly.coeff[i].Equals(bPoly.coeff[i]))
                    ca[i] = aPoly.coeff[i].DeepCopy();
                else
                    return false;

            double aOffs, bOffs;
            if (aPoly.offset.IsConstantScalar(out aOffs) && bPoly.offset.IsConstantScalar(out bOffs))
            {
                double cOffs = returnMaximum ?
                    Math.Max(aOffs, bOffs) :
                    Math.Min(aOffs, bOffs);
                c = (ExpressionTreeNode)new SymMath.Polynomial(vars, ca, ExpressionTreeNodeUtils.MakeConstant(cOffs, false));

                return true;
            }
            else
                return false;
        }

        public bool IsUnitStep()
        {
            double? stepVal = StepValue;
            return (stepVal ?? 0) == 1;
        }

        /// <summary>
        /// Uses structural equality; on All the null start would be dereferenced, which is why
        /// ToString tests IsAll first.
        /// </summary>
        public bool IsSingleton()
        {
            return start.Equals(end);
        }

        /// <summary>
        /// Inverse of FromExpr: a surely empty range gives a zero-length vector, All gives ":", and
        /// a singleton gives its start node itself. Other ranges become slices with bounds passed
        /// through TryConvertToInt, and the step is omitted when it is 1.
        /// </summary>
        public static implicit operator ExpressionTreeNode(SymSequence seq)
        {
            if (seq.IsEmpty == Validity.Valid)
                return ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(0, true), new ExpressionTreeNode[0]);

            if (seq.IsAll)
                return ExpressionTreeNodeUtils.MakeVariableRef(":");

            if (seq.start.Equals(seq.end))
                return seq.start;

            if (seq.IsUnitStep())
                return ExpressionTreeNodeUtils.MakeSlice(SymMath.TryConvertToInt(seq.start), SymMath.TryConvertToInt(seq.end), null, null);

            return ExpressionTreeNodeUtils.MakeSlice(SymMath.TryConvertToInt(seq.start), SymMath.TryConvertToInt(seq.end), SymMath.TryConvertToInt(seq.step), null);
        }

        /// <summary>
        /// The singleton test comes before emptiness; Empty (0..1..-1) has unequal ends, so it
        /// still prints as []. Other outputs look like 1..5 and 1..2..9.
        /// </summary>
        public override string ToString()
        {
            if (!this.IsAll && this.IsSingleton())
                return start.ToString();
            else if (this.IsEmpty == Validity.Valid)
                return "[]";
            else if (this.IsAll)
                return ":";
            else if (this.IsUnitStep())
                return start.ToString() + ".." + end.ToString();
            else
                return start.ToString() + ".." + step.ToString() + ".." + end.ToString();
        }

        /// <summary>
        /// 0 &gt; -1 with a positive step, so IsEmpty reports Valid.
        /// </summary>
        public static readonly SymSequence Empty = new SymSequence(0, -1, 1);
        /// <summary>
        /// The default struct value: all three fields are null, which is what IsAll tests.
        /// </summary>
        public static readonly SymSequence All = new SymSequence();
    }
}
