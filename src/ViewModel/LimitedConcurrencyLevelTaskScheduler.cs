using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DiscoveryUtilityUI.ViewModel
{
    /// <summary>
    /// Runs the tasks queued to it on at most maximumConcurrencyLevel threads at once, in the order
    /// they were queued. A task waited on from one of these threads runs inline on that thread.
    /// Some waits cannot run inline (an async method's task, a Parallel loop's workers), so when
    /// tasks are queued and none has started for a while, one more thread is added until the queue
    /// is empty; a run never hangs on threads that all wait.
    /// </summary>
    class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        [ThreadStatic]
        private static bool currentThreadIsProcessingItems;

        private readonly LinkedList<Task> tasks = new LinkedList<Task>();
        private readonly int maximumConcurrencyLevel;
        private readonly Timer starvationTimer;
        private bool isStarvationTimerOn = false;
        private int runningThreads = 0;
        private long startedTasks = 0, startedTasksAtLastCheck = 0;

        public LimitedConcurrencyLevelTaskScheduler(int maximumConcurrencyLevel)
        {
            this.maximumConcurrencyLevel = maximumConcurrencyLevel;
            starvationTimer = new Timer(_ => AddThreadIfStarved());
        }

        public override int MaximumConcurrencyLevel => maximumConcurrencyLevel;

        protected override void QueueTask(Task task)
        {
            lock (tasks)
            {
                tasks.AddLast(task);
                if (!isStarvationTimerOn)
                {
                    isStarvationTimerOn = starvationTimer.Change(500, 500);
                }
                if (runningThreads < maximumConcurrencyLevel)
                {
                    StartThread();
                }
            }
        }

        private void AddThreadIfStarved()
        {
            lock (tasks)
            {
                if (tasks.Count > 0 && startedTasks == startedTasksAtLastCheck)
                {
                    StartThread();
                }
                startedTasksAtLastCheck = startedTasks;
                // The timer runs only while tasks are queued.
                if (tasks.Count == 0)
                {
                    isStarvationTimerOn = !starvationTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        // Called with the lock held.
        private void StartThread()
        {
            runningThreads++;
            new Thread(ProcessTasks) { IsBackground = true }.Start();
        }

        private void ProcessTasks()
        {
            currentThreadIsProcessingItems = true;
            while (true)
            {
                Task task;
                lock (tasks)
                {
                    if (tasks.Count == 0)
                    {
                        runningThreads--;
                        break;
                    }
                    task = tasks.First.Value;
                    tasks.RemoveFirst();
                    startedTasks++;
                }
                TryExecuteTask(task);
            }
            currentThreadIsProcessingItems = false;
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (!currentThreadIsProcessingItems)
            {
                return false;
            }
            if (taskWasPreviouslyQueued && !TryDequeue(task))
            {
                return false;
            }
            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (tasks)
            {
                return tasks.Remove(task);
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (tasks)
            {
                return tasks.ToArray();
            }
        }
    }
}
