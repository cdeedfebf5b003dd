/*
 * A compiler symbol is held as a type tag, a boxed payload and an argument count. The constructors
 * pick the tag from the payload's type. ToString renders each kind as text, with num_args after
 * markers such as @, # or ##. The operator predicates cast value to OperatorTypes, but only after
 * confirming the tag is Operator. Set and Clone copy all three fields.
 */
using Quasar.Computations.Math;
using System;
using System.Globalization;

namespace Quasar.Compiler.Expressions
{
    [Serializable]
    public class Symbol : ICloneable
    {
        /// <summary>
        /// Decides how value is read; the operator predicates test this tag before casting value.
        /// </summary>
        public SymbolTypes type;
        /// <summary>
        /// The boxed payload: a double, int, Complex or string from the typed constructors, and an
        /// OperatorTypes value when type is Operator.
        /// </summary>
        public object value;
        /// <summary>
        /// The argument or index count used by the call, indexer and member kinds in ToString; it
        /// stays 0 unless the three-argument constructor sets it.
        /// </summary>
        public int num_args;

        /// <summary>
        /// Leaves type at its enum default, value null and num_args 0.
        /// </summary>
        protected Symbol() // construct only from inherited classes
        {
        }

        public Symbol(double value)
        {
            type = SymbolTypes.Scalar;
            this.value = value;
        }

        /// <summary>
        /// The int stays boxed as an int rather than being widened, so ToString prints new
        /// Symbol(3) as "3" but new Symbol(3.0) as "3.0".
        /// </summary>
        public Symbol(int value)
        {
            type = SymbolTypes.Scalar;
            this.value = value;
        }

        public Symbol(Complex value)
        {
            type = SymbolTypes.ComplexScalar;
            this.value = value;
        }

        public Symbol(string value)
        {
            type = SymbolTypes.String;
            this.value = value;
        }

        public Symbol(SymbolTypes type, object value)
        {
            this.type = type;
            this.value = value;
        }

        public Symbol(SymbolTypes type, object value, int num_args)
        {
            this.type = type;
            this.value = value;
            this.num_args = num_args;
        }

        

        public override string ToString()
        {
            switch(type)
            {
                case SymbolTypes.String:
                    // Wraps the text in double quotes, so abc prints as "abc".
                    return "\"" + value + "\"";
                case SymbolTypes.Scalar:
                    {
                        if (value is int)
                        {
                            return ((int)value).ToString();
                        }
                        // "R" gives a round-trip form and the invariant culture keeps '.' as the
                        // decimal mark in any locale, e.g. 0.1 -> "0.1".
                        string str = String.Format(CultureInfo.InvariantCulture, "{0:R}", value);
                        // Forces a double to read back as a double, e.g. 2 -> "2.0"; a value like
                        // 1E+20, NaN or Infinity is left as it is.
                        if (str.IndexOfAny(new char[] { '.', 'E', 'N', 'I' }) < 0)
                            str += ".0";
                        return str;
                    }
                case SymbolTypes.ComplexScalar:
                case SymbolTypes.Variable:
                case SymbolTypes.TypeName:
                case SymbolTypes.Operator:
                    return String.Format("{0}", value);
                case SymbolTypes.Function:
                    // A name followed by the argument count, e.g. value "sin" with num_args 1 ->
                    // "sin(@1)".
                    return String.Format("{0}(@{1})", value, num_args);
                case SymbolTypes.ArrayIndexer:
                    return String.Format("{0}[#{1}]", value, num_args);
                case SymbolTypes.Array2ndLevelIndexer:
                    // The second-level forms print only the count, because value is not part of
                    // them.
                    return String.Format("[##{0}]", num_args);
                case SymbolTypes.Function2ndLevelEval:
                    return String.Format("(@@{0})", num_args);
                case SymbolTypes.CellArrayConstructor:
                    // The doubled braces are escapes for literal braces, e.g. value "c" with
                    // num_args 2 -> "c{#2}".
                    return String.Format("{0}{{#{1}}}", value, num_args);
                case SymbolTypes.Referencer:
                    return String.Format("'{0}[#{1}]", value, num_args);
                case SymbolTypes.MemberReference:
                    return String.Format(".{0}[#{1}]", value, num_args);
                case SymbolTypes.MemberFunction:
                    return String.Format(".{0}(@{1})", value, num_args);
                case SymbolTypes.VariableAssignment:
                    return value.ToString();
                case SymbolTypes.VariableDecl:
                    return value.ToString();
                case SymbolTypes.TypeCheck:
                    return String.Format(": {0}", value);
            }

            // Reached for any tag that the switch does not handle.
            return "[unk]";
        }

        public bool IsOperator(OperatorTypes op)
        {
            // The && short-circuits, so the cast runs only on operator symbols.
            return (type == SymbolTypes.Operator) && ((OperatorTypes)value == op);
        }

        public bool IsAssociativeOperator()
        {
            if (type != SymbolTypes.Operator)
                return false;
            OperatorTypes op = (OperatorTypes)value;
            // OP_MULTIPLY counts as associative here but is not in the commutative list below.
            return op == OperatorTypes.OP_ADD ||
                op == OperatorTypes.OP_MULTIPLY ||
                op == OperatorTypes.OP_PW_MULTIPLY ||
                op == OperatorTypes.OP_LOG_AND ||
                op == OperatorTypes.OP_LOG_OR;
                
        }

        public bool IsCommutativeOperator()
        {
            if (type != SymbolTypes.Operator)
                return false;
            OperatorTypes op = (OperatorTypes)value;
            return op == OperatorTypes.OP_ADD ||
                op == OperatorTypes.OP_PW_MULTIPLY ||
                op == OperatorTypes.OP_LOG_AND ||
                op == OperatorTypes.OP_LOG_OR;

        }

        public bool IsAssignmentOperator()
        {
            if(type != SymbolTypes.Operator)
                return false;
            OperatorTypes op = (OperatorTypes)value;
            // Depends on the enum order: every operator declared from OP_ADD_ASSIGN through
            // OP_MAX_ASSIGN is a compound assignment.
            return (op == OperatorTypes.OP_ASSIGN) ||
                ((op >= OperatorTypes.OP_ADD_ASSIGN) && (op <= OperatorTypes.OP_MAX_ASSIGN) ||
                op == OperatorTypes.OP_COMPAREEXCHANGE ||
                op == OperatorTypes.OP_EXCHANGE);
        }

        public bool IsComparisonOperator()
        {
            if (type != SymbolTypes.Operator)
                return false;
            OperatorTypes op = (OperatorTypes)value;
            return (op == OperatorTypes.OP_EQUAL) ||
                (op == OperatorTypes.OP_NOTEQUAL) ||
                (op == OperatorTypes.OP_LESS) ||
                (op == OperatorTypes.OP_LESSOREQ) ||
                (op == OperatorTypes.OP_GREATER) ||
                (op == OperatorTypes.OP_GREATEROREQ);
        }

        public bool IsAtomicAssignmentOperator()
        {
            if (type != SymbolTypes.Operator)
                return false;
            OperatorTypes op = (OperatorTypes)value;
            // The same range and extra operators as IsAssignmentOperator, but without plain
            // OP_ASSIGN.
            return ((op >= OperatorTypes.OP_ADD_ASSIGN) && (op <= OperatorTypes.OP_MAX_ASSIGN) ||
                op == OperatorTypes.OP_COMPAREEXCHANGE ||
                op == OperatorTypes.OP_EXCHANGE);
        }

        /// <summary>
        /// Overwrites this instance in place, so every holder of a reference to it sees the new
        /// contents.
        /// </summary>
        public void Set(Symbol symbol)
        {
            type = symbol.type;
            value = symbol.value;
            num_args = symbol.num_args;
        }

        public object Clone()
        {
            // The new symbol shares the same value object instead of copying it.
            return new Symbol(type, value, num_args);
        }
    }
}
