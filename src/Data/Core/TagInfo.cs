namespace MelviRix.Data.Core
{
    /// <summary>
    /// One channel of a data provider, in scan order.
    /// </summary>
    public class TagInfo
    {
        public short index;
        public string tagNo;
        public string tagComment;

        /// <summary>
        /// An integer value reads as raw / 10^decimalPoint.
        /// </summary>
        public short decimalPoint;
        public int devChNo;
        public int devIndex;

        /// <summary>
        /// Type of the value in a scan, see DataType.
        /// </summary>
        public int dataType;
        public ChannelInfo channelInfo;
    }
}
