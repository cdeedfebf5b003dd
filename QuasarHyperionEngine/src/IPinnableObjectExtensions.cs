using System;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Extension methods for the <see cref="IPinnable"/> interface.
    /// </summary>
    public static class IPinnableObjectExtensions
        {
        /// <summary>
        /// Breadth-first walk over objects linked from root, calling iterator on each one except
        /// root; when iterator returns false, that object's links are not followed.
        /// </summary>
        internal static void EnumLinkedObjects(this IPinnableObject root, Func < IPinnableObject ,bool> iterator)
            {
            Queue<IPinnableObject> workingQueue = new Queue<IPinnableObject>();
            // Root is always expanded but never passed to iterator.
            workingQueue.Enqueue(root);

            // To avoid re-enqueueing (infinite transversal in case of cycles)
            HashSet<IPinnableObject> enqueued = new HashSet<IPinnableObject>();

            while (workingQueue.Count > 0)
                {
                var cur_obj = workingQueue.Dequeue();
                
                // Do not iterate over the call object.
                if (ReferenceEquals(cur_obj, root) || iterator(cur_obj))
                    {
                    // bread-first transversal with auto-detection of object cycles (to prevent infinite loops)
                    foreach (var obj in cur_obj.EnumLinkedObjects())
                        {
                        // An object is added to the set when it is queued, so it is queued only once
                        // even when reached along several paths.
                        if (enqueued.Add(obj))
                            workingQueue.Enqueue(obj);
                        }
                    // Marking the object after expansion keeps a cycle back to an expanded object
                    // from being queued again.
                    enqueued.Add(cur_obj);
                    }
                }
            }

        /// <summary>
        /// Allocates device memory on target when needed and then sets the pinned state; throws if
        /// allocation leaves the object unallocated.
        /// </summary>
        internal static void OnPinnedStateChanged(this IPinnable obj, 
                                              DeviceMemoryPool target, 
                                              bool pinned, 
                                              ReadWriteModes readWriteMode,
                                              IExecutionStream stream)
            {
            // If not invoked yet - get the allocated pointer.
            if (!obj.IsAllocated(target))
                {
                // Try to acquire new pinned memory
                obj.AcquireDeviceResources(target);

                // If failed, escape.
                if (!obj.IsAllocated(target))
                    throw new InvalidOperationException(String.Format("The object {0} cannot be pinned!", obj.ToString()));
                }

            // Runs only after the object is known to be allocated on target.
            obj.SetPinnedState(target, pinned, readWriteMode, stream);
             
            }

        /// <summary>
        /// When from already has a graph, the graph records the link.
        /// </summary>
        internal static void LinkTo(this IPinnableObject from, IPinnableObject to, IExecutionStream stream = null)
            {
            if (from.Graph != null)
                {  // Update graph
                from.Graph.LinkTo(from, to, stream);
                }
            else
                {
                if (to.Graph == null)
                    {   // Now are not linked.
                    // Neither object has a graph, so no graph is built, and only a reference on to
                    // is taken.
                    to.InternalAddref(); // Make sure that objects will be transitively dependent.
                    }
                else
                    {   // The other object has a graph:
                    // generate new graph!
                    from.Graph = new Quasar.HyperionEngine.DataStructures.HyGraph(from, DeviceMemoryPool.Managed, stream);
                    // The reference on to is taken before the new graph records the link.
                    to.InternalAddref(); // Make sure that objects will be transitively dependent.

                    from.Graph.LinkTo(from, to, stream);
                    }
                }
            }
        }
}
