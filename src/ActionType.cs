namespace MelviRix.DAQEngine
{
    /// <summary>
    /// Actions the logger can carry out.
    /// </summary>
    public enum ActionType
    {
        None, // 无
        StartCollection, // 开始采集
        StopCollection, // 停止采集
        StartRecord, // 开始记录
        StopRecord,// 停止记录
    }

    /// <summary>
    /// Whether the stop came from a user or from a condition.
    /// </summary>
    public enum ConditionType
    {
        ManualStop, // 手动停止
        AutoStop, //自动停止
    }

    /// <summary>
    /// Internal copy of the ActionType values.
    /// </summary>
    internal enum CtrlOprtType
    {
        None, // 无
        StartCollection, // 开始采集
        StopCollection, // 停止采集
        StartRecord, // 开始记录
        StopRecord,// 停止记录
    }
}
