/*
 * Tests the engine's parts one at a time on in-memory data: the down-sampler, the stop-condition
 * checker, work file naming and rollover, settings serialization and cloning, async action
 * timeouts, the memory provider's buffer rules, and alarm tracking. Most tests build a
 * MemDataProvider from Tags and from raw scans made by Scans. They feed it to the part under test
 * and read the results back through GetData, GetMark or the part's own properties. A gap or
 * invalid sample shows up in these tests as a nonzero high byte in the ushort status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.DAQEngine;
using Xunit;

namespace MelviRix.DAQEngine.Tests
{
    public class PartTests
    {
        /// <summary>
        /// Base time for every provider in this class, so expected sample times can be written as
        /// offsets from it.
        /// </summary>
        private static readonly DateTime Ten = new DateTime(2026, 1, 5, 10, 0, 0);

        /// <summary>
        /// Channel numbers start at 1 while tag indexes start at 0. With one tag,
        /// JudgeChannels.Add(1) in Meets therefore names the single tag.
        /// </summary>
        private static List<TagInfo> Tags(int num = 1)
        {
            var tags = new List<TagInfo>();
            for (int i = 0; i < num; i++)
            {
                tags.Add(new TagInfo { index = (short)i, tagNo = "t" + i, dataType = DataType.Double, channelInfo = new ChannelInfo { no = i + 1 } });
            }
            return tags;
        }

        /// <summary>
        /// One-channel double scans with the given values and statuses.
        /// </summary>
        private static byte[] Scans(double[] values, ushort[] statuses)
        {
            // Each scan takes 10 bytes: a ushort status at offset 0 followed by a double value at
            // offset 2, in BitConverter's host byte order. statuses must be at least as long as
            // values.
            byte[] data = new byte[values.Length * 10];
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(statuses[i]).CopyTo(data, i * 10);
                BitConverter.GetBytes(values[i]).CopyTo(data, i * 10 + 2);
            }
            return data;
        }

        private static byte[] Scan(double value, ushort status = 0)
        {
            return Scans(new[] { value }, new[] { status });
        }

        /// <summary>
        /// Samples a 1 s source starting at 10:00:07 every 5 s into dst.
        /// </summary>
        private static DataSampler FiveSecondSampler(out MemDataProvider dst)
        {
            // Source scan n falls at 10:00:07 + n seconds. Destination record n falls at 10:00:00
            // + 5n seconds, so the first sample point the source can reach is 10:00:10, which is
            // scan 3.
            var src = new MemDataProvider(Tags(), 0, Ten.AddSeconds(7), 1.0, 100, true, false);
            dst = new MemDataProvider(Tags(), 0, Ten, 5.0, 100, true, false);
            var sampler = new DataSampler(true);
            sampler.Setup(src, 0, dst, 5.0);
            return sampler;
        }

        [Fact]
        public void DataSamplerSamplesOnClockBoundariesAndFillsGaps()
        {
            MemDataProvider dst;
            DataSampler sampler = FiveSecondSampler(out dst);

            // 10:00:07, 08, 09, 10: the first sample point is 10:00:10, scan 3.
            sampler.AppendData(0, Scans(new[] { 1.0, 2.0, 3.0, 4.0 }, new ushort[] { 0x01, 0x02, 0, 0 }));
            // Four scans reach only the 10:00:10 point, so exactly one record has been written.
            Assert.Equal(1, dst.NextNo);
            double value;
            ushort status;
            // The record takes the value of the scan on the sample point (4.0 from scan 3). Its
            // status ORs the statuses seen in its window: 0x01 | 0x02 | 0 | 0 = 0x03.
            dst.GetData(0, 0, out value, out status);
            Assert.Equal(4.0, value);
            Assert.Equal(0x03, status);

            // Scan 8 (10:00:15) closes the next window; scan 20 leaves the points 13 and 18 empty.
            sampler.AppendData(4, Scans(new[] { 5.0, 6.0, 7.0, 8.0, 9.0 }, new ushort[5]));
            sampler.AppendData(20, Scan(20.0));
            // Record 1 is scan 8 (10:00:15). Scan 20 is at 10:00:27, which passes the points
            // 10:00:20 and 10:00:25 with no scans in them, so records 2 and 3 are written as gaps,
            // giving 4 records.
            Assert.Equal(4, dst.NextNo);
            dst.GetData(0, 1, out value, out status);
            // Scans 4 to 8 hold 5.0 to 9.0, so record 1 takes 9.0 from scan 8.
            Assert.Equal(9.0, value);
            dst.GetData(0, 2, out value, out status);
            Assert.NotEqual(0, status >> 8);
            dst.GetData(0, 3, out value, out status);
            Assert.NotEqual(0, status >> 8);
            // The sampler expects scan 21 next, even though the window ending at scan 23 is not
            // closed yet.
            Assert.Equal(21, sampler.NextNo);
        }

        [Fact]
        public void DataSamplerMovesMarksToTheRecordHoldingTheirScan()
        {
            MemDataProvider dst;
            DataSampler sampler = FiveSecondSampler(out dst);
            // Six scans (0 to 5) reach only sample point 3, so only record 0 exists when the marks
            // arrive.
            sampler.AppendData(0, Scans(new double[6], new ushort[6]));

            // Sample points 3, 8, 13: scan 3 is record 0, scans 4..8 record 1, 9..13 record 2.
            foreach (long no in new long[] { 3, 5, 9 })
            {
                // The scan-to-record mapping is computed even for records 1 and 2, which are not
                // written yet: mark 3 goes to record 0, 5 to record 1 and 9 to record 2.
                sampler.AppendMark(new DataMark { dataNo = no });
            }
            var numbers = new List<long>();
            for (int i = 0; i < dst.MarkNum; i++)
            {
                DataMark mark = new DataMark();
                dst.GetMark(i, ref mark);
                numbers.Add(mark.dataNo);
            }
            Assert.Equal(new long[] { 0, 1, 2 }, numbers);

            // Scan -2, before the sampler's start, would come out at record -1: no record holds it.
            sampler.AppendMark(new DataMark { dataNo = -2 });
            // The mark at scan -2 is dropped instead of being stored, so the count stays at 3.
            Assert.Equal(3, dst.MarkNum);
        }

        /// <summary>
        /// Scan i falls at Ten + 10i seconds, with value(i) and status(i). It is judged by one
        /// CheckCondition call against an AutoStop on channel 1 that uses 3 samples spaced 1 apart.
        /// The call returns ConditionMeet and hands out MeetTime.
        /// </summary>
        private static bool Meets(Func<int, double> value, Func<int, ushort> status, TimeSpan runTime, int scanNum, out DateTime meetTime)
        {
            var setting = new StopConditionSetting { Type = ConditionType.AutoStop, RunTime = runTime, SampleDataNum = 3, SampleDataInterval = 1 };
            setting.JudgeChannels.Add(1);
            var data = new MemDataProvider(Tags(), 0, Ten, 10.0, 1000, true, false);
            for (int i = 0; i < scanNum; i++)
            {
                data.AppendData(i, Scan(value(i), status(i)));
            }
            var info = new MonitorGroupInfo(1, 10.0, 10.0) { DataProvider = data };
            var checker = new StopConditionChecker { ConditionSetting = setting };
            checker.Setup(new List<IDataProvider> { data }, new List<MonitorGroupInfo> { info });
            // CheckCondition is only called once Setup has left the checker Ready; otherwise the
            // test fails here.
            Assert.True(checker.Ready);
            checker.CheckCondition(new List<IDataProvider> { data });
            meetTime = checker.MeetTime;
            return checker.ConditionMeet;
        }

        [Fact]
        public void StopConditionMeetsOnlyOnSteadyValidSamples()
        {
            DateTime meetTime;
            // 13 scans run from 10:00:00 to 10:02:00. A constant 20.0 meets the condition exactly
            // at the end of the two-minute run time.
            Assert.True(Meets(i => 20.0, i => 0, TimeSpan.FromMinutes(2), 13, out meetTime));
            Assert.Equal(Ten.AddMinutes(2), meetTime);

            // A value rising by 1 every scan is not steady, so the condition is not met.
            Assert.False(Meets(i => 20.0 + i, i => 0, TimeSpan.FromMinutes(2), 13, out meetTime));
            // Scan 6 (10:01:00) carries 0x0100 in its high status byte, which makes it an invalid
            // sample, so the condition is not met.
            Assert.False(Meets(i => 20.0, i => (ushort)(i == 6 ? 0x0100 : 0), TimeSpan.FromMinutes(2), 13, out meetTime));
            // At 10:01 only two samples (10:00, 10:01) lie after the start.
            Assert.False(Meets(i => 20.0, i => 0, TimeSpan.FromMinutes(1), 9, out meetTime));
        }

        [Fact]
        public void WorkDataFileNamesAreUniqueAndCloneRollsOver()
        {
            string dir = TestSupport.NewFolder();
            // An empty suffix is returned while no rec.ptf exists in the folder.
            Assert.Equal("", WorkDataFile.MakeUniqueFileNameSuffix(dir, "rec"));
            File.WriteAllText(Path.Combine(dir, "rec.ptf"), "");
            // The suffix counts up past each name already taken: rec.ptf gives -0001, then
            // rec-0001.ptf gives -0002.
            Assert.Equal("-0001", WorkDataFile.MakeUniqueFileNameSuffix(dir, "rec"));
            File.WriteAllText(Path.Combine(dir, "rec-0001.ptf"), "");
            Assert.Equal("-0002", WorkDataFile.MakeUniqueFileNameSuffix(dir, "rec"));

            var src = new MemDataProvider(Tags(), 0, Ten, 1.0, 100, true, false);
            var file = new WorkDataFile(dir, "roll", false, 1, 1.0, Guid.NewGuid(), "SN");
            Assert.True(file.Open());
            Assert.True(file.Setup(src, 1.0, null));
            // The clone continues a roll series. Once opened and set up, it gets the _01 name and
            // creates that file in the same folder.
            WorkDataFile next = file.Clone();
            Assert.True(next.Open());
            Assert.True(next.Setup(src, 1.0, null));
            Assert.Equal("roll_01.ptf", next.GetDataFileName());
            Assert.True(File.Exists(Path.Combine(dir, "roll_01.ptf")));
        }

        [Fact]
        public void StopConditionSettingSurvivesSerializationAndClone()
        {
            var setting = new StopConditionSetting
            {
                Type = ConditionType.AutoStop, Parameter = "p", RunTime = TimeSpan.FromMinutes(7), SampleDataNum = 4,
                SampleDataInterval = 2, WithoutTempUp = false, WithoutObviousChange = true, HasValueDiff = true, ValueLimit = 0.5,
                AmbientChannels = new List<int> { 3 }, JudgeChannels = new List<int> { 5, 6 },
            };
            // Round trip through DataContractSerializer. The stream must be rewound before
            // ReadObject, or reading would start at its end.
            var serializer = new DataContractSerializer(typeof(StopConditionSetting));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, setting);
            stream.Position = 0;
            var back = (StopConditionSetting)serializer.ReadObject(stream);
            StopConditionSetting clone = setting.Clone();
            foreach (StopConditionSetting s in new[] { back, clone })
            {
                Assert.Equal((setting.Type, setting.RunTime, setting.SampleDataNum, setting.SampleDataInterval, setting.WithoutTempUp),
                    (s.Type, s.RunTime, s.SampleDataNum, s.SampleDataInterval, s.WithoutTempUp));
                Assert.Equal((setting.WithoutObviousChange, setting.HasValueDiff, setting.ValueLimit),
                    (s.WithoutObviousChange, s.HasValueDiff, s.ValueLimit));
                Assert.Equal(setting.AmbientChannels, s.AmbientChannels);
                Assert.Equal(setting.JudgeChannels, s.JudgeChannels);
            }
            // Serialization keeps Parameter but Clone leaves it null. Clone also gives
            // JudgeChannels a new list with equal contents instead of sharing the original.
            Assert.Equal("p", back.Parameter);
            Assert.Null(clone.Parameter);
            Assert.NotSame(setting.JudgeChannels, clone.JudgeChannels);
        }

        [Fact]
        public void AsyncActionTimesOutOnlyAfterExecute()
        {
            // The body sleeps 100 ms against a 20 ms limit, five times longer than allowed.
            var action = new AsyncAction(() => Thread.Sleep(100), ActionType.StartRecord, TimeSpan.FromMilliseconds(20));
            // No timeout is reported before Execute, so the clock does not start at construction.
            Assert.False(action.IsTimeout());
            action.Execute();
            Assert.True(action.IsTimeout());
            Assert.Equal(ActionType.StartRecord, action.GetActionType());
        }
        [Fact]
        public void MemDataProviderFillsGapsSkipsHeldScansAndKeepsTheNewest()
        {
            // Origin scan 10 at Ten, 0.5 s per scan, room for 4 scans.
            var data = new MemDataProvider(Tags(), 10, Ten, 0.5, 4, true, false);
            // Appending at 12 while nothing is held stores both given scans, returns 2, and fills
            // scan 11 as a gap (checked below).
            Assert.Equal(2, data.AppendData(12, Scans(new[] { 1.0, 2.0 }, new ushort[2])));
            // Scan 13 is already held, so only scan 14 is stored and the return is 1.
            Assert.Equal(1, data.AppendData(13, Scans(new[] { 2.0, 3.0 }, new ushort[2])));
            double value;
            ushort status;
            Assert.True(data.GetData(0, 11, out value, out status));
            Assert.NotEqual(0, status >> 8);
            Assert.True(data.GetData(0, 14, out value, out status));
            Assert.Equal((3.0, 0), (value, (int)status));

            // Full at 4 scans: the oldest gives way.
            data.AppendData(15, Scan(4.0));
            long start = 0, end = 0;
            data.GetDataRange(ref start, ref end);
            // After scan 15 the buffer holds 12 to 15. The gap scans before 12 have given way to
            // newer ones.
            Assert.Equal((12L, 15L, 4L), (start, end, data.DataNum));
            Assert.Null(data.GetScanData(11));
            DateTime time;
            data.GetTime(15, out time);
            // Time is measured from the origin scan: (15 - 10) × 0.5 s = 2.5 s after Ten.
            Assert.Equal(Ten.AddSeconds(2.5), time);

            IDataProvider part = null;
            // The request for 14 to 20 is clipped to the held end, giving scans 14 and 15. Its
            // origin time is Ten + (14 - 10) × 0.5 s = 2 s.
            data.GetData(14, 20, ref part);
            Assert.Equal((14L, 16L, 2L), (part.OriginNo, part.NextNo, part.DataNum));
            Assert.Equal(Ten.AddSeconds(2), part.OriginTime);
            data.GetData(16, 20, ref part);
            // A range starting past the held data yields no provider at all.
            Assert.Null(part);
        }

        [Fact]
        public void AlarmsStartAndEndWithTheStatusLowByte()
        {
            var data = new MemDataProvider(Tags(2), 0, Ten, 1.0, 100, true, false);
            var alarms = new SortedSet<AlarmInfo>(new ByAlarmTime());
            var onGoing = new List<AlarmInfo>();
            // Two channels make each scan 20 bytes. Status 0x04 is set at offset 20 (scan 1,
            // channel 0), offset 30 (scan 1, channel 1) and offset 40 (scan 2, channel 0).
            byte[] scans = new byte[4 * 20];
            BitConverter.GetBytes((ushort)0x04).CopyTo(scans, 20);
            BitConverter.GetBytes((ushort)0x04).CopyTo(scans, 30);
            BitConverter.GetBytes((ushort)0x04).CopyTo(scans, 40);
            data.AppendData(0, scans);

            // Scans 0 and 1 start one alarm per channel, both at scan 1 and both still ongoing.
            Assert.True(AlarmHelper.AddAlarms(ref alarms, ref onGoing, data, 0, 2));
            Assert.Equal(2, alarms.Count);
            Assert.Equal(2, onGoing.Count);
            // No new starts or recoveries are found, so false is returned and both alarms stay
            // ongoing.
            Assert.False(AlarmHelper.AddAlarms(ref alarms, ref onGoing, data, 2, 2));
            // One channel recovers at scan 2 (Ten + 2 s) and the other at scan 3 (Ten + 3 s). This
            // empties the ongoing list and fills in the recover times.
            Assert.True(AlarmHelper.AddAlarms(ref alarms, ref onGoing, data, 2, 4));
            Assert.Empty(onGoing);
            AlarmInfo[] list = new List<AlarmInfo>(alarms).ToArray();
            Assert.Equal((1L, Ten.AddSeconds(3)), (list[0].dataNo, list[0].recoverTime));
            Assert.Equal((1L, Ten.AddSeconds(2)), (list[1].dataNo, list[1].recoverTime));

            // The hold on channel 1 outlasts the recovery and clears only on AckAlarm.
            Assert.True(data.GetChannel(1).GetAlarmHold());
            data.GetChannel(1).AckAlarm();
            Assert.False(data.GetChannel(1).GetAlarmHold());
        }
    }
}
