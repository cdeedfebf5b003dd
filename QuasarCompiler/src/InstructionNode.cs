using System;
using System.Collections.Generic;

using Quasar.Compiler;
using Quasar.Compiler.Logic;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.ControlFlow;

namespace Quasar.Compiler
{
    /// <summary>
    /// The base for all instruction nodes in our intermediate representation (IR)
    ///  of Quasar code.
    /// </summary>
    public abstract class InstructionNode
    {
        public delegate void InstructionWriterDelegate(Instruction ins, PostFixExpressionTypeInfo unoptTypeInfo, PostFixExpressionTypeInfo optTypeInfo);
        public delegate int InstructionIndexingDelegate(InstructionNode node);

        #region Fields

        /// <summary>
        /// The line number range covered by the instruction in the source code.
        /// </summary>
        [NonSerialized]
        public LineNumberRange LineNumber;
        /// <summary>
        /// Debugging flags that indicate how this node should be treated in a 
        /// conditional debugging operation.
        /// </summary>
        [NonSerialized]
        public DebuggingFlags Flags;
        /// <summary>
        /// Temporarily used when visiting the node to mark it as already visited.
        /// </summary>
        internal int Marker = -1;

        /// <summary>
        /// The previous node in the instruction list.
        /// </summary>
        [NonSerialized]
        public InstructionNode Previous;
        /// <summary>
        /// The next node in the instruction list.
        /// </summary>
        [NonSerialized]
        public InstructionNode Next;
        /// <summary>
        /// The instruction list the node is in.
        /// </summary>
        [NonSerialized]
        public InstructionList List;

        /// <summary>
        /// The basic block the node is in.
        /// </summary>
        [NonSerialized]
        public BasicBlock BasicBlock;
        /// <summary>
        /// The structured control flow node the node is in.
        /// </summary>
        [NonSerialized]
        public ControlStructure ControlStructure;
        /// <summary>
        /// The data flow analysis node the node is in.
        /// </summary>
        [NonSerialized]
        public CodeFactory.DataFlow.DataFlowAnalysisNode DataFlow;
        
        /// <summary>
        /// Whether the node is a nop; has no actual meaning.
        /// </summary>
        protected bool Nop;

        #endregion

        protected InstructionNode(LineNumberRange lineNumber)
        {
            LineNumber = lineNumber;
        }

        protected InstructionNode()
        {
        }

        public abstract InstructionNode Clone();

        public int Index
        {
            get
            {
                // A node not yet in a list, or whose List was cleared, reports -1 instead of a
                // position.
                if (List == null)
                {
                    return -1;
                }
                // The position is looked up on every read, so it reflects insertions and removals
                // made since.
                return List.IndexOf(this);
            }
        }

        public TruthValueSystem TVS
        {
            get
            {
                // The truth value system is only known once the node has been assigned to a basic
                // block.
                if (BasicBlock != null)
                {
                    return BasicBlock.TVS;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns all possible target nodes of a jump.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public virtual InstructionNode[] JumpTargets
        {
            get
            {
                // A fresh empty array on each read, so callers may modify it; nodes that jump
                // override this.
                return new InstructionNode[] {  };
            }
        }

        /// <summary>
        /// Get the type of this instruction.
        /// </summary>
        public abstract InstructionTypes Type { get; }

        /// <summary>
        /// Retrieve this instruction's expression.
        /// </summary>
        public virtual ExpressionTreeNode Expr { get { return null; } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Retrieve the unoptimised expression of this instruction.
        /// </summary>
        public virtual ExpressionTreeNode UnoptimizedExpr { get { return null; } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Retrieve the optimised expression of this instruction.
        /// </summary>
        public virtual ExpressionTreeNode OptimizedExpr { get { return null; } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Indicates whether the 'Expr'ession of this node was set, or if its
        ///  'UnoptimizedExpr'ession.
        /// </summary>
        public virtual bool UnoptimizedExprSet { get { return false; } set { throw new NotSupportedException(); } }
        /// <summary>
        /// The base node holds no jump, so nothing is redirected and false is returned.
        /// </summary>
        public virtual bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
        {
            return false;
        }
        
        /// <summary>
        /// Write the node's instructions to a writer using the appropriate 
        /// numbering.
        /// </summary>
        public abstract void WriteTo(InstructionWriterDelegate writer, InstructionIndexingDelegate indexingFunction);

        public override string ToString()
        {
            // Erased nodes are shown as KW_NOP after their index and line range, so they stay
            // visible in listings.
            if (Nop)
            {
                return string.Format("{0} [{1}] KW_NOP", Index, LineNumber);
            }
            else
            {
                return string.Format("{0} [{1}] ", Index, LineNumber);
            }
        }

        /// <summary>
        /// Walks p nodes forward along Next; p of zero or less returns this node. Walking past the
        /// end of the list throws a NullReferenceException.
        /// </summary>
        public InstructionNode Skip(int p)
        {
            InstructionNode n = this;
            // With p = 2 this returns Next.Next.
            for (int i = 0; i < p; ++i)
                n = n.Next;
            return n;
        }

        public bool IsNop()
        {
            // A node counts as a nop either when it was erased or when it holds the KW_NOP keyword
            // itself.
            return Nop || IsKeyword(KeywordTypes.KW_NOP);
        }

        public void Erase()
        {
            // Erasing only sets the flag; links, list, basic block and line range are kept.
            Nop = true;
        }

        #region Equality

        public virtual bool Equals(InstructionNode b)
        {
            // b must not be null. Expressions, jump targets and list position are not compared.
            return LineNumber == b.LineNumber && Nop == b.Nop && Type == b.Type;
        }

        public override int GetHashCode()
        {
           // Hashing uses object identity while Equals compares line range, nop flag and type, so
           // two equal nodes may hash differently; keys in hash-based collections stay per
           // instance.
           return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }
        #endregion

        #region Querying

        public virtual bool IsKeyword(KeywordTypes kw)
        {
            return false;
        }

        /// <summary>
        /// Only a KW_JMP node counts as a terminator here; KW_RET is tested separately by IsReturn.
        /// </summary>
        public bool IsTerminator()
        {
            return IsKeyword(KeywordTypes.KW_END);
        }

        public bool IsFunction()
        {
            return IsKeyword(KeywordTypes.KW_FUNCTION);
        }

        public bool IsTypeDef()
        {
            return IsKeyword(KeywordTypes.KW_TYPE);
        }

        public bool IsReturn()
        {
            return IsKeyword(KeywordTypes.KW_RETURN);
        }

        public bool IsImport()
        {
            return IsKeyword(KeywordTypes.KW_IMPORT);
        }

        public bool IsReduction()
        {
            return IsKeyword(KeywordTypes.KW_REDUCTION);
        }

        public bool IsOperator()
        {
            return IsKeyword(KeywordTypes.KW_OPERATOR);
        }

        public bool IsMacro()
        {
            return IsKeyword(KeywordTypes.KW_MACRO);
        }

        public bool IsExpression()
        {
            return this is InstructionNodes.Expression;
        }

        public bool IsCodeAttribute(string name)
        {
            // Expr is only read when the node is an expression node, so the base getter's null is
            // never dereferenced here.
            return IsExpression() && Expr.IsCodeAttribute(name);
        }

        public bool IsCodeAttribute()
        {
            return IsExpression() && Expr.IsCodeAttribute();
        }

        #endregion

        #region Manipulation

        /// <summary>
        /// Replace this node by the new one given. This instruction node will
        /// never be touched again.
        /// </summary>
        public InstructionNode ReplaceBy(InstructionNode newIns)
        {
            // The old node is only flagged as a nop, not unlinked, so it stays in the list and is
            // skipped wherever IsNop is checked.
            Erase();
            // Inserting before the successor puts the new node right after this one; a node with
            // no successor is last, so the new node is appended instead. Both paths dereference
            // List, so the node must be in a list.
            if (Next != null)
            {
                return List.InsertBefore(Next, newIns);
            }
            else
            {
                return List.AddLast(newIns);
            }
        }

        #endregion
    }
}
