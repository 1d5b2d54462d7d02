namespace JsonRpcRT
{
    using System;
    using System.Threading.Tasks;

    public static class TaskExtensions
    {
        /// <summary>
        /// Ends with the task, or throws TimeoutException when the milliseconds run out first.
        /// </summary>
        public static Task TimeoutAfter(this Task task, int milliseconds)
        {
            // Only the wait ends at the timeout; the task itself keeps running.
            return task.WaitAsync(TimeSpan.FromMilliseconds(milliseconds));
        }
    }
}
