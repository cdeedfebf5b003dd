/*
 * Serializes a compiled program to indented JSON on the supplied writer. Write emits, in order,
 * the module name, a kernel_functions array built from each kernel descriptor and its arguments,
 * an instructions array produced by Process, and optionally the escaped OpenCL source. Process and
 * WriteExpression walk the instructions and their postfix symbol lists through the private
 * Begin/End/WriteKey helpers. Those helpers share the indent counter and the comma flag stack,
 * which together decide indentation and whether each item gets a leading comma. Begin and End
 * calls must stay balanced, or the braces and indentation come out wrong.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Compiler.Formatters
{
	public class JsonFormatter : IQILFormatter
	{
		private readonly TextWriter writer;
		private int indent = 0;
		/// <summary>
		/// Begin, End and WriteKey each pop one entry and push one, so the stack always holds a
		/// single flag: whether the next item at the current position needs a leading comma.
		/// Beginning a container sets it to false for the first child. Ending one sets it true,
		/// because the parent now holds at least that element.
		/// </summary>
		private readonly Stack<bool> writeComma = new Stack<bool>();

		public JsonFormatter(TextWriter writer)
		{
			this.writer = writer;
			// The outermost object has no item before it, so it gets no leading comma.
			writeComma.Push(false);
		}
		
		private void BeginObject(string name = null)
		{
			if (writeComma.Pop())
				writer.Write(',');
			writer.WriteLine();
			Indent();
			if (name != null)
				writer.Write("\"{0}\": ", name);
			writer.Write('{');
			indent++;
			writeComma.Push(false);
		}
		
		private void EndObject()
		{
			// The newline comes before the decrement and Indent, so the closing brace lines up
			// with the line that opened the object.
			writer.WriteLine();
			indent--;
			Indent();
			writer.Write('}');
			writeComma.Pop();
			writeComma.Push(true);
		}
		
		private void BeginArray(string name = null)
		{
			if (writeComma.Pop())
				writer.Write(',');
			writer.WriteLine();
			Indent();
			if (name != null)
				writer.Write("\"{0}\": ", name);
			writer.Write('[');
			indent++;
			writeComma.Push(false);
		}
		
		private void EndArray()
		{
			writer.WriteLine();
			indent--;
			Indent();
			writer.Write(']');
			writeComma.Pop();
			writeComma.Push(true);
		}
		
		private void WriteKey(string name, double value)
		{
			if (writeComma.Pop())
				writer.Write(',');
			writer.WriteLine();
			Indent();
			// Invariant culture keeps the decimal separator a period, so 1.5 is written as 1.5 and
			// never as 1,5 under a comma-decimal locale.
			writer.Write("\"{0}\": {1}", name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
			writeComma.Push(true);
		}
		
		private void WriteKey(string name, string value)
		{
			if (writeComma.Pop())
				writer.Write(',');
			writer.WriteLine();
			Indent();
			// The value is written without escaping. Only opencl_code and string constants are
			// escaped by the caller before they arrive here.
			writer.Write("\"{0}\": \"{1}\"", name, value);
			writeComma.Push(true);
		}
		
		private void Indent()
		{
			writer.Write(new string('\t', indent));
		}

		public void Write(CompiledProgram program, string openclCode = null)
		{
			BeginObject();

			WriteKey("module_name", program.module_name);
			BeginArray("kernel_functions");
			foreach (FunctionDescriptor descr in program.kernelFunctions.Values)
			{
				BeginObject();
				// The emitted name joins the context prefix and the bare name with no separator.
				WriteKey("name", descr.contextName + descr.name);
				WriteKey("declaring_module", descr.declaring_module);
				WriteKey("function_type", descr.functionType.ToString());
				WriteKey("platform_targets", descr.platformTargets.ToString());
				WriteArguments("in_args", descr.inArgs);
				WriteArguments("out_args", descr.outArgs);
				EndObject();
			}
			EndArray();

			Process(program.instructions);

			if (openclCode != null)
				WriteKey("opencl_code", EscapeJson(openclCode));
			
			EndObject();
		}
		
		static string EscapeJson(string openclCode)
		{
			openclCode = openclCode.Replace("\\", "\\\\");
			openclCode = openclCode.Replace("\t", "\\t");
			openclCode = System.Text.RegularExpressions.Regex.Replace(openclCode, @"(\r)?\n", "\\n");
			openclCode = System.Text.RegularExpressions.Regex.Replace(openclCode, @"'", "\\u0027");
			openclCode = System.Text.RegularExpressions.Regex.Replace(openclCode, "\"", "\\\"");
			return openclCode;
		}

		public void Process(Instruction[] instructions, int start, int count)
		{
			BeginArray("instructions");
			// j walks the requested range. i counts the instructions dropped so far, two per
			// import, and is subtracted from each jump offset that is written.
			for (int i = 0, j = start; j < start + count; ++j)
			{
				Instruction instr = instructions[j];
				// Instruction types not matched by any case produce no entry in the array.
				switch (instr.type)
				{
					case InstructionTypes.II_EXPRESSION:
						BeginObject();
						WriteKey("type", "expr");
						WriteExpression((PostFixExpression)instr.data);
						EndObject();
						break;
					case InstructionTypes.II_JUMP_FALSE:
						BeginObject();
						WriteKey("type", "jf");
						WriteKey("target", instr.jump.offset - i);
						EndObject();
						break;
					case InstructionTypes.II_JUMP_LOCAL:
						BeginObject();
						WriteKey("type", "jl");
						WriteKey("target", instr.jump.offset - i);
						EndObject();
						break;
					case InstructionTypes.II_KEYWORD:
						if (instr.keyword == KeywordTypes.KW_IMPORT)
						{
							// Skips both the import keyword and the instruction after it. Neither
							// is written.
							j++;
							i += 2;
							break; // skip
						}
						BeginObject();
						WriteKey("type", "kw");
						WriteKey("kw_type", instr.keyword.ToString());
						if (instr.keyword == KeywordTypes.KW_FUNCTION)
							WriteExpression(instr.data == null ? new PostFixExpression(new Symbol[0]) : (PostFixExpression)instr.data);
						EndObject();
						break;
					case InstructionTypes.II_METADATA:
						BeginObject();
						WriteKey("type", "md");
						EndObject();
						break;
				}
			}
			EndArray();
		}
		
		public void Process(Instruction[] instructions)
		{
			Process(instructions, 0, instructions.Length);
		}
		
		void WriteExpression(PostFixExpression expr)
		{
			BeginArray("symbols");
			foreach (Symbol symbol in expr.symbols)
			{
				BeginObject();
				WriteKey("type", symbol.type.ToString());
				switch (symbol.type)
				{
					case SymbolTypes.Function:
					case SymbolTypes.Operator:
					case SymbolTypes.CellArrayConstructor:
					case SymbolTypes.ArrayIndexer:
						// The ref key is left out when the symbol has no value, while argc is
						// always written.
						if (symbol.value != null)
							WriteKey("ref", symbol.value.ToString());
						WriteKey("argc", symbol.num_args);
						break;
					case SymbolTypes.Referencer:
						WriteKey("ref", symbol.value.ToString());
						break;
					case SymbolTypes.VariableDecl:
						VariableDeclaration vardecl = (VariableDeclaration)symbol.value;
						WriteKey("ref", vardecl.variableName);
						WriteKey("type_name", vardecl.typeString);
						break;
					case SymbolTypes.Scalar:
						WriteKey("value", Convert.ToDouble(symbol.value));
						break;
					case SymbolTypes.String:
						WriteKey("value", EscapeJson(Convert.ToString(symbol.value)));
						break;
					case SymbolTypes.TypeName:
						WriteKey("type_name", Convert.ToString(symbol.value));
						break;
					case SymbolTypes.ComplexScalar:
						Complex c = (Complex)symbol.value;
						// Complex constants become a nested value object holding the real and
						// imaginary parts.
						BeginObject("value");
						WriteKey("r", c.re);
						WriteKey("i", c.im);
						EndObject();
						break;
					case SymbolTypes.MemberReference:
						WriteKey("value", symbol.value.ToString());
						break;
					default:
						// Any other symbol type stops serialization with an exception, after part
						// of the output has already been written.
						throw new NotImplementedException();
				}
				EndObject();
			}
			EndArray();
		}

		void WriteArguments(string name, ArgumentDecl[] args)
		{
			BeginArray(name);
			foreach (ArgumentDecl decl in args)
			{
				BeginObject();
				WriteKey("name", decl.name);
				WriteKey("type", decl.type.ToString());
				EndObject();
			}
			EndArray();
		}
	}
}
