/*
 * Runs one pass of collection and recording through a MultiIntervalWork and prints the outcome of
 * each step. The work is built from two MonitorGroupInfo entries when the second argument is
 * "sim", and otherwise from a StandInLogger with a two-group setting. Every start or stop request
 * passes results.Add as its callback, and Call then takes one code from that shared collection, so
 * the requests run strictly one after another. A mark is set on group 0's newest scan while
 * recording; afterwards each group's scan range, file size and first alarms are printed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.DAQEngine;
using MelviRix.Device;
using MelviRix.Device.StandIn;

namespace MelviRix.DAQEngine.Example
{
    /// <summary>
    /// Runs one monitor and record cycle over the stand-in logger, or with "sim" on generated
    /// waves, and prints what it got.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <folder> [sim]");
                return 1;
            }
            // The folder is made absolute, and created if it does not exist, before any file name
            // is joined to it.
            string folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);

            MultiIntervalWork work;
            // Only an exact, case-sensitive "sim" as the second argument picks the generated
            // waves; any other value uses the StandInLogger.
            if (args.Length > 1 && args[1] == "sim")
            {
                work = new MultiIntervalWork(new List<MonitorGroupInfo> { new MonitorGroupInfo(1, 0.5, 1.0), new MonitorGroupInfo(2, 1.0, 2.0) });
            }
            else
            {
                DeviceMonitorSetting setting = new DeviceMonitorSetting();
                setting.MonitorGroups.Add(Group(1, 0.5, 1.0, new ChannelInfo { no = 1, type = 1, tagNo = "TEMP1", unit = "C", decimalPoint = 1, min = -20, max = 80 },
                    new ChannelInfo { no = 2, type = 2, tagNo = "VOLT1", unit = "V", decimalPoint = 3, min = -5, max = 5 }));
                setting.MonitorGroups.Add(Group(2, 1.0, 2.0, new ChannelInfo { no = 3, type = 1, tagNo = "TEMP2", unit = "C", decimalPoint = 1, min = 0, max = 100 }));
                // The stand-in's clock runs ten times as fast as the wall clock.
                work = new MultiIntervalWork(new StandInLogger(setting, "STANDIN-0001") { Speed = 10 });
            }

            BlockingCollection<WorkErrorCode> results = new BlockingCollection<WorkErrorCode>();
            Console.WriteLine("StartCollection: {0}", Call(work.StartCollection(results.Add), results));
            Console.WriteLine("State: {0}", work.GetLoggerStatus());
            Console.WriteLine("StartRecord: {0}", Call(work.StartRecord(folder, "example", false, RecordStartAction.StartCalcAndRecord, results.Add), results));
            Console.WriteLine("State: {0}, files: {1}", work.GetLoggerStatus(), string.Join(", ", work.ActiveFileNames));

            // The mark goes on the newest scan a moment into the recording, so a record holds it.
            Thread.Sleep(2000);
            long startNo, endNo;
            // Group index 0 reports its held range; endNo is its newest scan number, and the mark
            // below goes on it.
            work.GetDataRange(0, out startNo, out endNo);
            Console.WriteLine("AppendMark at scan {0}: {1}", endNo, work.AppendMark(0, 1, endNo, "example mark"));
            Thread.Sleep(5000);
            Console.WriteLine("Record time: {0}", work.GetLoggerState().recordTime);

            Console.WriteLine("StopRecord: {0}", Call(work.StopRecord(RecordStopAction.StopCalcAndRecord, results.Add), results));
            // For each data provider, the held range, the group number and the size of that
            // group's file in the folder are printed.
            for (int i = 0; i < work.DataProviderNum; i++)
            {
                work.GetDataRange(i, out startNo, out endNo);
                MonitorGroupInfo info = work.MonitorGroupInfos[i];
                Console.WriteLine("Group {0}: scans {1}..{2}, file {3} ({4} bytes)", info.MonitorGroupNo, startNo, endNo,
                    info.FileName, new FileInfo(Path.Combine(folder, info.FileName)).Length);
            }
            List<AlarmInfo> alarms = work.GetAlarms();
            Console.WriteLine("Alarms: {0}", alarms.Count);
            // At most the first five alarms are printed; a recoverTime of DateTime.MinValue means
            // the alarm has not ended.
            foreach (AlarmInfo alarm in alarms.GetRange(0, Math.Min(5, alarms.Count)))
            {
                Console.WriteLine("  {0} from {1:HH:mm:ss.f} to {2}", alarm.tag.tagNo, alarm.alarmTime,
                    alarm.recoverTime == DateTime.MinValue ? "(ongoing)" : alarm.recoverTime.ToString("HH:mm:ss.f"));
            }
            // Collection stops with RecordStopAction.None after the record has already been
            // stopped above.
            Console.WriteLine("StopCollection: {0}", Call(work.StopCollection(RecordStopAction.None, results.Add), results));
            Console.WriteLine("State: {0}", work.GetLoggerStatus());
            return 0;
        }

        /// <summary>
        /// Builds one monitor group setting with the given number and intervals, and adds the
        /// channels in the order given.
        /// </summary>
        static MonitorGroupSetting Group(int no, double interval, double recordInterval, params ChannelInfo[] channels)
        {
            MonitorGroupSetting group = new MonitorGroupSetting() { MonirotGroupNo = no, MonitorInterval = interval, RecordInterval = recordInterval };
            group.Channels.AddRange(channels);
            return group;
        }

        /// <summary>
        /// A refused request returns at once without waiting; an accepted one waits up to 30
        /// seconds for the next code in results and reports "no answer" if none comes.
        /// </summary>
        static string Call(bool accepted, BlockingCollection<WorkErrorCode> results)
        {
            WorkErrorCode code;
            if (!accepted)
            {
                return "refused";
            }
            return results.TryTake(out code, TimeSpan.FromSeconds(30)) ? code.ToString() : "no answer";
        }
    }
}
