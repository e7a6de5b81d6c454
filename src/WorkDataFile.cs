/*
 * Writes sampled acquisition data to a .ptf file through a FileDataProvider, flushing in batches
 * and able to spawn numbered follow-on files. Calls are expected in this order: construct, Open to
 * build the path and delete any old file, Setup to create the provider and write the header, then
 * the Append methods, and Close for the final flush. Appended data goes to a DataSampler, whose
 * DstProviderDataAppendEvent calls back here so a batch is written once about 80% of BufferDataNum
 * records are pending. A write that throws sets writeDataError, which stops further writing for
 * this instance.
 */
using System;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using System.IO;
using System.Linq;

namespace MelviRix.DAQEngine
{
    public class WorkDataFile
    {
        /// <summary>
        /// Records per write batch; derived from the record interval by the public constructor,
        /// fixed at 1000 by the private one.
        /// </summary>
        public int BufferDataNum { get; set; }
        public string FileExtName { get; set; }
        public string Suffix
        {
            get { return suffix; }
            set { suffix = value; }
        }
        public DateTime CreateTime { get; set; }
        public int FileIndex { get; set; }
        /// <summary>
        /// Full path without extension, set by MakeDataFilePath and reused by Clone to build
        /// numbered file names.
        /// </summary>
        private string FileNameNoExt { get; set; }

        #region Fields
        /// <summary>
        /// 500 MiB, i.e. 524,288,000 bytes, compared against the size estimated by GetFileSize.
        /// </summary>
        private static readonly long MaxFileSize = 500 * 1024 * 1024;
        private static readonly int MinBufferDataNum = 1000;
        private static readonly int BufferTimeSpan = 100;
        private string suffix;
        protected string dataFilePath;
        protected string dataFileName;
        protected bool appendIntervalToPath;
        protected string dataFileFullPath;
        protected IDataProvider dataProvider;
        protected DataSampler dataSampler;
        /// <summary>
        /// Sticky: set only when a write throws, after which WriteDataFile and the flush paths do
        /// nothing.
        /// </summary>
        private bool writeDataError;
        /// <summary>
        /// Number of the last record known to be on disk; the flush threshold counts from here.
        /// </summary>
        private long lastWriteDataNo;
        private double recordInterval;
        private System.Guid startGuid;
        private string deviceSerialNo;
        private int monitorGroupNo;
        #endregion Fields

        #region Constructor
        public WorkDataFile(string dataFilePath, string dataFileName,
            bool appendIntervalToPath, int monitorGroupNo, double recordInterval, Guid startGuid, string deviceSerialNo)
        {
            this.dataFilePath = dataFilePath;
            this.dataFileName = dataFileName;
            this.appendIntervalToPath = appendIntervalToPath;
            this.recordInterval = recordInterval;
            this.startGuid = startGuid;
            CreateTime = DateTime.Now;
            Suffix = string.Empty;
            this.deviceSerialNo = deviceSerialNo;
            this.monitorGroupNo = monitorGroupNo;

            dataFileFullPath = "";
            BufferDataNum = CalcMaxBufferNum(recordInterval);
            FileExtName = ".ptf";
            writeDataError = false;
            lastWriteDataNo = 0;
            // The subscription below, to OnFileProviderDataAppend, is what drives batched writes
            // while data is appended.
            dataSampler = new DataSampler(true, true, false);
            FileIndex = 0;
            dataSampler.DstProviderDataAppendEvent += OnFileProviderDataAppend;
        }
        
        public bool Open()
        {
            // 生成文件 
            if (dataFileFullPath == string.Empty)
            {
                // Built once; a cloned instance already has its numbered path, so Open keeps it.
                dataFileFullPath = MakeDataFilePath();
            }
            // An existing file at this path is deleted; Open itself always returns true.
            if (File.Exists(dataFileFullPath))
            {
                File.Delete(dataFileFullPath);
            }
            return true;
        }

        public bool Close()
        {
            bool retVal = false;
            // Without a provider (Setup never succeeded or Close already ran) nothing is written
            // and false is returned.
            if (dataProvider != null)
            {
                try
                {
                    var peData = dataProvider as FileDataProvider;
                    // Final flush of pending records and marks; the writer is closed even if
                    // writing throws.
                    peData.OpenWriter(dataFileFullPath);
                    try
                    {
                        peData.WriteData();
                        peData.WriteMark();
                    }
                    finally
                    {
                        peData.CloseWriter();
                    }
                    // After this, Append calls would dereference a null sampler, so Close must
                    // come last.
                    dataProvider = null;
                    dataSampler = null;
                    dataFileFullPath = "";
                    retVal = true;
                }
                catch (Exception e)
                {
                    // Failures are only logged; the provider and path stay as they were and false
                    // is returned.
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return retVal;
        }

        // 设置MonitorDataProvider和dataProvider.
        public bool Setup(IDataProvider data, double recordInterval, DisplaySetting setting)
        {
            // Requires Open first: with dataFileFullPath empty, CreateDataFile fails and Setup
            // returns false.
            dataProvider = CreateFileDataProvider(data, recordInterval, setting);

            // ---建立文檔---
            FileDataProvider peData = dataProvider as FileDataProvider;
            bool bRetVal = (peData != null);
            if (bRetVal)
            {
                // The sampler is given the source, its current NextNo, and the file provider as
                // destination.
                dataSampler.Setup(data, data.NextNo, dataProvider, recordInterval);
            }
            // 檔頭寫入
            if (bRetVal)
            {
                bRetVal = CreateDataFile(dataFileFullPath);
            }
            if (bRetVal)
            {
                bRetVal = peData.OpenWriter(dataFileFullPath);
            }
            if (bRetVal)
            {
                // Writes the header; the writer is then closed so each later flush reopens the
                // file.
                bRetVal = peData.WriteInfo();
                peData.CloseWriter();
                // Counts everything up to now as written so the first flush threshold covers only
                // new records.
                lastWriteDataNo = dataProvider.NextNo - 1;
            }
            return bRetVal;
        }

        public WorkDataFile Clone()
        {
            // The private constructor leaves path settings and Suffix unset; only the precomputed
            // dataFileFullPath carries naming, and BufferDataNum is 1000.
            WorkDataFile wdf = new WorkDataFile();
            wdf.recordInterval = recordInterval;
            wdf.FileIndex = FileIndex + 1;
            wdf.startGuid = startGuid;
            wdf.deviceSerialNo = deviceSerialNo;
            wdf.monitorGroupNo = monitorGroupNo;
            wdf.FileNameNoExt = FileNameNoExt;
            // Example: FileNameNoExt "D:/log/run-2-500ms" with FileIndex 0 gives the clone
            // "D:/log/run-2-500ms_01.ptf".
            wdf.dataFileFullPath = FileNameNoExt + "_" + wdf.FileIndex.ToString("D2") + wdf.FileExtName;
            wdf.lastWriteDataNo = lastWriteDataNo + 1;
            return wdf;

        }
        #endregion Constructor


        #region Public Methods

        // 增加記錄數據.
        public void AppendData(long dataNo, byte[] data)
        {
            dataSampler.AppendData(dataNo, data);
        }

        // 插入缺失記錄數據.
        public void AppendLackData(long dataNo)
        {
            // Pending real records are flushed before gap records are added.
            if (!writeDataError)
            {
                WriteDataFile();
            }
            // Fills the gap in chunks of at most BufferDataNum, flushing after each. Example:
            // NextNo 100, dataNo 2600, BufferDataNum 1000: count runs 2500, 1500, 500, so three
            // calls pass NextNo+1000, NextNo+1000, NextNo+500, each reading NextNo afresh. If
            // dataNo is not above NextNo the loop never runs.
            for (long count = dataNo - dataSampler.NextNo; count > 0; count -= BufferDataNum)
            {
                dataSampler.AppendLackData(dataSampler.NextNo + Math.Min(count, (long)BufferDataNum));
                if (!writeDataError)
                {
                    WriteDataFile();
                }
            }
            if (writeDataError)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, "Error occured when trying to write lack data to file.");
            }
        }
        
        public void AppendMark(DataMark mark)
        {
            dataSampler.AppendMark(mark);
        }

        public virtual bool WriteDataFile()
        {
            bool bRetVal = false;
            if ((dataProvider != null) && (!writeDataError))
            {
                FileDataProvider peData = dataProvider as FileDataProvider;
                string fillPath = dataFileFullPath;
                try
                {
                    bRetVal = peData.OpenWriter(fillPath);
                    if (bRetVal)
                    {
                        try
                        {
                            bRetVal = peData.WriteData();
                            if (bRetVal)
                            {
                                bRetVal = peData.WriteMark();
                            }
                        }
                        finally
                        {
                            peData.CloseWriter();
                        }
                        if (bRetVal)
                        {
                            // Advanced only on full success, so after a failed attempt the next
                            // threshold check tries again.
                            lastWriteDataNo = dataProvider.NextNo - 1;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning,"Error occured when trying to write data to file: " + e.ToString());
                    bRetVal = false;
                    // Only exceptions set the flag; a plain false return from the provider leaves
                    // writing enabled.
                    writeDataError = true;
                }
            }
            return bRetVal;
        }

        public string GetDataFileName()
        {
            string fileName = "";
            if (dataFileFullPath.Length > 0)
            {
                // Name with extension only, e.g. "run-2-500ms.ptf"; empty before Open and after
                // Close.
                fileName = Path.GetFileName(dataFileFullPath);
            }
            return fileName;
        }
        public double GetRecordInterval()
        {
            double interval = 0;
            if (dataProvider != null)
            {
                interval = dataProvider.Interval;
            }
            return interval;
        }
        public long GetRecordDataNum()
        {
            long recordNum = 0;
            FileDataProvider peData = dataProvider as FileDataProvider;
            if (peData != null)
            {
                recordNum = peData.FileDataNum;
            }
            return recordNum;
        }
        public bool MaxFileSizeReached()
        {
            long fileSize = this.GetFileSize();
            bool retVal = fileSize > MaxFileSize;
            return retVal;
        }
        public long GetFileSize()
        {
            long fileSize = 0;
            FileDataProvider peData = dataProvider as FileDataProvider;
            if (peData != null)
            {
                // Estimated from record count times scan size, not read from the file on disk.
                fileSize = peData.FileDataNum * peData.GetScanSize();
            }
            return fileSize;
        }

        public static string MakeUniqueFileNameSuffix(string dataFilePath, string dataFileName)
        {
            // Only .ptf files in the folder are checked, and matching is by substring: name "run"
            // also collides with "myrun-1s.ptf".
            var files = Directory.GetFiles(dataFilePath, "*.ptf").ToList();
            int uniqueIndex = 0;
            string uniqueSuffix = string.Empty;
            string tempFileName = dataFileName + uniqueSuffix;
            string file;
            do
            {
                file = files.Find(f => new FileInfo(f).Name.Contains(tempFileName));
                if (file != null)
                {
                    int digits = 4;
                    uniqueIndex++;
                    // digits restarts at 4 on each pass and becomes 5 only at multiples of 10000,
                    // e.g. index 10000 gives "-10000"; other indexes use D4, such as "-0007".
                    if (uniqueIndex % (int)Math.Pow(10, digits) == 0)
                    {
                        digits++;
                    }
                    string formatter = "D" + digits.ToString(); //刨除重复文件名，生成uniqueSymbol用于后续加到文件名后后缀前
                    uniqueSuffix = "-" + uniqueIndex.ToString(formatter);
                    tempFileName = dataFileName + uniqueSuffix;
                }
            } while (file != null);
            // Empty when the bare name is free; otherwise the first free suffix, such as "-0001".
            return uniqueSuffix;
        }

        private WorkDataFile()
        {
            this.CreateTime = DateTime.Now;
            BufferDataNum = 1000;
            FileExtName = ".ptf";
            writeDataError = false;
            lastWriteDataNo = 0;
            dataSampler = new DataSampler(true, true, false);
            dataSampler.DstProviderDataAppendEvent += OnFileProviderDataAppend;
        }

        #endregion Public Methods

        #region Private Methods

        protected IDataProvider CreateFileDataProvider(IDataProvider data, double recordInterval, DisplaySetting setting)
        {
            var tags = data.Tags;
            // recordInterval is passed by ref, so the provider gets the interval as possibly
            // adjusted by the sampler, while Setup's own value is unchanged.
            DateTime start = dataSampler.CalcFirstSampleDataTime(data, data.NextNo, ref recordInterval);
            var fdp = new FileDataProvider(tags, 0, start, recordInterval, BufferDataNum, true, false, false, setting)
                        {
                            StartGuid = startGuid,
                            ModelCode = deviceSerialNo,
                            Index = FileIndex
                        };
            return fdp;
        }

        protected string MakeDataFilePath()
        {
            string fillPath = Path.Combine(dataFilePath, dataFileName);
            // Example: dir D:/log, name run, Suffix "-0001", group 2, interval 0.5 gives
            // D:/log/run-0001-2-500ms.ptf.
            fillPath += Suffix;
            if (appendIntervalToPath)
            {
                fillPath += "-" + monitorGroupNo;
                fillPath += "-" + GetIntervalString(recordInterval);
            }
            FileNameNoExt = fillPath;
            fillPath += FileExtName;
            return fillPath;
        }

        private static bool CreateDataFile(string fullPath)
        {
            bool retVal = false;
            try
            {
                string dir = Path.GetDirectoryName(fullPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Creates, or truncates to, an empty file and releases the handle at once so the
                // provider can open its own writer.
                File.Create(fullPath).Close();
                retVal = true;
            }
            catch
            {
            }
            return retVal;
        }

        private void OnFileProviderDataAppend(object sender, EventArgs e)
        {
            if (!writeDataError)
            {
                // Flushes at 80% of a batch. Example: BufferDataNum 1000, lastWriteDataNo 99,
                // NextNo 900 gives 900-1-99 = 800 pending, which meets the 800 threshold.
                if ((dataProvider.NextNo - 1 - lastWriteDataNo) >= BufferDataNum * 0.8)
                {
                    WriteDataFile();
                }
            }
        }

        private string GetIntervalString(double interval)
        {
            string intervalStr = string.Empty;
            // double.ToString uses the current culture, so 1.5 may become "1.5s" or "1,5s"; 0.5
            // gives "500ms", 2 gives "2s".
            if (interval < 1)
                intervalStr = (interval * 1000).ToString() + "ms";
            else
                intervalStr = interval.ToString() + "s";
            return intervalStr;
        }

        private int CalcMaxBufferNum(double recordInterval)
        {
            // 采样间隔短，则单位缓冲区数据量大
            int maxNum = (int)(BufferTimeSpan / recordInterval);
            // Short intervals get bigger batches: 0.03125 gives 100/0.03125 = 3200; 1 gives 100,
            // raised to the 1000 minimum.
            if (maxNum < MinBufferDataNum)
            {
                maxNum = MinBufferDataNum;
            }
            return maxNum;
        }

        #endregion Private Methods

    }
}
