/*
 * Wraps an Action with a category and a timeout, 30 seconds by default. A caller runs it with
 * Execute and can later ask IsTimeout whether more than the timeout has passed since it started.
 */
using System;

namespace MelviRix.DAQEngine
{
    /// <summary>
    /// 异步操作类(串行执行一个Action)
    /// </summary>
    public class AsyncAction
    {
        private Action action;
        private ActionType actionType;
        DateTime actionTime;
        TimeSpan actionTimeout;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="action"></param>
        public AsyncAction(Action action, ActionType type)
        {
            this.action = action;
            actionType = type;
            // MaxValue means not started: Now minus MaxValue is a negative span, so IsTimeout
            // returns false until Execute runs.
            actionTime = DateTime.MaxValue;
            actionTimeout = new TimeSpan(0, 0, 30);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="action"></param>
        public AsyncAction(Action action, ActionType type, TimeSpan timeout)
        {
            this.action = action;
            actionType = type;
            actionTime = DateTime.MaxValue;
            actionTimeout = timeout;
        }

        /// <summary>
        /// 操作执行
        /// </summary>
        public void Execute()
        {
            // The start time is taken before the call, so the timeout counts from the start of the
            // action, even while it is still running.
            actionTime = DateTime.Now;
            action.Invoke();
        }

        /// <summary>
        /// 是否超时
        /// </summary>
        /// <returns>超时返回True，否则返回False</returns>
        public bool IsTimeout()
        {
            return DateTime.Now - actionTime > actionTimeout;
        }

        /// <summary>
        /// 取得操作类别
        /// </summary>
        /// <returns></returns>
        public ActionType GetActionType()
        {
            return actionType;
        }
    }
}
