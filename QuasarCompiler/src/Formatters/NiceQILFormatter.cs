/*
 * Turns a flat array of compiled QIL instructions back into indented source-like text. It rebuilds
 * for, repeat, while, if/elseif/else, try/catch, match, function, type and macro blocks from the
 * jump patterns between instructions. Process starts FormatInstructions over a range, which walks
 * the indices. Each Format helper consumes a whole construct, recurses into its body with a deeper
 * indent and moves the shared index past the construct through a ref parameter. A stack of open
 * loops lets plain jumps inside a body print as break or continue, and a label from a loop code
 * attribute is attached to the next loop opened. When enabled, each instruction index is recorded
 * against the output line it appears on, counted by the WriteLine helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Formatters
{
    public class NiceQILFormatter : IQILFormatter
    {
        private readonly TextWriter outputWriter;
        /// <summary>
        /// Shared by every ExpressionTree.Build and ParseTypeDescriptor call made while formatting.
        /// </summary>
        private readonly TypeCache typeCache = new TypeCache();

        /// <summary>
        /// Label from the most recent named loop code attribute; it is stored in the next
        /// ControlStatement pushed, so a break or continue aimed at that loop from an inner one can
        /// name it. Only the for-loop path clears it after use.
        /// </summary>
        private string currentLabel;

        /// <summary>
        /// Output line (1-based) for each instruction, indexed by instruction index minus
        /// outputLineNumberOffset; allocated by Process only when saveOutputLineNumbers is set, and
        /// entries no path writes stay 0.
        /// </summary>
        public int[] outputLineNumbers;

        private bool saveOutputLineNumbers;
        private bool printLineNumbers;

        /// <summary>
        /// Start index of the range given to Process, subtracted so outputLineNumbers starts at
        /// slot 0.
        /// </summary>
        private int outputLineNumberOffset;
        /// <summary>
        /// Number of the output line being written; only the WriteLine overloads advance it, so a
        /// line break inside text given to Write is not counted.
        /// </summary>
        private int lineNumber;

        /// <summary>
        /// Open loops, innermost on top; FormatUnconditionalBranch and the else check in
        /// FormatConditionalBranch read it to tell loop exits from ordinary jumps. Each push is
        /// followed by a pop right after the recursive body call.
        /// </summary>
        private readonly Stack<ControlStatement> controlStack = new Stack<ControlStatement>();


        /// <summary>
        /// One open loop: the instruction indices of its start, first body instruction and end (the
        /// target that leaves it), plus the label in effect when it was opened.
        /// </summary>
        private sealed class ControlStatement
        {
            public readonly ControlTypes type;
            public readonly int startIndex;
            public readonly int bodyIndex;
            public readonly int endIndex;
            public readonly string label;

            public ControlStatement(ControlTypes type, int startIndex,int bodyIndex, int endIndex, string label)
            {
                this.type = type;
                this.startIndex = startIndex;
                this.bodyIndex = bodyIndex;
                this.endIndex = endIndex;
                this.label = label;
            }
        }

        /// <summary>
        /// Result of RecognizeForLoop: start is the first header instruction, body the first body
        /// instruction, end the jump target that leaves the loop, type is 1, 2 or 3 for the pattern
        /// set matched, and the node fields hold the parts bound to the placeholders.
        /// </summary>
        private sealed class ForLoopInfo
        {
            public int start;
            public int body;
            public int end;

            public int type;

            public ExpressionTreeNode iteratorNode;
            public ExpressionTreeNode lowerboundNode;
            public ExpressionTreeNode upperboundNode;
            public ExpressionTreeNode stepValue;
        }

        /// <summary>
        /// Line numbers are recorded only when saveOutputLineNumbers is true; printLineNumbers only
        /// affects PrintLineNumber, which exists only in DEBUG builds.
        /// </summary>
        public NiceQILFormatter(TextWriter writer, bool saveOutputLineNumbers = false, bool printLineNumbers = false)
        {
            this.outputWriter = writer;
            this.saveOutputLineNumbers = saveOutputLineNumbers;
            this.printLineNumbers = printLineNumbers;
        }

        /// <summary>
        /// Pattern set 1: a paired assignment giving both the iterator and the bound, a &lt;= test,
        /// and a step written either as += or as v=v+s.
        /// </summary>
        private static readonly ExpressionTreeNode forloopS1Regex1 = ExpressionTree.Parse("[v,i]=[o,p]", ExpressionTreeNode.Flags.Strict);
        private static readonly ExpressionTreeNode forloopS1Regex2 = ExpressionTree.Parse("v<=i");
        private static readonly ExpressionTreeNode forloopS1Regex3 = ExpressionTree.Parse("v+=s");
        private static readonly ExpressionTreeNode forloopS1Regex3B = ExpressionTree.Parse("v=v+s", ExpressionTreeNode.Flags.Strict);

        /// <summary>
        /// Pattern set 2: a separate preceding instruction assigns a three-element list, and the
        /// test and step read its elements 1 and 2; the four test forms cover the sign-adjusted
        /// comparison negated, written with indexing, written with $getsafe, and the plain &lt;=
        /// form.
        /// </summary>
        private static readonly ExpressionTreeNode forloopS2Regex1 = ExpressionTree.Parse("i=[o,s,p]", ExpressionTreeNode.Flags.Strict);
        private static readonly ExpressionTreeNode forloopS2Regex2a = ExpressionTree.Parse("!(sign(i[1])*v>sign(i[1])*i[2])");
        private static readonly ExpressionTreeNode forloopS2Regex2b = ExpressionTree.Parse("sign(i[1])*v<=sign(i[1])*i[2]");
        private static readonly ExpressionTreeNode forloopS2Regex2c = ExpressionTree.Parse("sign($getsafe(i,1))*v<=sign($getsafe(i,1))*$getsafe(i,2)");
        private static readonly ExpressionTreeNode forloopS2Regex2d = ExpressionTree.Parse("v<=i[2]");
        private static readonly ExpressionTreeNode forloopS2Regex3 = ExpressionTree.Parse("v+=i[1]");
        private static readonly ExpressionTreeNode forloopS2Regex3B = ExpressionTree.Parse("v=v+i[1]", ExpressionTreeNode.Flags.Strict);

        /// <summary>
        /// Pattern set 3: a plain assignment, a &lt;= test against p, and a += or v=v+s step whose
        /// value is kept.
        /// </summary>
        private static readonly ExpressionTreeNode forloopS3Regex1 = ExpressionTree.Parse("v=o", ExpressionTreeNode.Flags.Strict);
        private static readonly ExpressionTreeNode forloopS3Regex2 = ExpressionTree.Parse("v<=p");
        private static readonly ExpressionTreeNode forloopS3Regex3 = ExpressionTree.Parse("v+=s");
        private static readonly ExpressionTreeNode forloopS3Regex3B = ExpressionTree.Parse("v=v+s", ExpressionTreeNode.Flags.Strict);


        /// <summary>
        /// Looks for expression, jump-if-false, expression at index, where the jump points forward
        /// and the instruction two before its target is also an expression; these are read as
        /// initialiser, test (the expression after the jump) and step. E.g. index 10 with a jump at
        /// 11 to 20 gives test 12, step 18, body 13..17, end 20, and start 10, or 9 for set 2,
        /// whose setup instruction sits just before index.
        /// </summary>
        private bool RecognizeForLoop(Instruction[] instructions, int index, out ForLoopInfo info)
        {
            info = null;

            // Ensures index+2 is in range before the three reads below.
            if (index >= instructions.Length - 3)
                return false;

            Instruction l0 = instructions[index];
            Instruction l1 = instructions[index + 1];
            Instruction l2 = instructions[index + 2];

            if (l0.type != InstructionTypes.II_EXPRESSION || 
                l1.type != InstructionTypes.II_JUMP_FALSE || 
                l2.type != InstructionTypes.II_EXPRESSION)
                return false;

            // A for-loop exit lies after its header, so a backward or self jump rules the shape
            // out.
            if (l1.jump.offset <= index)
                return false;

            Instruction l3 = instructions[l1.jump.offset - 2];

            if (l3.type != InstructionTypes.II_EXPRESSION)
                return false;

            // All comparisons of one attempt share this dictionary, and the result's node fields
            // are read from it afterwards.
            Dictionary<string, ExpressionTreeNode> variableMapping = new Dictionary<string, ExpressionTreeNode>() { { "v", null }, { "i", null }, { "o", null }, { "p", null }, { "s", null } };

            ExpressionTreeNode stepValue = null;

            ExpressionTreeNode test0 = ExpressionTree.Build((PostFixExpression)l0.data, null, null, typeCache);
            ExpressionTreeNode test1 = ExpressionTree.Build((PostFixExpression)l2.data, null, null, typeCache);
            ExpressionTreeNode test2 = ExpressionTree.Build((PostFixExpression)l3.data, null, null, typeCache);

            // standard for loop (starting with a / ending with 1)
            int flags;
            // Sets are tried in order 1, 2, 3; once a set's first pattern matches, that set alone
            // decides, and a failure in its later patterns returns false without trying the next
            // set.
            if (MatchRegex(test0, forloopS1Regex1, variableMapping))
            {
                if (!MatchRegex(test1, forloopS1Regex2, variableMapping))
                    return false;
                if (!MatchRegex(test2, forloopS1Regex3, variableMapping) && 
                    !MatchRegex(test2, forloopS1Regex3B, variableMapping))
                    return false;
                flags = 1;
            }
            // for loop with step (starting with a prev. / ending with o)
            else if (index > 0 && instructions[index - 1].type == InstructionTypes.II_EXPRESSION &&
                MatchRegex(ExpressionTree.Build((PostFixExpression)instructions[index - 1].data, null, null, typeCache), forloopS2Regex1, variableMapping))
            {
                if (!MatchRegex(test1, forloopS2Regex2a, variableMapping) &&
                    !MatchRegex(test1, forloopS2Regex2b, variableMapping) &&
                    !MatchRegex(test1, forloopS2Regex2c, variableMapping) &&
                    !MatchRegex(test1, forloopS2Regex2d, variableMapping))
                    return false;
                if (!MatchRegex(test2, forloopS2Regex3, variableMapping) &&
                    !MatchRegex(test2, forloopS2Regex3B, variableMapping))
                    return false;
                // The step comes from the middle element of the setup list, since the step
                // expression itself only refers to i[1].
                stepValue = variableMapping["s"];
                flags = 2;
            }
            // for loop with step (starting with a / ending with s)
            else if (MatchRegex(test0, forloopS3Regex1, variableMapping))
            {
                if (!MatchRegex(test1, forloopS3Regex2, variableMapping))
                    return false;
                if (!MatchRegex(test2, forloopS3Regex3, variableMapping) &&
                    !MatchRegex(test2, forloopS3Regex3B, variableMapping))
                    return false;
                stepValue = variableMapping["s"];
                flags = 3;
            }
            else
                return false;

            // For set 2 the setup instruction at index-1 belongs to the loop, so start moves back
            // one.
            info = new ForLoopInfo()
            {
                start = index + (flags==2?-1:0),
                body = index + 3,
                end = l1.jump.offset,
                type = flags,

                iteratorNode = variableMapping["v"],
                lowerboundNode = variableMapping["o"],
                upperboundNode = variableMapping["p"],
                stepValue = stepValue,
            };
            return true;
        }

        /// <summary>
        /// Structural comparison of a built tree against a pattern, binding placeholders into
        /// variableMapping; a null tree never matches.
        /// </summary>
        private static bool MatchRegex(ExpressionTreeNode insTree, ExpressionTreeNode regex,
			Dictionary<string, ExpressionTreeNode> variableMapping)
        {
            return insTree != null && ExpressionOptimizer.Compare(insTree, regex, variableMapping, ExpressionOptimizer.ComparisonFlags.None);
        }

		/// <summary>
		/// Formats instructions start..end-1 at the given indent. Each step recognises a for loop,
		/// a repeat loop starting at the current index, or dispatches on the instruction type;
		/// helpers that consume a whole construct advance i by ref so the loop continues after it.
		/// filter is called for each index first and skips it when true; it is passed to nested
		/// calls except function, type and macro bodies.
		/// </summary>
		private void FormatInstructions(Instruction[] instructions, int start, int end, int indent,
			Predicate<int> filter = null)
		{
			// For each index in the range, repBackLinks holds one past the jump-if-false that
			// jumps backwards to it, or 0. Scanning downward with the ==0 check keeps the latest
			// such jump. E.g. with start 5, a jump-if-false at 15 targeting 8 stores 16 in slot 3.
			int[] repBackLinks = new int[end - start];

			for (int i = end - 1; i >= 0; i--)
			{
				Instruction instruction = instructions[i];
				if (instruction.type == InstructionTypes.II_JUMP_FALSE)
				{
					// Only targets inside the range and before the jump itself count.
					if (instruction.jump.offset >= start && instruction.jump.offset < i && repBackLinks[instruction.jump.offset - start] == 0)
						repBackLinks[instruction.jump.offset - start] = i + 1;
				}
			}

			for (int i = start; i < end; i++)
			{
				Instruction instruction = instructions[i];
				InstructionTypes type = instruction.type;

				if (filter != null && filter(i))
					continue;

				// Records the line this instruction's output starts on; constructs below may
				// overwrite entries for indices they consume.
				if (saveOutputLineNumbers)
					outputLineNumbers[i - this.outputLineNumberOffset] = lineNumber;

				// recognize for loop
				ForLoopInfo forLoopInfo;
				// The first call treats i as the setup instruction of a set-2 loop, which holds
				// only when the result starts at i; otherwise i itself is tried as the
				// initialiser.
				if (RecognizeForLoop(instructions, i + 1, out forLoopInfo) && forLoopInfo.start == i ||
					RecognizeForLoop(instructions, i, out forLoopInfo))
				{
					Indent(indent);

					Write("for ");
					Write(forLoopInfo.iteratorNode.ToString());
					Write("=");
					Write(forLoopInfo.lowerboundNode.ToString());
					Write("..");
					// A step that is the constant 1 is left out, so step 1 prints i=1..10 and step
					// 2 prints i=1..2..10; any step that is not a constant is printed.
					if (forLoopInfo.stepValue != null)
					{
						if (forLoopInfo.stepValue.symbol.type != SymbolTypes.QValue ||
							Convert.ToDouble(forLoopInfo.stepValue.symbol.value) != 1.0)
						{
							Write(forLoopInfo.stepValue.ToString());
							Write("..");
						}
					}
					Write(forLoopInfo.upperboundNode.ToString());
					WriteLine();

					// Header instructions after i map to the header line, which is lineNumber-1
					// because WriteLine has already advanced it.
					if (saveOutputLineNumbers)
						for (int j = i + 1; j < forLoopInfo.body; j++)
							outputLineNumbers[j - this.outputLineNumberOffset] = lineNumber - 1;

					controlStack.Push(new ControlStatement(ControlTypes.CTL_FOR, forLoopInfo.start, forLoopInfo.body, forLoopInfo.end, currentLabel));
					// The body ends before end-2, so the step instruction and the one at end-1 are
					// not printed as statements.
					FormatInstructions(instructions, forLoopInfo.body, forLoopInfo.end - 2, indent + 1, filter);
					controlStack.Pop();

					// The step instruction is mapped to the endfor line.
					if (saveOutputLineNumbers)
						outputLineNumbers[forLoopInfo.end - 2 - this.outputLineNumberOffset] = lineNumber;

					Indent(indent);
					WriteLine("endfor");

					// The caller's i++ resumes at end; this loop has used the label, so it is
					// cleared.
					i = forLoopInfo.end - 1;
					currentLabel = null;
				}
                // recognize repeat for loop
                else if (i >= start && repBackLinks[i - start] > 0)
                {
					int loopIndex = repBackLinks[i - start];

					WriteLine();
					Indent(indent);
					WriteLine("repeat");
					controlStack.Push(new ControlStatement(ControlTypes.CTL_REPEAT, i, i, loopIndex, currentLabel));
					// The nested range stops at the jump itself (loopIndex-1), so the nested call
					// cannot find this same back link again.
					FormatInstructions(instructions, i, loopIndex - 1, indent + 1, filter);
					controlStack.Pop();
					Indent(indent);
					Write("until ");
					FormatExpression((PostFixExpression)instructions[loopIndex].data);
					WriteLine();
					WriteLine();

					// The caller's i++ resumes after the until expression at loopIndex.
					i = loopIndex;
                }
                else
                {
					switch (type)
					{
						case InstructionTypes.II_KEYWORD:
							FormatKeyword(instructions, ref i, instruction.keyword, indent, end);
							break;
						case InstructionTypes.II_EXPRESSION:
							{
								Indent(indent);
								PostFixExpression expr = (PostFixExpression)instruction.data;
								// Expressions shaped as $rt ... function are code attributes and
								// get their own syntax.
								if (IsCodeAttribute(expr))
									FormatCodeAttribute(expr, indent);
								else
									FormatExpression(expr);
								WriteLine();
							}
							break;
						case InstructionTypes.II_JUMP_FALSE:
							FormatConditionalBranch(instructions, ref i, instructions[i].jump.offset, indent, filter);
							break;
						case InstructionTypes.II_JUMP_LOCAL:
							FormatUnconditionalBranch(instructions, ref i, instructions[i].jump.offset, indent, filter);
							break;
						case InstructionTypes.II_METADATA:
							FormatMetaData(instructions, (InstructionNodes.CommentMetadata)instructions[i].data, indent);
							break;
						case InstructionTypes.II_TRY:
							FormatTryCatch(instructions, ref i, instructions[i].jump.offset, indent, filter);
							break;
					}
                }
            }
        }

        private void Write(string text)
        {
            outputWriter.Write(text);
        }

        /// <summary>
        /// Composite formatting: braces in format are placeholders, so literal braces must be
        /// doubled, as FormatCodeAttribute does.
        /// </summary>
        private void Write(string format,params object[] args)
        {
            outputWriter.Write(format, args);
        }

        private void WriteLine()
        {
            outputWriter.WriteLine();
            lineNumber++;
        }

        private void WriteLine(string text)
        {
            outputWriter.WriteLine(text);
            lineNumber++;
        }

        private void WriteLine(string text, params object[] args)
        {
            outputWriter.WriteLine(text, args);
            lineNumber++;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void PrintLineNumber(LineNumberRange lineNumberRange)
        {
            // Pads the range text with spaces and cuts it to 12 characters so statements line up.
            if (printLineNumbers)
                outputWriter.Write((lineNumberRange.ToString() + ":          ").Substring(0, 12));
        }

        /// <summary>
        /// Writes {! plus the attribute name, which is the value of the last postfix symbol, then
        /// the tree's children from index 1 separated by '; ', with definition-assignments printed
        /// as name=value. For a loop attribute with a string name argument, the name is also
        /// written as a label on its own line one indent level out and becomes currentLabel for the
        /// next loop.
        /// </summary>
        private void FormatCodeAttribute(PostFixExpression expression, int indent)
        {
            Symbol l = expression.symbols.Last();

            Write("{{!{0} ", l.value);

            ExpressionTreeNode expr = (ExpressionTreeNode)expression;

            for (int i = 1; i < expr.children.Length; i++)
            {
                var child = expr.children[i];
                if (i > 1)
                    Write("; ");

                if (child.symbol.IsOperator(OperatorTypes.OP_DEF_ASSIGN))
                {
                    FormatExpression((PostFixExpression)child.children[0]);
                    Write("=");
                    FormatExpression((PostFixExpression)child.children[1]);
                }
                else
                    FormatExpression((PostFixExpression)child);
            }

            switch ((string)l.value)
            {
                case "loop":
                    string name = expr.children.Where(GetAttribute("name")).Select(GetAttributeValue).FirstOrDefault();

                    if (name != null)
                    {
                        WriteLine();
                        Indent(Math.Max(0, indent - 1));
                        Write("{0}:", name);
                        this.currentLabel = name;
                    }
                    break;
			}

			// When a label was written, this brace follows it on the label's line.
			Write("}");
        }

        /// <summary>
        /// Matches a child of the form name="text", where the left side is a variable equal to the
        /// given name and the right side a string literal; GetAttributeValue then reads that
        /// string.
        /// </summary>
        private static Func<ExpressionTreeNode, bool> GetAttribute(string name)
        {
            return 
				node => node.symbol.IsOperator(OperatorTypes.OP_DEF_ASSIGN) && node.children[0].symbol.type == SymbolTypes.Variable &&
				node.children[1].symbol.type == SymbolTypes.String && (string)node.children[0].symbol.value == name;
        }

        private static string GetAttributeValue(ExpressionTreeNode node)
        {
            return (string)node.children[1].symbol.value;
        }

        /// <summary>
        /// Needs at least two symbols, the first the variable $rt and the last a function.
        /// </summary>
        private static bool IsCodeAttribute(PostFixExpression expression)
        {
            return expression.symbols.Length >= 2 && expression.symbols[0].type == SymbolTypes.Variable && (string)expression.symbols[0].value == "$rt" && expression.symbols.Last().type == SymbolTypes.Function;
        }

        /// <summary>
        /// Splits the comment text on '\n' and writes each piece as its own '% ' line, so each
        /// piece goes through WriteLine and is counted.
        /// </summary>
        private void FormatMetaData(Instruction[] instructions, InstructionNodes.CommentMetadata commentMetadata, int indent)
        {
            string[] lines = commentMetadata.text.Split('\n');
            foreach (string line in lines)
            {
                Indent(indent);
                Write("% ");
                WriteLine(line.TrimTrailingEOL());
            }
        }

        /// <summary>
        /// Called at a jump-if-false at i whose condition is the next instruction. It is a while
        /// loop when the instruction just before the target jumps back to i, or to a metadata
        /// instruction at i-1. Otherwise a forward target opens an if whose body runs up to the
        /// target; a backward target prints nothing here and leaves i unchanged.
        /// </summary>
        private void FormatConditionalBranch(Instruction[] instructions, ref int i, int jumpLabel, int indent, Predicate<int> filter)
        {
            if (i >= instructions.Length - 1)
                return;

            PostFixExpression predicate = (PostFixExpression)instructions[i + 1].data;

			// The jump is mapped to lineNumber+1 because a blank line precedes the header written
			// next.
			if (saveOutputLineNumbers)
				outputLineNumbers[i - this.outputLineNumberOffset] = lineNumber + 1;

			if (jumpLabel > i + 2 && instructions[jumpLabel - 1].type == InstructionTypes.II_JUMP_LOCAL &&
                (instructions[jumpLabel - 1].jump.offset == i || 
                (instructions[jumpLabel - 1].jump.offset == i - 1 && 
                instructions[instructions[jumpLabel - 1].jump.offset].type == InstructionTypes.II_METADATA))
            )
            {
                WriteLine();
                Indent(indent);
                Write("while ");
                WriteLine(predicate.ToString());

                controlStack.Push(new ControlStatement(ControlTypes.CTL_REPEAT, i, i + 2, jumpLabel, currentLabel));
                // The body excludes the back jump at jumpLabel-1; setting i to that jump makes the
                // caller resume at jumpLabel.
                FormatInstructions(instructions, i + 2, jumpLabel - 1, indent + 1, filter);
                controlStack.Pop();

                Indent(indent);
                WriteLine("endwhile");
                WriteLine();

                i = jumpLabel - 1;
				return;
			}

            if (jumpLabel > i)
            {
                WriteLine();
                Indent(indent);
                Write("if ");
                WriteLine(predicate.ToString());

                // The if body includes jumpLabel-1; a jump there prints as break or continue only
                // when it targets an open loop, and otherwise prints nothing.
                FormatInstructions(instructions, i + 2, jumpLabel, indent + 1, filter);

                // last is the target of the jump that closes the if body, taken as the common end
                // of the whole if/elseif/else chain.
                int last = instructions[jumpLabel - 1].jump.offset;

                // The next branch counts as elseif while the previous body jumps to the same last,
                // last lies beyond the header, and the instruction at jumpLabel is a jump-if-false
                // whose own target is also a jump-if-false.
                while (instructions[jumpLabel - 1].type == InstructionTypes.II_JUMP_LOCAL &&
                    instructions[jumpLabel - 1].jump.offset == last && last > i + 2 && instructions[jumpLabel].type == InstructionTypes.II_JUMP_FALSE &&
                    instructions[instructions[jumpLabel].jump.offset].type == InstructionTypes.II_JUMP_FALSE)
				{
					i = jumpLabel;
					predicate = (PostFixExpression)instructions[i + 1].data;
					jumpLabel = instructions[jumpLabel].jump.offset;

					Indent(indent);
					Write("elseif ");
					WriteLine(predicate.ToString());

					FormatInstructions(instructions, i + 2, jumpLabel, indent + 1, filter);
				}

				// An else exists when the last body ends with a jump to last that lies beyond
				// jumpLabel; the else body then runs from jumpLabel up to last.
				if (instructions[jumpLabel - 1].type == InstructionTypes.II_JUMP_LOCAL && instructions[jumpLabel - 1].jump.offset == last && last > jumpLabel)
                {
                    bool ignoreElse = false;
                    // When last equals the end of an enclosing loop, that jump is the loop's exit
                    // rather than an else, so the else header is suppressed and formatting resumes
                    // at jumpLabel.
                    if (controlStack.Count > 0 && controlStack.Any((cs) =>
                        (cs.type == ControlTypes.CTL_FOR || cs.type == ControlTypes.CTL_WHILE || cs.type == ControlTypes.CTL_REPEAT) &&
                        last == cs.endIndex))
                    {
                        ignoreElse = true;
                    }

                    i = jumpLabel;
                    if (!ignoreElse)
                        jumpLabel = instructions[jumpLabel - 1].jump.offset;

                    if (!ignoreElse)
                    {
                        Indent(indent);
                        WriteLine("else");
                        if (jumpLabel > i)
                            FormatInstructions(instructions, i, jumpLabel, indent + 1, filter);
                    }
                }

                Indent(indent);
                WriteLine("endif");
                WriteLine();
                // With an else, jumpLabel is now last, so the caller resumes after the whole
                // chain.
                i = jumpLabel - 1;
			}
        }

        /// <summary>
        /// Prints a jump only when it leaves or restarts an open loop; other jumps produce no
        /// output. Stack enumeration visits the innermost entry first, and any match after it is
        /// named by its label, or 'unknown'. A forward jump to endIndex-2, where a for loop's step
        /// sits, is continue; a jump to endIndex is break. The search stops at the first match.
        /// </summary>
        private void FormatUnconditionalBranch(Instruction[] instructions, ref int i, int jumpLabel, int indent, Predicate<int> filter)
        {
            if (controlStack.Count > 0)
            {
				bool outerLoop = false;
                foreach (ControlStatement cs in controlStack)
                {
                    if ((cs.type == ControlTypes.CTL_FOR || cs.type == ControlTypes.CTL_WHILE || cs.type == ControlTypes.CTL_REPEAT))
                    {
                        if (jumpLabel > i && jumpLabel == cs.endIndex - 2)
                        {
                            Indent(indent);
							if (outerLoop)
								WriteLine("continue {0}", cs.label ?? "unknown");
							else
								WriteLine("continue");
							break;
                        }
                        else if (jumpLabel == cs.endIndex)
                        {
                            Indent(indent);
							if (outerLoop)
								WriteLine("break {0}", cs.label ?? "unknown");
							else
								WriteLine("break");
							break;
                        }
                    }

					outerLoop = true;
                }
            }
        }

        /// <summary>
        /// The try instruction's jump target is where the first catch begins, and the try body runs
        /// from i+1 up to it. Each catch keyword is followed by its tag expression, and the jump
        /// just before the keyword gives the end of that catch body. When that end is a jump
        /// directly followed by another catch keyword, jumpLabel steps onto that keyword so the
        /// loop goes on; i ends at jumpLabel-1.
        /// </summary>
        private void FormatTryCatch(Instruction[] instructions, ref int i, int jumpLabel, int indent, Predicate<int> filter)
        {
            if (i >= instructions.Length - 1)
                return;

            WriteLine();

			Indent(indent);
			WriteLine("try");
			FormatInstructions(instructions, i + 1, jumpLabel, indent + 1, filter);

            int last = instructions[jumpLabel - 1].jump.offset;

			while (instructions[jumpLabel].type == InstructionTypes.II_KEYWORD && instructions[jumpLabel].keyword == KeywordTypes.KW_CATCH)
			{
                i = jumpLabel;
				PostFixExpression tag = (PostFixExpression)instructions[i + 1].data;
				jumpLabel = instructions[jumpLabel - 1].jump.offset;

				Indent(indent);
				Write("catch ");
				WriteLine(tag.ToString());
				FormatInstructions(instructions, i + 2, jumpLabel, indent + 1, filter);

                if (instructions[jumpLabel].type == InstructionTypes.II_JUMP_LOCAL &&
                    jumpLabel + 1 < instructions.Length &&
                    instructions[jumpLabel + 1].type == InstructionTypes.II_KEYWORD && instructions[jumpLabel + 1].keyword == KeywordTypes.KW_CATCH)
                    jumpLabel++;
			}

			Indent(indent);
            WriteLine("endtry");
            WriteLine();
            i = jumpLabel - 1;
		}

		/// <summary>
		/// Only these two names are split off the end of a function header.
		/// </summary>
		private static bool IsFunctionModifier(string name)
		{
			return name == "static" || name == "concealed";
		}

		/// <summary>
		/// Handles a keyword at index; cases with operands advance index past what they consume,
		/// and last is passed on as the enclosing range end for match.
		/// </summary>
		private void FormatKeyword(Instruction[] instructions, ref int index, KeywordTypes keywordType, int indent, int last)
		{
			switch (keywordType)
			{
				case KeywordTypes.KW_TYPE:
					FormatType(instructions, ref index, indent);
					break;

				case KeywordTypes.KW_USING:
				case KeywordTypes.KW_IMPORT:
					Indent(indent);
					Write(ExpressionCompiler.keywordList[(uint)keywordType]);
					Write(" ");
					FormatExpression((PostFixExpression)instructions[index + 1].data);
					WriteLine();
					// The operand expression at index+1 is consumed here.
					index = index + 1;
					break;

				case KeywordTypes.KW_FUNCTION:
					{
						// A function keyword carries a closure expression; when it has symbols it
						// is printed as a comment line above the header.
						PostFixExpression closureExpression = ((PostFixExpression)instructions[index].data);
						if (closureExpression != null && closureExpression.symbols.Length > 0)
                        {
							// A blank separator line precedes each function except at the very top
							// of the output.
							if (lineNumber > 1)
								WriteLine();
							Indent(indent);
							Write("% Function with closure: ");
							FormatExpression(closureExpression);
							WriteLine();
							Indent(indent);
						}
						else
                        {
							if (lineNumber > 1)
								WriteLine();
                            Indent(indent);
                        }

                        // The keyword, header and jump instructions all map to the header line.
                        if (saveOutputLineNumbers)
                            for (int i = index; i <= index + 2; i++)
                                outputLineNumbers[i - this.outputLineNumberOffset] = lineNumber;

                        if (index + 1 >= instructions.Length)
							WriteLine("% invalid function definition!");
                        else
                        {
                            PostFixExpression predicate = (PostFixExpression)instructions[index + 1].data;

							var symbols = new LinkedList<Symbol>(predicate.symbols);
							string modifiers = string.Empty;

                            // Strips trailing modifier pairs from the postfix header: each step
                            // removes a final comma and the static or concealed variable before
                            // it, prepending the name so the written order is kept. E.g. symbols
                            // f, static, comma give header f with modifiers ' static'.
                            while (symbols.Last.Value.IsOperator(OperatorTypes.OP_COMMA) &&
                                symbols.Last.Previous != null && symbols.Last.Previous.Value.type == SymbolTypes.Variable && IsFunctionModifier((string)symbols.Last.Previous.Value.value))
							{
								modifiers = " " + symbols.Last.Previous.Value.value + modifiers;
								symbols.Remove(symbols.Last.Previous);
								symbols.RemoveLast();
							}

							Write("function ");
							// __kernel__= and __device__= in the rendered header are rewritten
							// with the marker placed after the '='.
							Write(new PostFixExpression(symbols.ToArray()).ToString().Replace("__kernel__=", "= __kernel__ ").Replace("__device__=", "= __device__ ") + modifiers);
							WriteLine();

							if (index + 2 < instructions.Length)
                            {
                                int jumpLabel = instructions[index + 2].jump.offset;
                                if (jumpLabel <= index + 2)
                                    WriteLine("% invalid function definition!");
                                else
                                {
                                    // The body stops before jumpLabel-1, the instruction that ends
                                    // the function, which is mapped to the endfunction line.
                                    FormatInstructions(instructions, index + 3, jumpLabel - 1, indent + 1);
                                    index = jumpLabel - 1;

                                    if (saveOutputLineNumbers)
                                        outputLineNumbers[index - this.outputLineNumberOffset] = lineNumber;

                                    Indent(indent);
                                    WriteLine("endfunction");
                                    WriteLine();
								}
                            }
						}
					}
					break;

				case KeywordTypes.KW_SWITCH:
					FormatSwitch(instructions, ref index, last, (PostFixExpression)instructions[index + 1].data, (Case[])instructions[index].data, indent);
					break;

				case KeywordTypes.KW_MACRO:
					FormatMacro(instructions, ref index, indent);
					break;

				case KeywordTypes.KW_DEF:
					Indent(indent);
					Write(ExpressionCompiler.keywordList[(uint)keywordType]);
					Write(" ");
					FormatExpression((PostFixExpression)instructions[index + 1].data);
					WriteLine();
					index = index + 1;
					break;

				// These print nothing here.
				case KeywordTypes.KW_BREAK:
				case KeywordTypes.KW_CONTINUE:
					break;

				default:
					Indent(indent);
					WriteLine(ExpressionCompiler.keywordList[(uint)keywordType]);
					break;
			}
		}

		private void FormatType(Instruction[] instructions, ref int index, int indent)
		{
			PostFixExpression predicate = (PostFixExpression)instructions[index + 1].data;
			// The type is parsed only to learn isAlias; the resolver answers Unspecified for every
			// name, so no real type lookup happens.
			var desc = ExpressionCompiler.ParseTypeDescriptor(predicate, (string typeName, TypeResolverFlags flags, out bool isLocal) =>
			{
				isLocal = false;
				return QTypeInfo.Unspecified;
			}, typeCache);

			Indent(indent);
			Write("type ");
			FormatExpression(predicate);
			WriteLine();

			// A non-alias type has a body ending at the jump target stored at index+2; an alias
			// consumes only its expression.
			if (!desc.isAlias)
			{
				int jumpLabel = instructions[index + 2].jump.offset;
				FormatInstructions(instructions, index + 3, jumpLabel, indent + 1);
				Indent(indent);
				WriteLine("endtype");
				WriteLine();

				index = jumpLabel - 1;
			}
			else
				index = index + 1;
		}

		/// <summary>
		/// Same layout as a type body: header expression at index+1, a jump at index+2 to the end,
		/// body from index+3.
		/// </summary>
		private void FormatMacro(Instruction[] instructions, ref int index, int indent)
		{
			PostFixExpression predicate = (PostFixExpression)instructions[index + 1].data;

			Indent(indent);
			Write("macro ");
			FormatExpression(predicate);
			WriteLine();

			int jumpLabel = instructions[index + 2].jump.offset;
			FormatInstructions(instructions, index + 3, jumpLabel, indent + 1);
			Indent(indent);
			WriteLine("endmacro");
			WriteLine();

			index = jumpLabel - 1;
		}

		/// <summary>
		/// The keyword's data holds the cases, each with a jump offset to where its body begins,
		/// and the switched expression is at index+1. The match end comes from the jump that closes
		/// a case body, then the body range is formatted once with a filter that prints each case
		/// header as its offset is reached.
		/// </summary>
		private void FormatSwitch(Instruction[] instructions, ref int index, int end, PostFixExpression switchExpr, Case[] cases, int indent)
		{
			if (saveOutputLineNumbers)
				outputLineNumbers[index - this.outputLineNumberOffset] = lineNumber + 1;

			WriteLine();
			Indent(indent);
			Write("match ");
			FormatExpression(switchExpr);
			WriteLine(" with");

            // End used when there is only one case: that case's start offset.
            int jumpLabel = cases.Last().jump.offset;
            int caseIndex = 0;

			if (cases.Length >= 2)
			{
                int j = 0;
                // Skips cases whose body starts right after the header at index+2, stopping at the
                // last case; the instruction before the chosen case's start must be the jump to
                // the match end.
                while (j + 1 < cases.Length && cases[j].jump.offset - 2 == index)
                    j++;

                if (instructions[cases[j].jump.offset - 1].type == InstructionTypes.II_JUMP_LOCAL)
				    jumpLabel = instructions[cases[j].jump.offset - 1].jump.offset;
                else
                {
                    // last block does not end -> we dont know which block to take or it is a import call switch
                    Indent(indent);
                    WriteLine("endmatch");
                    WriteLine();
                    return;
                }
			}

            // Always returns false, so no instruction is skipped; it only prints '| value ->'
            // before the instruction at the next case offset. This needs the cases ordered by
            // offset and each offset visited by FormatInstructions, including nested calls that
            // receive the filter.
            Predicate<int> caseFilter = (i) =>
            {
                if (caseIndex < cases.Length && i == cases[caseIndex].jump.offset)
                {
                    Case c = cases[caseIndex];

                    Indent(indent);
                    Write("| {0} ->", c.value);
                    WriteLine();

                    caseIndex++;
                }
                return false;
            };

            FormatInstructions(instructions, index + 2, jumpLabel, indent + 1, caseFilter);

			// Unlike the other constructs, index is set to jumpLabel itself, so the caller resumes
			// at jumpLabel+1.
			index = jumpLabel;
			Indent(indent);
			WriteLine("endmatch");
			WriteLine();
		}

		private void Indent(int indent)
		{
			// Four spaces per level.
			Write(new string(' ', 4 * indent));
		}

		private void FormatExpression(PostFixExpression expr)
		{
			// When ToString throws InvalidOperationException, the raw symbols are written after a
			// marker and the line is ended.
			try
			{
                Write(expr.ToString());
            }
            catch (InvalidOperationException)
			{
				Write("%code generation error: ");
				foreach (var symbol in expr.symbols)
					Write(symbol.ToString() + " ");
				WriteLine();
			}
		}

		public void Process(Instruction[] instructions)
        {
            this.Process(instructions, 0, instructions.Length);
        }

        /// <summary>
        /// Resets the per-run line state, but controlStack and currentLabel carry over between
        /// runs. outputLineNumbers holds count entries, one per instruction in the range.
        /// </summary>
        public void Process(Instruction[] instructions, int start, int count)
        {
            if (saveOutputLineNumbers)
                this.outputLineNumbers = new int[count];

            this.lineNumber = 1;
            this.outputLineNumberOffset = start;

            FormatInstructions(instructions, start, start + count, 0);
        }
    }
}
