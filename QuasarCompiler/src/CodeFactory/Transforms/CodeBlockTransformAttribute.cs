using System;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    /// <summary>
    /// Names a code block transform pass. CodeBlock.ApplyTransform reads it by reflection: the
    /// name appears in the transform log and the short code identifies the pass.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class CodeBlockTransformAttribute : Attribute
    {
        /// <summary>
        /// Descriptive name of the pass, e.g. "Common subexpression elimination".
        /// </summary>
        public readonly string name;

        /// <summary>
        /// Short code of the pass, e.g. "CSE".
        /// </summary>
        public readonly string id;

        public CodeBlockTransformAttribute(string name, string id)
        {
            this.name = name;
            this.id = id;
        }
    }
}
