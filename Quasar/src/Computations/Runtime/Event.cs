/*
 * Keeps a set of script lambda handlers for one event and calls them when the event fires. Each
 * handler is held twice: as a subscription on the multicast delegate `evt`, and as an entry in
 * `listeners` that holds one reference from `Addref` until `remove`, `clear` or `Dispose` calls
 * `Release`. `fire` calls the handlers at once inside a fresh evaluation-stack context. While the
 * static suspension counter is above zero, `fire` queues the call instead, and
 * `ProcessPendingEvents` replays the queue once the counter is back to zero. The counter and the
 * queue are static, so they are shared by every `Event`.
 */
using System;
using System.Collections.Generic;


using Quasar.Computations.Runtime;

namespace Quasar.Computations.Runtime
{        
    [QObject.ClassVisible("qevent")]
    [System.ComponentModel.Category("User interfaces")]
    [System.ComponentModel.Description(
        "A message sent by a GUI control to indicate a certain action (for example when the user clicks on a button")]
    public class Event : QObject
    {
        #region Internal GUI methods
        /// <summary>
        /// One entry per successful `add`, so a lambda added twice appears twice and holds two
        /// references.
        /// </summary>
        readonly List<QLambdaExpression> listeners = new List<QLambdaExpression>();

        public Event()
            : base()
        {
        }

        public event QLambdaDelegate evt;
        #endregion

        #region Automatic Translation Support
        [QObject.MemberVisible]
        [System.ComponentModel.Description(
             "Function: qevent.clear\n\nRemoves all event handlers from this event\n\n" +
             ":function [] = qevent.clear()")]
        public void clear()
        {
            // Each tracked lambda is detached from `evt` and released once. A lambda added twice
            // is therefore detached and released twice, which undoes both adds.
            listeners.ForEach(listener =>
            {
                evt -= (QLambdaDelegate)listener;
                listener.Release();
            });
            listeners.Clear();
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
             "Function: qevent.add\n\nAttaches the specified event handler to this event\n\n" +
             ":function [] = qevent.add(x : [() -> ()])")]
        public void add(QLambdaExpression action)
        {
            // `remove` and `clear` detach with the same cast, so `-=` finds this subscription only
            // if the cast yields an equal delegate each time.
            evt += (QLambdaDelegate)action;
            listeners.Add(action);
            action.Addref();
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
             "Function: qevent.remove\n\nRemoves the specified event handler from this event\n\n" +
             ":function [] = qevent.remove(x: [() -> ()])")]
        public void remove(QLambdaExpression action)
        {
            // The `Contains` check makes removing an unknown lambda a no-op, so `Release` is only
            // called after a matching `add`. `List.Remove` drops only the first occurrence, so one
            // remove undoes one add.
            if (listeners.Contains(action))
            {
                listeners.Remove(action);
                evt -= (QLambdaDelegate)action;
                action.Release();
            }
        }
        #endregion

        #region Asynchronous event support
        /// <summary>
        /// Nesting depth across all events. For example, two `SuspendAllEvents` calls followed by
        /// one `ResumeAllEvents` leave it at 1, so calls still queue.
        /// </summary>
        private static int eventSuspendedCount;

        private struct QueuedEvent
        {
            public Event @event;
            public QValue[] args;

            /// <summary>
            /// Retains each argument so it stays alive until the queued call runs; `fire` below
            /// disposes each one afterwards to balance the `Retain`.
            /// </summary>
            public QueuedEvent(Event @event, QValue[] args)
            {
                this.@event = @event;
                this.args = args;
                if (args != null)
                {
                    foreach (QValue val in args)
                        val.Retain();
                }
            }

            public void fire()
            {
                // A null `args` marks a call queued by the parameterless `fire`. Replaying it
                // re-checks `evt`, so if every handler was removed meanwhile, the call is dropped.
                if (args == null)
                    @event.fire();
                else
                {
                    @event.fire(args);
                    foreach (QValue val in args)
                        val.Dispose();
                }
            }
        }

        /// <summary>
        /// A FIFO queue, so pending calls replay in the order they were fired, across all events.
        /// </summary>
        static Queue<QueuedEvent> eventQueue = new Queue<QueuedEvent>();

        public static void ProcessPendingEvents()
        {
            if (eventSuspendedCount == 0)
            {
                // `Count` is read on each pass. A handler that fires another event here runs it at
                // once, because the counter is zero.
                while (eventQueue.Count > 0)
                    eventQueue.Dequeue().fire();
            }
        }

        public void fire()
        {
            // With no handlers attached, the call is dropped rather than queued.
            if (evt != null)
            {
                if (eventSuspendedCount > 0)
                {
                    eventQueue.Enqueue(new QueuedEvent(this, null));
                }
                else
                {
                    // The finally block pops the message-loop marker and then the stack context,
                    // in reverse order of pushing, even if a handler throws. Any value the
                    // handlers leave is discarded.
                    IEvaluationStack stack = CoreLibrary.ComputationEngine.EvaluationStack;
                    stack.PushContext();
                    RuntimeSystem.PushInMessageLoop();
                    try
                    {
                        // Parameterless firing passes handlers an empty array, not null.
                        evt(new QValue[0]);
                    }
                    finally
                    {
                        RuntimeSystem.PopInMessageLoop();
                        stack.PopContextIgnoreReturn();
                    }
                }
            }
        }

        public void fire(params QValue[] args)
        {
            if (evt != null)
            {
                if (eventSuspendedCount > 0)
                {
                    // `QueuedEvent` retains `args` until replay, so the caller may release its own
                    // references.
                    eventQueue.Enqueue(new QueuedEvent(this, args));
                }
                else
                {
                    IEvaluationStack stack = CoreLibrary.ComputationEngine.EvaluationStack;
                    stack.PushContext();
                    RuntimeSystem.PushInMessageLoop();
                    try
                    {
                        evt(args);
                    }
                    finally
                    {
                        RuntimeSystem.PopInMessageLoop();
                        stack.PopContextIgnoreReturn();
                    }
                }
            }
        }

        public static void SuspendAllEvents()
        {
            ++eventSuspendedCount;
        }

        public static void ResumeAllEvents()
        {
            --eventSuspendedCount;
        }
        #endregion

        #region IDisposable implementation
        public override void Dispose()
        {
            // Releases the reference taken by each `add`. Unlike `clear`, this leaves `evt`
            // untouched.
            foreach (QLambdaExpression l in listeners.ToArray())
                l.Release();
            listeners.Clear();

            base.Dispose();
        }
        #endregion
    }      
}
