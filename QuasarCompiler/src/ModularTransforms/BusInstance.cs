/*
 * BusInstance models a named, typed port on a schematic component. Output buses, marked by the
 * IsOutputBus flag, get a list for their outgoing wires when constructed. Input buses use the
 * single inputWire field. A bus may name another bus as its dependency: TraceBackWeakReference
 * follows such chains through the wires feeding them, and GenerateRef builds a variable reference
 * from the bus where the chain stops. Clone is a shallow memberwise copy, so the clone shares the
 * original's wire list and wire objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.CodeFactory.Transforms;

namespace Quasar.Compiler.ModularTransforms
{
    public class BusInstance : ICloneable
    {
        public Component component=null;
        public int index;
        public string name;
        private BusInstance dependency;
        public QTypeInfo dataType;
        public Flags flags;
        public int counter = 0;

        /// <summary>
        /// With addConnections, finds the first input wire of the owning component that ends at
        /// this bus and appends its source as "&lt;-component.bus", or "&lt;-????" when no wire
        /// ends here; this path needs component to be non-null.
        /// </summary>
        public string ToString(bool addConnections)
        {
            if (addConnections)
            {
                var conn = component.inputWires.FirstOrDefault(w => object.ReferenceEquals(w.end, this));
                if (conn != null)
                {
                    return string.Format("{0}<-{1}.{2}", ToString(), conn.start.component.name, conn.start.name);
                }
                else
                {
                    return ToString()+"<-????";
                }
            }
            else
                return ToString();
        }

        public Wire inputWire = null;
        public List<Wire> outputWires=null;

        /// <summary>
        /// outputWires is allocated only when the flags mark an output bus, so on input buses it
        /// stays null.
        /// </summary>
        public BusInstance(Component component, int index, string name, QTypeInfo dataType, Flags flags = Flags.None)
        {
            this.component = component;
            this.index = index;
            this.name = name;
            this.dataType = dataType;
            this.flags = flags;
            if (IsOutputBus)
                outputWires = new List<Wire>();
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", name, dataType.ToString());
        }

        /// <summary>
        /// From each bus, takes its dependency, looks up the wire entering that dependency on its
        /// component and jumps to the wire's start bus. The walk stops at a bus with no dependency,
        /// or when the dependency has no input wire. Example: A depends on B, and B is fed by a
        /// wire from C, which has no dependency; the result is C.
        /// </summary>
        public BusInstance TraceBackWeakReference()
        {
            var p = this;
            while (p.dependency != null)
            {
                var conn = p.dependency.component.GetInputBusWire(p.dependency);
                if (conn == null)
                    break;
                p = conn.start;
            }
            return p;
        }

        /// <summary>
        /// The recursive call ends after one level, because the traced bus traces back to itself.
        /// The reference therefore uses the name and type of the bus at the end of the chain.
        /// </summary>
        public ExpressionTreeNode GenerateRef()
        {
            var r = TraceBackWeakReference();
            if (!object.ReferenceEquals(r, this))
                return r.GenerateRef();
            return ExpressionTreeNodeUtils.MakeVariableRef(name, dataType);
        }

        /// <summary>
        /// Bit values so that several flags can be combined on one bus.
        /// </summary>
        [Flags]
        public enum Flags : int
        {
            None = 0,
            WeakDependency = 1,

            IsOutputBus = 2,
            IsKernelOutputArg = 4,
            IsExprReturnValue = 8,
            IsClosureVar = 16,
        }

        protected BusInstance()
        {

        }

        public bool IsOutputBus
        {
            get { return (flags & Flags.IsOutputBus) > 0; }
        }

        /// <summary>
        /// Any bus without the IsOutputBus bit counts as an input, so IsInputBus and IsOutputBus
        /// are exact complements.
        /// </summary>
        public bool IsInputBus
        {
            get { return (flags & Flags.IsOutputBus) == 0; }
        }

        public BusInstance Dependency
        {
            get { return dependency; }
            set { dependency = value; }
        }


        /// <summary>
        /// Unlike GenerateRef, this follows no dependency chain; it asks the owning component for a
        /// reference by bus index.
        /// </summary>
        public ExpressionTreeNode GetVariableReference()
        {
            return component.GenerateVariableReference(index);
        }

        #region ICloneable Members

        public object Clone()
        {
            return MemberwiseClone();
        }

        #endregion
    }
}
