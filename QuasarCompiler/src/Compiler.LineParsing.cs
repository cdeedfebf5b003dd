/*
 * Turns one source line at a time into instruction nodes appended to the shared `instructions`
 * list, using the control stack `cs` to pair block openers with their closers. ParseLine picks a
 * keyword from the regex's `i` group and emits jump, block or keyword nodes, pushing or popping
 * ControlStatement entries as blocks open and close. Jumps whose targets are not yet known are
 * parked on those entries and given index stubs when the closing keyword arrives. Keywords that
 * take an expression set gotExpr, so the rest of the line is compiled last and attached to the
 * node just emitted; a line the regex does not match becomes a plain Expression node. The pending
 * label, the buffered comment and strictBlockClosingNames carry over between calls, so lines must
 * arrive in source order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quasar.Compiler {
    using Logic;
    using Computations.Runtime;
    using CodeFactory;
    using Computations;
    using Expressions;
    using TypeSystem;

    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback {
        /// <summary>
        /// Returns the first node this call appended, or null after a bare label line.
        /// Condition-bearing keywords append their node inside the switch with no expression yet;
        /// the rest of the line is compiled at the end of the method and stored on
        /// `instructions.Last`. Jump targets are index stubs, so later appends shift nothing that
        /// was already resolved.
        /// </summary>
        public InstructionNode ParseLine(string line) {
            var match = regex.Match(line);
            // reverseInstructionLines true means the compiled expression goes into the node this
            // line emitted; it is false only when the regex fails and a new Expression node must
            // be appended instead.
            bool gotExpr = false, reverseInstructionLines = true;
            // Kept so the return value can be the first node added by this call, even when several
            // nodes are appended for one line.
            InstructionNode lastBefore = instructions.Last;
            if (match.Success) {
                string instr = match.Groups["i"].Value, restLine = match.Groups["j"].Value;
                // The position of each keyword in this array is the case number used in the switch
                // below, so the array and the case labels must stay in step.
                int keywordIndex = ExpressionCompiler.FindString(instr, new string[] { "if", "elseif", "else", "endif", "for", "while", "repeat", "until", "function", "reduction", "operator", "do", "try", "catch", "throw", "match", "|", "end", "endfor", "endfunction", "endwhile", "endmatch", "endtype", "endtry", "endmacro", "break", "continue", "type", "macro", "{!", "!" });
                switch (keywordIndex) {
                    case 0: // if
                        gotExpr = true;
                        // The JumpIfFalse has no target yet; its condition is attached after the
                        // switch and its target is set when endif unwinds the stack.
                        instructions.AddLast(new InstructionNodes.JumpIfFalse(linenumber));
                        cs.Push(new ControlStatement(ControlTypes.CTL_IF, instructions.Last));
                        break;
                    case 1: // elseif
                        gotExpr = true;
                        // The JumpAlways ends the previous branch and is pushed as CTL_GOTO_ENDIF;
                        // the JumpIfFalse after it carries the elseif condition. Endif resolves
                        // both.
                        instructions.AddLast(new InstructionNodes.JumpAlways(linenumber));
                        cs.Push(new ControlStatement(ControlTypes.CTL_GOTO_ENDIF, instructions.Last));
                        instructions.AddLast(new InstructionNodes.JumpIfFalse(linenumber));
                        cs.Push(new ControlStatement(ControlTypes.CTL_ELIF, instructions.Last));
                        break;
                    case 2: // else
                        // Only the jump that ends the previous branch is emitted; the pending if
                        // or elseif test is later pointed at the node following this jump.
                        instructions.AddLast(new InstructionNodes.JumpAlways(linenumber));
                        cs.Push(new ControlStatement(ControlTypes.CTL_GOTO_ENDIF, instructions.Last));
                        if (restLine.Length > 0) {
                            throw new GenericCompilerException("Unexpected tokens following `else`!");
                        }
                        break;
                    case 3: // endif
                        // Do jump stitching
                        int n = instructions.Count;
                        // Stubs are built from list positions, so every node's index is mapped
                        // once here to find where each popped entry sits.
                        var idxmap = new Dictionary<InstructionNode, int>();
                        int idx = 0;
                        for (var i = instructions.First; i != null; i = i.Next, idx++) {
                            idxmap[i] = idx;
                        }
                        ControlStatement got;
                        // Entries are popped newest first until the CTL_IF. Example: if-test at 0,
                        // body 1, elseif jump at 2, elseif test at 3, body 4, Count 5: the elseif
                        // test gets target 5, the jump gets 5, and the if-test gets 3, landing on
                        // the elseif test.
                        do {
                            if (cs.IsEmpty) {
                                throw new GenericCompilerException("endif without matching if!");
                            }
                            got = cs.Pop();
                            switch (got.type) {
                                case ControlTypes.CTL_GOTO_ENDIF:
                                    ((InstructionNodes.JumpAlways)got.instruction).JumpTarget = InstructionNodes.CreateStub(instructions.Count);
                                    break;
                                case ControlTypes.CTL_ELIF:
                                case ControlTypes.CTL_IF:
                                    ((InstructionNodes.JumpIfFalse)got.instruction).JumpTarget = InstructionNodes.CreateStub(n);
                                    break;
                            }
                            // n becomes the index just after the popped node, so the next, earlier
                            // test popped lands on the node that opens the following branch.
                            n = idxmap[got.instruction] + 1;
                        } while (got.type != ControlTypes.CTL_IF);
                        if (restLine.Length > 0) {
                            throw new GenericCompilerException("Unexpected tokens following `endif`!");
                        }
                        break;
                    case 4: // for
                        gotExpr = false;
                        // The for header and its stack entries are built by CompileForLoop; no
                        // expression is attached here.
                        CompileForLoop(new[] { instr, restLine });
                        break;
                    case 5: // while
                        gotExpr = true;
                        // When a label is pending, the loop attribute node is appended before the
                        // test node.
                        AddLoopAttribute();
                        instructions.AddLast(new InstructionNodes.JumpIfFalse(linenumber));
                        // The label is stored on the entry for labeled break and continue lookups;
                        // the pending label itself is cleared once the condition is compiled.
                        cs.Push(new ControlStatement(ControlTypes.CTL_WHILE, instructions.Last, cs.currentLabel));
                        break;
                    case 6: // repeat
                        // The entry holds the node before the loop, or null on an empty list,
                        // because the body's first node does not exist yet. As it is pushed before
                        // AddLoopAttribute runs, the jump back from until lands on the attribute
                        // node when one is emitted.
                        cs.Push(new ControlStatement(ControlTypes.CTL_REPEAT, instructions.Last, cs.currentLabel));
                        AddLoopAttribute();
                        // repeat compiles no expression, so the label would not be cleared at the
                        // end of the method and is dropped here.
                        cs.currentLabel = null;
                        break;
                    case 7: // until
                        gotExpr = true;
                        if (cs.IsEmpty) {
                            throw new GenericCompilerException("`until` without `repeat`!");
                        }
                        ControlStatement repeat = cs.Pop();
                        // Jumps back to the node after the stored one while the condition is
                        // false, or to index 0 when the stored node was null. Example: stored node
                        // at index 4 gives target 5.
                        instructions.AddLast(new InstructionNodes.JumpIfFalse(linenumber, InstructionNodes.CreateStub(repeat.instruction == null ? 0 : instructions.IndexOf(repeat.instruction) + 1)));
                        if (repeat.continueInstructions != null) {
                            foreach (var e in repeat.continueInstructions) {
                                // Continue jumps target the until node itself, so continuing
                                // re-evaluates the loop condition.
                                e.Item1.JumpTarget = instructions.Last;
                            }
                        }
                        if (repeat.breakInstructions != null) {
                            foreach (var e in repeat.breakInstructions) {
                                // Break jumps go to Count, the position just after the until node.
                                e.JumpTarget = InstructionNodes.CreateStub(instructions.Count);
                            }
                        }
                        break;
                    case 8: // function
                        if (restLine.Length == 0) {
                            throw new GenericCompilerException("Expected: function name!");
                        }
                        // A buffered comment is emitted as metadata before the function node, so
                        // it sits ahead of the definition.
                        if (lastComment.Length > 0) {
                            AddComment();
                        }
                        var funcNameExpression = ExpressionCompiler.CompileExpression(restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                        // The whole rest of the line is compiled as the function's name
                        // expression, and the entry pushed next lets end or endfunction set its
                        // exit jump.
                        instructions.AddLast(new InstructionNodes.Function(linenumber, null, (ExpressionTreeNode)funcNameExpression));
                        cs.Push(new ControlStatement(ControlTypes.CTL_FUNCTION, instructions.Last));
                        break;
                    case 9: // reduction
                        if (restLine.Length == 0) {
                            throw new GenericCompilerException("Expected: reduction clause!");
                        }
                        var reductionExpression = ExpressionCompiler.CompileExpression(restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                        // A reduction is a single node and opens no block, so no end is expected.
                        instructions.AddLast(new InstructionNodes.Reduction(linenumber, (ExpressionTreeNode)reductionExpression));
                        break;
                    case 10: // operator
                        if (restLine.Length == 0) {
                            throw new GenericCompilerException("Expected: operator clause!");
                        }
                        // An operator clause is accepted only when no block is open on the control
                        // stack.
                        if (!cs.IsEmpty) {
                            throw new GenericCompilerException("Reduction operator is only allowed at the top level of the code!");
                        }
                        var operatorExpression = ExpressionCompiler.CompileExpression(restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                        instructions.AddLast(new InstructionNodes.Operator(linenumber, (ExpressionTreeNode)operatorExpression));
                        break;
                    case 11: // do
                        throw new NotImplementedException("do keyword not implemented yet!");
                    case 12: // try
                        instructions.AddLast(new InstructionNodes.Try(linenumber, InstructionNodes.CreateStub(instructions.Count)));
                        // Pushed as CTL_TRY so the first catch can set its Catch target.
                        cs.Push(new ControlStatement(ControlTypes.CTL_TRY, instructions.Last));
                        break;
                    case 13: // catch
                        var trystate = cs.Pop();
                        // For a second catch, the earlier catch's ExitJump is set to the index the
                        // new Catch node is about to take; for the first catch, Try.Catch gets
                        // that same index.
                        if (trystate.type == ControlTypes.CTL_CATCH) {
                            ((InstructionNodes.Catch)trystate.instruction).ExitJump = InstructionNodes.CreateStub(instructions.Count);
                        }
                        else if (trystate.type == ControlTypes.CTL_TRY) {
                            ((InstructionNodes.Try)trystate.instruction).Catch = InstructionNodes.CreateStub(instructions.Count);
                        }
                        else {
                            throw new GenericCompilerException("catch without try!");
                        }
                        // The rest of the line must compile to exactly one Function or Variable
                        // symbol, which names the catch variable.
                        var catchVariable = ExpressionCompiler.CompileExpression(restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                        if (catchVariable.symbols.Length == 0) {
                            throw new GenericCompilerException("catch: variable missing!");
                        }
                        if (catchVariable.symbols.Length > 1 || catchVariable.symbols[0].type != SymbolTypes.Function && catchVariable.symbols[0].type != SymbolTypes.Variable) {
                            throw new GenericCompilerException("Invalid syntax for catch!");
                        }
                        instructions.AddLast(new InstructionNodes.Catch(linenumber, InstructionNodes.CreateStub(instructions.Count), (ExpressionTreeNode)catchVariable));
                        // Pushed as CTL_CATCH so a further catch, end or endtry can set its
                        // ExitJump.
                        cs.Push(new ControlStatement(ControlTypes.CTL_CATCH, instructions.Last));
                        break;
                    case 14: // throw
                        gotExpr = true;
                        // The thrown expression is compiled from the rest of the line and attached
                        // after the switch.
                        instructions.AddLast(new InstructionNodes.Throw(linenumber));
                        break;
                    case 15: // match
                        {
                            gotExpr = false;
                            var ex = ExpressionCompiler.CompileExpression(restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                            // The trailing `with` compiles to a Function symbol; at least two
                            // symbols are required so something precedes it, and Array.Resize
                            // drops it so the Switch holds only the subject.
                            if (ex.symbols.Length < 2 || !(ex.symbols.Last().type == SymbolTypes.Function && (string)ex.symbols.Last().value == "with")) {
                                throw new GenericCompilerException("Invalid syntax for match ... with!");
                            }
                            Array.Resize(ref ex.symbols, ex.symbols.Length - 1);
                            instructions.AddLast(new InstructionNodes.Switch(linenumber, (ExpressionTreeNode)ex));
                            // Cases and case-ending jumps are collected on the entry and handed to
                            // the Switch node only when the match is closed.
                            cs.Push(new ControlStatement(ControlTypes.CTL_MATCH, instructions.Last) { cases = new List<InstructionNodes.Switch.Case>(), breakInstructions = new List<InstructionNodes.JumpAlways>() });
                            break;
                        }
                    case 16: // | (case)
                        gotExpr = false;
                        // A case ending in `->` has no body on this line; `_` is appended only so
                        // it compiles, no body node is emitted, and the case target becomes
                        // whatever the next line appends.
                        bool isTrailing = restLine.EndsWith("->");
                        var value = ExpressionCompiler.CompileExpression(isTrailing ? restLine + "_" : restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                        // The compiled case must start with OP_LAMBDADEFSTART and end with OP_LAMBDADEFEND, so the symbol
                        // right after OP_LAMBDADEFSTART is the matched value.
                        if (value.symbols.Length >= 3 && value.symbols.First().type == SymbolTypes.Operator && (OperatorTypes)value.symbols.First().value == OperatorTypes.OP_LAMBDADEFSTART && value.symbols.Last().type == SymbolTypes.Operator && (OperatorTypes)value.symbols.Last().value == OperatorTypes.OP_LAMBDADEFEND) {
                            var matchedValue = value.symbols[1];
                            // Any operand type other than ComplexScalar, Scalar or Function is
                            // rejected.
                            if (matchedValue.type != SymbolTypes.ComplexScalar && matchedValue.type != SymbolTypes.Scalar && matchedValue.type != SymbolTypes.Scalar && matchedValue.type != SymbolTypes.Function && !(matchedValue.type == SymbolTypes.Function && (string)matchedValue.value == "_")) {
                                throw new GenericCompilerException("case: operand should be either a scalar or a string!");
                            }
                            // The top entry must be the open match; a case anywhere else is
                            // rejected.
                            var caseInfo = cs.Peek();
                            if (caseInfo.type != ControlTypes.CTL_MATCH) {
                                throw new GenericCompilerException("case: should be used only within the match ... with context!");
                            }
                            // Every case after the first begins with a JumpAlways that ends the
                            // previous case's body; it joins breakInstructions and is sent past
                            // the match at end.
                            if (caseInfo.cases.Count > 0) {
                                instructions.AddLast(new InstructionNodes.JumpAlways(linenumber));
                                caseInfo.breakInstructions.Add((InstructionNodes.JumpAlways)instructions.Last);
                            }
                            int multipleMatches = 1;
                            // An unnamed function symbol whose argument count equals its own offset minus one
                            // marks a comma list of values. Example: at i = 4, num_args 3 means
                            // three values at 1, 2 and 3, and all of them share one target.
                            for (int i = 2; i < value.symbols.Length; i++) {
                                if (value.symbols[i].type == SymbolTypes.Function && value.symbols[i].num_args == i - 1) {
                                    multipleMatches = i - 1;
                                    break;
                                }
                            }
                            if (multipleMatches == 1) {
                                // The target is Count, the index of the next node appended, which
                                // is this case's body when the case is not trailing.
                                AddCase(caseInfo.cases, new InstructionNodes.Switch.Case(matchedValue, InstructionNodes.CreateStub(instructions.Count)));
                                // Keeps only the body symbols, dropping OP_LAMBDADEFSTART, the
                                // matched value and OP_LAMBDADEFEND.
                                value.symbols = Utils.Subarray(value.symbols, 2, value.symbols.Length - 3);
                            }
                            else {
                                for (int i = 0; i < multipleMatches; i++) {
                                    // Each listed value becomes its own Case aimed at the same
                                    // index; AddCase rejects a value already used in this match.
                                    AddCase(caseInfo.cases, new InstructionNodes.Switch.Case(value.symbols[1 + i], InstructionNodes.CreateStub(instructions.Count)));
                                }
                                // Drops the start operator, the values, the list symbol and the
                                // end operator. Example: three values in ten symbols leave a body
                                // of four symbols starting at index 5.
                                value.symbols = Utils.Subarray(value.symbols, 2 + multipleMatches, value.symbols.Length - 3 - multipleMatches);
                            }
                            if (!isTrailing)
                                instructions.AddLast(new InstructionNodes.Expression(linenumber, (ExpressionTreeNode)value));
                        }
                        else {
                            throw new GenericCompilerException("Invalid syntax for switch case!");
                        }
                        break;
                    case 17: // end
                    case 18: // endfor
                    case 19:
                    case 20:
                    case 21:
                    case 22:
                    case 23:
                    case 24:
                        // check end* keywords erroring situation:
                        switch (keywordIndex) {
                            case 18:
                                if (cs.IsEmpty || cs.Peek().type != ControlTypes.CTL_FOR) {
                                    throw new GenericCompilerException("`endfor` without `for`!");
                                }
                                strictBlockClosingNames = true;
                                break;
                            case 19:
                                if (cs.IsEmpty || cs.Peek().type != ControlTypes.CTL_FUNCTION) {
                                    throw new GenericCompilerException("`endfunction` without `function`!");
                                }
                                strictBlockClosingNames = true;
                                break;
                            case 20:
                                if (cs.IsEmpty || cs.Peek().type != ControlTypes.CTL_WHILE) {
                                    throw new GenericCompilerException("`endwhile` without `while`!");
                                }
                                strictBlockClosingNames = true;
                                break;
                            case 21:
                                if (cs.IsEmpty || cs.Peek().type != ControlTypes.CTL_MATCH) {
                                    throw new GenericCompilerException("`endmatch` without `match`!");
                                }
                                strictBlockClosingNames = true;
                                break;
                            case 22:
                                if (cs.IsEmpty || cs.Peek().type != ControlTypes.CTL_TYPE) {
                                    throw new GenericCompilerException("`endtype` without `type`!");
                                }
                                strictBlockClosingNames = true;
                                break;
                            case 23:
                                if (cs.IsEmpty || (cs.Peek().type != ControlTypes.CTL_TRY && cs.Peek().type != ControlTypes.CTL_CATCH)) {
                                    throw new GenericCompilerException("`endtry` without `try`!");
                                }
                                strictBlockClosingNames = true;
                                break;
                            case 24:
                                if (cs.IsEmpty || cs.Peek().type != ControlTypes.CTL_MACRO) {
                                    throw new GenericCompilerException("`endmacro` without `macro`!");
                                }
                                strictBlockClosingNames = true;
                                break;
                        }
                        // A plain `end` reaches this point with no type check, so only an empty
                        // stack is caught here.
                        if (cs.IsEmpty) {
                            throw new GenericCompilerException("Unexpected: `end`! Did you forget `for`, `if`, `function`, `while`, `match`, `type`?");
                        }
                        var end = cs.Pop();
                        switch (end.type) {
                            case ControlTypes.CTL_FOR:
                                if (strictBlockClosingNames && instr == "end") {
                                    throw new GenericCompilerException("Expected: `endfor` instead of `end`!");
                                }
                                InstructionNode increment = null;
                                // A multi-dimension for is a chain of entries linked by nextDim.
                                // Each pass closes one dimension: it appends `aux += step`, jumps
                                // back to that dimension's test, and points the test just past the
                                // jump. The loop stops at the entry whose nextDim is null, the
                                // same entry break and continue record their jumps on.
                                do {
                                    var pfeb = new Expressions.PostFixExpressionBuilder();
                                    pfeb.variableRef(end.auxVariableName);
                                    pfeb.val(end.auxStepValue);
                                    pfeb.op(OperatorTypes.OP_ADD_ASSIGN);
                                    instructions.AddLast(new InstructionNodes.Expression(linenumber, pfeb));
                                    // Only the increment from the first pass is kept, for the
                                    // continue jumps below.
                                    increment = increment ?? instructions.Last;
                                    instructions.AddLast(new InstructionNodes.JumpAlways(linenumber, InstructionNodes.CreateStub(instructions.IndexOf(end.instruction))));
                                    ((InstructionNodes.JumpIfFalse)end.instruction).JumpTarget = InstructionNodes.CreateStub(instructions.Count);
                                    if (end.nextDim == null) break;
                                    end = cs.Pop();
                                } while (true);
                                if (end.continueInstructions != null) {
                                    foreach (var e in end.continueInstructions) {
                                        // Continue targets point at the increment node from the
                                        // first pass of the loop above, the innermost dimension,
                                        // so continuing runs its step before its test.
                                        e.Item1.JumpTarget = increment;
                                    }
                                }
                                break;
                            case ControlTypes.CTL_WHILE:
                                if (strictBlockClosingNames && instr == "end") {
                                    throw new GenericCompilerException("Expected: `endwhile` instead of `end`!");
                                }
                                // Jumps back to the JumpIfFalse, which holds the condition, then
                                // sends the failing test just past that jump.
                                instructions.AddLast(new InstructionNodes.JumpAlways(linenumber, InstructionNodes.CreateStub(instructions.IndexOf(end.instruction))));
                                ((InstructionNodes.JumpIfFalse)end.instruction).JumpTarget = InstructionNodes.CreateStub(instructions.Count);
                                break;
                            case ControlTypes.CTL_REPEAT:
                                throw new GenericCompilerException("Unexpected: `end`! `until` expected to close the `repeat` block.");
                            case ControlTypes.CTL_FUNCTION:
                                if (strictBlockClosingNames && instr == "end") {
                                    throw new GenericCompilerException("Expected: `endfunction` instead of `end`!");
                                }
                                // A return is appended at the end of the body, and ExitJump is set
                                // to the index just past it.
                                instructions.AddLast(new InstructionNodes.Keyword(linenumber, KeywordTypes.KW_RETURN));
                                ((InstructionNodes.Function)end.instruction).ExitJump = InstructionNodes.CreateStub(instructions.Count);
                                break;
                            case ControlTypes.CTL_MACRO:
                                if (strictBlockClosingNames && instr == "end") {
                                    throw new GenericCompilerException("Expected: `endmacro` instead of `end`!");
                                }
                                // Closed the same way as a function: a trailing return, then
                                // ExitJump just past it.
                                instructions.AddLast(new InstructionNodes.Keyword(linenumber, KeywordTypes.KW_RETURN));
                                ((InstructionNodes.Macro)end.instruction).ExitJump = InstructionNodes.CreateStub(instructions.Count);
                                break;
                            case ControlTypes.CTL_TYPE:
                                if (strictBlockClosingNames && instr == "end") {
                                    throw new GenericCompilerException("Expected: `endtype` instead of `end`!");
                                }
                                ((InstructionNodes.TypeDef)end.instruction).ExitJump = InstructionNodes.CreateStub(instructions.Count);
                                break;
                            case ControlTypes.CTL_TRY:
                                // An end that pops CTL_TRY means no catch was parsed, which is
                                // rejected.
                                if (end.type == ControlTypes.CTL_TRY) {
                                    throw new GenericCompilerException("Try without catch!");
                                }
                                if (strictBlockClosingNames && instr == "end") {
                                    throw new GenericCompilerException("Expected: `endtry` instead of `end`!");
                                }
                                goto case ControlTypes.CTL_CATCH;
                            case ControlTypes.CTL_CATCH:
                                ((InstructionNodes.Catch)end.instruction).ExitJump = InstructionNodes.CreateStub(instructions.Count);
                                break;
                            case ControlTypes.CTL_MATCH:
                                if (strictBlockClosingNames && instr == "end") {
                                    throw new GenericCompilerException("Expected: `endmatch` instead of `end`!");
                                }
                                var cases = end.cases;
                                // The default case is the Function symbol `_`; if present it must
                                // be the final case.
                                var casedef = cases.FirstOrDefault(c => c.Value.type == SymbolTypes.Function && (string)c.Value.value == "_");
                                if (casedef != null && !ReferenceEquals(casedef, end.cases.Last())) {
                                    throw new GenericCompilerException("The default case should always come last!");
                                }
                                // Without an explicit default, one is added aimed at Count, the
                                // position after the match, so an unmatched value skips every case
                                // body.
                                if (casedef == null) {
                                    end.cases.Add(new InstructionNodes.Switch.Case(new Expressions.Symbol(SymbolTypes.Function, "_"), InstructionNodes.CreateStub(instructions.Count)));
                                }
                                ((InstructionNodes.Switch)end.instruction).cases = end.cases;
                                break;
                            default:
                                throw new GenericCompilerException("Illegal `end`!");
                        }
                        // jump to the expression right after the `end` instruction (or to the end of the block) if `break`
                        if (restLine.Length > 0) {
                            throw new GenericCompilerException("Unexpected tokens following `end`!");
                        }
                        // Pending break jumps, including the case-ending jumps of a match, go to
                        // Count, the first position after the closed block.
                        if (end.breakInstructions != null) {
                            foreach (var e in end.breakInstructions) {
                                e.JumpTarget = InstructionNodes.CreateStub(instructions.Count);
                            }
                        }
                        break;
                    case 25: // break
                        if (!String.IsNullOrEmpty(restLine)) {
                            // A labeled break searches only loop entries by label; a match cannot
                            // be the target.
                            if (!IsValidLabelName(restLine)) {
                                throw new GenericCompilerException("`break`: invalid label name!");
                            }
                            end = cs.GetStatementWithLabelOfType(restLine, ControlTypes.CTL_FOR, ControlTypes.CTL_DO, ControlTypes.CTL_WHILE, ControlTypes.CTL_REPEAT);
                            if (end == null) {
                                throw new GenericCompilerException("Invalid break: could not find a surrounding control structure with name `{0}`!", restLine);
                            }
                        }
                        else {
                            // Without a label a loop or match entry is used, so a bare break
                            // inside a match leaves the match.
                            end = cs.GetStatementOfType(ControlTypes.CTL_FOR, ControlTypes.CTL_DO, ControlTypes.CTL_WHILE, ControlTypes.CTL_MATCH, ControlTypes.CTL_REPEAT);
                            if (end == null) {
                                throw new GenericCompilerException("The keyword `break` can only be used inside a loop!");
                            }
                            // For a multi-dimension for, the jump is recorded on the entry with no
                            // nextDim, the one whose breaks are patched after every dimension is
                            // closed.
                            while (end.type == ControlTypes.CTL_FOR && end.nextDim != null) {
                                end = end.nextDim;
                            }
                        }
                        // jump to the expression right after the `end` instruction (or to the end of the block) if `break`
                        end.breakInstructions = end.breakInstructions ?? new List<InstructionNodes.JumpAlways>();
                        // Appended with no target; end or until fills it in.
                        instructions.AddLast(new InstructionNodes.JumpAlways(linenumber));
                        end.breakInstructions.Add((InstructionNodes.JumpAlways)instructions.Last);
                        break;
                    case 26: // continue
                        // A labeled continue searches loop entries by label, using the same rules
                        // as a labeled break.
                        if (!String.IsNullOrEmpty(restLine)) {
                            if (!IsValidLabelName(restLine)) {
                                throw new GenericCompilerException("`continue`: invalid label name!");
                            }
                            end = cs.GetStatementWithLabelOfType(restLine, ControlTypes.CTL_FOR, ControlTypes.CTL_DO, ControlTypes.CTL_WHILE, ControlTypes.CTL_REPEAT);
                            if (end == null) {
                                throw new GenericCompilerException("Invalid continue: could not find a surrounding control structure with name `{0}`!", restLine);
                            }
                        }
                        else {
                            // A bare continue ignores match entries, so inside a match it reaches
                            // the surrounding loop.
                            end = cs.GetStatementOfType(ControlTypes.CTL_FOR, ControlTypes.CTL_DO, ControlTypes.CTL_WHILE, ControlTypes.CTL_REPEAT);
                            if (end == null) {
                                throw new GenericCompilerException("The keyword `continue` can only be used inside a loop!");
                            }
                        }
                        // A `for` has no increment node yet, so a `for` continue is patched at
                        // `end`, and a `repeat` continue is patched at `until`. Other loops jump
                        // straight back to their condition node.
                        if (end.type == ControlTypes.CTL_FOR || end.type == ControlTypes.CTL_REPEAT) {
                            // As with break, the jump is recorded on the last entry of a
                            // multi-dimension for, the one end reads after closing every
                            // dimension.
                            while (end.type == ControlTypes.CTL_FOR && end.nextDim != null) {
                                end = end.nextDim;
                            }
                            end.continueInstructions = end.continueInstructions ?? new List<Tuple<InstructionNodes.JumpAlways, ControlStatement>>();
                            instructions.AddLast(new InstructionNodes.JumpAlways(linenumber));
                            end.continueInstructions.Add(Tuple.Create((InstructionNodes.JumpAlways)instructions.Last, end));
                        }
                        else {
                            // Other loops jump straight to the node stored on their entry; for a
                            // while that is its JumpIfFalse, so the condition is tested again.
                            instructions.AddLast(new InstructionNodes.JumpAlways(linenumber, InstructionNodes.CreateStub(instructions.IndexOf(end.instruction))));
                        }
                        break;
                    case 27: // type
                        if (restLine.Length == 0) {
                            throw new GenericCompilerException("Expected: definition!");
                        }
                        var def = ExpressionCompiler.CompileExpression(restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                        var typedef = new InstructionNodes.TypeDef(linenumber, (ExpressionTreeNode)def);
                        // The descriptor is parsed from the compiled definition with TypeResolver
                        // and the shared type cache.
                        typedef.descriptor = ExpressionCompiler.ParseTypeDescriptor(def, TypeResolver, contexts.typeCache);
                        instructions.AddLast(typedef);
                        // Only a non-alias definition opens a block that needs end or endtype; an
                        // alias is complete on one line.
                        if(!typedef.descriptor.isAlias) cs.Push(new ControlStatement(ControlTypes.CTL_TYPE, instructions.Last));
                        break;
                    case 28: // macro
                        if (restLine.Length == 0) {
                            throw new GenericCompilerException("Expected: macro name!");
                        }
                        if (lastComment.Length > 0) {
                            // As with functions, a buffered comment is emitted just before the
                            // macro node.
                            AddComment();
                        }
                        var macroNameExpression = ExpressionCompiler.CompileExpression(restLine, symbolCache, settings.ParserAcceptsInternalVariableNames);
                        instructions.AddLast(new InstructionNodes.Macro(linenumber, (ExpressionTreeNode)macroNameExpression));
                        cs.Push(new ControlStatement(ControlTypes.CTL_MACRO, instructions.Last));
                        break;
                    case 29: { // `{!` ... `}`
                        // The closing brace is required and stripped before parsing; the
                        // soft-context flags output is not used.
                        if (!restLine.EndsWith("}")) throw new GenericCompilerException("Expected: }!");
                        Expressions.PostFixExpression cond;
                        Range[] softContextFlags;
                        ParseAttributeExpression(restLine.Substring(0, restLine.Length - 1), symbolCache, out cond, out softContextFlags, true);
                        instructions.AddLast(new InstructionNodes.Expression(linenumber, (ExpressionTreeNode)cond));
                        break;
                    }
                    case 30: { // `!`
                        Expressions.PostFixExpression cond;
                        Range[] softContextFlags;
                        // Same as the brace form but the whole rest of the line is the attribute
                        // expression.
                        ParseAttributeExpression(restLine, symbolCache, out cond, out softContextFlags, true);
                        instructions.AddLast(new InstructionNodes.Expression(linenumber, (ExpressionTreeNode)cond));
                        break;
                    }
                    default:
                        // a label?
                        if (instr.EndsWith(":")) {
                            if (cs.currentLabel != null) {
                                throw new GenericCompilerException("Cannot attach multiple labels to a control structure!");
                            }
                            cs.currentLabel = match.Groups["l"].Value;
                            return null;
                        }
                        // another keyword?
                        int nonExpressionKeyword = ExpressionCompiler.FindString(instr, keywordList);
                        // The keyword's index is cast straight to KeywordTypes, so keywordList
                        // order must match that enum; indices 10 and 13 are excluded from this
                        // branch.
                        if (nonExpressionKeyword >= 0 && nonExpressionKeyword != 10 && nonExpressionKeyword != 13) {
                            // Always, or Optionally with text present, compiles the rest of the
                            // line into the keyword node; otherwise any text after the keyword is
                            // an error.
                            if (keywordHasArgument[nonExpressionKeyword] == KeywordHasArgument.Always ||
                                (keywordHasArgument[nonExpressionKeyword] == KeywordHasArgument.Optionally && restLine.Length > 0)) {
                                line = restLine;
                                gotExpr = true;
                                instructions.AddLast(new InstructionNodes.Keyword(linenumber, (KeywordTypes)nonExpressionKeyword));
                            }
                            else {
                                gotExpr = false;
                                instructions.AddLast(new InstructionNodes.Keyword(linenumber, (KeywordTypes)nonExpressionKeyword));
                            }
                            if (!gotExpr && restLine.Length > 0) {
                                throw new GenericCompilerException("Unexpected: `{0}`!", restLine);
                            }
                        }
                        break;
                }
                if (gotExpr) {
                    // Every keyword that set gotExpr needs a non-empty rest of line.
                    if (restLine.Length == 0) {
                        throw new GenericCompilerException("Missing: condition or expression!");
                    }
                    line = restLine;
                }
            }
            else {
                gotExpr = true;
                // The line has no keyword form, so the whole line is compiled as one standalone
                // expression.
                reverseInstructionLines = false;
            }
            if (gotExpr) {
                var e = ExpressionCompiler.CompileExpression(line, symbolCache, settings.ParserAcceptsInternalVariableNames);
                // Attaching to instructions.Last relies on the keyword branch having appended its
                // node last; for elseif that is the JumpIfFalse, not the JumpAlways before it.
                if (reverseInstructionLines)
                    instructions.Last.Expr = (ExpressionTreeNode)e;
                else
                    instructions.AddLast(new InstructionNodes.Expression(linenumber, (ExpressionTreeNode)e));
                if (cs.currentLabel != null && !line.StartsWith("#pragma ")) cs.currentLabel = null;
            }
            // The first node added by this call, or First when the list was empty beforehand.
            return lastBefore != null ? lastBefore.Next : instructions.First;
        }
        /// <summary>
        /// Adds a case unless an equal value under SymbolEqualityComparer is already present, in
        /// which case compilation fails naming that value; each add scans the whole list.
        /// </summary>
        void AddCase(List<InstructionNodes.Switch.Case> cases, InstructionNodes.Switch.Case @case) {
            var comparer = new Expressions.SymbolEqualityComparer();
            if (cases.Any(c => comparer.Equals(c.Value, @case.Value))) {
                throw new GenericCompilerException("The case `{0}` already exists!", ((object)@case.Value).ToString());
            }
            cases.Add(@case);
        }
        /// <summary>
        /// Turns the buffered comment into a CommentMetadata node with DebuggingFlags.None, then
        /// empties the buffer. linenumber.end is lowered by one while the node is built and
        /// restored after; start then moves forward by the comment's newline count, for example by
        /// 2 for text holding two newlines.
        /// </summary>
        void AddComment() {
            var line = symbolCache.GetCachedString(lastComment.ToString());
            linenumber.end--;
            instructions.AddLast(new InstructionNodes.CommentMetadata(linenumber, line) {
                Flags = DebuggingFlags.None
            });
            linenumber.end++;
            linenumber.start += (short)line.Count(c => c == '\n');
            lastComment = new StringBuilder();
        }
        /// <summary>
        /// When a label is pending, appends a `loop` code attribute whose `name` is the label as a
        /// constant; without a label nothing is emitted. The pending label is not cleared here.
        /// </summary>
        void AddLoopAttribute() {
            if (cs.currentLabel != null)
                instructions.AddLast(new InstructionNodes.Expression(
                    linenumber,
                    new CodeAttribute("loop", new CodeAttributeParameters {
                        { "name", Expressions.ExpressionTreeNodeUtils.MakeConstant(cs.currentLabel) }
                    }).ToExpression()
                ));
        }
        /// <summary>
        /// A label is valid when nameRegex matches it; break and continue check this before looking
        /// the label up.
        /// </summary>
        bool IsValidLabelName(string name) {
            return nameRegex.IsMatch(name);
        }
    }
}
