/*
 * Describes an inclusive span of a linked instruction list by its first and last nodes, walking
 * Next and Previous links rather than holding its own node collection. End, the node after last,
 * is the exclusive stop for the filtered views, which call SkipLocalFunctions to jump over nested
 * function bodies through their ExitJump. The static and instance skip helpers advance a node
 * reference past definitions or control-flow constructs and clamp it to End. Equals compares the
 * bound nodes by identity, while SequenceEquals compares contents node by node.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using static Quasar.Compiler.InstructionNodes;
using Switch = Quasar.Compiler.InstructionNodes.Switch;
using System.Diagnostics;

namespace Quasar.Compiler
{
    /// <summary>
    /// Instruction range: All instructions between two instructions, usually used within branches
    /// </summary>
	[DebuggerTypeProxy(typeof(InstructionList.DebugView))]
	[DebuggerDisplay("{first.Index} - {last.Index}")]
    public class InstructionRange : IEnumerable<InstructionNode>, ICloneable
    {
		/// <summary>
		/// Inclusive bounds; a null last stops both enumerators at once, and a null first makes
		/// IsEmpty true.
		/// </summary>
		InstructionNode first;
		InstructionNode last;

		public InstructionRange (InstructionNode first, InstructionNode last)
		{
			this.first = first;
			this.last = last;
		}

		public InstructionNode First {
			get { return first; }
			internal set { first = value; }
		}

		public InstructionNode Last {
            get { return last; }
			internal set { last = value; }
		}

		/// <summary>
		/// Exclusive stop for the property walks; null when last is the list's final node or is
		/// null, so those walks then run until a null Next.
		/// </summary>
		public InstructionNode End {
			get { return last != null ? last.Next : null; }
		}

		public InstructionList List {
			get { return first != null ? first.List : null; }
		}

		public static InstructionRange Single(InstructionNode node)
		{
			return new InstructionRange (node, node);
		}


		/// <summary>
		/// Builds a new range without checks; on a single-node range first becomes last.Next, which
		/// equals the new End, so IsEmpty reports true.
		/// </summary>
		public InstructionRange WithoutFirst {
			get { return new InstructionRange (first.Next, last); }
		}

		/// <summary>
		/// On a single-node range last becomes first.Previous, whose Next is first, so first == End
		/// and IsEmpty again holds.
		/// </summary>
		public InstructionRange WithoutLast {
			get { return new InstructionRange (first, last.Previous); }
		}

		public InstructionList Copy ()
		{
			// Needs a non-null first, since List is taken from first and would otherwise be null.
			return this.List.CopyRange (this);
		}

		public static InstructionRange Empty {
			get { return new InstructionRange (null, null); }
		}

		public bool IsEmpty {
			// first == End covers ranges collapsed by WithoutFirst or WithoutLast, where last sits
			// just before first.
			get { return first == null || last == null || first == End; }
		}

		/// <summary>
		/// Returns all expressions (e.g Function calls, ...) excluding statements (CondJumps, Switch, JumpAlways, ...)
		/// </summary>
		public IEnumerable<InstructionNode> Expressions {
			get {
				var cur = this.first;

				while (cur != null && cur != this.End) {

					// Skipping moves cur itself, so the loop re-tests it against End before use.
					if (SkipLocalFunctions (ref cur))
						continue;

					// next is read before yielding, so the walk continues from cur's successor as
					// it was before the caller resumed.
					var next = cur.Next;

					// Nops, reductions and nodes without an Expr are left out.
					if (!cur.IsNop() && !cur.IsReduction () && cur.Expr != null)
						yield return cur;

					cur = next;
				}
			}
		}

		/// <summary>
		/// Like Expressions, but also includes statements
		/// </summary>
        public IEnumerable<InstructionNode> LocalStatements
        {
            get
            {
                var cur = this.first;

                while (cur != null && cur != this.End)
                {

                    if (SkipLocalFunctions(ref cur))
                        continue;

                    var next = cur.Next;

                    // Unlike Expressions, every node outside function bodies is yielded, Nops and
                    // jumps included.
                    yield return cur;

                    cur = next;
                }
            }
        }

		/// <summary>
		/// Returns all local functions
		/// </summary>
		public IEnumerable<Function> LocalFunctions {
			get {
				var cur = this.first;

				while (cur != null && cur != this.End) {

					if (cur.IsFunction ()) {
						yield return (Function)cur;
						// Continuing from ExitJump means functions nested inside this one are not
						// reported; the ExitJump node is then tested like any other.
						cur = ((Function)cur).ExitJump;
					} else
						cur = cur.Next;
				}
			}
		}

		/// <summary>
		/// Returns all branch expressions "JumpIfFalse"
		/// </summary>
		public IEnumerable<JumpIfFalse> BranchExpressions {
			get {
				var cur = this.first;

				while (cur != null && cur != this.End) {

					if (SkipLocalFunctions (ref cur))
						continue;

					var next = cur.Next;

					// Only non-Nop II_JUMP_FALSE nodes are yielded, cast to JumpIfFalse.
					if (!cur.IsNop () && cur.Type == InstructionTypes.II_JUMP_FALSE)
						yield return (JumpIfFalse)cur;

					cur = next;
				}
			}
		}


		public LineNumberRange LineNumberRange {
			// Spans from first's start line to last's end line, so both bounds must be non-null.
			get { return new LineNumberRange (first.LineNumber.start, last.LineNumber.end); }
		}


		/// <summary>
		/// Sets node to the first non-function local instruction (i.e. JumpAlways, Pseudo, Literal, ...)
		/// </summary>
        public static void SkipLocalDefinitions(ref InstructionNode node)
        {
            // Loops so that back-to-back definitions are all passed: functions leave by ExitJump,
            // type definitions by ExitJump only when HasExitJump is set, otherwise by Next; node
            // must be non-null on entry.
            while (node.IsFunction() || node.IsTypeDef())
            {
                var func = node as Function;
                if (func != null)
                {
                    node = func.ExitJump;
                }
                else
                {
                    var typeDef = node as TypeDef;
                    if (typeDef != null && typeDef.HasExitJump)
                    {
                        node = typeDef.ExitJump;
                    }
                    else
                    {
                        node = node.Next;
                    }
                }
            }
        }

		public bool SkipLocalFunctions(ref InstructionNode node)
        {
			var retval = false;

			// A function that is itself the last node is left by Next, which lands exactly on End,
			// instead of following its ExitJump.
			if (node == last && node != null && node.IsFunction()) 
			{
				node = node.Next;
				return true;
			}

			// Follows ExitJump through consecutive functions until a non-function node, End or
			// null is reached.
			while (node != null && node != this.End && node.IsFunction()) 
			{
				var fun = (Function)node;
				node = fun.ExitJump;
				retval = true;
			}

			// A null link is normalized to End, which may itself be null.
			if (node == null)
				node = End;

			return retval;
        }

        public bool SkipLocalFunctionsAndControlFlow(ref InstructionNode node)
        {
            var retval = false;

            // Each construct is left by its own target or exit node, repeatedly, until node is
            // something else or reaches End.
            while (node != null && node != End && (node.Type == InstructionTypes.II_JUMP_FALSE || node.Type == InstructionTypes.II_JUMP_LOCAL
                || node.Type == InstructionTypes.II_SWITCH || node.IsFunction()))
            {
                retval = true;
                switch (node.Type)
                {
                    case InstructionTypes.II_KEYWORD:
                        {
                            var fun = (Function)node;
                            node = fun.ExitJump;
                            break;
                        }

                    case InstructionTypes.II_JUMP_LOCAL:
                        {
                            var a = (JumpAlways)node;
                            node = a.JumpTarget;
                            break;
                        }

                    case InstructionTypes.II_JUMP_FALSE:
                        {
                            var a = (JumpIfFalse)node;
                            node = a.JumpTarget;
                            break;
                        }

                    case InstructionTypes.II_SWITCH:
                        {
                            var a = (Switch)node;
                            node = a.ExitJump;
                            break;
                        }
                }

                // When End exists and Distance(End, node) is zero or more, node is clamped to End,
                // which also ends the loop.
                if (End != null && InstructionList.Distance(End, node) >= 0)
                    node = End;
            }

            if (node == null)
                node = End;

            return retval;
        }

        public static implicit operator InstructionNode[](InstructionRange range)
        {
            // Enumerates the inclusive range into a new array.
            return range.ToArray();
        }

        public static bool SequenceEquals(InstructionRange i1, InstructionRange i2)
        {
            if (i1 == null)
                return i2 == null;

            if (i2 == null)
                return false;

            // Count walks both ranges in full; equal counts keep i2_node in step with i1_node in
            // the paired walk below.
            if (i1.Count() != i2.Count())
                return false;

            var i1_node = i1.First;
            var i2_node = i2.First;
            while (i1_node != i1.End)
            {
                // Nodes are compared with their own Equals, not by identity as in this class's
                // Equals.
                if (!i1_node.Equals(i2_node))
                    return false;

                i1_node = i1_node.Next;
                i2_node = i2_node.Next;
            }
            return true;
        }

		public override bool Equals (object obj)
		{
			var range = obj as InstructionRange;
			if (range != null) {
                // Equal only when both ranges share the same first and last node objects; copies
                // with identical contents differ here but can match under SequenceEquals.
                return object.ReferenceEquals(this.first, range.first)
                    && object.ReferenceEquals(this.last, range.last);
			}
            return false;
		}

		public override int GetHashCode ()
		{
			// XOR of both bound hashes, consistent with Equals because identical node objects hash
			// alike; a null bound contributes 0.
			return (first == null ? 0 : first.GetHashCode ()) ^ (last == null ? 0 : last.GetHashCode ());
		}

		public IEnumerable<InstructionNode> Reverse ()
		{
			var cur = this.last;

			if (last == null) yield break;

			// Stops at first.Previous, which is null when first heads the list, so the walk then
			// ends at the null link instead.
			while (cur != null && cur != this.first.Previous) {
				yield return cur;
				cur = cur.Previous;
			}
		}

		public IEnumerator<InstructionNode> GetEnumerator ()
		{
			var cur = this.first;

			if (last == null) yield break;

			// Stops once cur reaches last.Next; unlike the filtered views, nested function bodies
			// are included.
			while (cur != null && cur != this.last.Next) {
				yield return cur;
				cur = cur.Next;
			}
		}

        #region IEnumerable implementation

        IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}

		#endregion

        #region ICloneable implementation

        public object Clone()
        {
            // Shallow copy: a new range over the same nodes, equal to this one under Equals.
            return new InstructionRange(this.First, this.Last);
        }

        #endregion

    }
}
