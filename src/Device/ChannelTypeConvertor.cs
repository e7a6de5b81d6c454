using MelviRix.Data.Core;

namespace MelviRix.Device
{
    /// <summary>
    /// Maps the device's channel types to the type of their value in a scan: type 1 to Int16,
    /// type 2 to Int32.
    /// </summary>
    public static class ChannelTypeConvertor
    {
        /// <summary>
        /// False for an unknown channel type.
        /// </summary>
        public static bool ConvertChTypeToDataType(int channelType, ref int dataType)
        {
            switch (channelType)
            {
                case 1:
                    dataType = DataType.Int16;
                    return true;
                case 2:
                    dataType = DataType.Int32;
                    return true;
                default:
                    return false;
            }
        }
    }
}
