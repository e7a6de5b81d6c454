using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A label set on one scan.
    /// </summary>
    public struct DataMark
    {
        /// <summary>
        /// Number of the marked scan.
        /// </summary>
        public long dataNo;

        /// <summary>
        /// Time of the marked scan.
        /// </summary>
        public DateTime dataTime;

        /// <summary>
        /// When the mark was set.
        /// </summary>
        public DateTime time;
        public long groupMask;
        public string label;
    }
}
