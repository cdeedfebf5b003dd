/*
 * Shares memory buffers between operations in a schematic whose lifetimes do not overlap.
 * OptimizeReservations numbers the components in list order, and GetReservationPlan turns each
 * eligible matrix output into a Reservation spanning the sequence positions from its producer to
 * its last consumer. ReservationPlan.Optimize then greedily merges compatible, non-overlapping
 * reservations, using ReservationPattern bitmasks over those positions. Only when merging raises
 * the plan's efficiency are the schematics rewired so that the variables grouped into one merged
 * reservation are all replaced by the first one, and components left without wires are removed.
 * The ElementReservationID arrays hold reservation ids shared by every step: 0 means not
 * shareable, negatives are temporary keys, and positives are a reservation index plus one.
 */
namespace Quasar.Compiler.ModularTransforms
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.Expressions;
    using Quasar.TypeSystem;
    using Quasar.Utils;

    /// <summary>
    /// Merges matrix references.
    /// </summary>
    [ModularTransform("Optimize memory resources")]
    [System.ComponentModel.Description("Reduces the total number of memory resources by sharing resources with identical data type and dimensions across operations in time.")]
    public class OptimizeMemoryResources : ModularTransformBase
    {
        /// <summary>
        /// Flag bit that marks the ids of buffers produced by output arguments, so they can be told
        /// apart from 1-based reservation indices. Both masks use bit 30, so tests against either
        /// mask or both check the same bit.
        /// </summary>
        private const int MASK_INPUT = 1 << 30;
        private const int MASK_OUTPUT = 1 << 30;

        /// <summary>
        /// Runs the reservation optimisation once and reports whether the schematics were changed.
        /// </summary>
        public override bool Process(ModularTransformData mtd)
        {
            bool schematicsUpdated = false;

            schematicsUpdated |= OptimizeReservations(mtd);

            return schematicsUpdated;
        }

        /// <summary>
        /// Returns false and leaves the schematics untouched unless the optimised plan is strictly
        /// more efficient than the unoptimised one.
        /// </summary>
        private bool OptimizeReservations(ModularTransformData mtd)
        {
            Component[] components = new Component[mtd.schematics.components.Count];

            // sequenceIndex becomes each component's position in time; the plan uses it both as an
            // index into res_ids and as a reservation start or end.
            mtd.schematics.components.ForEach((n, index) =>
            {
                n.sequenceIndex = index;
                components[index] = n;
            });

            var p = GetReservationPlan(mtd.schematics, components);

            var prevEfficiency = p.GetEfficiency();
            p.Optimize();
            var curEfficiency = p.GetEfficiency();

            // A plan that is equally efficient merged nothing useful, so no rewiring is attempted.
            if (curEfficiency <= prevEfficiency) return false;

            bool schematicsUpdated = false;

            // nodeToBus tracks the most recent bus that holds each typeless variable node, and
            // nodeToInputBus keeps the first bus seen for it; outputIndexToLOT groups distinct
            // nodes by their final reservation id, in first-seen order.
            Dictionary<ExpressionTreeNode, BusInstance> nodeToBus = new Dictionary<ExpressionTreeNode, BusInstance>(new TypelessExpressionTreeNodeEqualityComparer());
            Dictionary<ExpressionTreeNode, BusInstance> nodeToInputBus = new Dictionary<ExpressionTreeNode, BusInstance>(new TypelessExpressionTreeNodeEqualityComparer());
            Dictionary<int, OrderedDictionary<ExpressionTreeNode, BufferTypeInfo>> outputIndexToLOT = new Dictionary<int, OrderedDictionary<ExpressionTreeNode, BufferTypeInfo>>();


            // p.res_ids has one entry per component in sequence order, so index i also selects
            // components[i].
            for (int i = 0; i < p.res_ids.Length; i++)
            {
                for (int j = 0; j < p.res_ids[i].outputs.Length; j++)
                {
                    var component = components[i];
                    var bus = component.outputBuses[j];
                    var reservationIndex = p.res_ids[i].outputs[j];
                    var refNode = bus.GetVariableReference().MakeTypeless();

                    if (!refNode.IsVariableRef())
                    { // Ignore literals and operation inlining optimziations
                        continue;
                    }

                    // Id 0 marks outputs that cannot share memory, such as non-matrix types,
                    // fixed-length types or non-variable references.
                    if (reservationIndex == 0) continue;

                    // Later buses overwrite this entry while the first bus stays in
                    // nodeToInputBus; the rewiring below starts from that first producer.
                    nodeToBus[refNode] = bus;
                    if (!nodeToInputBus.ContainsKey(refNode))
                    {
                        nodeToInputBus[refNode] = bus;
                    }

                    OrderedDictionary<ExpressionTreeNode, BufferTypeInfo> typeInfos;


                    // A node already present under this reservation id is not added twice, so each
                    // group holds distinct variables.
                    if (!outputIndexToLOT.TryGetValue(reservationIndex, out typeInfos))
                    {
                        outputIndexToLOT[reservationIndex] = new OrderedDictionary<ExpressionTreeNode, BufferTypeInfo>
                        {
                            { refNode, GetBufferTypeInfo(bus, mtd.schematics) }
                        };
                    }
                    else if (!typeInfos.ContainsKey(refNode))
                    {
                        typeInfos.Add(refNode, GetBufferTypeInfo(bus, mtd.schematics));
                    }
                }
            }

            int mergedCount = 0;

            // Groups with a single node need no rewiring; they are only listed in the summary log
            // below.
            foreach (var lotData in outputIndexToLOT)
            {
                var index = lotData.Key;
                var lot = lotData.Value;

                if (lot.Count() > 1)
                {
                    var info = string.Join(", ", lot.Select(node => string.Format("`{0}` (type: `{1}`)", node.Key, node.Value.ToString())));

                    mtd.log.Log("Merging memory resources: {0}", info);
                    mergedCount++;


                    // The first node added to the group becomes the variable that all other
                    // members are rewritten to use.
                    var target = lot.First().Key;

                    foreach (var entry in lot)
                    {
                        if (entry.Key != target)
                        {
                            var bus = nodeToInputBus[entry.Key];
                            var component = bus.component;

                            // A bus with a Dependency writes in place over one of its component's
                            // inputs, so that input is fed from the target's current bus instead,
                            // and the target then lives on in this bus.
                            if (bus.Dependency != null)
                            {
                                var w = component.GetInputBusWire(bus.Dependency);

                                mtd.schematics.Unconnect(w);
                                mtd.schematics.Connect(nodeToBus[target], bus.Dependency);

                                // Moving the target to the in-place bus lets later consumers and
                                // later in-place steps connect to the newest producer of the
                                // shared buffer.
                                nodeToBus[target] = bus;
                            }

                            // Consumer endpoints are collected before Unconnect, because
                            // disconnecting changes bus.outputWires.
                            var toConnect = bus.outputWires.Select(w => w.end).ToArray();
                            var dependencies = component.inputWires.Select(w => w.start).ToArray();

                            mtd.schematics.Unconnect(bus.outputWires);
                            if (bus.Dependency == null)
                            {
                                // Without an in-place dependency the component's inputs no longer
                                // feed anything kept, so they are detached as well.
                                mtd.schematics.Unconnect(component.inputWires);
                            }
                            foreach (var toCon in toConnect)
                            {
                                mtd.schematics.Connect(nodeToBus[target], toCon);

                            }
                            // A component left with no wires at all no longer contributes, so it
                            // is removed from the schematics.
                            if (component.inputWires.Count == 0 && component.outputWires.Count == 0)
                            {
                                mtd.schematics.components.Remove(component);
                            }
                            schematicsUpdated = true;
                        }
                    }
                }
            }

            mtd.log.Log("Merged {0} memory resource{1}", mergedCount, mergedCount != 1 ? "s" : string.Empty);

            mtd.log.Log("\nResulting memory resources: ");
            // Lists the first node of every reservation group, including groups of one, numbered
            // from 1.
            mtd.log.Log("{0}", string.Join("\n", outputIndexToLOT.Select(val => val.Value.First()).Select((val, index) => string.Format("{0}. `{1}` (type: `{2}`)", 1 + index, val.Key, val.Value.ToString()))));


            return schematicsUpdated;
        }

        /// <summary>
        /// Builds the reservation plan in three passes: it assigns a temporary key to each eligible
        /// output, turns keyed outputs that reach a consumer into reservations with start and end
        /// positions, and then marks in-place input/output pairs as merge hints.
        /// </summary>
        private ReservationPlan GetReservationPlan(Schematics schema, Component[] components)
        {
            ReservationPlan plan = new ReservationPlan();
            plan.components = components;
            plan.res_ids = new ElementReservationID[schema.components.Count];

            for (int i = 0; i < plan.res_ids.Length; i++)
            {
                // Each component gets one id slot per input bus and per output bus.
                plan.res_ids[i] = new ElementReservationID(components[i].inputBuses.Count, components[i].outputBuses.Count);

                foreach (var w in components[i].inputWires)
                {
                    // An input copies the id of the output that feeds it only when the producer
                    // comes earlier in sequence; feeds from later components leave the slot at 0.
                    if (plan.res_ids[w.start.component.sequenceIndex] != null)
                    {
                        plan.res_ids[i].inputs[w.end.index] = plan.res_ids[w.start.component.sequenceIndex].outputs[w.start.index];
                    }
                }

                for (int j = 0; j < components[i].outputBuses.Count; j++)
                {
                    // Outputs that are not matrices, have a fixed typeLength, or do not produce a
                    // variable reference are excluded from sharing with id 0.
                    if (!components[i].outputBuses[j].dataType.IsMatrixType() ||
                        components[i].outputBuses[j].dataType.typeLength != null ||
                        !components[i].GenerateVariableReference(j).IsVariableRef())
                    {
                        plan.res_ids[i].outputs[j] = 0;
                    }
                    else if (components[i].outputBuses[j].Dependency != null)
                    {
                        // An in-place output reuses the id of the input it overwrites, so both
                        // refer to the same buffer.
                        plan.res_ids[i].outputs[j] = plan.res_ids[i].inputs[components[i].outputBuses[j].Dependency.index];
                    }
                    else
                    {
                        // Packs the sequence index and output index into a negative key, e.g.
                        // sequence 3, output 1: (3 << 8) | 1 = 769, plus 1 is 770, and ~770 =
                        // -771. Output indices above 255 would collide with the next sequence
                        // slot.
                        plan.res_ids[i].outputs[j] = ~(1 + ((components[i].sequenceIndex << 8) | j));
                    }
                }
            }


            Dictionary<int, int> indexDictionary = new Dictionary<int, int>();
            Dictionary<int, Wire> indexToWire = new Dictionary<int, Wire>();


            // Registers each negative key that actually has a wire, with -1 meaning no reservation
            // yet, and remembers the wire whose consumer comes latest in sequence.
            foreach (var wire in schema.wires)
            {
                var rid = plan.res_ids[wire.start.component.sequenceIndex];
                int rv = rid.outputs[wire.start.index];

                // Only temporary negative keys are handled here; 0 and already assigned positive
                // ids are skipped.
                if ((plan.res_ids[wire.start.component.sequenceIndex].outputs[wire.start.index]) >= 0) continue;

                var index = rv;
                if (!indexDictionary.ContainsKey(index))
                {
                    indexDictionary[index] = -1;
                    indexToWire[index] = wire;
                }
                else if (indexToWire[index].end.component.sequenceIndex < wire.end.component.sequenceIndex)
                {
                    indexToWire[index] = wire;
                }
            }

            var end = plan.res_ids[schema.components.Count - 1];

            foreach (var untiedIndex in indexDictionary.Keys.ToArray())
            {
                // Reverses the packing, e.g. key -771: ~(-771) = 770, minus 1 is 769, so output
                // 769 & 0xFF = 1 and component 769 >> 8 = 3.
                var input = ~untiedIndex - 1;
                var i = input & 0xFF;
                var component = components[input >> 8];

                // Outputs produced by output-argument components get a masked id instead of a
                // reservation, so they take no part in merging.
                if (component is Components.OutputArgument)
                {
                    plan.res_ids[input >> 8].outputs[i] = 1 + (MASK_OUTPUT | i);
                    indexDictionary[untiedIndex] = MASK_OUTPUT | i;
                }
            }

            // Walks components in sequence order; the inputs of each component are resolved before
            // its outputs, so a reservation's end becomes one past its last consumer.
            for (int plan_index = 0; plan_index < plan.res_ids.Length; plan_index++)
            {
                end = plan.res_ids[plan_index];

                for (int i = 0; i < end.inputs.Length; i++)
                {
                    // A negative input still holds the producer's temporary key, which is now
                    // replaced by the assigned id plus one.
                    if (end.inputs[i] < 0)
                    {
                        int v = indexDictionary[end.inputs[i]];
                        end.inputs[i] = v + 1;

                        // Masked output-argument ids have no entry in reservations, so only real
                        // reservations get their end extended.
                        if ((v & MASK_OUTPUT) == 0)
                        {
                            plan.reservations[v].end = plan_index + 1;

                        }
                    }
                }

                for (int i = 0; i < end.outputs.Length; i++)
                {
                    if (end.outputs[i] < 0)
                    {
                        int v;
                        if (indexDictionary.TryGetValue(end.outputs[i], out v))
                        {
                            // The reservation is created when its producing output is reached,
                            // starting at that position with a length of one.
                            if (v == -1)
                            {
                                Wire w;
                                // Keys without a recorded wire have no consumer and get no
                                // reservation.
                                if (!indexToWire.TryGetValue(end.outputs[i], out w))
                                {
                                    continue;
                                }

                                v = plan.reservations.Count;
                                indexDictionary[end.outputs[i]] = v;
                                // The type is taken from the consumer end of the latest wire. A
                                // buffer feeding an output argument becomes Output, one coming
                                // from an input argument becomes Input, and all others are
                                // Default.
                                plan.reservations.Add(new Reservation()
                                {
                                    type = GetBufferTypeInfo(w.end, schema),
                                    name = w.start.component.GenerateVariableReference(w.start.index).GetVariableName(),
                                    start = plan_index,
                                    end = plan_index + 1,

                                    bufferType =
                                        w.end.component is Components.OutputArgument ? ReservationBufferType.Output :
                                        w.start.component is Components.InputArgument ? ReservationBufferType.Input :
                                        ReservationBufferType.Default
                                });

                                end.outputs[i] = v + 1;
                            }
                        }
                    }
                }
            }

            // For in-place outputs, an input reservation that ends exactly at this component is
            // shortened to end here, so it abuts the output's reservation. The output's id is
            // recorded as its merge hint.
            for (int plan_index = 0; plan_index < plan.res_ids.Length; plan_index++)
            {
                end = plan.res_ids[plan_index];

                for (int i = 0; i < end.outputs.Length; i++)
                {
                    if (end.outputs[i] >= 1)
                    {
                        if (components[plan_index].outputBuses[i].Dependency != null)
                        {
                            var depIndex = components[plan_index].outputBuses[i].Dependency.index;

                            int res = end.inputs[depIndex] - 1;
                            if ((res & MASK_OUTPUT) == 0 && plan.reservations[res].end == plan_index + 1)
                            {
                                plan.reservations[res].end = plan_index;
                                plan.reservations[res].mergeHint = end.outputs[i];
                            }
                        }
                    }
                }
            }

            return plan;
        }

        /// <summary>
        /// Matrix buses with no entry in arraySizes get an Unspecified type, which groups them
        /// apart from matrices whose dimensions are known. Non-matrix buses carry no dimensions.
        /// </summary>
        private BufferTypeInfo GetBufferTypeInfo(BusInstance bus, Schematics schematics)
        {
            var dimensions = schematics.arraySizes[bus.name];

            if (bus.dataType.IsMatrixType())
            {
                if (dimensions == null)
                {
                    return new BufferTypeInfo(QTypeInfo.Unspecified, null);
                }
                return new BufferTypeInfo(bus.dataType, dimensions);
            }

            return new BufferTypeInfo(bus.dataType, null);
        }

        /// <summary>
        /// Bitmask over every sequence position that marks when a reservation's buffer is in use,
        /// plus a bounding [start, end) interval. combined is set once the mask may contain gaps.
        /// </summary>
        private class ReservationPattern
        {
            System.Collections.BitArray data;
            public int index;
            public bool combined = false;
            public int start;
            public int end;
            public BufferTypeInfo type;
            public string name;
            public ReservationBufferType bufferType;
            public ReservationPattern mergeHint;

            // following convention: 0-exclusive interval
            public ReservationPattern(int Index, int size, int start, int end, BufferTypeInfo type, string name, ReservationBufferType bufferType)
            {
                this.index = Index;
                this.data = new System.Collections.BitArray(size);
                // Marks positions start to end - 1; e.g. start 2, end 5 over size 6 gives 001110.
                for (int i = start; i < end; i++)
                    this.data[i] = true;

                this.start = start;
                this.end = end;

                this.type = type;
                this.name = name;
                this.bufferType = bufferType;
            }

            public override string ToString()
            {
                string output = string.Empty;
                for (int i = 0; i < data.Length; i++)
                {
                    output += !data[i] ? "0" : "1";
                }
                return output;
            }

            /// <summary>
            /// Touching intervals are joined by extending one bound. Otherwise the bounding
            /// interval spans both, and combined forces later overlap checks to use the bitmask.
            /// </summary>
            public void CombineWith(ReservationPattern b)
            {
                data = data.Or(b.data);

                if (start == b.end)
                {
                    start = b.start;
                }
                else if (end == b.start)
                {
                    end = b.end;

                }
                else
                {
                    combined = true;
                    start = Math.Min(start, b.start);
                    end = Math.Max(end, b.end);
                }
            }

            public BitArray Mask { get { return data; } }
            public int Length
            {
                get
                {
                    return data.Length;
                }
            }
            public int ReservationLength
            {
                get
                {
                    int len = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (data[i])
                        {
                            len++;
                        }
                    }
                    return len;
                }
            }

            /// <summary>
            /// Two plain intervals can share memory when they do not overlap; once either has gaps,
            /// the check is done bit by bit.
            /// </summary>
            public bool CanCombine(ReservationPattern b)
            {
                if (!combined && !b.combined)
                {
                    return end <= b.start || start >= b.end;
                }
                else
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (b.data[i] && data[i])
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            /// <summary>
            /// Counts the empty positions that lie between this pattern's set bits and the nearest
            /// set bit of the union, inside the union's outer bounds. Adjacent patterns score 0:
            /// 1100 with 0011 has no gaps, while 110000 with 000011 scores 2 from the gap after bit
            /// 1.
            /// </summary>
            public int GetDistance(ReservationPattern b)
            {
                var extended = (BitArray)data.Clone();
                extended = extended.Or(b.data);
                var e = extended.Count - 1;
                int s;
                int penalty = 0;

                while (e > 0 && !extended[e]) e--;
                for (s = 0; s < extended.Count && !extended[s]; s++) ;

                for (int i = 0; i < data.Count; i++)
                {
                    if (data[i])
                    {
                        for (int j = i + 1; j < e && !extended[j]; j++)
                        {
                            penalty++;
                        }

                        for (int j = i - 1; j > s && !extended[j]; j--)
                        {
                            penalty++;
                        }
                    }
                }
                return penalty;
            }

            /// <summary>
            /// A cleared pattern with start and end both 0 is how Optimize recognises merged-away
            /// entries to drop.
            /// </summary>
            public void Erase()
            {
                start = 0;
                end = 0;
                this.data.SetAll(false);
            }
        }

        public enum ReservationBufferType
        {
            Default,
            Output,
            Input,
            Buffer
        }

        /// <summary>
        /// Describes a buffer's element type and dimensions; reservations can only merge when these
        /// compare equal.
        /// </summary>
        public struct BufferTypeInfo : ICloneable
        {
            public QTypeInfo typeInfo;
            public ExpressionTreeNode dimensions;

            public BufferTypeInfo(QTypeInfo typeInfo, ExpressionTreeNode dimensions)
            {
                // The address-space modifier is removed, so buffers that differ only in address
                // space count as the same type.
                this.typeInfo = typeInfo.RemoveAccessModifier(AccessModifiers.address_space);
                this.dimensions = dimensions != null ? dimensions.DeepCopy() : null;
            }

            public override bool Equals(object obj)
            {
                BufferTypeInfo o = (BufferTypeInfo)obj;
                // Dimensions match when both are null or both are non-null and equal.
                return typeInfo.Equals(o.typeInfo) && ((dimensions == null && o.dimensions == null) || (dimensions != null && o.dimensions != null && dimensions.Equals(o.dimensions)));
            }

            public bool IsMatrixType()
            {
                if (typeInfo == null) return false;
                // Only matrices without a fixed typeLength count as shareable here.
                return typeInfo.IsMatrixType() && !typeInfo.typeLength.HasValue;
            }

            public override int GetHashCode()
            {
                return typeInfo.GetHashCode() ^ (dimensions?.GetHashCode() ?? 0);
            }

            public override string ToString()
            {
                return $"{typeInfo} [{dimensions}]";
            }

            public object Clone()
            {
                return new BufferTypeInfo(typeInfo, dimensions);
            }
        }

        /// <summary>
        /// A buffer lifetime in the half-open interval [start, end) of sequence positions.
        /// mergeHint is a 1-based index of a reservation it should preferably merge with, or 0 for
        /// none.
        /// </summary>
        public class Reservation
        {
            public BufferTypeInfo type;
            public int start;
            public int end;
            public string name;
            public int mergeHint;
            public ReservationBufferType bufferType;

            public string ToString(int max, int pad)
            {

                // Renders the name padded to pad, followed by one digit per position up to max.
                return string.Format("{0}: {1}", this.name.PadRight(pad),
                    new ReservationPattern(0, max, start, end, type, null, ReservationBufferType.Default).ToString()
                    );
            }
        }

        [System.Diagnostics.DebuggerDisplay("{string.Join(\",\", inputs)} - {string.Join(\",\", outputs)}")]
        public class ElementReservationID
        {
            public int[] inputs;
            public int[] outputs;

            public ElementReservationID(int num_inputs, int num_outputs)
            {
                inputs = new int[num_inputs];
                outputs = new int[num_outputs];
            }
        }

        public class ReservationPlan
        {
            public List<Reservation> reservations = new List<Reservation>();
            public ElementReservationID[] res_ids;
            public Component[] components;

            /// <summary>
            /// Percentage of the reservation-by-position grid that is actually occupied, e.g. two
            /// reservations of lengths 3 and 2 over 10 components give 5 * 100 / 20 = 25. Merging
            /// them into one gives 50. With no reservations it returns 100.
            /// </summary>
            public float GetEfficiency()
            {
                float total = 0;
                int reservations = this.reservations.Count;
                if (reservations == 0) return 100;
                foreach (var res in this.reservations)
                {
                    total += (float)(res.end - res.start);
                }

                return total * 100 / (reservations * this.components.Length);
            }

            /// <summary>
            /// Calls to Print are compiled only in DEBUG builds.
            /// </summary>
            [System.Diagnostics.Conditional("DEBUG")]
            public void Print()
            {
                var padding = 0;
                foreach (var r in reservations)
                    padding = Math.Max(padding, r.name.Length + 3);
                foreach (var r in reservations)
                {
                    System.Diagnostics.Debug.WriteLine(r.ToString(components.Length, padding));
                }
            }

            public void Optimize()
            {
                var count = reservations.Count;
                var reslist = new List<ReservationPattern>();

                int i;
                for (i = 0; i < count; i++)
                {
                    reslist.Add(new ReservationPattern(i, this.components.Length, reservations[i].start, reservations[i].end, reservations[i].type, reservations[i].name, reservations[i].bufferType));
                }

                // mergeHint is 1-based, so subtracting one gives the index of the hinted pattern.
                for (i = 0; i < count; i++)
                {
                    if (this.reservations[i].mergeHint > 0)
                    {
                        reslist[i].mergeHint = reslist[this.reservations[i].mergeHint - 1];
                    }
                }

                // Only the upper triangle (i < j) of both matrices is filled and read.
                var canCombine = new bool[count, count];
                var dist = new int[count, count];
                var extend = true;

                for (i = 0; i < count; i++)
                {
                    var p = reslist[i];
                    for (int j = i + 1; j < count; j++)
                    {
                        var q = reslist[j];

                        // Pairs are eligible only when their buffer types are equal unsized
                        // matrices and neither is an Input buffer; all other pairs get the maximum
                        // distance and are never combined.
                        if (p.type.Equals(q.type) && p.type.IsMatrixType() && q.type.IsMatrixType() && p.bufferType != ReservationBufferType.Input && q.bufferType != ReservationBufferType.Input)
                        {
                            dist[i, j] = extend ? p.GetDistance(q) : 0;
                            canCombine[i, j] = p.CanCombine(q);
                        }
                        else
                        {
                            dist[i, j] = int.MaxValue;
                            canCombine[i, j] = false;
                        }
                    }
                }

                int d;

                int dodo = 0, didi = 0;

                bool found;

                List<int> ii_ = null, jj_ = null;

                // Greedy loop: each round merges the combinable pair with the smallest distance
                // and stops when no combinable pair is left.
                do
                {
                    d = int.MaxValue;
                    found = false;

                    for (i = 0; i < count; i++)
                    {
                        for (int j = i + 1; j < count; j++)
                        {
                            if (canCombine[i, j])
                            {
                                int d_ = dist[i, j];
                                if (d_ < d)
                                {
                                    dodo = i;
                                    didi = j;
                                    ii_ = new List<int> { i };
                                    jj_ = new List<int> { j };
                                    found = true;
                                    d = d_;
                                }
                                else if (d_ == d)
                                {
                                    // On a tie, pairs sharing the current best first index are
                                    // collected as candidates; a tied pair whose first pattern has
                                    // a merge hint replaces them.
                                    if (dodo == i)
                                    {
                                        dodo = i;
                                        didi = j;

                                        ii_.Add(i);
                                        jj_.Add(j);
                                    }
                                    else if (reslist[i].mergeHint != null)
                                    {
                                        dodo = i;
                                        didi = j;

                                        ii_ = new List<int> { i };
                                        jj_ = new List<int> { j };
                                    }
                                }
                            }
                        }
                    }

                    if (found)
                    {
                        // Among tied candidates, a pair in which one pattern's merge hint names
                        // the other is preferred; otherwise the first candidate is used.
                        if (ii_.Count > 1)
                        {
                            dodo = ii_[0];
                            didi = jj_[0];

                            for (i = 0; i < ii_.Count; i++)
                            {
                                if (reslist[ii_[i]].mergeHint == reslist[jj_[i]] || reslist[jj_[i]].mergeHint == reslist[ii_[i]])
                                {
                                    dodo = ii_[i];
                                    didi = jj_[i];
                                    break;
                                }
                            }
                        }

                        var A = reslist[dodo];
                        var B = reslist[didi];
                        // An Output buffer must survive the merge, so it becomes A and absorbs the
                        // other pattern.
                        if (B.bufferType == ReservationBufferType.Output)
                        {
                            Quasar.Computations.CoreUtils.Swap(ref A, ref B);
                            Quasar.Computations.CoreUtils.Swap(ref dodo, ref didi);
                        }

                        A.CombineWith(B);
                        B.Erase();

                        // Every slot that pointed to the absorbed reservation (didi + 1) now
                        // points to the survivor (dodo + 1).
                        foreach (var ri in res_ids)
                        {
                            for (int qqq = 0; qqq < ri.inputs.Length; qqq++)
                            {
                                if (ri.inputs[qqq] == didi + 1)
                                {
                                    ri.inputs[qqq] = dodo + 1;
                                }
                            }

                            for (int qqq = 0; qqq < ri.outputs.Length; qqq++)
                            {
                                if (ri.outputs[qqq] == didi + 1)
                                {
                                    ri.outputs[qqq] = dodo + 1;
                                }
                            }
                        }

                        for (int zz = 0; zz < count; zz++)
                        {
                            if (dist[zz, zz] != int.MaxValue && zz != dodo)
                            {
                                int d_min = Math.Min(dodo, zz);
                                int d_max = Math.Max(dodo, zz);

                                // A grows after the merge, so a pair already ruled out stays ruled
                                // out. Recomputing only true entries also keeps pairs excluded by
                                // type or Input status from being re-enabled.
                                if (canCombine[d_min, d_max])
                                {
                                    canCombine[d_min, d_max] = A.CanCombine(reslist[zz]);
                                }

                                dist[d_min, d_max] = extend ? A.GetDistance(reslist[zz]) : 0;
                            }

                            // The absorbed pattern's row and column are closed off, so it is never
                            // picked again.
                            dist[zz, didi] = int.MaxValue;
                            dist[didi, zz] = int.MaxValue;

                            canCombine[zz, didi] = false;
                            canCombine[didi, zz] = false;

                        }

                        // Hints that named the absorbed pattern are moved to the survivor, so
                        // tie-breaking still favours it.
                        for (int qqq = 0; qqq < reslist.Count; qqq++)
                        {
                            if (reslist[qqq].mergeHint == B)
                            {
                                reslist[qqq].mergeHint = A;
                            }
                        }
                    }
                }
                while (found);

                // map turns old pattern indices into indices after the erased patterns are
                // removed, with -1 for removed ones.
                var map = new int[reslist.Count];
                for (i = 0; i < map.Length; i++) map[i] = i;

                for (i = 0; i < reslist.Count;)
                {
                    var r = reslist[i];
                    if (r.start == 0 && r.end == 0)
                    {
                        for (int qqq = 0; qqq < map.Length; qqq++)
                        {
                            if (map[qqq] == i)
                                map[qqq] = -1;
                            else if (map[qqq] > i)
                                map[qqq]--;
                        }
                        // Stepping i back before the shared increment re-examines the entry that
                        // has moved into this slot.
                        reslist.RemoveAt(i--);
                    }

                    i++;
                }

                foreach (var ri in res_ids)
                {
                    for (int qqq = 0; qqq < ri.inputs.Length; qqq++)
                    {
                        // Masked output-argument ids and 0 are not reservation indices, so they
                        // are left unchanged.
                        if ((ri.inputs[qqq] & (MASK_INPUT | MASK_OUTPUT)) == 0 && ri.inputs[qqq] > 0)
                        {
                            ri.inputs[qqq] = 1 + map[ri.inputs[qqq] - 1];
                        }
                    }

                    for (int qqq = 0; qqq < ri.outputs.Length; qqq++)
                    {
                        if ((ri.outputs[qqq] & (MASK_INPUT | MASK_OUTPUT)) == 0 && ri.outputs[qqq] > 0)
                        {
                            ri.outputs[qqq] = 1 + map[ri.outputs[qqq] - 1];
                        }
                    }
                }

                this.reservations.Clear();
                // Rebuilds the reservation list from the merged patterns; merge hints are not
                // carried over.
                this.reservations.AddRange(reslist.Select(p => new Reservation() { name = p.name, start = p.start, end = p.end, type = p.type, bufferType = p.bufferType }));
            }
        }
    }
}
