using System.Threading;
using System.Threading.Tasks;

namespace SharpExtensions
{
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// A task that completes once the handle is signalled; an auto-reset handle is consumed
        /// by the wait, as WaitOne would consume it.
        /// </summary>
        public static Task ToTask(this WaitHandle handle)
        {
            var completionSource = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            RegisteredWaitHandle registration = null;
            registration = ThreadPool.RegisterWaitForSingleObject(handle, (state, timedOut) =>
            {
                registration?.Unregister(null);
                completionSource.TrySetResult(null);
            }, null, Timeout.Infinite, true);
            return completionSource.Task;
        }
    }
}
