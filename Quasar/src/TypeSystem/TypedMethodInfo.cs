using System;
using System.Linq;
using System.Reflection;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Describes a method of a typed object or a function imported from a module: its signature,
    /// its flags and the .NET method it is bound to.
    /// </summary>
    [Serializable]
    public class TypedMethodInfo
    {
        public string name;
        public TypedMethodFlags flags;
        public ArgumentDecl[] inArgs = new ArgumentDecl[0];
        public QTypeInfo retType = QTypeInfo.Unspecified;
        public TypeParameter[] typeParameters = new TypeParameter[0];
        [NonSerialized]
        public MethodInfo boundMethod;
        /// <summary>
        /// Call adapter, built on first use.
        /// </summary>
        [NonSerialized]
        public Lazy<MethodCallDelegate> adapter;

        /// <summary>
        /// Calls the method on a given object; null while the method has no adapter.
        /// </summary>
        public MethodCallDelegate call
        {
            get { return adapter == null ? null : adapter.Value; }
        }

        [NonSerialized]
        FunctionDescriptor functionDescriptor;

        /// <summary>
        /// The method described as a host function (made on first use, then kept).
        /// </summary>
        public FunctionDescriptor FunctionDescriptor
        {
            get
            {
                if (functionDescriptor == null)
                {
                    var fd = new FunctionDescriptor
                    {
                        name = name,
                        declaring_module = boundMethod == null ? null : boundMethod.DeclaringType.Assembly.GetName().Name,
                        functionType = FunctionTypes.HostFunction,
                        flags = (flags & TypedMethodFlags.VariadicArguments) != 0 ? FunctionFlags.VariadicArguments : 0,
                        inArgs = inArgs,
                        outArgs = new[] { new ArgumentDecl("out", retType ?? QTypeInfo.Unspecified) },
                        typeArgs = typeParameters,
                    };
                    fd.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(fd, true);
                    functionDescriptor = fd;
                }
                return functionDescriptor;
            }
        }

        /// <summary>
        /// The function type of the method (the type of its host function descriptor).
        /// </summary>
        public QTypeInfo TypeInfo
        {
            get { return FunctionDescriptor.typeInfo; }
        }

        /// <summary>
        /// Wraps the bound .NET method as a Quasar function value. For an instance method, target
        /// is the object it is called on.
        /// </summary>
        public QLambdaExpression BuildLambdaExpression(object target = null)
        {
            if (boundMethod == null)
                throw new InvalidOperationException(string.Format("Method '{0}' is not bound to a .NET method!", name));
            var adapter = GenericTypes.BuildMethodAdapter<QLambdaDelegate>(boundMethod.DeclaringType, target, boundMethod, flags);
            return new QLambdaExpression(FunctionDescriptor, adapter, adapter, null);
        }

        public override string ToString()
        {
            return string.Format("{0}({1})->{2}", name, string.Join(",", inArgs.Select(a => a.type == null ? "??" : a.type.ToString())), retType);
        }
    }
}
