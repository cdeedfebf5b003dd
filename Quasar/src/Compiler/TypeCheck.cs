/*
 * Serializable holder for a type name string, which ToString returns unchanged; a
 * default-constructed value holds null.
 */
using System;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler {
    [Serializable]
    public struct TypeCheck
    {
        public string typeString;

        public TypeCheck(string typeString)
        {
            this.typeString = typeString;
        }

        public override string ToString() {
            return typeString;
        }
    }
}
