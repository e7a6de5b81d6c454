using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Follows the alarm bits of appended scans.
    /// </summary>
    public static class AlarmHelper
    {
        /// <summary>
        /// For the scans from startNo up to endNo (exclusive): a channel whose status low byte
        /// turns non-zero starts an alarm, added to both lists; one whose low byte turns zero
        /// again ends its ongoing alarm. Returns true when anything changed.
        /// </summary>
        public static bool AddAlarms(ref SortedSet<AlarmInfo> alarms, ref List<AlarmInfo> onGoing,
            IDataProvider provider, long startNo, long endNo)
        {
            bool changed = false;
            for (long no = startNo; no < endNo; no++)
            {
                DateTime time;
                provider.GetTime(no, out time);
                for (int ch = 0; ch < provider.TagNum; ch++)
                {
                    double value;
                    ushort status;
                    if (!provider.GetData(ch, no, out value, out status))
                    {
                        continue;
                    }
                    TagInfo tag = provider.Tags[ch];
                    AlarmInfo current = onGoing.Find(a => a.tag == tag);
                    if ((status & 0xff) != 0 && current == null)
                    {
                        AlarmInfo alarm = new AlarmInfo(tag, no, time);
                        alarms.Add(alarm);
                        onGoing.Add(alarm);
                        changed = true;
                    }
                    else if ((status & 0xff) == 0 && current != null)
                    {
                        current.recoverTime = time;
                        onGoing.Remove(current);
                        changed = true;
                    }
                }
            }
            return changed;
        }
    }
}
