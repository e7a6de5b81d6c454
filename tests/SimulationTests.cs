/*
 * Runs MultiIntervalWork end to end on simulated sine data in two monitor groups, with 0.1 s and
 * 0.2 s scans both recorded at 1 s. The tests cover monitoring, recording to .ptf files that
 * PtfContent reads back, auto-stop settings, and refusal of a control call made while another is
 * pending. A control call returns true when accepted and reports its WorkErrorCode later to the
 * given handler. The tests push those codes into a BlockingCollection and Take each one before the
 * next call. While the simulation runs, they poll data ranges with WaitUntil.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.DAQEngine;
using Xunit;
using static MelviRix.DAQEngine.Tests.TestSupport;

namespace MelviRix.DAQEngine.Tests
{
    public class SimulationTests
    {
        private static MultiIntervalWork NewWork()
        {
            MultiIntervalWork work = new MultiIntervalWork(new List<MonitorGroupInfo>
            {
                new MonitorGroupInfo(1, 0.1, 1.0),
                new MonitorGroupInfo(2, 0.2, 1.0),
            });
            // The simulated sine stays between -50 and 50; the read-back loop below checks values
            // against that range.
            work.SetSimuParam(new SimulationParam(DataProviderGenerator.WaveType.Sine, -50.0, 50.0, 2.0));
            return work;
        }

        [Fact]
        public void WholeCycleMonitorsAndRecordsBothGroups()
        {
            MultiIntervalWork work = NewWork();
            var results = new BlockingCollection<WorkErrorCode>();
            int ready = 0, started = 0, stopped = 0;
            // The events bump these counters. The tests read them only after Take has returned the
            // result of the call that raised them.
            work.DataProviderReadyEvent = (s, e) => ready++;
            work.RecordStartedEvent = (s, e) => started++;
            work.RecordStoppedEvent = (s, e) => stopped++;

            Assert.True(work.StartCollection(results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
            Assert.Equal(LoggerStatus.Monitor, work.GetLoggerStatus());
            Assert.Equal(1, ready);
            Assert.Equal(2, work.DataProviderNum);

            long startNo, endNo;
            // Waits until group index 1 has produced scans up to at least number 5, so the data
            // reads below have something to return.
            WaitUntil(() => { work.GetDataRange(1, out startNo, out endNo); return endNo >= 5; }, "scans");
            Assert.Equal(100 * 10, work.GetData(0, -1).Length);
            long first = -1, last = -1;
            // first and last come back filled with an inclusive range, and the returned part holds
            // exactly that many scans.
            IDataProvider part = work.GetDataProvider(1, ref first, ref last);
            Assert.Equal(last - first + 1, part.DataNum);
            for (long no = first; no <= last; no++)
            {
                double value;
                ushort status;
                Assert.True(part.GetData(99, no, out value, out status));
                Assert.InRange(value, -50.0, 50.0);
            }
            Assert.True(work.CloneDataProvider(0).DataNum >= 10);

            string dir = NewFolder();
            // Recording creates one file per group, named prefix-groupNo-interval.
            Assert.True(work.StartRecord(dir, "sim", false, RecordStartAction.None, results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
            Assert.Equal(LoggerStatus.Record, work.GetLoggerStatus());
            Assert.Equal(1, started);
            string[] names = { "sim-1-1s.ptf", "sim-2-1s.ptf" };
            Assert.Equal(names, work.ActiveFileNames);
            Assert.Equal(names, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));

            // The end number at record start is the baseline; the wait below lets 15 more scans of
            // that group arrive.
            work.GetDataRange(1, out startNo, out long recordStart);
            WaitUntil(() => { work.GetDataRange(1, out startNo, out endNo); return endNo >= recordStart + 15; }, "recording");
            Assert.True(work.StopRecord(RecordStopAction.None, results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
            Assert.Equal(LoggerStatus.Monitor, work.GetLoggerStatus());
            // The stop event may fire more than once, so only a lower bound is checked.
            Assert.True(stopped >= 1);
            foreach (string name in names)
            {
                // Each group's file is read back, checking the 1 s record interval and at least
                // two records.
                PtfContent file = PtfContent.Read(Path.Combine(dir, name));
                Assert.Equal(1.0, file.Interval);
                Assert.True(file.Records.Count >= 2);
            }

            Assert.True(work.StopCollection(RecordStopAction.None, results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
            Assert.Equal(LoggerStatus.Stop, work.GetLoggerStatus());
        }

        [Fact]
        public void SimulatedRecordingWithAutoStopKeepsRunningAndStops()
        {
            MultiIntervalWork work = NewWork();
            // Default AutoStop settings do not end the recording within this run, so StopRecord
            // below still finds it active.
            work.SetStopCondition(new StopConditionSetting { Type = ConditionType.AutoStop });
            var results = new BlockingCollection<WorkErrorCode>();
            Assert.True(work.StartCollection(results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
            string dir = NewFolder();
            Assert.True(work.StartRecord(dir, "auto", false, RecordStartAction.None, results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));

            long startNo, recordStart, endNo;
            work.GetDataRange(0, out startNo, out recordStart);
            WaitUntil(() => { work.GetDataRange(0, out startNo, out endNo); return endNo >= recordStart + 15; }, "recording");
            Assert.True(work.StopRecord(RecordStopAction.None, results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
            Assert.Equal(LoggerStatus.Monitor, work.GetLoggerStatus());
            // After the stop, no files are active, but the auto-1-1s.ptf file already written
            // keeps its records.
            Assert.Empty(work.ActiveFileNames);
            Assert.NotEmpty(PtfContent.Read(Path.Combine(dir, "auto-1-1s.ptf")).Records);
            Assert.True(work.StopCollection(RecordStopAction.None, results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
        }

        [Fact]
        public void ControlCallWhileOneIsPendingIsRefused()
        {
            MultiIntervalWork work = NewWork();
            var results = new BlockingCollection<WorkErrorCode>();
            bool? second = null;
            // The handler calls StopCollection before posting the start result, so that call is
            // made while the start is still pending. Because Take waits for the posted code,
            // second is set by the time it is checked.
            Assert.True(work.StartCollection(code =>
            {
                second = work.StopCollection(RecordStopAction.None, results.Add);
                results.Add(code);
            }));
            Assert.Equal(WorkErrorCode.None, Take(results));
            // A null would also fail this assertion, so it checks both that the second call ran
            // and that it was refused.
            Assert.False(second);
            Assert.True(work.StopCollection(RecordStopAction.None, results.Add));
            Assert.Equal(WorkErrorCode.None, Take(results));
        }
    }
}
