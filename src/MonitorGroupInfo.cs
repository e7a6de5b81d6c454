/*
 * Holds the settings of one monitor group: its number, monitor and record intervals, record
 * length, file location, display setting and the data provider built for it.
 */
using MelviRix.Data.Core;
using MelviRix.Device;
using System;

namespace MelviRix.DAQEngine
{
    public class MonitorGroupInfo
    {
        /// <summary>
        /// A group counts as used only once it has a provider with at least one tag.
        /// </summary>
        public bool Used
        {
            get
            {
                return (DataProvider != null && DataProvider.TagNum > 0);
            }
        }

        public int MonitorGroupNo { get; set; }

        public string FilePath { get; set; }
        public string FileName { get; set; }

        public double MonitorInterval { get; private set; }
        public double RecordInterval { get; private set; }

        public TimeSpan RecordTime { get; set; }
        public IDataProvider DataProvider { get; set; }

        public DisplaySetting DisplaySetting { get; set; }

        public MonitorGroupInfo(int monitorGroupNo, double monitorInterval, double recordInterval) 
        {
            FileName = "";
            MonitorGroupNo = monitorGroupNo;
            MonitorInterval = monitorInterval;
            RecordInterval = recordInterval;
            RecordTime = TimeSpan.Zero;
            DataProvider = null;
        }

        public int GetRecordDataNum()
        {
            // Truncated to whole records: one hour at a 0.5 s record interval gives 7200.
            return (int)(RecordTime.TotalSeconds / RecordInterval);
        }
    }
}
