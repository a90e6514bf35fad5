/*
 * Lets a task run without being awaited while still logging its failure through Serilog.
 */
using System;
using System.Threading.Tasks;
using Serilog;

namespace GalreMex.Infrastructure
{
    /// <summary>
    /// Task用の拡張メソッド
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// 失敗するとログ出力するだけのタスク完了待ちを待たないFire and Forget操作
        /// </summary>
        /// <param name="task">失敗するとログ出力するだけの操作のタスク</param>
        /// <param name="context">失敗時に記録するログ上の位置・名称</param>
        public static void SafeFireAndForget(this Task task, string context)
        {
            // OnlyOnFaulted means cancelled or successful tasks log nothing; t.Exception is the
            // task's AggregateException.
            _ = task.ContinueWith(
                t => Log.Error(t.Exception, "[{Context}] Fire-and-forget task failed", context),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
