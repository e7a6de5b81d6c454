namespace MelviRix.Data.Core
{
    /// <summary>
    /// One channel of a data provider: its place in the scan and its alarm hold.
    /// </summary>
    public class DataChannel
    {
        private bool alarmHold;

        public DataChannel(TagInfo tag, int offset, bool dataStatusExist)
        {
            Tag = tag;
            Offset = offset;
            StatusSize = dataStatusExist ? 2 : 0;
        }

        public TagInfo Tag { get; private set; }

        /// <summary>
        /// Position of the channel in a scan.
        /// </summary>
        public int Offset { get; private set; }

        /// <summary>
        /// 2 when the channel's value follows a status word, else 0.
        /// </summary>
        public int StatusSize { get; private set; }

        public int GetScanSize()
        {
            return StatusSize + DataType.GetValueSize(Tag.dataType);
        }

        /// <summary>
        /// True once appended data of this channel had alarm bits, until AckAlarm.
        /// </summary>
        public bool GetAlarmHold()
        {
            return this.alarmHold;
        }

        public void AckAlarm()
        {
            this.alarmHold = false;
        }

        internal void HoldAlarm()
        {
            this.alarmHold = true;
        }
    }
}
