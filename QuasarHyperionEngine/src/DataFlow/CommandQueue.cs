/*
 * Keeps one device's launched commands in launch order, hands out increasing command ids and
 * retires commands. Retiring happens either by polling for finished streams or by making the host
 * wait on the oldest command when the queue is full or no stream is free. Commands leave the list
 * through Remove once their reference count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.Devices.CUDA;

namespace Quasar.HyperionEngine.DataFlow
{
    public sealed class CommandQueue
    {
        private readonly LinkedList<Command> queue = new LinkedList<Command>();
        private readonly IComputationDevice device;
        /// <summary>
        /// Live commands, raised by Add and lowered by Remove; maxCmds records the peak.
        /// </summary>
        private int issuedCmds = 0;
        /// <summary>
        /// Pre-incremented, so the first id handed out is 1.
        /// </summary>
        private int counter = 0;
        private int maxCmds = 0;
        private long lastPollTime = 0;

        public CommandQueue(IComputationDevice device)
        {
            this.device = device;
        }

        internal int Add(Command cmd)
        {
            var cmdId = ++this.counter;
            ++this.issuedCmds;
            if (this.issuedCmds > this.maxCmds)
            {
                this.maxCmds = this.issuedCmds;
            }
            if (cmd.HasDependentCmds )
            {
                ComputationEngine.Log(LogMsg.Command, "command [{0},{1}] dependencies {{{2}}}", cmd.Device.DeviceContext.deviceId, cmdId, String.Join(",", cmd.DependentCmds.Select(c => c.ToString())));
            }
            // At MaxCommandQueueSize the host waits for the oldest command, completing it, before
            // the new one is appended.
            if (queue.Count >= device.DeviceContext.MaxCommandQueueSize)
            {
                queue.First.Value.WaitForCommandCompletion(null);                
            }
            queue.AddLast(cmd);
            return cmdId;
        }

        internal void Remove(Command cmd)
        {
            --this.issuedCmds;
            queue.Remove(cmd);
        }

        internal bool Contains(Command cmd)
        {
            return queue.Contains(cmd);
        }

        internal int Count
        {
            get
            {
                return this.queue.Count;
            }
        }

        internal void Update()
        {
            long current = DateTime.UtcNow.Ticks;
            // DateTime ticks are 100 ns, so 100000 ticks limit polling to about once every 10 ms.
            if (lastPollTime < (current - 100000L))
            {
                this.PollCompletedEvents();
                this.lastPollTime = current;
            }
        }

        /// <summary>
        /// Retires the oldest commands until the device context has a free stream. A head with no
        /// stream or a finished stream is completed, and a busy one is waited on by the host only
        /// when the queue is full. Otherwise EnqueueAnyStream is called and the loop stops.
        /// </summary>
        public void PerformQueueMgt()
        {
            if (device.DeviceContext.NumAvailStreams() == 0)
            {
                this.Update();
            }
            while (this.device.DeviceContext.NumAvailStreams() == 0 && this.queue.Count > 0)
            {
                var cmd = this.queue.First.Value;
                if (cmd.stream == null || cmd.stream.Finished())
                {
                    cmd.Completed();
                }
                else if (this.queue.Count >= device.DeviceContext.MaxCommandQueueSize)
                {
                    ComputationEngine.Log(LogMsg.ExecutionFlow, "Hyperion: max queue length reached!");
                    cmd.WaitForCommandCompletion(null);
                }
                else
                {
                    device.DeviceContext.EnqueueAnyStream();
                    break;
                }
            }
        }

        /// <summary>
        /// If waiting left the count unchanged because the head still holds references, the head is
        /// dropped from the list so the loop ends.
        /// </summary>
        public void WaitAll()
        {
            while (this.queue != null && queue.Count > 0)
            {
                var tmp = queue.Count;
                queue.First.Value.WaitForCommandCompletion(null);
                if (tmp == queue.Count)
                {
                    queue.RemoveFirst();
                }
            }
        }

        /// <summary>
        /// Iterates a snapshot because Completed can remove commands from the list. The first
        /// launched, pending command with a finished stream fixes that stream for the pass, and it
        /// and later pending commands on the same stream are completed; commands on other streams
        /// wait for the next poll.
        /// </summary>
        public void PollCompletedEvents()
        {
            if (this.queue == null)
            {
                return;
            }
            IExecutionStream stream = null;
            foreach (var cmd in this.queue.ToArray())
            {
                if (cmd.IsLaunched && !cmd.IsCompleted && stream == null && cmd.stream!=null)
                {
                    if (cmd.stream.Finished())
                    {
                        stream = cmd.stream;
                        cmd.Completed();                        
                    }
                }
                else
                {
                    if (cmd.IsLaunched && !cmd.IsCompleted && stream != null && cmd.stream == stream)
                    {
                        cmd.Completed();                        
                    }
                }
            }
        }
    }
}
