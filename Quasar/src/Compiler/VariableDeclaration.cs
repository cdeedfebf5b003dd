/*
 * Serializable pair of a variable name and its type name. ToString joins them with a colon, so a
 * variable count of type int prints count:int.
 */
using System;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler {
    [Serializable]
    public struct VariableDeclaration
    {
        public string variableName;
        public string typeString;

        public VariableDeclaration(string variableName, string typeString) {
            this.variableName = variableName;
            this.typeString = typeString;
        }

        public override string ToString() {
            return string.Format("{0}:{1}", variableName, typeString);
        }
    }
}
