using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Device
{
    /// <summary>
    /// The device's monitor groups, each scanned at its own interval.
    /// </summary>
    public class DeviceMonitorSetting
    {
        public DeviceMonitorSetting()
        {
            MonitorGroups = new List<MonitorGroupSetting>();
        }

        public List<MonitorGroupSetting> MonitorGroups { get; set; }
    }

    /// <summary>
    /// One monitor group: its channels and intervals in seconds.
    /// </summary>
    public class MonitorGroupSetting
    {
        public MonitorGroupSetting()
        {
            Channels = new List<ChannelInfo>();
        }

        public int MonirotGroupNo { get; set; }
        public double MonitorInterval { get; set; }
        public double RecordInterval { get; set; }
        public List<ChannelInfo> Channels { get; set; }
    }
}
