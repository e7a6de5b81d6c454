// Stand-in for the data logger. This is not the device: it is a plain replacement that lets the
// engine run where no logger is attached. Its scans are computed from their number and channel
// (a sine wave per channel that runs a little past the channel's min..max, alarm bits set while
// outside), on a clock that runs Speed times as fast as the wall clock.
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Device.StandIn
{
    /// <summary>
    /// Stand-in IMonitorDevice: sessions, barricades, math and record state of a data logger.
    /// </summary>
    public class StandInLogger : IMonitorDevice
    {
        /// <summary>
        /// Seconds of device time that one wave of a channel takes.
        /// </summary>
        private const double WavePeriod = 60.0;

        private readonly object lockObject = new object();
        private readonly string serialNo;
        private readonly List<Session> sessions = new List<Session>();
        private DeviceMonitorSetting setting;
        private double speed = 1.0;
        private DateTime clockBase = DateTime.Now;
        private DateTime wallBase = DateTime.Now;
        private long lastBarricadeId;

        public event MonitorErrorEventHandler OnMonitorError;

        public StandInLogger(DeviceMonitorSetting setting, string serialNo)
        {
            this.setting = setting;
            this.serialNo = serialNo;
        }

        /// <summary>
        /// Seconds of device time that pass in one second of wall-clock time.
        /// </summary>
        public double Speed
        {
            get { lock (this.lockObject) { return this.speed; } }
            set
            {
                lock (this.lockObject)
                {
                    this.clockBase = Now();
                    this.wallBase = DateTime.Now;
                    this.speed = value;
                }
            }
        }

        public bool MathRunning { get; private set; }
        public int MathResetCount { get; private set; }
        public bool Recording { get; private set; }

        /// <summary>
        /// A person reconfiguring the logger: a running session stops with ConfigChanged and a new
        /// one starts with the new setting; a stopped one is marked ConfigChanged.
        /// </summary>
        public void ChangeSetting(DeviceMonitorSetting newSetting)
        {
            bool restart;
            lock (this.lockObject)
            {
                this.setting = newSetting;
                Session current = Current();
                restart = current != null && !current.Stopped;
                if (restart)
                {
                    current.Stop(Now(), MonitorSessionStopReason.ConfigChanged);
                }
                else if (current != null)
                {
                    current.Reason = MonitorSessionStopReason.ConfigChanged;
                }
            }
            if (restart)
            {
                Start();
            }
        }

        public CommStatus GetCommStatus()
        {
            return CommStatus.Connected;
        }

        /// <summary>
        /// Begins a new session at the next whole second and stops the one before it, which then
        /// counts as followed by a gap; with no channel in any group, reports NoAvailableChannel instead.
        /// </summary>
        public void Start()
        {
            bool noChannel;
            lock (this.lockObject)
            {
                noChannel = this.setting.MonitorGroups.TrueForAll(g => g.Channels.Count == 0);
                if (!noChannel)
                {
                    DateTime now = Now();
                    Session last = Current();
                    if (last != null)
                    {
                        if (!last.Stopped)
                        {
                            last.Stop(now, MonitorSessionStopReason.None);
                        }
                        if (last.Reason == MonitorSessionStopReason.None)
                        {
                            last.Reason = MonitorSessionStopReason.DataLack;
                        }
                    }
                    this.sessions.Add(new Session(this.setting, new DateTime((now.Ticks / TimeSpan.TicksPerSecond + 1) * TimeSpan.TicksPerSecond)));
                }
            }
            if (noChannel && OnMonitorError != null)
            {
                OnMonitorError(this, MonitorErrorType.NoAvailableChannel);
            }
        }

        public void Stop()
        {
            lock (this.lockObject)
            {
                Session current = Current();
                if (current != null && !current.Stopped)
                {
                    current.Stop(Now(), MonitorSessionStopReason.None);
                }
            }
        }

        public bool StartMath()
        {
            MathRunning = true;
            return true;
        }

        public bool StopMath()
        {
            MathRunning = false;
            return true;
        }

        public bool ResetMath()
        {
            MathResetCount++;
            return true;
        }

        public void StartRecord()
        {
            Recording = true;
        }

        public void StopRecord()
        {
            Recording = false;
        }

        public bool IsMonitorSessionStarted()
        {
            lock (this.lockObject)
            {
                Session current = Current();
                return current != null && !current.Stopped;
            }
        }

        public long GetNewestSessionNo()
        {
            lock (this.lockObject)
            {
                return this.sessions.Count - 1;
            }
        }

        public bool GetNextSessionNo(long sessionNo, ref long nextSessionNo)
        {
            lock (this.lockObject)
            {
                if (sessionNo + 1 >= this.sessions.Count)
                {
                    return false;
                }
                nextSessionNo = sessionNo + 1;
                return true;
            }
        }

        public DeviceMonitorSetting GetSetting(long sessionNo)
        {
            lock (this.lockObject)
            {
                return this.sessions[(int)sessionNo].Setting;
            }
        }

        public long GetOriginNo(long sessionNo, int group)
        {
            return 0;
        }

        public DateTime GetOriginTime(long sessionNo, int group)
        {
            lock (this.lockObject)
            {
                return this.sessions[(int)sessionNo].Origin;
            }
        }

        public void GetDataRange(long sessionNo, int group, ref long startNo, ref long endNo)
        {
            lock (this.lockObject)
            {
                startNo = 0;
                endNo = this.sessions[(int)sessionNo].LastReadableNo(group, Now());
            }
        }

        public void GetMultiScanData(long sessionNo, int group, long beginNo, int num, ref byte[] data)
        {
            lock (this.lockObject)
            {
                Session session = this.sessions[(int)sessionNo];
                long endNo = Math.Min(beginNo + num - 1, session.LastReadableNo(group, Now()));
                data = (beginNo < 0 || beginNo > endNo) ? null : session.MakeScans(group, beginNo, endNo);
            }
        }

        public long CreateBarricade(long sessionNo, int group)
        {
            lock (this.lockObject)
            {
                long id = ++this.lastBarricadeId;
                this.sessions[(int)sessionNo].Barricades[group][id] = 0;
                return id;
            }
        }

        public void UpdateBarricade(long sessionNo, int group, long barricadeId, long no)
        {
            lock (this.lockObject)
            {
                Dictionary<long, long> barricades = this.sessions[(int)sessionNo].Barricades[group];
                if (barricades.ContainsKey(barricadeId))
                {
                    barricades[barricadeId] = no;
                }
            }
        }

        /// <summary>
        /// When the last barricade of a group goes, the group's scans from its position on are
        /// released and no longer readable.
        /// </summary>
        public void RemoveBarricade(long sessionNo, int group, long barricadeId)
        {
            lock (this.lockObject)
            {
                Session session = this.sessions[(int)sessionNo];
                long position;
                if (session.Barricades[group].TryGetValue(barricadeId, out position))
                {
                    session.Barricades[group].Remove(barricadeId);
                    if (session.Barricades[group].Count == 0)
                    {
                        session.ReleasedFrom[group] = Math.Min(session.ReleasedFrom[group], position);
                    }
                }
            }
        }

        public bool IsSessionStopped(long sessionNo)
        {
            lock (this.lockObject)
            {
                return this.sessions[(int)sessionNo].Stopped;
            }
        }

        public bool GetSessionStopReason(long sessionNo, ref MonitorSessionStopReason reason)
        {
            lock (this.lockObject)
            {
                Session session = this.sessions[(int)sessionNo];
                reason = session.Reason;
                return session.Stopped;
            }
        }

        /// <summary>
        /// Scans of the gap from the last readable scan of the old session to the new origin.
        /// </summary>
        public bool GetDataLackNum(long oldSessionNo, long newSessionNo, int group, ref long lackNum)
        {
            lock (this.lockObject)
            {
                Session old = this.sessions[(int)oldSessionNo];
                double interval = old.Setting.MonitorGroups[group].MonitorInterval;
                DateTime lastTime = old.Origin.AddSeconds(old.LastReadableNo(group, Now()) * interval);
                double gap = (this.sessions[(int)newSessionNo].Origin - lastTime).TotalSeconds / interval;
                lackNum = Math.Max(0, (long)Math.Round(gap) - 1);
                return true;
            }
        }

        public string GetDeviceSerialNo()
        {
            return this.serialNo;
        }

        private DateTime Now()
        {
            return this.clockBase + TimeSpan.FromTicks((long)((DateTime.Now - this.wallBase).Ticks * this.speed));
        }

        private Session Current()
        {
            return (this.sessions.Count > 0) ? this.sessions[this.sessions.Count - 1] : null;
        }

        /// <summary>
        /// One session: scans of every group numbered from 0 at Origin.
        /// </summary>
        private class Session
        {
            public Session(DeviceMonitorSetting setting, DateTime origin)
            {
                Setting = setting;
                Origin = origin;
                Reason = MonitorSessionStopReason.None;
                int groupNum = setting.MonitorGroups.Count;
                Barricades = new Dictionary<long, long>[groupNum];
                ReleasedFrom = new long[groupNum];
                for (int i = 0; i < groupNum; i++)
                {
                    Barricades[i] = new Dictionary<long, long>();
                    ReleasedFrom[i] = long.MaxValue;
                }
            }

            public DeviceMonitorSetting Setting { get; private set; }
            public DateTime Origin { get; private set; }
            public bool Stopped { get; private set; }
            public DateTime StopTime { get; private set; }
            public MonitorSessionStopReason Reason { get; set; }
            public Dictionary<long, long>[] Barricades { get; private set; }
            public long[] ReleasedFrom { get; private set; }

            public void Stop(DateTime time, MonitorSessionStopReason reason)
            {
                Stopped = true;
                StopTime = time;
                Reason = reason;
            }

            public long LastReadableNo(int group, DateTime now)
            {
                // A group with no channels has no scans.
                if (Setting.MonitorGroups[group].Channels.Count == 0)
                {
                    return -1;
                }
                DateTime end = Stopped ? StopTime : now;
                long newest = (long)Math.Floor((end - Origin).TotalSeconds / Setting.MonitorGroups[group].MonitorInterval + 1e-9);
                return Math.Min(newest, ReleasedFrom[group] - 1);
            }

            /// <summary>
            /// Scans beginNo..endNo: per channel a 2-byte status (alarm bit 1 above max, 2 below
            /// min) and the value in the channel type's data type.
            /// </summary>
            public byte[] MakeScans(int group, long beginNo, long endNo)
            {
                MonitorGroupSetting mgs = Setting.MonitorGroups[group];
                List<TagInfo> tags = new List<TagInfo>();
                int scanSize = 0;
                foreach (ChannelInfo ch in mgs.Channels)
                {
                    TagInfo tag = new TagInfo() { decimalPoint = (short)ch.decimalPoint };
                    ChannelTypeConvertor.ConvertChTypeToDataType(ch.type, ref tag.dataType);
                    tags.Add(tag);
                    scanSize += 2 + DataType.GetValueSize(tag.dataType);
                }
                byte[] data = new byte[(endNo - beginNo + 1) * scanSize];
                int pos = 0;
                for (long no = beginNo; no <= endNo; no++)
                {
                    for (int c = 0; c < tags.Count; c++)
                    {
                        ChannelInfo ch = mgs.Channels[c];
                        double wave = Math.Sin(2 * Math.PI * no * mgs.MonitorInterval / WavePeriod + c);
                        double value = (ch.max + ch.min) / 2 + (ch.max - ch.min) / 2 * 1.1 * wave;
                        ushort status = (ushort)(value > ch.max ? 1 : value < ch.min ? 2 : 0);
                        BitConverter.GetBytes(status).CopyTo(data, pos);
                        DataType.WriteValue(data, pos + 2, tags[c], value);
                        pos += 2 + DataType.GetValueSize(tags[c].dataType);
                    }
                }
                return data;
            }
        }
    }
}
