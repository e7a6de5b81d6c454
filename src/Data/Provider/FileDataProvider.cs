using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.BinaryDataFile;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// A MemDataProvider whose records and marks are appended to a .ptf file (see PtfFile) as
    /// they are written; the memory holds the records not yet written.
    /// </summary>
    public class FileDataProvider : MemDataProvider
    {
        private readonly DisplaySetting displaySetting;
        private BinaryWriter writer;
        private long nextWriteNo;
        private int writtenMarkNum;

        /// <param name="reserved">Not used by this writer.</param>
        public FileDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval,
            int bufferDataNum, bool dataStatusExist, bool fastMode, bool reserved, DisplaySetting setting)
            : base(tags, originNo, originTime, interval, bufferDataNum, dataStatusExist, fastMode)
        {
            this.displaySetting = setting;
            this.nextWriteNo = originNo;
        }

        public Guid StartGuid { get; set; }
        public string ModelCode { get; set; }
        public int Index { get; set; }

        /// <summary>
        /// Records written to the file.
        /// </summary>
        public long FileDataNum { get; private set; }

        /// <summary>
        /// Opens the file for appending.
        /// </summary>
        public bool OpenWriter(string path)
        {
            CloseWriter();
            try
            {
                this.writer = new BinaryWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }

        public bool WriteInfo()
        {
            if (this.writer == null)
            {
                return false;
            }
            PtfFile.WriteHeader(this.writer, StartGuid, ModelCode, Index, OriginNo, OriginTime, Interval, Tags, this.displaySetting);
            return true;
        }

        /// <summary>
        /// Writes the records not yet written.
        /// </summary>
        public bool WriteData()
        {
            if (this.writer == null)
            {
                return false;
            }
            long startNo = 0, endNo = -1;
            GetDataRange(ref startNo, ref endNo);
            startNo = Math.Max(startNo, this.nextWriteNo);
            if (startNo <= endNo)
            {
                int count = (int)(endNo - startNo + 1);
                PtfFile.WriteRecords(this.writer, startNo, count, GetScanSize(), GetScans(startNo, count));
                FileDataNum += count;
                this.nextWriteNo = endNo + 1;
            }
            return true;
        }

        /// <summary>
        /// Writes the marks not yet written.
        /// </summary>
        public bool WriteMark()
        {
            if (this.writer == null)
            {
                return false;
            }
            // A mark appended on another thread during the write waits for the next one.
            int markNum = MarkNum;
            if (this.writtenMarkNum < markNum)
            {
                List<DataMark> marks = new List<DataMark>();
                for (int i = this.writtenMarkNum; i < markNum; i++)
                {
                    DataMark mark = new DataMark();
                    GetMark(i, ref mark);
                    marks.Add(mark);
                }
                PtfFile.WriteMarks(this.writer, marks);
                this.writtenMarkNum = markNum;
            }
            return true;
        }

        public void CloseWriter()
        {
            if (this.writer != null)
            {
                this.writer.Dispose();
                this.writer = null;
            }
        }
    }
}
