/*
 * Holds the process-wide debug flag and an extension that waits for a task up to a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IPChecker
{
    static class StaticClass
    {
        /// <summary>
        /// 是否为调试模式。
        /// 调试模式下，方法执行的过程中将输出调试信息到控制台。
        /// </summary>
        public static bool IsDebugMode { get; set; }

        /// <summary>
        /// Returns true and passes the result to successor when the task finishes first, and false
        /// when the delay does. The task is not cancelled, a faulted task rethrows here, and
        /// cancelling the token stops the pending delay.
        /// </summary>
        public static async Task<bool> TryWithTimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout, Action<TResult> successor)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token)).ConfigureAwait(false);
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    var result = await task.ConfigureAwait(false);
                    successor?.Invoke(result);
                    return true;
                }
                return false;
            }
        }
    }
}
