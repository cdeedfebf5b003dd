/*
 * Wraps a .NET delegate as a callable script value, together with an optional closure object and a
 * function descriptor that carries its type info. Calls go through a QLambdaDelegate adapter that
 * takes a QValue array. If the delegate already is one, it is used directly. Otherwise, unless an
 * adapter is passed in, one is built on the first Invoke or conversion and cached. Reference
 * counting releases the closure when the count reaches zero.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;

using Quasar.Interpreter;

namespace Quasar.Computations
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class QLambdaExpression : MarshalByRefObject, IRefCountable
    {
        /// <summary>
        /// The wrapped delegate, returned unchanged by the Delegate conversion and shared by
        /// copies.
        /// </summary>
        private readonly Delegate function;
        private QLambdaDelegate adapter;
        /// <summary>
        /// True when the delegate was not a QLambdaDelegate, meaning an adapter still has to be
        /// built from it on first use; it stays false in the constructor that receives an explicit
        /// adapter.
        /// </summary>
        private readonly bool hasAdapter;

        /// <summary>
        /// Optional captured state; it is deep-copied by Copy and released once the lambda's own
        /// count reaches zero.
        /// </summary>
        public QTypedObject closure;
        public readonly FunctionDescriptor functionDescriptor;

        public QLambdaExpression(Delegate function)
            : this(function, (QTypedObject)null)
        { }

        /// <summary>
        /// Chains to the closure-less constructor, which builds a default descriptor, then replaces
        /// that descriptor with the given one.
        /// </summary>
        public QLambdaExpression(Delegate function, FunctionDescriptor functionDescriptor)
            : this(function)
        {
            this.functionDescriptor = functionDescriptor;
        }

        public QLambdaExpression(Delegate function, QTypedObject closure)
        {
            // When the delegate is a QLambdaDelegate, its parameter count sizes the input types.
            // Otherwise numArgs stays -1 and Max clamps it to zero, so a two-parameter Func that
            // is not a QLambdaDelegate gets an empty input list.
            int numArgs = -1;
            this.function = function;
            this.closure = closure;

            adapter = function as QLambdaDelegate;
            if (adapter == null)
            {
                hasAdapter = true;
            }
            else
            {
                numArgs = function.Method.GetParameters().Length;
            }

            var fti = new Quasar.TypeSystem.FunctionTypeInfo()
            {
                inArgTypes = new Quasar.TypeSystem.QTypeInfo[System.Math.Max(0, numArgs)],
                outArgTypes = new Quasar.TypeSystem.QTypeInfo[1]
            };

            // Every type slot, including the single output, starts as Unspecified.
            for (int i = 0; i < fti.inArgTypes.Length; ++i) fti.inArgTypes[i] = Quasar.TypeSystem.QTypeInfo.Unspecified;
            fti.outArgTypes[0] = Quasar.TypeSystem.QTypeInfo.Unspecified;

            this.functionDescriptor = new FunctionDescriptor()
            {
                typeInfo = fti,
            };
        }

        public QLambdaExpression(FunctionDescriptor functionDescriptor, Delegate function, QTypedObject closure)
        {
            this.function = function;
            this.closure = closure;
            this.functionDescriptor = functionDescriptor;

            adapter = function as QLambdaDelegate;
            if (adapter == null)
            {
                hasAdapter = true;
            }
        }

        public QLambdaExpression(FunctionDescriptor functionDescriptor, Delegate function, QLambdaDelegate adapter, QTypedObject closure)
        {
            this.function = function;
            this.closure = closure;
            this.functionDescriptor = functionDescriptor;
            this.adapter = adapter;
        }

        public void Invoke(params QValue[] args)
        {
            // On the first call on a wrapped plain delegate, the cast runs the implicit
            // QLambdaDelegate operator below, which builds and caches the adapter, so later calls
            // skip this branch.
            if (adapter == null && hasAdapter)
            {
                // Call the auto-adapter function (this happens once out of many calls)
                this.adapter = (QLambdaDelegate)this;
            }

            this.adapter(args);
        }

        public TypeSystem.FunctionTypeInfo TypeInfo
        {
            get
            {
                return this.functionDescriptor.typeInfo;
            }
        }

        private int ref_count = 1;

        public void Addref()
        {
            ref_count++;
        }

        public void Release()
        {
            // The closure is released only on the transition to zero, and only if it is itself
            // reference counted.
            if (--ref_count == 0)
            {
                if (closure is IRefCountable)
                    ((IRefCountable)closure).Release();
            }
        }

        public override string ToString()
        {
            return this.functionDescriptor.ToString();
        }

        public static implicit operator QValue(QLambdaExpression expr)
        {
            return new QValue(QValue.Types.QVT_LAMBDAEXPRESSION, expr);
        }

        public static implicit operator Delegate(QLambdaExpression expr)
        {
            if (expr == null)
                return null;

            return expr.function;
        }

        public static implicit operator QLambdaDelegate(QLambdaExpression expr)
        {
            if (expr == null) return null;

            if (expr.adapter == null && expr.hasAdapter)
            {
                // Variadic handling is requested only when a descriptor exists and has the
                // VariadicArguments flag; the built adapter is stored on the expression so this
                // runs once per instance.
                bool variadicArgumentHandling = expr.functionDescriptor != null && expr.functionDescriptor.flags.HasFlag(FunctionFlags.VariadicArguments);
                expr.adapter = Math.GenericTypes.BuildAdapter(expr.function, variadicArgumentHandling);
            }

            return expr.adapter;
        }

        /// <summary>
        /// Copy operator for the quasar type system
        /// </summary>
        /// <returns>a deep copy of the current object</returns>
        public QLambdaExpression Copy()
        {
            // The copy shares the delegate and descriptor, deep-copies the closure, and re-detects
            // whether an adapter must be built, so a cached adapter is not carried over.
            return new QLambdaExpression(
                functionDescriptor,
                function,
                closure == null ? null : closure.Copy()
                );
        }

        /// <summary>
        /// Reports whether the adapter is built lazily from a plain delegate, not whether one
        /// exists yet.
        /// </summary>
        public bool HasAdapter
        {
            get
            {
                return hasAdapter;
            }
        }
    }
}
