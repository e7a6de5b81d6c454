using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// Types of the value that follows a channel's 2-byte status in a scan.
    /// </summary>
    public static class DataType
    {
        public const int Int16 = 1;
        public const int Int32 = 2;
        public const int Double = 4;

        /// <summary>
        /// Bytes of the value; 0 for a type without a value.
        /// </summary>
        public static int GetValueSize(int dataType)
        {
            switch (dataType)
            {
                case Int16:
                    return 2;
                case Int32:
                    return 4;
                case Double:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Reads a value; an integer reads as raw / 10^decimalPoint.
        /// </summary>
        public static double ReadValue(byte[] data, int offset, TagInfo tag)
        {
            switch (tag.dataType)
            {
                case Int16:
                    return BitConverter.ToInt16(data, offset) / Math.Pow(10, tag.decimalPoint);
                case Int32:
                    return BitConverter.ToInt32(data, offset) / Math.Pow(10, tag.decimalPoint);
                case Double:
                    return BitConverter.ToDouble(data, offset);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Writes a value; an integer is stored as value * 10^decimalPoint, rounded.
        /// </summary>
        public static void WriteValue(byte[] data, int offset, TagInfo tag, double value)
        {
            byte[] bytes;
            switch (tag.dataType)
            {
                case Int16:
                    bytes = BitConverter.GetBytes((short)Math.Round(value * Math.Pow(10, tag.decimalPoint)));
                    break;
                case Int32:
                    bytes = BitConverter.GetBytes((int)Math.Round(value * Math.Pow(10, tag.decimalPoint)));
                    break;
                case Double:
                    bytes = BitConverter.GetBytes(value);
                    break;
                default:
                    return;
            }
            Array.Copy(bytes, 0, data, offset, bytes.Length);
        }
    }
}
