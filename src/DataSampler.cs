/*
 * Downsamples a stream of fixed-size source scans into a destination provider, writing one record
 * for every dataNumPerSample source scans. Setup must run first, because it fixes the interval
 * ratio, the first sample point and the scan and channel sizes. AppendData merges each scan into a
 * one-scan cache. When a scan's number is the next sample point, it writes the cache to the
 * destination and raises DstProviderDataAppendEvent. Gaps in the numbering are filled through
 * AppendLackData, and AppendMark maps a source scan number onto the destination record that holds
 * it.
 */
using MelviRix.Data.Core;
using System;
using System.Text;

namespace MelviRix.DAQEngine
{
    /// <summary>
    /// 采样处理
    /// </summary>
    public class DataSampler
    {
        /// <summary>
        /// Raised with null arguments after every record written to the destination, from both
        /// AppendData and AppendLackData.
        /// </summary>
        public EventHandler DstProviderDataAppendEvent;

        private bool integralTime = true;
        private bool dataStatusExist;
        private bool fastMode = false;

        private long dataNumPerSample = 1;
        private long srcOriginNo = -1;
        private DateTime srcOriginTime = DateTime.MinValue;
        /// <summary>
        /// Number of the source scan at which the next destination record is written; it advances
        /// by dataNumPerSample after each record.
        /// </summary>
        private long nextSampleDataNo = -1;

        private IDataProvider dstProvider;

        private double srcInterval;
        private double dstInterval;

        /// <summary>
        /// One scan of bytes holding the record being built; isCacheDataEmpty marks that no scan of
        /// the current window has been taken in yet.
        /// </summary>
        private byte[] cacheDataScan;
        private int[] channelScanSizes;
        private int providerScanSize;
        private bool isCacheDataEmpty = true;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="integralTime">是否使用整点采样时间（比如时间间隔为1S时，采样时间为0.5S, 1.5s, ... 采样时设置为否）</param>
        /// <param name="dataStatusExist">数据状态位是否存在</param>
        public DataSampler(bool integralTime, bool dataStatusExist = true, bool fastMode = false)
        {
            this.integralTime = integralTime;
            this.dataStatusExist = dataStatusExist;
            this.fastMode = fastMode;
        }

        /// <summary>
        /// 开始采样
        /// </summary>
        /// <param name="srcProvider">采样数据提供源</param>
        /// <param name="srcStartNo">采样开始数据编号</param>
        /// <param name="dstProvider">保存采样后数据提供源</param>
        /// <param name="sampleInterval">采样时间间隔</param>
        public void Setup(IDataProvider srcProvider, long srcStartNo, IDataProvider dstProvider, double sampleInterval)
        {
            srcOriginNo = srcProvider.OriginNo;
            srcOriginTime = srcProvider.OriginTime;
            NextNo = srcStartNo;
            this.dstProvider = dstProvider;

            // Must run before CalcFirstSampleDataNo: it rounds sampleInterval to a whole multiple
            // of the source interval, and the first sample point is aligned to that rounded value.
            InitSampleInterval(srcProvider.Interval, ref sampleInterval);

            nextSampleDataNo = CalcFirstSampleDataNo(srcProvider.OriginTime, srcProvider.OriginNo, srcStartNo, srcProvider.Interval, sampleInterval);

            int channelScanSize = srcProvider.GetScanSize();
            cacheDataScan = new byte[channelScanSize];
            isCacheDataEmpty = true;

            // Sizes of the channel blocks in scan order; MergeToCacheData walks the cache block by
            // block with them.
            channelScanSizes = new int[srcProvider.TagNum];
            for (int i = 0; i < srcProvider.TagNum; i++)
            {
                channelScanSizes[i] = srcProvider.GetChannel(i).GetScanSize();
            }

            providerScanSize = srcProvider.GetScanSize();
        }

        /// <summary>
        /// 附加数据
        /// </summary>
        /// <param name="dataNo">数据编号</param>
        /// <param name="data">数据</param>
        public void AppendData(long dataNo, byte[] data)
        {
            int offset = 0;

            // Each pass consumes one scan of providerScanSize bytes and numbers it one above the
            // last, so a buffer of 3 scans starting at 100 is appended as 100, 101 and 102; an
            // empty buffer appends nothing.
            while (offset < data.Length)
            {
                AppendData(dataNo, data, ref offset);
                dataNo++;
            }
        }

        public void AppendData(long dataNo, byte[] data, ref int pos)
        {
            AppendLackData(dataNo);

            // The first scan of a window is copied whole and later ones are merged, so the record
            // at the sample point carries that scan's values with status bits gathered over the
            // window.
            bool isNeedSampleData = (dataNo == nextSampleDataNo);
            if (isCacheDataEmpty)
            {
                Array.Copy(data, pos, cacheDataScan, 0, providerScanSize);
                isCacheDataEmpty = false;
            }
            else
            {
                MergeToCacheData(data, pos, isNeedSampleData);
            }
            pos += providerScanSize;

            if (isNeedSampleData)
            {
                dstProvider.AppendData(dstProvider.NextNo, cacheDataScan);
                if (DstProviderDataAppendEvent != null)
                {
                    DstProviderDataAppendEvent(this, null);
                }
                isCacheDataEmpty = true;
                nextSampleDataNo += dataNumPerSample;
            }
            NextNo++;
        }

        public void AppendLackData(long dataNo)
        {
            if (dataNo <= NextNo)
            {
                return;
            }

            //比起nextSampleDataNo, 以下是单步处理(不使用循环，提高处理效率)
            long sampleNum = (dataNo - 1 - (nextSampleDataNo - dataNumPerSample)) / dataNumPerSample;
            // sampleNum counts the sample points among the missing scans NextNo to dataNo - 1.
            // Example: dataNumPerSample 10, nextSampleDataNo 20, NextNo 15, dataNo 35 gives (34 -
            // 10) / 10 = 2, for points 20 and 30. If scans of the current window are cached, the
            // first point still gets a record from the cache and the rest are filled as missing;
            // otherwise all are filled as missing.
            if (sampleNum > 0 && !isCacheDataEmpty)
            {
                dstProvider.AppendData(dstProvider.NextNo, cacheDataScan);
                if (DstProviderDataAppendEvent != null)
                {
                    DstProviderDataAppendEvent(this, null);
                }
                isCacheDataEmpty = true;
                dstProvider.AppendLackData(dstProvider.NextNo + sampleNum - 1);
            }
            else
            {
                dstProvider.AppendLackData(dstProvider.NextNo + sampleNum);
            }

            // Sample points inside the gap are consumed, and NextNo jumps to dataNo so the
            // following AppendData call sees no gap.
            nextSampleDataNo += sampleNum * dataNumPerSample;
            NextNo = dataNo;
        }

        public void AppendMark(DataMark mark)
        {
            // The record of sample point P holds the source scans after P - dataNumPerSample up to
            // P; the next record to append is that of nextSampleDataNo. A mark on a scan before
            // the first record belongs to no record of the destination.
            long samplesAfter = (long)Math.Floor((double)(nextSampleDataNo - mark.dataNo) / dataNumPerSample);
            // Math.Floor on a double rounds negative differences down. Example: dataNumPerSample
            // 10, nextSampleDataNo 40, destination NextNo 3: a mark on scan 25 gives floor(1.5) =
            // 1 and record 2, one on scan 45 gives floor(-0.5) = -1 and record 4. The mark's
            // number is overwritten with the destination number.
            mark.dataNo = dstProvider.NextNo - samplesAfter;
            if (mark.dataNo >= dstProvider.OriginNo)
            {
                dstProvider.AppendMark(mark);
            }
        }

        public long NextNo
        {
            get;
            private set;
        }

        /// <summary>
        /// Works on its own interval and writes the rounded value back through sampleInterval; it
        /// leaves the sampler's state untouched and returns DateTime.MinValue when srcProvider is
        /// null.
        /// </summary>
        public DateTime CalcFirstSampleDataTime(IDataProvider srcProvider, long startDataNo, ref double sampleInterval)
        {
            DateTime fisrtSmapleDataTime = DateTime.MinValue;

            if (srcProvider != null)
            {
                AdjustSampleInterval(srcProvider.Interval, ref sampleInterval);
                long firstSampleNo = CalcFirstSampleDataNo(srcProvider.OriginTime, srcProvider.OriginNo, startDataNo, srcProvider.Interval, sampleInterval);
                fisrtSmapleDataTime = srcProvider.OriginTime.AddSeconds((firstSampleNo - srcProvider.OriginNo) * srcProvider.Interval);
            }

            return fisrtSmapleDataTime;
        }

        private void InitSampleInterval(double srcInterval, ref double sampleInterval)
        {
            AdjustSampleInterval(srcInterval, ref sampleInterval);
            dataNumPerSample = (long)Math.Round(sampleInterval / srcInterval);
            dstInterval = sampleInterval;
            this.srcInterval = srcInterval;
        }

        private void AdjustSampleInterval(double srcInterval, ref double sampleInterval)
        {
            // Rounds to the nearest whole number of source scans, at least one: with a 1 s source,
            // 2.6 s becomes 3 s and 0.3 s becomes 1 s.
            long dataNumInSample = (long)Math.Round(sampleInterval / srcInterval);
            if (dataNumInSample < 1)
            {
                dataNumInSample = 1;
            }
            sampleInterval = srcInterval * dataNumInSample;
        }

        private long CalcFirstSampleDataNo(DateTime originTime, long originNo, long srcStartDataNo, double srcInterval, double sampleInterval)
        {
            long firstSampleNo = srcStartDataNo;
            // With integralTime, the first sample point moves to the next multiple of
            // sampleInterval counted from midnight. Example: source interval 0.1 s, sampleInterval
            // 1 s, start scan at 10:00:00.3 gives 10:00:01, 0.7 s later, so the first sample point
            // is the start scan plus 7.
            if (integralTime)
            {
                DateTime firstSampleTime = originTime.AddSeconds((srcStartDataNo - originNo) * srcInterval);

                DateTime day = new DateTime(firstSampleTime.Year, firstSampleTime.Month, firstSampleTime.Day);
                TimeSpan passClockTime = firstSampleTime - day;
                DateTime afterAdjustTime = day.AddSeconds(Math.Ceiling((passClockTime.TotalSeconds / sampleInterval)) * sampleInterval);

                firstSampleNo = srcStartDataNo + (long)Math.Round((afterAdjustTime - firstSampleTime).TotalSeconds / srcInterval);
            }
            return firstSampleNo;
        }

        private void MergeToCacheData(byte[] data, int offset, bool isHitPoint)
        {
            if (dataStatusExist)
            {
                int pos = 0;
                foreach (int scanSize in channelScanSizes)
                {
                    MergeChDataToCache(data, offset, pos, scanSize, isHitPoint);
                    pos += scanSize;
                }
            }
            else
            {
                // Without status words, the cache keeps the window's first scan until the sample
                // point replaces it whole.
                if (isHitPoint)
                {
                    Array.Copy(data, offset, cacheDataScan, 0, providerScanSize);
                }
            }
        }

        private void MergeChDataToCache(byte[] data, int offset, int pos, int chScanSize, bool isHitPoint)
        {
            // Each channel block starts with a 2-byte status word; bytes from 2 up to the block
            // size hold the value and are copied only at the sample point.
            ushort appendStatus = BitConverter.ToUInt16(data, (int)(offset + pos));
            ushort originStatus = BitConverter.ToUInt16(cacheDataScan, pos);
            byte[] mergeData = BitConverter.GetBytes(MergeDataStatus(originStatus, appendStatus));
            for (int k = 0; k < mergeData.Length; k++)
            {
                cacheDataScan[pos + k] = mergeData[k];
            }

            if (isHitPoint)
            {
                for (int k = 2; k < chScanSize; k++)
                {
                    cacheDataScan[pos + k] = data[offset + pos + k];
                }
            }
        }

        private UInt16 MergeDataStatus(UInt16 originStatus, UInt16 appendStatus)
        {
            //仅对原数据状态的低八位进行合并
            UInt16 merged = appendStatus;
            // The high byte comes from the newest scan alone, while the low bytes of all scans in
            // the window are OR'ed: 0x0104 in the cache merged with 0x0201 gives 0x0205.
            UInt16 tmp = (UInt16)(originStatus & 0xff);
            merged |= tmp;
            return merged;
        }

        private DateTime GetSrcDataTime(long dataNo)
        {
            return srcOriginTime.AddSeconds((dataNo - srcOriginNo) * srcInterval);
        }
    }
}
