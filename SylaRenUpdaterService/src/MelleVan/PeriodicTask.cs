/*
 * Provides timeout wrappers for tasks, and loops that call an action or async function again and
 * again with a fixed pause between calls until a cancellation token is set.
 */
namespace MelleVan
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    
    public static class PeriodicTask
    {
        public static async Task<TResult> WithTimeout<TResult>(this Task<TResult> task, TimeSpan timeout)
        {
            // When the delay wins, the original task is not cancelled and keeps running; only the
            // wait ends.
            if (task != await Task.WhenAny(task, Task.Delay(timeout)))
                throw new TimeoutException();

            // return the result just in case
            // (it's no different from doing a ContinueWith with no arguments)
            return await task;
        }
        public static async Task WithTimeout(this Task task, TimeSpan timeout)
        {
            if (task != await Task.WhenAny(task, Task.Delay(timeout)))
                throw new TimeoutException();

            await task;
        }


        public static async Task Run(Func<Task> func, TimeSpan period, CancellationToken cancellationToken, bool ActionFirst = false)
        {
            if (ActionFirst) await func();
            // An exception from func is not caught, so it ends the loop and faults the returned
            // task.
            while (!cancellationToken.IsCancellationRequested)
            {
                // The pause starts after each call finishes, so with a 5 s period and a 2 s call,
                // calls start about 7 s apart. Cancelling during the delay ends Run with a
                // TaskCanceledException rather than a normal return.
                await Task.Delay(period, cancellationToken).ConfigureAwait(false);
                if (!cancellationToken.IsCancellationRequested)
                    await func();
            }
        }
       
        
        public static async Task Run(Action action, TimeSpan period, CancellationToken cancellationToken, bool ActionFirst = false)
        {
            if (ActionFirst) action();
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(period, cancellationToken).ConfigureAwait(false);
                if (!cancellationToken.IsCancellationRequested)
                    action();
            }
        }
        /// <summary>
        /// With CancellationToken.None, the loop stops only if action throws.
        /// </summary>
        public static Task Run(Action action, TimeSpan period)
        {
            return Run(action, period, CancellationToken.None);
        }
    }
}
