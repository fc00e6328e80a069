/*
 * Runs queued actions one at a time, in the order added, on one below-normal-priority thread that
 * the shared instance starts when first created.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace NORRARO.Vridge.Transmission.Utils
{
    /// <summary>
    /// Keeps background threads that run queued work items.
    /// </summary>
    class BackgroundWorkers
    {
        private static BackgroundWorkers instance;

        /// <summary>
        /// Take blocks while the queue is empty, so the worker thread waits without spinning.
        /// </summary>
        readonly BlockingCollection<Action> belowNormalQueue = new BlockingCollection<Action>();

        public enum Priority
        {
            BelowNormal = 0,
        }

        public static BackgroundWorkers Instance => instance ?? (instance = new BackgroundWorkers());

        private BackgroundWorkers()
        {
            new Thread(LoopBelowNormal)
            {
                IsBackground = false,
                Priority = ThreadPriority.BelowNormal
            }.Start();
        }

        /// <summary>
        /// Priority values other than BelowNormal match no case, so their action is never queued.
        /// </summary>
        public void AddWorkItem(Action action, Priority prio)
        {
            switch (prio)
            {
                case Priority.BelowNormal:
                    belowNormalQueue.Add(action);
                    break;
            }
        }

        /// <summary>
        /// Each item finishes before the next is taken, so items never overlap.
        /// </summary>
        void LoopBelowNormal()
        {
            while (true)
            {
                var item = belowNormalQueue.Take();
                item();
            }
        }
    }
}
