/*
 * Logger states: None, Stop, Monitor, Record and Wait, numbered from zero.
 */
namespace MelviRix.DAQEngine
{
    public enum LoggerStatus
    {
        None,
        Stop,
        Monitor,
        Record,
        Wait,
    }
}
