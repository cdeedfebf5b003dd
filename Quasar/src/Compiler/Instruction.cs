/*
 * Holds one compiled instruction: its kind, keyword, source line range, optional payload, a local
 * jump offset, and debugging flags. Each constructor fills the same fields from a different set of
 * arguments. Where a value is not passed, the keyword defaults to KW_NOP, the jump to
 * default(LocalJump) and the flags to None. ToString renders the instruction as text for
 * debugging.
 */
using System;

using Quasar.Compiler.Expressions;

namespace Quasar.Compiler {
	[Serializable]
	public struct Instruction
	{
		public readonly InstructionTypes type;
		/// <summary>
		/// This is the only field that is not readonly, so it can be set after construction.
		/// Because Instruction is a struct, a change affects only the copy being modified.
		/// </summary>
		public DebuggingFlags flags;
		public readonly KeywordTypes keyword;
		public readonly LineNumberRange linenumber;

		public readonly object data;

		/// <summary>
		/// Left as default(LocalJump) unless a jump or an offset is passed to the constructor.
		/// </summary>
		public readonly LocalJump jump; 


		public Instruction(InstructionTypes type, KeywordTypes keyword, LineNumberRange linenumber, object data=null) {
			this.type = type;
			this.linenumber = linenumber;
			this.data = data;
			// A struct constructor must assign every field, so fields that are not used here are
			// given explicit defaults.
			this.jump = default(LocalJump);
			this.keyword = keyword;
            this.flags = DebuggingFlags.None;
		}

		/// <summary>
		/// This is only called for if statements.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="keyword">Keyword.</param>
		/// <param name="linenumber">Linenumber.</param>
		/// <param name="data">Data.</param>
		/// <param name="jump">Jump.</param>
		/// <param name="flags">Flags.</param>
		public Instruction(InstructionTypes type, KeywordTypes keyword, LineNumberRange linenumber, object data, LocalJump jump, DebuggingFlags flags) {
			this.type = type;
			this.linenumber = linenumber;
			this.data = data;
			this.jump = jump; 

			this.keyword = keyword;
			this.flags = flags;
		}

		/// <summary>
		/// Used for NOP, END_SCOPE are most things
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="linenumber">Linenumber.</param>
		public Instruction(InstructionTypes type, LineNumberRange linenumber) {
			this.type = type;
			this.linenumber = linenumber;
			this.data = null;
			this.jump = default(LocalJump); 
			// Non-keyword instructions carry KW_NOP as their keyword.
			this.keyword = KeywordTypes.KW_NOP;
            this.flags = DebuggingFlags.None;
		}

		/// <summary>
		/// Specifically used for Expressions
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="linenumber">Linenumber.</param>
		/// <param name="expression">Expression.</param>
		public Instruction(InstructionTypes type, LineNumberRange linenumber, PostFixExpression expression) {
			this.type = type;
			this.linenumber = linenumber;
			this.data = expression;
			this.jump = default(LocalJump);
			this.keyword = KeywordTypes.KW_NOP;
            this.flags = DebuggingFlags.None;

		}
		public Instruction(InstructionTypes type, LineNumberRange linenumber, int jump_offset) {
			this.type = type;
			this.linenumber = linenumber;
			this.data = null;
			// Only offset is set; every other LocalJump member keeps its default value.
			this.jump = new LocalJump (){offset=jump_offset};
			this.keyword = KeywordTypes.KW_NOP;
            this.flags = DebuggingFlags.None;
		}
		public Instruction(InstructionTypes type, LineNumberRange linenumber, int jump_offset, object data) {
			this.type = type;
			this.linenumber = linenumber;
			this.data = data;
			this.jump = new LocalJump (){offset=jump_offset};
			this.keyword = KeywordTypes.KW_NOP;
            this.flags = DebuggingFlags.None;
		}



		/// <summary>
		/// Instruction string representation for debugging
		/// </summary>
		/// <returns>The string.</returns>
		public override string ToString() {
			// Keyword instructions print just their keyword and ignore any payload.
			if (type == InstructionTypes.II_KEYWORD)
				return keyword.ToString();
			// Expression instructions print only their payload, as set by the PostFixExpression
			// constructor.
			if (type == InstructionTypes.II_EXPRESSION)
				return data.ToString();
			// For other types, a payload is appended after the type name. For example, a payload
			// "x" prints as the type name, a space, then x.
			if (data != null)
				return string.Format("{0} {1}", type, data);
			return type.ToString();
		}

	}
}
