/*
 * Queues actions from any thread and runs them later on whichever thread calls RunPendingActions.
 */
using System;
using System.Collections.Generic;

namespace SolmeNex.GraphQL.Client
{
    internal class MinimalMainThreadExecutor
    {
        public void RunOnMainThread(Action runnable)
        {
            lock (actions_)
            {
                actions_.Add(runnable);
            }
        }

        public void RunPendingActions()
        {
            // The queue is moved out under the lock and run outside it, so an action may enqueue
            // more, which run on the next call. The finally clears the batch even if an action
            // throws, which drops the rest of that batch.
            lock (actions_)
            {
                foreach (var action in actions_)
                {
                    toRun_.Add(action);
                }
                actions_.Clear();
            }

            try
            {
                foreach (var action in toRun_)
                {
                    action();
                }
            }
            finally
            {
                toRun_.Clear();
            }
        }

        private List<Action> actions_ = new List<Action>();
        private List<Action> toRun_ = new List<Action>();
    }
}
