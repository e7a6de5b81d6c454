/*
 * Shared helpers for the engine tests, plus a reader for .ptf files. WaitUntil polls a condition
 * every 20 ms and fails the test after TimeOut. Take waits up to the same limit for the next
 * handler result. NewFolder makes a fresh temp directory for each test. PtfContent walks a .ptf
 * file field by field: it skips the header values the tests do not check, then collects record and
 * mark blocks until the end of the stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MelviRix.DAQEngine;
using Xunit;

namespace MelviRix.DAQEngine.Tests
{
    /// <summary>
    /// Polling, result handlers and temporary folders for the engine tests.
    /// </summary>
    static class TestSupport
    {
        /// <summary>
        /// One bound shared by polling and by result waits.
        /// </summary>
        public static readonly TimeSpan TimeOut = TimeSpan.FromSeconds(30);

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // The condition is checked before the deadline, so one that already holds returns at
            // once.
            DateTime end = DateTime.Now + TimeOut;
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public static WorkErrorCode Take(BlockingCollection<WorkErrorCode> results)
        {
            WorkErrorCode code;
            // Fails the test, rather than blocking forever, if no handler posts a result in time.
            Assert.True(results.TryTake(out code, TimeOut), "no result reached the handler");
            return code;
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so each test gets its own folder.
            // The folders are not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "daq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Reads back a .ptf file as the layout at the top of PtfFile describes it.
    /// </summary>
    class PtfContent
    {
        public double Interval;
        public DateTime OriginTime;
        public int ScanSize;
        public List<long> RecordNos = new List<long>();
        public List<byte[]> Records = new List<byte[]>();
        public List<long> MarkNos = new List<long>();
        public List<DateTime> MarkDataTimes = new List<DateTime>();
        public List<string> MarkLabels = new List<string>();

        /// <summary>
        /// BinaryReader has no field markers, so these reads must follow the writer's field order
        /// exactly. One extra or missing read shifts every later field.
        /// </summary>
        public static PtfContent Read(string path)
        {
            PtfContent c = new PtfContent();
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                Assert.Equal("PTF1", new string(r.ReadChars(4)));
                r.ReadBytes(16);
                r.ReadString();
                r.ReadInt32();
                r.ReadInt64();
                // Origin time is stored as ticks.
                c.OriginTime = new DateTime(r.ReadInt64());
                c.Interval = r.ReadDouble();
                int tagNum = r.ReadInt32();
                for (int i = 0; i < tagNum; i++)
                {
                    // Every tag has fixed fields followed by a flag that decides whether a further
                    // sub-block follows.
                    r.ReadInt16(); r.ReadString(); r.ReadString(); r.ReadInt16();
                    r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
                    if (r.ReadBoolean())
                    {
                        r.ReadInt32(); r.ReadInt32(); r.ReadString(); r.ReadInt32(); r.ReadDouble(); r.ReadDouble();
                    }
                }
                // An optional block ends with a count-prefixed list of entries, each a string
                // followed by two doubles.
                if (r.ReadBoolean())
                {
                    r.ReadInt32(); r.ReadInt32(); r.ReadInt32(); r.ReadBoolean();
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        r.ReadString(); r.ReadDouble(); r.ReadDouble();
                    }
                }
                // The body is a run of blocks up to the end of the stream, each starting with a
                // one-byte kind.
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    char kind = (char)r.ReadByte();
                    if (kind == 'R')
                    {
                        // A record block gives its first record number, a count and the scan size;
                        // its records are numbered consecutively from the first. ScanSize is
                        // overwritten by each block.
                        long first = r.ReadInt64();
                        int count = r.ReadInt32();
                        c.ScanSize = r.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            c.RecordNos.Add(first + i);
                            c.Records.Add(r.ReadBytes(c.ScanSize));
                        }
                    }
                    else
                    {
                        // Any block that is not a record block must be a mark block, or the test
                        // fails.
                        Assert.Equal('M', kind);
                        int count = r.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            // Each mark entry holds a number, a time as ticks, two skipped 64-bit
                            // values and a label.
                            c.MarkNos.Add(r.ReadInt64());
                            c.MarkDataTimes.Add(new DateTime(r.ReadInt64()));
                            r.ReadInt64(); r.ReadInt64();
                            c.MarkLabels.Add(r.ReadString());
                        }
                    }
                }
            }
            return c;
        }
    }
}
