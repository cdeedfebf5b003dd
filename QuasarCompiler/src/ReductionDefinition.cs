/*
 * Holds one reduction declaration: search and replacement trees, an optional where clause,
 * attribute parameters, source location and an optional MetaFunction optimizer. Its pattern
 * variables come from the search tree, and it can render itself as a readable rule or as a
 * location-based name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Utils;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
	/// <summary>
	/// Instance of a reduction declaration (represented as compiler metafunction)
	/// </summary>
    public class ReductionDefinition
    {
		public ExpressionTreeNode searchExpression, replacementExpression, whereClause;
		public CodeAttributeParameters parameters;
		public string declaringModule, moduleFileName;
		public MetaFunction optimizer;
        public int numFixedMatrixDims;
		public LineNumberRange lineNumber;

        public OrderedDictionary<string, QTypeInfo> variables
        {
            get { return searchExpression.variables; }
        }
		
		public override string ToString ()
		{
			var s = new System.Text.StringBuilder ();
			// Produces text like "(x:T) -> search = replacement where cond", using the optimizer's
			// method name when there is no replacement tree.
			s.Append ("(" + String.Join (",", variables.Select (v => v.Key + ":" + v.Value.ToString ())) + ") -> ");
			s.Append (searchExpression.ToString ());
			s.Append (" = ");
			s.Append (replacementExpression == null ? optimizer.Method.Name : replacementExpression.ToString ());
			if (whereClause != null)
				s.Append (" where " + whereClause.ToString ());
			return s.ToString ();
		}
		
		public string GetName ()
		{
			// Prefers the name parameter, then a valid line number, else the empty string; format
			// slot {2} takes the name, so the text reads name, then module, then line.
			if (parameters != null && parameters.Has("name"))
				return String.Format ("reduction `{2}` at {0} line {1}", declaringModule, lineNumber, ((ExpressionTreeNode)parameters ["name"]).GetVariableName());
			else if (lineNumber.IsValid)
				return String.Format ("reduction at {0} line {1}", declaringModule, lineNumber);
			return String.Empty;
		}
		
    }
}
