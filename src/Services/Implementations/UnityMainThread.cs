using System;
using System.Threading;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// Runs work on the main loop through the main thread's SynchronizationContext, so it runs
    /// after the posting method has returned.
    /// </summary>
    public static class UnityMainThread
    {
        private static SynchronizationContext _mainContext;

        /// <summary>
        /// Only the main thread has a context, so the one seen last is kept for posts from worker
        /// threads; before any context was seen the action runs inline.
        /// </summary>
        public static void Post(Action action)
        {
            _mainContext = SynchronizationContext.Current ?? _mainContext;
            if (_mainContext == null)
            {
                action();
                return;
            }
            _mainContext.Post(_ => action(), null);
        }
    }
}
