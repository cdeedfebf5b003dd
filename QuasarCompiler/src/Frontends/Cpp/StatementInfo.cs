/*
 * Record types for parsed statements. StatementInfo holds the kind, zero-based line, character
 * offset, length and raw text. Subclasses add what the parser extracts for struct or union
 * definitions, struct fields, enum definitions and members, function definitions with their
 * arguments, and extern "C" blocks. Fields and enum members keep a reference to their owning
 * definition, which lists them in declaration order, and lookups by name return the first match.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Quasar.Compiler.Frontends.Cpp
{
	
	public class StatementInfo
	{
		public int					linenumber;
		/// <summary>
		/// Character offset from the start of the parsed stream, as the parser counts it.
		/// </summary>
		public int					cursor_offset;
		public int					length;
		public string				text;
		public StatementTypes		type;

		public StatementInfo (StatementTypes type, int linenumber, int offset, int length, string text)
		{
			this.type				= type;
			this.linenumber			= linenumber;
			this.cursor_offset		= offset;
			this.length				= length;
			this.text				= text;
		}


		public override string ToString ()
		{
			// The "F" format writes the StatementTypes name, giving text such as 'Comment: // x'.
			return type.ToString("F") + ": " + text;
		}
	}

	public class StructDefinitionInfo : StatementInfo
	{
		public string					name;
		public string					structClass;
		public List<StructFieldInfo> 	fields;
		public int						sizeBytes;
		/// <summary>
		/// Starts at 1 and is not changed within these classes.
		/// </summary>
		public int						alignment			= 1;
		/// <summary>
		/// The parser sets Union here for definitions introduced with 'union'.
		/// </summary>
		public StructModifiers			modifiers;

		public StructDefinitionInfo (int linenumber, int offset, int length, string text, string structName, string structClass)
			: base (StatementTypes.StructDefinition, linenumber, offset, length, text)
		{
			name					= structName;
			this.structClass		= structClass;
			fields = new List<StructFieldInfo> ();
		}

		/// <summary>
		/// Compares only the field lists, element by element in order, using
		/// StructFieldInfo.Equals. Name, structClass, sizes and modifiers are ignored, so two
		/// differently named structs with the same fields are equal.
		/// </summary>
		public override bool Equals (object obj)
		{
			if (!(obj is StructDefinitionInfo))
				return false;
			
			var i = (StructDefinitionInfo)obj;
			
			if (i.fields.Count != fields.Count)
				return false;
				
			for (int j = 0; j < fields.Count; j++) {
				if (!i.fields [j].Equals (fields [j]))
					return false;
			}
			
			return true;
		}

		public override int GetHashCode ()
		{
			return base.GetHashCode ();
		}

		/// <summary>
		/// Returns the first field with the given name, or null.
		/// </summary>
		public StructFieldInfo this [string name] {
			get {
				foreach (var f in fields) {
					if (f.fieldName == name)
						return f;
				}
				return null;
			}
		}

		/// <summary>
		/// Returns the index of the first field with that name; throws ApplicationException when
		/// there is none.
		/// </summary>
		public int IndexOfField (string p)
		{
			for (int i = 0; i < fields.Count; i++) {
				if (fields [i].fieldName == p)
					return i;
			}
			throw new ApplicationException (string.Format ("struct '{0}' does not have a field with name '{1}'!", name, p));
		}

		/// <summary>
		/// For 'struct X' or 'struct X*' the struct name and the single optional star are compared
		/// after matching, so 'struct X *' matches a field typed 'struct X*'. Any other type
		/// string, including 'struct X**', is compared exactly.
		/// </summary>
		public List<StructFieldInfo> ListFieldsOfType (string type)
		{
			var fieldsets		= new List<StructFieldInfo>();
			var structRe		= new System.Text.RegularExpressions.Regex("\\Gstruct\\s+(?<type>[\\d\\w_]+)\\s*(?<star>[\\*]?)\\Z");
			var m	= structRe.Match(type);
			if (m.Success)
			{
				var structType		= m.Groups["type"].Value;
				var starType		= m.Groups["star"].Value;
				foreach (var field in fields) {
					m				= structRe.Match(field.fieldType);
					if (m.Success)
					{
						var structType2		= m.Groups["type"].Value;
						var starType2		= m.Groups["star"].Value;
						if (structType == structType2 && starType == starType2)
						{
							fieldsets.Add(field);
						}					
					}
				}
			}
			else {
				foreach (var field in fields) {
					if (field.fieldType == type) {
						fieldsets.Add (field);
					}
				}
			}
			return fieldsets;
		}
	}
	
	public class StructFieldInfo : StatementInfo
	{
		public string						fieldType;
		public string						fieldName;
		public int							elemCount;
		public int							offsetBytes;
		public int							sizeBytes;
		public Modifiers					modifiers;

		public StructDefinitionInfo			structure;
		public SortedList<string, string> 	attributes;

		/// <summary>
		/// The parameter named field is the owning struct; modifiers stay Public until the parser's
		/// second pass.
		/// </summary>
		public StructFieldInfo (int linenumber, int offset, int length, string text, string fieldType, string fieldName, StructDefinitionInfo field)
			: base (StatementTypes.StructField, linenumber, offset, length, text)
		{
			this.fieldType					= fieldType;
			this.fieldName					= fieldName;
			structure						= field;
			modifiers						= Modifiers.Public;
		}


		/// <summary>
		/// Equal when type, name and element count match; offsets, sizes, modifiers and attributes
		/// are ignored.
		/// </summary>
		public override bool Equals (object obj)
		{
			if (!(obj is StructFieldInfo))
				return false;
			var i = (StructFieldInfo)obj;
			return
				i.fieldType == fieldType &&
				i.fieldName == fieldName &&
				i.elemCount == elemCount;
		}

		public override int GetHashCode ()
		{
			return base.GetHashCode ();
		}

		/// <summary>
		/// Null when no attributes were added or the name is absent.
		/// </summary>
		public string GetAttribute (string attributeName)
		{
			string value			= null;
			if (attributes != null) {
				attributes.TryGetValue (attributeName, out value);
			}
			return value;
		}

		/// <summary>
		/// Creates the sorted list on first use; SortedList.Add throws when the name is already
		/// present.
		/// </summary>
		public void AddAttribute (string name, string value)
		{
			if (attributes == null)
				attributes			= new SortedList<string, string> ();
			attributes.Add (name, value);
		}

	}


	public class EnumDefinitionInfo : StatementInfo
	{
		public string					name;
		public List<EnumMemberInfo>		members;
		public int						sizeBytes;

		public EnumDefinitionInfo (int linenumber, int offset, int length, string text, string enumName)
			: base (StatementTypes.EnumDefinition, linenumber, offset, length, text)
		{
			name = enumName;
			members = new List<EnumMemberInfo> ();
		}

		/// <summary>
		/// Returns the name of the first member with that value, or the number as text, so 7 gives
		/// '7' when no member equals 7.
		/// </summary>
		public string GetValueString (int value)
		{
			foreach (var m in members) {
				if (m.value == value)
					return m.memberName;
			}
			return value.ToString ();
		}

	}

	public class EnumMemberInfo : StatementInfo
	{
		public string					memberName;
		public int						value;
		public EnumDefinitionInfo		enumeration;

		public EnumMemberInfo (int linenumber, int offset, int length, string text, string memberName, EnumDefinitionInfo enumeration)
			: base (StatementTypes.EnumMember, linenumber, offset, length, text)
		{
			this.memberName = memberName;
			this.enumeration = enumeration;
		}
	}

	public class ArgumentInfo
	{
		public string		argName;
		public string		argType;
		/// <summary>
		/// 1 for a scalar; the parser sets other values only when [n] holds an integer literal.
		/// </summary>
		public int			elemCount;
		public string		description;
		public ArgumentModifiers modifiers;

		public ArgumentInfo (string argName, string argType, int elemCount)
		{
			this.argName	= argName;
			this.argType	= argType;
			this.elemCount	= elemCount;
		}



	}

	public class FunctionDefinitionInfo : StatementInfo
	{
		public string				name;
		public string				returnType;
		public FunctionModifiers	modifiers;
		public ArgumentInfo[]		arguments;
		public StructDefinitionInfo	stub;

		private FunctionDefinitionInfo () : base (StatementTypes.FunctionDefinition, 0, 0, 0, null)
		{
		}

		/// <summary>
		/// When text is null or empty, a declaration is built from the parts and length is set to
		/// match. Return type int, name f and arguments (int a) and (float v, elemCount 3) give
		/// 'int f(int a, float v[3])'.
		/// </summary>
		public FunctionDefinitionInfo (int linenumber, int offset, int length, string text, string functionName, string returnType, FunctionModifiers modifiers, ArgumentInfo[] arguments)
			: base (StatementTypes.FunctionDefinition, linenumber, offset, length, text)
		{
			name						= functionName;
			this.returnType				= returnType;
			this.arguments				= arguments;
			this.modifiers				= modifiers;

			if (string.IsNullOrEmpty (text)) {
				StringBuilder sb		= new StringBuilder ();
				sb.AppendFormat("{0} {1}(", returnType, name);

				for (int i = 0; i < arguments.Length; i++) {
					var arg				= arguments [i];
					if (i > 0) {
						sb.Append(", ");
					}
					if (arg.elemCount <= 1) {
						sb.AppendFormat("{0} {1}", arg.argType, arg.argName);
					} else {
						sb.AppendFormat("{0} {1}[{2}]", arg.argType, arg.argName, arg.elemCount);
					}
				}

				sb.Append(")");
				this.text = sb.ToString();
				this.length = sb.Length;
			}
		}

		/// <summary>
		/// Returns the first argument with that name, or null.
		/// </summary>
		public ArgumentInfo GetArgument (string name)
		{
			foreach (var arg in arguments) {
				if (arg.argName == name)
					return arg;
			}
			return null;
		}
	}


	/// <summary>
	/// Marks an extern "C" block; inside its braces ParseStatement still recognizes top-level
	/// declarations.
	/// </summary>
	public class Extern_C : StatementInfo
	{
		public Extern_C (int linenumber, int offset, int length, string text)
			: base (StatementTypes.Extern_C, linenumber, offset, length, text)
		{
		}
	}



}
