/*
 * Actions selectable when recording starts; None is the zero default.
 */
namespace MelviRix.DAQEngine
{
    public enum RecordStartAction
    {
        None,                // 不做操作
        StartRecord,         // 开始记录
        StartCalcAndRecord,  // 开始计算并记录
        ResetCalcAndRecord,  // 重置并计算记录
    }
}
