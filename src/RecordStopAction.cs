/*
 * Actions selectable when recording stops; None is the zero default.
 */
namespace MelviRix.DAQEngine
{
    public enum RecordStopAction
    {
        None,           // 不做操作
        StopRecord,     // 停止记录
        StopCalcAndRecord  // 停止计算并记录
    }
}
