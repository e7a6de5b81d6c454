using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A numbered series of scans of the same tags, taken at a fixed interval, with marks.
    /// One scan is the channels in tag order; one channel is a 2-byte status (low byte: alarm
    /// bits, high byte: non-zero when the value is not valid) followed by its value.
    /// </summary>
    public interface IDataProvider
    {
        /// <summary>
        /// Number of the scan taken at OriginTime.
        /// </summary>
        long OriginNo { get; }
        DateTime OriginTime { get; }

        /// <summary>
        /// Seconds between scans.
        /// </summary>
        double Interval { get; }

        /// <summary>
        /// Number of the next scan to append.
        /// </summary>
        long NextNo { get; }
        int TagNum { get; }
        List<TagInfo> Tags { get; }

        /// <summary>
        /// Scans held.
        /// </summary>
        long DataNum { get; }
        int MarkNum { get; }

        int GetScanSize();
        DataChannel GetChannel(int index);

        /// <summary>
        /// Appends whole scans from number no on; returns the number appended.
        /// </summary>
        long AppendData(long no, byte[] scans);

        /// <summary>
        /// Appends the scans the other provider holds, at their numbers.
        /// </summary>
        void AppendData(IDataProvider provider);

        /// <summary>
        /// Appends lack scans until NextNo is no.
        /// </summary>
        void AppendLackData(long no);

        /// <summary>
        /// First held number and NextNo - 1.
        /// </summary>
        void GetDataRange(ref long startNo, ref long endNo);
        byte[] GetScanData(long no);

        /// <summary>
        /// A new provider holding the scans from startNo to endNo that this one holds; null when
        /// it holds none of them.
        /// </summary>
        void GetData(long startNo, long endNo, ref IDataProvider provider);
        /// <summary>
        /// One channel of a held scan; false, with a status marking the value as not valid,
        /// outside the held range.
        /// </summary>
        bool GetData(int ch, long no, out double value, out ushort status);
        void GetTime(long no, out DateTime time);
        void AppendMark(DataMark mark);
        bool GetMark(int index, ref DataMark mark);
    }
}
