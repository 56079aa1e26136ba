/*
 * Runs one async body at a time. The first caller takes the flag, and later callers queue and
 * wait. Each finishing body passes the lock straight to the next waiter instead of clearing the
 * flag.
 */
namespace Norvirex
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    // serializes async saves; callers that find the lock taken wait in
    // first-come order and are released one at a time.
    internal sealed class SaveMutex
    {
        private bool locked = false;
        private readonly Queue<TaskCompletionSource> waiters = new Queue<TaskCompletionSource>();

        public async Task withLock(Func<Task> body)
        {
            if (locked)
            {
                // RunContinuationsAsynchronously keeps the woken waiter from running inline inside
                // the releasing caller's SetResult.
                TaskCompletionSource waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                waiters.Enqueue(waiter);
                await waiter.Task;
                if (Cancel.isCancelled)
                {
                    // A waiter woken after cancellation hands the lock on before it throws, so the
                    // callers queued behind it still run.
                    unlockNext();
                    throw new OperationCanceledException();
                }
            }
            else
            {
                locked = true;
            }

            try
            {
                await body();
            }
            finally
            {
                unlockNext();
            }
        }

        private void unlockNext()
        {
            // The flag is cleared only when no one is queued.
            if (waiters.Count == 0)
            {
                locked = false;
                return;
            }
            waiters.Dequeue().SetResult();
        }

    }
}
