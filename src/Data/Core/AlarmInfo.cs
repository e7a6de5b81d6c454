using System;
using System.Collections.Generic;
using System.Threading;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// One alarm of one channel, from the scan whose status got alarm bits to the scan that had
    /// none again.
    /// </summary>
    public class AlarmInfo
    {
        private static long lastSequence;

        public AlarmInfo(TagInfo tag, long dataNo, DateTime alarmTime)
        {
            this.tag = tag;
            this.dataNo = dataNo;
            this.alarmTime = alarmTime;
            this.recoverTime = DateTime.MinValue;
            this.sequence = Interlocked.Increment(ref lastSequence);
        }

        public TagInfo tag;

        /// <summary>
        /// Number of the first scan in alarm.
        /// </summary>
        public long dataNo;
        public DateTime alarmTime;

        /// <summary>
        /// Time of the first scan out of alarm; MinValue while the alarm goes on.
        /// </summary>
        public DateTime recoverTime;

        /// <summary>
        /// Tells apart alarms that start at the same time.
        /// </summary>
        internal readonly long sequence;
    }

    /// <summary>
    /// Orders alarms by their time; two alarms are equal only when they are the same alarm.
    /// </summary>
    public class ByAlarmTime : IComparer<AlarmInfo>
    {
        public int Compare(AlarmInfo x, AlarmInfo y)
        {
            int result = x.alarmTime.CompareTo(y.alarmTime);
            return (result != 0) ? result : x.sequence.CompareTo(y.sequence);
        }
    }
}
