using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.DAQEngine;
using MelviRix.Device;
using MelviRix.Device.StandIn;
using Xunit;
using static MelviRix.DAQEngine.Tests.TestSupport;

namespace MelviRix.DAQEngine.Tests
{
    public class DeviceTests
    {
        private static MonitorGroupSetting Group(int no, double interval, double recordInterval, params int[] channelTypes)
        {
            var group = new MonitorGroupSetting { MonirotGroupNo = no, MonitorInterval = interval, RecordInterval = recordInterval };
            foreach (int type in channelTypes)
            {
                // Channels are numbered as the group number times ten plus their index, so group 1
                // with types 1 and 2 gets channels 10 and 11, tagged ch10 and ch11.
                int chNo = no * 10 + group.Channels.Count;
                // Every channel spans -50..50, and its decimal point equals its type, so Int16
                // channels get 1 and Int32 channels get 2.
                group.Channels.Add(new ChannelInfo { no = chNo, type = type, tagNo = "ch" + chNo, decimalPoint = type, min = -50, max = 50 });
            }
            return group;
        }

        private static StandInLogger Device(double speed, params MonitorGroupSetting[] groups)
        {
            var setting = new DeviceMonitorSetting();
            setting.MonitorGroups.AddRange(groups);
            // Speed is set right after construction, so device time runs that many times as fast
            // as the wall clock from the start.
            return new StandInLogger(setting, "SN-1") { Speed = speed };
        }

        private static StandInLogger TwoGroups(double speed = 20)
        {
            // Group 1 scans every 0.5 s with an Int16 and an Int32 channel and records every 1 s;
            // group 2 scans every 1 s with one Int16 channel and records every 2 s.
            return Device(speed, Group(1, 0.5, 1.0, 1, 2), Group(2, 1.0, 2.0, 1));
        }

        private static long NewestNo(MultiIntervalWork work, int group)
        {
            long startNo, endNo;
            work.GetDataRange(group, out startNo, out endNo);
            return endNo;
        }

        /// <summary>
        /// The call gets the collection's Add as its completion handler and must return true; the
        /// code that the handler reports is then taken and compared with expected.
        /// </summary>
        private static void Run(Func<Action<WorkErrorCode>, bool> call, WorkErrorCode expected = WorkErrorCode.None)
        {
            var results = new BlockingCollection<WorkErrorCode>();
            Assert.True(call(results.Add));
            Assert.Equal(expected, Take(results));
        }

        [Fact]
        public void MonitorReadsEveryGroupFromTheDevice()
        {
            var work = new MultiIntervalWork(TwoGroups());
            Run(work.StartCollection);
            Assert.Equal(2, work.DataProviderNum);
            Assert.Equal(CommStatus.Connected, work.GetDevCommStatus());
            // At speed 20, group 1 gives forty scans and group 2 twenty scans per wall second, so
            // this wait lasts about half a second.
            WaitUntil(() => NewestNo(work, 0) >= 20 && NewestNo(work, 1) >= 10, "scans of both groups");

            long first = -1, last = -1;
            IDataProvider data = work.GetDataProvider(0, ref first, ref last);
            for (long no = first; no <= last; no++)
            {
                double value;
                ushort status;
                data.GetData(1, no, out value, out status);
                Assert.InRange(value, -55.0, 55.0);
                // The low byte of status holds the alarm bits, which must be set exactly when the
                // value is outside -50..50; for example, 52 needs a bit and 49 none.
                Assert.Equal(value > 50 || value < -50, (status & 0xff) != 0);
            }
            Run(h => work.StopCollection(RecordStopAction.None, h));
            Assert.Equal(LoggerStatus.Stop, work.GetLoggerStatus());
        }

        [Fact]
        public void RecordWritesAFilePerGroupAndDrivesMathAndRecord()
        {
            StandInLogger device = TwoGroups();
            var work = new MultiIntervalWork(device);
            // Before collection starts, math start, stop and reset must each be refused.
            Assert.False(work.StartMath() || work.StopMath() || work.ResetMath());
            Run(work.StartCollection);
            Assert.True(work.ResetMath());
            // The count of 1 shows that the accepted reset reached the device once.
            Assert.Equal(1, device.MathResetCount);

            string dir = NewFolder();
            Run(h => work.StartRecord(dir, "dev", false, RecordStartAction.StartCalcAndRecord, h));
            // StartCalcAndRecord turns on both the device's math and its recording.
            Assert.True(device.MathRunning && device.Recording);
            Assert.True(work.StopMath());
            Assert.False(device.MathRunning);
            Assert.True(work.StartMath());
            // Index 1 is group 2, scanned every second, so twelve more scans are twelve device
            // seconds, about six records at its 2 s record interval; the check below asks for only
            // four.
            long recordStart = NewestNo(work, 1);
            WaitUntil(() => NewestNo(work, 1) >= recordStart + 12, "recorded scans");
            Run(h => work.StopRecord(RecordStopAction.StopCalcAndRecord, h));
            Assert.False(device.MathRunning || device.Recording);

            // A file name joins the prefix, the group number and the record interval. Each file's
            // interval must match its group's record interval, and its origin must fall on a whole
            // multiple of that interval in the time of day: 10:00:04 passes for 2 s, and 10:00:03
            // does not.
            foreach (var (name, interval) in new[] { ("dev-1-1s.ptf", 1.0), ("dev-2-2s.ptf", 2.0) })
            {
                PtfContent file = PtfContent.Read(Path.Combine(dir, name));
                Assert.Equal(interval, file.Interval);
                Assert.Equal(0, file.OriginTime.TimeOfDay.TotalSeconds % interval);
                Assert.True(file.Records.Count >= 4);
            }
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }

        [Fact]
        public void MarkIsKeptWithTheTimeOfItsScan()
        {
            var work = new SingleIntervalWork(Device(20, Group(1, 0.5, 1.0, 2)));
            Run(work.StartCollection);
            long startNo, endNo;
            // The loop waits until scan 5 of the 0.5 s group is readable, so that endNo - 2 is at
            // least 3.
            WaitUntil(() => { work.GetDataRange(out startNo, out endNo); return endNo >= 5; }, "scans");
            work.GetDataRange(out startNo, out endNo);
            Assert.True(work.AppendMark(1, endNo - 2, "m"));

            int from = 0, to = -1;
            List<DataMark> marks = work.GetMarks(ref from, ref to);
            Assert.Single(marks);
            Assert.Equal((endNo - 2, "m"), (marks[0].dataNo, marks[0].label));
            IDataProvider data = work.CloneDataProvider();
            // Scan n lies n times 0.5 s after the origin, so for endNo 9 the mark is on scan 7, at
            // the origin plus 3.5 s.
            Assert.Equal(data.OriginTime.AddSeconds((endNo - 2) * 0.5), marks[0].dataTime);
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }

        [Fact]
        public void MarkDuringRecordingIsWrittenToItsRecord()
        {
            var work = new SingleIntervalWork(Device(20, Group(1, 0.5, 1.0, 2)));
            Run(work.StartCollection);
            string dir = NewFolder();
            Run(h => work.StartRecord(dir, "marked", false, RecordStartAction.None, h));
            long startNo, endNo;
            work.GetDataRange(out startNo, out endNo);
            // The wait lets three scans arrive after the newest one at record start, so that endNo
            // + 1 is readable when the mark is set on it.
            WaitUntil(() => { work.GetDataRange(out startNo, out long newest); return newest >= endNo + 3; }, "scans");
            Assert.True(work.AppendMark(1, endNo + 1, "rec"));
            Run(h => work.StopRecord(RecordStopAction.None, h));

            PtfContent file = PtfContent.Read(Path.Combine(dir, "marked.ptf"));
            Assert.Equal(new[] { "rec" }, file.MarkLabels);
            double secondsAfterFirstRecord = (file.MarkDataTimes[0] - file.OriginTime).TotalSeconds;
            // The mark's number in the file is its time after the file's origin in record
            // intervals, rounded up: 2.5 s at a 1 s interval gives record 3.
            Assert.Equal((long)Math.Ceiling(secondsAfterFirstRecord / file.Interval), file.MarkNos[0]);
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }

        [Fact]
        public void AlarmBitsRaiseAlarmsUntilAcknowledged()
        {
            // At speed 20 a tick reads ten device seconds and can step over a whole alarm; at 4 it
            // reads two, so alarms are still on after some ticks.
            var work = new MultiIntervalWork(TwoGroups(4));
            int changed = 0;
            // Interlocked keeps the count right even if the event is raised off the test thread.
            work.AlarmChangedEvent = (s, e) => Interlocked.Increment(ref changed);
            Assert.Empty(work.GetAlarms());
            Run(work.StartCollection);
            WaitUntil(() => changed > 0, "an alarm");
            WaitUntil(() => work.GetLoggerState().alarmOn, "alarmOn while an alarm is on");
            Run(h => work.StopCollection(RecordStopAction.None, h));

            // Alarms outlive the stop. Their tags come from Group, so they start with ch, and the
            // hold stays on until AckAlarm clears it.
            List<AlarmInfo> alarms = work.GetAlarms();
            Assert.NotEmpty(alarms);
            Assert.StartsWith("ch", alarms[0].tag.tagNo);
            Assert.True(work.GetAlarmHold());
            work.AckAlarm();
            Assert.False(work.GetAlarmHold());
        }

        [Fact]
        public void DeviceErrorsReachTheHandlerOrTheEvent()
        {
            var empty = new MultiIntervalWork(Device(1, Group(1, 1.0, 1.0)));
            Run(empty.StartCollection, WorkErrorCode.NoAvailableChannel);
            Assert.Equal(WorkErrorCode.NoAvailableChannel, empty.GetLastError());
            Run(h => empty.StopCollection(RecordStopAction.None, h));

            StandInLogger device = TwoGroups();
            var work = new MultiIntervalWork(device);
            var errors = new BlockingCollection<MonitorErrorType>();
            work.MonitorErrorEvent = (s, type) => errors.Add(type);
            Run(work.StartCollection);
            device.ChangeSetting(new DeviceMonitorSetting());
            MonitorErrorType error;
            Assert.True(errors.TryTake(out error, TimeOut));
            Assert.Equal(MonitorErrorType.NoAvailableChannel, error);
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }

        [Fact]
        public void DataGapBetweenSessionsIsBridgedWithLackScans()
        {
            var work = new MultiIntervalWork(TwoGroups());
            Run(work.StartCollection);
            WaitUntil(() => NewestNo(work, 0) >= 10, "scans");
            Run(h => work.StopCollection(RecordStopAction.None, h));
            // Read after the stop, this is the last scan of the old session, and the new session's
            // scans are numbered on from it.
            long oldEnd = NewestNo(work, 0);
            Assert.False(work.GetLoggerState().dataLack);
            // One wall second at speed 20 is 20 device seconds, forty scans of the 0.5 s group.
            Thread.Sleep(1000);

            Run(work.StartCollection);
            WaitUntil(() => NewestNo(work, 0) >= oldEnd + 60, "scans of the new session");
            long first = oldEnd + 1, last = -1;
            IDataProvider data = work.GetDataProvider(0, ref first, ref last);
            int lack = 0;
            for (long no = first; no <= last; no++)
            {
                double value;
                ushort status;
                data.GetData(0, no, out value, out status);
                // A nonzero high byte of status marks a scan that fills the gap. Each such scan
                // must directly follow the one before, so the lack scans form one unbroken run
                // starting at oldEnd + 1.
                if (status >> 8 != 0)
                {
                    Assert.Equal(first + lack, no);
                    lack++;
                }
            }
            // The pause of one second of wall-clock time is twenty seconds, forty scans, of device
            // time; the last tick before the stop and the whole-second origin add to it or take off.
            Assert.InRange(lack, 30, 120);
            // dataLack is false after the first session and becomes true only once the gap is
            // bridged.
            Assert.True(work.GetLoggerState().dataLack);
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }

        [Fact]
        public void ChangedSettingIsReported()
        {
            StandInLogger device = TwoGroups();
            var work = new MultiIntervalWork(device);
            int changed = 0;
            work.DeviceConfigChangedEvent = (s, e) => Interlocked.Increment(ref changed);
            Run(work.StartCollection);
            WaitUntil(() => NewestNo(work, 0) >= 2, "scans");
            var setting = new DeviceMonitorSetting();
            setting.MonitorGroups.Add(Group(1, 1.0, 1.0, 2));
            device.ChangeSetting(setting);
            WaitUntil(() => changed > 0, "DeviceConfigChangedEvent");
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }

        [Fact]
        public void AutoStopIsMetOnceAtAWholeMinute()
        {
            var work = new MultiIntervalWork(Device(40, Group(1, 0.5, 1.0, 1)));
            var meetTimes = new List<DateTime>();
            work.MeetConditionEvent = (s, time) => meetTimes.Add(time);
            // With a run time of zero, the condition is due at the first whole minute of
            // recording.
            work.SetStopCondition(new StopConditionSetting { Type = ConditionType.AutoStop, RunTime = TimeSpan.Zero, SampleDataInterval = 1 });
            Run(work.StartCollection);
            Run(h => work.StartRecord(NewFolder(), "auto", false, RecordStartAction.None, h));
            WaitUntil(() => meetTimes.Count > 0, "MeetConditionEvent");
            TimeSpan recordTime = work.GetLoggerState().recordTime;
            // Six wall seconds at speed 40 are 240 device seconds, four more whole minutes, yet
            // the condition must not be met again and recordTime must not move.
            Thread.Sleep(6000);

            Assert.Single(meetTimes);
            // The time of day minus its floor in whole minutes must be zero: 10:15:00 passes, and
            // 10:15:30 does not.
            Assert.Equal(TimeSpan.Zero, meetTimes[0].TimeOfDay - TimeSpan.FromMinutes(Math.Floor(meetTimes[0].TimeOfDay.TotalMinutes)));
            Assert.Equal(recordTime, work.GetLoggerState().recordTime);
            Run(h => work.StopRecord(RecordStopAction.None, h));
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }

        [Fact]
        public void AutoStopAndMarksPassOverAnUnusedGroup()
        {
            // The first group has no channel. Reading at most 1000 scans a tick, the 0.1 s group
            // gets 100 device seconds a tick and meets its ten minutes ticks after the 1 s group.
            var work = new MultiIntervalWork(Device(6000, Group(1, 1.0, 1.0), Group(2, 0.1, 1.0, 1), Group(3, 1.0, 1.0, 1)));
            var meetTimes = new List<DateTime>();
            work.MeetConditionEvent = (s, time) => meetTimes.Add(time);
            work.SetStopCondition(new StopConditionSetting { Type = ConditionType.AutoStop, RunTime = TimeSpan.FromMinutes(10), SampleDataInterval = 1 });
            Run(work.StartCollection);
            Run(h => work.StartRecord(NewFolder(), "unused", false, RecordStartAction.None, h));
            // A mark on the group without channels is still accepted.
            Assert.True(work.AppendMark(0, 1, 0, "unused"));
            WaitUntil(() => meetTimes.Count > 0, "MeetConditionEvent");

            // The meet time must be a real time, not DateTime.MinValue.
            Assert.NotEqual(DateTime.MinValue, meetTimes[0]);
            Run(h => work.StopRecord(RecordStopAction.None, h));
            Run(h => work.StopCollection(RecordStopAction.None, h));
        }
    }
}
