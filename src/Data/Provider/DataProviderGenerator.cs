using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Makes providers of generated waves.
    /// </summary>
    public class DataProviderGenerator
    {
        /// <summary>
        /// HarfSine is the rectified half-wave of Sine.
        /// </summary>
        public enum WaveType
        {
            Sine,
            HarfSine,
        }

        /// <summary>
        /// Scans that a generated provider holds at least, so that it can be appended to.
        /// </summary>
        private const int MinHoldDataNum = 20000;

        /// <summary>
        /// A provider holding dataNum scans from originNo, status 0, every value the wave at
        /// t = scan number x interval, between min and max.
        /// </summary>
        public IDataProvider GenerateData(WaveType type, List<TagInfo> tags, bool dataStatusExist, bool fastMode,
            long originNo, DateTime originTime, int dataNum, double min, double max, double interval, double period)
        {
            MemDataProvider provider = new MemDataProvider(tags, originNo, originTime, interval,
                Math.Max(dataNum, MinHoldDataNum), dataStatusExist, fastMode);
            int scanSize = provider.GetScanSize();
            byte[] scans = new byte[dataNum * scanSize];
            for (int k = 0; k < dataNum; k++)
            {
                double wave = Math.Sin(2 * Math.PI * (originNo + k) * interval / period);
                double value = (type == WaveType.Sine)
                    ? min + (max - min) * (wave + 1) / 2
                    : min + (max - min) * Math.Max(wave, 0);
                for (int ch = 0; ch < tags.Count; ch++)
                {
                    DataChannel channel = provider.GetChannel(ch);
                    DataType.WriteValue(scans, k * scanSize + channel.Offset + channel.StatusSize, tags[ch], value);
                }
            }
            provider.AppendData(originNo, scans);
            return provider;
        }
    }
}
