using System;
using System.Threading.Tasks;

namespace Storage.Server.Common.Helpers
{
    /// <summary>
    /// Runs asynchronous code from synchronous callers.
    /// </summary>
    public static class AsyncUtil
    {
        /// <summary>
        /// Runs the function on the thread pool and waits for its result; its exception is thrown
        /// as it is, not wrapped in an AggregateException.
        /// </summary>
        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            ArgumentNullException.ThrowIfNull(func);
            return Task.Run(func).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs the function on the thread pool and waits for it to end.
        /// </summary>
        public static void RunSync(Func<Task> func)
        {
            ArgumentNullException.ThrowIfNull(func);
            Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
