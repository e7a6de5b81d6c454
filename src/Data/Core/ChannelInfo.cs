namespace MelviRix.Data.Core
{
    /// <summary>
    /// One channel of the device as its setting describes it.
    /// </summary>
    public class ChannelInfo
    {
        /// <summary>
        /// Channel number; StopConditionSetting.JudgeChannels holds these.
        /// </summary>
        public int no;

        /// <summary>
        /// The device's channel type; ChannelTypeConvertor maps it to a data type.
        /// </summary>
        public int type;

        public string tagNo;
        public string tagComment;
        public string unit;
        public int decimalPoint;

        /// <summary>
        /// Range of the channel; a value outside it is in alarm.
        /// </summary>
        public double min;
        public double max;
    }
}
