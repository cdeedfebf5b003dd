/*
 * Describes compiler tuning switches and stores them in a code block as "tuning_param" code
 * attributes. A TuningParam holds a switch's component name, optional id, allowed range, default
 * and type, and its generated name is the lookup key. ReadParameter finds an existing attribute by
 * that key and returns its "default" entry as the current value. DefineParameter adds the
 * attribute when none exists, or checks an existing value against the type and range and throws if
 * it does not fit. GetBoolean turns a looked-up value into a bool and falls back to false.
 */
using System;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;

namespace Quasar.Compiler.FunctionTransforms
{
    [FunctionTransformAttribute("Parameter tuning transform")]
    [System.ComponentModel.Description("Handles compiler parameter tuning.")]
    public class ParameterTuning : FunctionTransformBase
    {
        #region Declared classes and enums
        public enum Types { Boolean, Integer }

        [System.Diagnostics.DebuggerDisplay("{name} range={range} defaultValue={defaultValue} value={value}")]
        public class TuningParam
        {
            public string componentName;
            public string id;
            public ExpressionTreeNode range;
            public ExpressionTreeNode defaultValue;
            public Types paramType;
            /// <summary>
            /// Set by DefineParameter to whatever ReadParameter returned; it stays null until
            /// DefineParameter runs.
            /// </summary>
            public ExpressionTreeNode value;
            public string description;

            public TuningParam(string componentName, string id, 
                ExpressionTreeNode valueRange,
                ExpressionTreeNode defaultValue, Types paramType,
                LineNumberRange lineNumber, string description)
            {
                this.componentName = componentName;
                this.id = id;
                this.range = valueRange;
                this.defaultValue = defaultValue;
                this.paramType = paramType;
                // The source line is built into the stored description, so "Enable X" becomes
                // "Line <range> - Enable X", using LineNumberRange's own text form.
                this.description = String.Format("Line {0} - {1}", lineNumber, description);
            }

            public string name
            {
                get
                {
                    // This is the key ReadParameter matches on: componentName "autovectorize" with
                    // a null id gives "$param_autovectorize", and with id "n" it gives
                    // "$param_autovectorize_n".
                    return id != null ?
                        String.Format("$param_{0}_{1}", componentName, id) :
                        String.Format("$param_{0}", componentName);
                }
            }
        }
        #endregion

        private const string TUNING_PARAM = "tuning_param";

        public ParameterTuning()
        { }

        /// <summary>
        /// Builds the postfix sequence false, true and then a two-element vector, so the range is
        /// the vector {false, true}; each read builds a new tree.
        /// </summary>
        public static ExpressionTreeNode BooleanRange { get { return
            new PostFixExpressionBuilder()
                .variableRef("false", Quasar.TypeSystem.QTypeInfo.Scalar)
                .variableRef("true", Quasar.TypeSystem.QTypeInfo.Scalar)
                .vectorCtor(2, TypeUtils.VectorType(2, true)); } }

         public static bool ReadParameter(CodeBlock cb, TuningParam tuningParam, out ExpressionTreeNode value)
         {
             // Only the first tuning_param attribute whose "name" entry equals the key is used,
             // and later duplicates are ignored.
             var param = cb.EnumCodeAttributes().Where(c => c.name == TUNING_PARAM && c.@params["name"] == tuningParam.name).FirstOrDefault();
             if (param == null) { value = null; return false; }
             else
             {
                 // Callers treat the stored "default" entry as the parameter's current value.
                 value = (ExpressionTreeNode)param.@params["default"];
                 return true;
             }
         }

         public static bool DefineParameter(CodeBlock cb, InstructionNode insertionPoint, TuningParam param)
         {
             ExpressionTreeNode value;
             // On a miss ReadParameter leaves value null, so a newly added attribute ends with
             // param.value set to null below.
             if (!ReadParameter(cb, param, out value))
             {
                 var paramAttr = new CodeAttribute(TUNING_PARAM,
                     new CodeAttributeParameters()
                     {
                         { "name", ExpressionTreeNodeUtils.MakeConstant(param.name) },
                         { "range", param.range },
                         { "default", param.defaultValue },
                         { "desc", param.description }
                     });

                 // Steps past function nodes so the attribute lands before the first non-function
                 // instruction; the line number still comes from the original insertion point.
                 var insertionPointFunctionStart = insertionPoint;
                 while (insertionPointFunctionStart.IsFunction())
                     insertionPointFunctionStart = ((Function)insertionPointFunctionStart).Next;

                 cb.PrependCodeAttribute(ref insertionPointFunctionStart, insertionPoint.LineNumber, paramAttr);
             }
             else if (!ValidateParameterValue(value, param.paramType, param.range))
             {
                 throw new GenericCompilerException("Invalid type for parameter default value: `{0}`, expected: element of {1}",
                     param.name, param.range);
             }
             // Reached after adding a new attribute or after a successful check, and both paths
             // return true, so failure shows only as the exception.
             param.value = value;
             return true;
         }

         static bool ValidateParameterValue(ExpressionTreeNode value, Types paramType, ExpressionTreeNode valueRange)
         {
             bool isValid = true;
             // A null value fails for every type.
             if (value == null)
                 return false;
             switch (paramType)
             {
                 case Types.Boolean:
                     string varName;
                     // Booleans are accepted only as variable references named true or false, the
                     // same shape BooleanRange uses, and the range is not consulted.
                     isValid = value.IsVariableRef(out varName) && (varName == "true" || varName == "false");
                     break;
                 case Types.Integer:
                     int intValue;
                     isValid = value.IsConstantInt(out intValue);
                     // A vector range works as an explicit set: the value must equal one of its
                     // elements, so range {1,2,4} accepts 2 and rejects 3.
                     isValid &= !valueRange.IsVectorExpr() || valueRange.children.Contains(value);

                     int rangeBegin, rangeEnd;
                     // A slice range is inclusive at both ends: begin 1 and end 8 accept 1 and 8
                     // but reject 9, and non-constant bounds reject the value. A range that is
                     // neither a vector nor a slice only requires an integer constant.
                     isValid &= !valueRange.symbol.IsOperator(OperatorTypes.OP_SLICE) || (
                         valueRange.children[0].IsConstantInt(out rangeBegin) &&
                         valueRange.children[1].IsConstantInt(out rangeEnd) && 
                         rangeBegin <= intValue && intValue <= rangeEnd);
                     break;
             }
             return isValid;
         }

         public static bool GetBoolean(ExpressionTreeNode value)
         {
             bool boolValue;
             // Null and non-constant-bool values read as false, so an absent switch counts as off.
             if (value == null || !value.IsConstantBool(out boolValue))
                 return false;
             return boolValue;
         }
    }
}
