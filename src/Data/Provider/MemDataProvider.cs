/*
 * Keeps the newest scans of a numbered series in a ring buffer. The buffer starts empty, doubles
 * from 1024 scans up to maxDataNum, and after that drops its oldest scan for each new one. Appends
 * advance NextNo one scan at a time, and a gap before an appended number is filled with lack scans
 * whose status marks every value as not valid. Reads turn a scan number into a ring slot counted
 * from the oldest held number, NextNo - dataNum, and fail outside the held range. Times are
 * computed from OriginNo, OriginTime and Interval rather than stored.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Holds the newest scans of a numbered series in memory, at most maxDataNum of them; the
    /// storage grows as scans come.
    /// </summary>
    public class MemDataProvider : IDataProvider
    {
        /// <summary>
        /// Status of every channel of a lack scan: the high byte marks the value as not valid.
        /// </summary>
        protected const ushort LackDataStatus = 0x0100;

        private readonly List<TagInfo> tags;
        /// <summary>
        /// One channel per tag, in tag order; each offset is the sum of the scan sizes of the
        /// channels before it.
        /// </summary>
        private readonly DataChannel[] channels;
        private readonly int scanSize;
        private readonly int maxDataNum;
        private readonly bool dataStatusExist;
        private readonly bool fastMode;
        /// <summary>
        /// Marks in the order appended; they are not dropped when the scans they name leave the
        /// ring.
        /// </summary>
        private readonly List<DataMark> marks;

        /// <summary>
        /// Ring of scans: the first held scan sits at head, capacity scans fit.
        /// </summary>
        private byte[] buffer;
        private int capacity;
        private int head;
        /// <summary>
        /// Scans held; the held numbers run from NextNo - dataNum to NextNo - 1.
        /// </summary>
        private long dataNum;

        public MemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval,
            int maxDataNum, bool dataStatusExist, bool fastMode)
        {
            this.tags = tags;
            OriginNo = originNo;
            OriginTime = originTime;
            Interval = interval;
            NextNo = originNo;
            this.maxDataNum = maxDataNum;
            this.dataStatusExist = dataStatusExist;
            this.fastMode = fastMode;
            this.marks = new List<DataMark>();
            // Capacity starts at 0, so the first appended scan triggers Grow.
            this.buffer = new byte[0];

            this.channels = new DataChannel[tags.Count];
            for (int i = 0; i < tags.Count; i++)
            {
                // scanSize still holds the sum so far, which becomes this channel's offset. With
                // status words, an Int16 tag then a Double tag get offsets 0 and 4, and scanSize
                // ends at 4 + 10 = 14.
                this.channels[i] = new DataChannel(tags[i], this.scanSize, dataStatusExist);
                this.scanSize += this.channels[i].GetScanSize();
            }
        }

        public long OriginNo { get; private set; }
        public DateTime OriginTime { get; private set; }
        public double Interval { get; private set; }
        public long NextNo { get; private set; }

        public int TagNum
        {
            get { return this.tags.Count; }
        }

        public List<TagInfo> Tags
        {
            get { return this.tags; }
        }

        public long DataNum
        {
            get { return this.dataNum; }
        }

        public int MarkNum
        {
            get { return this.marks.Count; }
        }

        public int GetScanSize()
        {
            return this.scanSize;
        }

        public DataChannel GetChannel(int index)
        {
            return this.channels[index];
        }

        public long AppendData(long no, byte[] scans)
        {
            // Only whole scans count; trailing bytes shorter than a scan are ignored.
            long count = (this.scanSize > 0) ? scans.Length / this.scanSize : 0;
            if (no + count <= NextNo)
            {
                return 0;
            }
            // Any gap from NextNo up to no is filled with lack scans, so NextNo is at least no
            // afterwards. With NextNo 100, ten scans from 95 skip the first five and append 100 to
            // 104, returning 5.
            AppendLackData(no);
            long appended = 0;
            // Numbers already held are skipped.
            for (long k = NextNo - no; k < count; k++)
            {
                AppendScan(scans, (int)(k * this.scanSize));
                appended++;
            }
            return appended;
        }

        public void AppendData(IDataProvider provider)
        {
            long startNo = 0, endNo = -1;
            provider.GetDataRange(ref startNo, ref endNo);
            // A first number above NextNo makes the first call fill the gap with lack scans.
            for (long no = Math.Max(startNo, NextNo); no <= endNo; no++)
            {
                AppendData(no, provider.GetScanData(no));
            }
        }

        public void AppendLackData(long no)
        {
            // With maxDataNum 1000, NextNo 50 and no 5000, the held scans are dropped, NextNo
            // becomes 4000 and lack scans fill 4000 to 4999; the numbers in between are never
            // held.
            if (no - NextNo > this.maxDataNum)
            {
                // Only the newest maxDataNum lack scans would stay.
                this.dataNum = 0;
                this.head = 0;
                NextNo = no - this.maxDataNum;
            }
            if (NextNo >= no)
            {
                return;
            }
            byte[] lack = new byte[this.scanSize];
            // Without status words a lack scan is all zeros, which reads back as value 0 with
            // status 0.
            if (this.dataStatusExist)
            {
                byte[] status = BitConverter.GetBytes(LackDataStatus);
                foreach (DataChannel channel in this.channels)
                {
                    Array.Copy(status, 0, lack, channel.Offset, status.Length);
                }
            }
            while (NextNo < no)
            {
                AppendScan(lack, 0);
            }
        }

        public void GetDataRange(ref long startNo, ref long endNo)
        {
            startNo = NextNo - this.dataNum;
            endNo = NextNo - 1;
        }

        public byte[] GetScanData(long no)
        {
            int pos = GetScanPos(no);
            if (pos < 0)
            {
                return null;
            }
            byte[] scan = new byte[this.scanSize];
            Array.Copy(this.buffer, pos, scan, 0, this.scanSize);
            return scan;
        }

        public void GetData(long startNo, long endNo, ref IDataProvider provider)
        {
            // The request is clipped to the held range: with 100 to 199 held, asking for 150 to
            // 300 yields scans 150 to 199.
            startNo = Math.Max(startNo, NextNo - this.dataNum);
            endNo = Math.Min(endNo, NextNo - 1);
            provider = null;
            if (startNo > endNo)
            {
                return;
            }
            DateTime startTime;
            GetTime(startNo, out startTime);
            int count = (int)(endNo - startNo + 1);
            // The part holds exactly these scans, starts its numbering and time at startNo, and
            // shares this provider's tag list.
            MemDataProvider part = new MemDataProvider(this.tags, startNo, startTime, Interval, count, this.dataStatusExist, this.fastMode);
            part.AppendData(startNo, GetScans(startNo, count));
            provider = part;
        }

        public bool GetData(int ch, long no, out double value, out ushort status)
        {
            value = 0;
            status = LackDataStatus;
            int pos = GetScanPos(no);
            if (pos < 0)
            {
                return false;
            }
            DataChannel channel = this.channels[ch];
            if (this.dataStatusExist)
            {
                status = BitConverter.ToUInt16(this.buffer, pos + channel.Offset);
            }
            else
            {
                status = 0;
            }
            value = DataType.ReadValue(this.buffer, pos + channel.Offset + channel.StatusSize, channel.Tag);
            return true;
        }

        public void GetTime(long no, out DateTime time)
        {
            // Works for any number, held or not: OriginNo 10, Interval 0.5 and no 14 give
            // OriginTime plus 2 seconds, rounded to whole ticks.
            time = OriginTime + TimeSpan.FromTicks((long)Math.Round((no - OriginNo) * Interval * TimeSpan.TicksPerSecond));
        }

        public void AppendMark(DataMark mark)
        {
            this.marks.Add(mark);
        }

        public bool GetMark(int index, ref DataMark mark)
        {
            if (index < 0 || index >= this.marks.Count)
            {
                return false;
            }
            mark = this.marks[index];
            return true;
        }

        /// <summary>
        /// The held scans from startNo on, count of them, one after the other.
        /// </summary>
        protected byte[] GetScans(long startNo, int count)
        {
            byte[] scans = new byte[count * this.scanSize];
            for (int k = 0; k < count; k++)
            {
                // Every number in the range must be held; both callers clip their range first.
                Array.Copy(this.buffer, GetScanPos(startNo + k), scans, k * this.scanSize, this.scanSize);
            }
            return scans;
        }

        /// <summary>
        /// Position of a held scan in the ring, or -1.
        /// </summary>
        private int GetScanPos(long no)
        {
            if (no < NextNo - this.dataNum || no >= NextNo)
            {
                return -1;
            }
            // With head 3, capacity 8, NextNo 110 and dataNum 6, scans 104 to 109 are held, and
            // 107 sits in slot (3 + 3) % 8 = 6.
            long index = (this.head + (no - (NextNo - this.dataNum))) % this.capacity;
            return (int)index * this.scanSize;
        }

        private void AppendScan(byte[] source, int offset)
        {
            if (this.dataNum == this.capacity)
            {
                if (this.capacity < this.maxDataNum)
                {
                    Grow();
                }
                else
                {
                    // Full: the oldest scan makes room.
                    this.head = (this.head + 1) % this.capacity;
                    this.dataNum--;
                }
            }
            // The new scan goes just after the newest held one, wrapping around the ring.
            int pos = (int)((this.head + this.dataNum) % this.capacity) * this.scanSize;
            Array.Copy(source, offset, this.buffer, pos, this.scanSize);
            this.dataNum++;
            NextNo++;

            // Any appended scan whose status low byte is non-zero sets its channel's hold until
            // AckAlarm; lack scans never do.
            if (this.dataStatusExist)
            {
                foreach (DataChannel channel in this.channels)
                {
                    if ((BitConverter.ToUInt16(source, offset + channel.Offset) & 0xff) != 0)
                    {
                        channel.HoldAlarm();
                    }
                }
            }
        }

        private void Grow()
        {
            int newCapacity = (int)Math.Min(this.maxDataNum, Math.Max(1024L, this.capacity * 2L));
            byte[] newBuffer = new byte[(long)newCapacity * this.scanSize];
            // The ring is unrolled so the oldest scan lands in slot 0, which is why head resets.
            // With capacity 1024 and head 300, slots 300 to 1023 are copied first, then 0 to 299.
            for (long k = 0; k < this.dataNum; k++)
            {
                Array.Copy(this.buffer, ((this.head + k) % this.capacity) * this.scanSize, newBuffer, k * this.scanSize, this.scanSize);
            }
            this.buffer = newBuffer;
            this.capacity = newCapacity;
            this.head = 0;
        }
    }
}
