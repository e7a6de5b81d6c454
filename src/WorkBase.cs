/*
 * Runs a data logger as a state machine that moves between Stop, Monitor and Record, driven by a
 * ScanThread tick. The public control methods StartCollection, StopCollection, StartRecord and
 * StopRecord each accept one pending WorkCtrlOprt, record the wanted status in nextStatus and wait
 * on a background task. OnScan then makes the transition on a later tick, and the Stop transition
 * is made in OnScanThreadStop. While running, every tick pulls new scans from the device into one
 * MemDataProvider per monitor group, updates alarms and stop conditions, appends to the open
 * record files and moves the device barricades forward. Logger state, providers, files and the
 * pending operation are shared with the caller threads under lockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelviRix.Device;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Monitor;
using MelviRix.BinaryDataFile;

using MelviRix.Log;


namespace MelviRix.DAQEngine
{
    public class WorkBase
    {
        #region Properties

        /// <summary>
        /// Builds a new list on each call from the data files opened by OnStartRecord, skipping the
        /// null placeholders kept for unused groups; it is empty once OnStopRecord has cleared
        /// dataFiles.
        /// </summary>
        public List<string> ActiveFileNames
        {
            get
            {
                List<string> lstRet = new List<string>();
                foreach (WorkDataFile file in dataFiles)
                {
                    if (file != null)
                    {
                        lstRet.Add(file.GetDataFileName());
                    }
                }
                return lstRet;
            }
        }

        #endregion

        #region Public Property
        /// <summary>
        /// Set to 20000 by the constructor and passed to each MemDataProvider that
        /// ConstructDataProvider builds, in the argument position where CloneDataProvider passes
        /// GetProviderMaxDataNum; a change affects only providers built after it.
        /// </summary>
        public int BufferDataNum { get; set; }
        /// <summary>
        /// Rebuilt by ConstructDataProvider with one entry per device monitor group; entry i
        /// belongs with dataProviders[i], dataFiles[i] and displaySettings[i].
        /// </summary>
        public List<MonitorGroupInfo> MonitorGroupInfos { get; set; }
        #endregion

        #region Public Method
        /// <summary>
        /// Only prepares state: the scan thread's events are hooked here, but the device and the
        /// thread are started by StartCollection or StartRecord.
        /// </summary>
        public WorkBase(IMonitorDevice device)
        {
            // The logger begins in Stop with every alarm, lack and write-error flag cleared and a
            // zero record time.
            this.state = new LoggerState()
            {
                status = LoggerStatus.Stop,
                alarmOn = false,
                dataLack = false,
                writtingError = false,
                recordTime = new TimeSpan()

            };
            this.device = device;

            if (this.device != null)
            {
                // Device errors go to OnDeviceMonitorError, which can answer a pending start
                // operation with an error code instead of waiting for a status change.
                device.OnMonitorError += new MonitorErrorEventHandler(OnDeviceMonitorError);
            }

            // Stays -1 until ConstructDataProvider reads the device's newest session number.
            this.deviceSessionNo = -1;
            this.deviceBarricadeIds = new List<Int64>();

            this.dataProviders = new List<IDataProvider>();
            this.dataNoOffsets = new List<Int64>();

            this.dataFiles = new List<WorkDataFile>();
            // The set keeps alarms in ByAlarmTime order; two alarms that the comparer ranks equal
            // are kept only once.
            this.alarms = new SortedSet<AlarmInfo>(new ByAlarmTime());

            this.lockObject = new object();
            // None means no transition is pending; OnScan and OnScanThreadStop compare this value
            // with the current status.
            this.nextStatus = LoggerStatus.None;

            // MinValue makes the first OnWriteFile check in Record pass at once, because the
            // elapsed time is then far above writeFileInterval.
            this.lateWriteFileTime = DateTime.MinValue;

            // Null means no control operation is pending, so the next control call is accepted.
            this.ctrlOprt = null;

            this.BufferDataNum = 20000;

            this.scanThread = new ScanThread();
            this.scanThread.OnScan += new ScanThread.ScanHandler(OnScan);
            this.scanThread.OnStop += new EventHandler(OnScanThreadStop);

            this.scSetting = new StopConditionSetting();
            this.conditionChecker = new StopConditionChecker(false);
        }

        /// <summary>
        /// The C# lock is re-entrant, so this getter can also be called from code that already
        /// holds lockObject, as StopCollection and OnUpdateData do.
        /// </summary>
        public LoggerStatus GetLoggerStatus()
        {
            LoggerStatus ret = LoggerStatus.None;
            lock (this.lockObject)
            {
                ret = this.state.status;
            }
            return ret;
        }

        public LoggerState GetLoggerState()
        {
            LoggerState ret;
            lock (this.lockObject)
            {
                ret = this.state;
            }
            return ret;
        }

        public WorkErrorCode GetLastError()
        {
            WorkErrorCode ret = WorkErrorCode.None;
            lock (this.lockObject)
            {
                ret = this.lastError;
            }
            return ret;
        }

        /// <summary>
        /// Returns the default CommStatus when no device is attached.
        /// </summary>
        public CommStatus GetDevCommStatus()
        {
            CommStatus status = default(CommStatus);
            if (this.device != null)
            {
                status = this.device.GetCommStatus();
            }
            return status;
        }

        public void SetDisplaySettings(List<DisplaySetting> settings)
        {
            lock (this.lockObject)
            {
                this.displaySettings = settings;
            }
        }

        /// <summary>
        /// The setting is stored only; it reaches the stop condition checker at the next successful
        /// OnStartRecord.
        /// </summary>
        public void SetStopCondition(StopConditionSetting setting)
        {
            scSetting = setting;
        }

        /// <summary>
        /// Returns true only when no other control operation is pending; the outcome comes later
        /// through resultHandler, with None from WaitForCtrlOprtFinish or with an error code from
        /// OnDeviceMonitorError. Called while recording, the Monitor request makes the next tick
        /// end the record, as StopRecord does.
        /// </summary>
        public bool StartCollection(Action<WorkErrorCode> resultHandler)
        {
            bool bRet = false;
            lock (this.lockObject)
            {
                if (this.ctrlOprt == null)
                {
                    this.ctrlOprt = new WorkCtrlOprt(CtrlOprtType.StartCollection, resultHandler);
                    // The device and scan thread are started on a background task so the caller is
                    // not blocked; the Stop-to-Monitor transition itself happens on a later OnScan
                    // tick.
                    Task.Factory.StartNew(
                        () =>
                        {
                            if (this.device != null)
                            {
                                this.device.Start();
                            }
                            this.scanThread.Start();

                            this.SetNextLoggerStatus(LoggerStatus.Monitor);
                            WaitForCtrlOprtFinish(CtrlOprtType.StartCollection, LoggerStatus.Monitor);
                        }
                        );
                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// The stop action is kept only when recording, because only then does OnScanThreadStop
        /// call OnStopRecord, which consumes recordStopAction.
        /// </summary>
        public bool StopCollection(RecordStopAction action, Action<WorkErrorCode> resultHandler)
        {
            bool bRet = false;
            lock (this.lockObject)
            {
                if (this.ctrlOprt == null)
                {
                    if (GetLoggerStatus() == LoggerStatus.Record)
                    {
                        this.recordStopAction = action;
                    }
                    this.ctrlOprt = new WorkCtrlOprt(CtrlOprtType.StopCollection, resultHandler);
                    Task.Factory.StartNew(
                            () =>
                            {
                                // The Stop request is set before the scan thread is stopped, so
                                // the value is already in place whenever OnScanThreadStop runs;
                                // that handler acts only when the next status is Stop.
                                this.SetNextLoggerStatus(LoggerStatus.Stop);
                                this.scanThread.Stop();
                                if (this.device != null)
                                {
                                    this.device.Stop();
                                }
                                WaitForCtrlOprtFinish(CtrlOprtType.StopCollection, LoggerStatus.Stop);
                            }
                        );
                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Path, name and the time-suffix flag are stored here and read later by OnStartRecord on
        /// the scan thread, when the files are created.
        /// </summary>
        public bool StartRecord(
                string dataFilePath,
                string dataFileName,
                bool appendTimeToPath,
                RecordStartAction action,
                Action<WorkErrorCode> resultHandler
        )
        {
            bool bRet = false;
            lock (this.lockObject)
            {
                if (this.ctrlOprt == null)
                {
                    this.dataFilePath = dataFilePath;
                    this.dataFileName = dataFileName;
                    this.appendTimeToPath = appendTimeToPath;

                    this.recordStartAction = action;
                    this.ctrlOprt = new WorkCtrlOprt(CtrlOprtType.StartRecord, resultHandler);
                    Task.Factory.StartNew(
                            () =>
                            {
                                // From Stop the device and thread are started first. OnScan then
                                // needs two ticks: Stop to Monitor, with the Record request left
                                // pending, and then Monitor to Record.
                                if (GetLoggerStatus() == LoggerStatus.Stop)
                                {
                                    if (this.device != null)
                                    {
                                        this.device.Start();
                                    }
                                    this.scanThread.Start();
                                }
                                this.SetNextLoggerStatus(LoggerStatus.Record);
                                WaitForCtrlOprtFinish(CtrlOprtType.StartRecord, LoggerStatus.Record);
                            }
                        );
                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Asks for a return to Monitor; the Record-to-Monitor tick closes the files and runs this
        /// stop action. When the logger is already in Monitor, the status equals the target at once
        /// and the handler receives None.
        /// </summary>
        public bool StopRecord(RecordStopAction action, Action<WorkErrorCode> resultHandler)
        {
            bool bRet = false;
            lock (this.lockObject)
            {
                if (this.ctrlOprt == null)
                {
                    this.recordStopAction = action;

                    this.ctrlOprt = new WorkCtrlOprt(CtrlOprtType.StopRecord, resultHandler);
                    Task.Factory.StartNew(
                        () =>
                        {
                            this.SetNextLoggerStatus(LoggerStatus.Monitor);
                            WaitForCtrlOprtFinish(CtrlOprtType.StopRecord, LoggerStatus.Monitor);
                        }
                        );
                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Does nothing and returns false unless LoggerState.IsRunning accepts the current status
        /// and a device is present; otherwise it returns the device's result. StopMath and
        /// ResetMath follow the same pattern.
        /// </summary>
        public bool StartMath()
        {
            bool bRet = false;
            if (LoggerState.IsRunning(GetLoggerStatus()) &&
                    this.device != null &&
                    this.device != null)
            {
                bRet = this.device.StartMath();
            }
            return bRet;
        }

        public bool StopMath()
        {
            bool bRet = false;
            if (LoggerState.IsRunning(GetLoggerStatus()) &&
                    this.device != null &&
                    this.device != null)
            {
                bRet = this.device.StopMath();
            }
            return bRet;
        }

        public bool ResetMath()
        {
            bool bRet = false;
            if (LoggerState.IsRunning(GetLoggerStatus()) &&
                    this.device != null &&
                    this.device != null)
            {
                bRet = this.device.ResetMath();
            }
            return bRet;
        }

        public int GetDataProviderNum()
        {
            int num = 0;
            lock (this.lockObject)
            {
                num = this.dataProviders.Count;
            }
            return num;
        }

        /// <summary>
        /// Both numbers stay -1 when the index is outside dataProviders or the provider's OriginNo
        /// is negative.
        /// </summary>
        public void GetDataRange(int dataProviderIndex, out Int64 startNo, out Int64 endNo)
        {
            startNo = -1;
            endNo = -1;
            lock (lockObject)
            {
                if (IsDataProviderReady(dataProviderIndex))
                {
                    this.dataProviders[dataProviderIndex].GetDataRange(ref startNo, ref endNo);
                }
            }
        }

        /// <summary>
        /// A dataNo of -1 asks for the newest scan, and other values are clamped into the
        /// provider's range. With a range of 100..250, -1 gives 250, 50 gives 100 and 300 gives
        /// 250. The result is null when the provider is not ready.
        /// </summary>
        public byte[] GetData(int dataProviderIndex, Int64 dataNo)
        {
            byte[] data = null;
            lock (this.lockObject)
            {
                if (IsDataProviderReady(dataProviderIndex))
                {
                    Int64 startNo, endNo;
                    GetDataRange(dataProviderIndex, out startNo, out endNo);

                    if (dataNo == -1)
                    {
                        dataNo = endNo;
                    }

                    if (dataNo < startNo)
                    {
                        dataNo = startNo;
                    }
                    if (dataNo > endNo)
                    {
                        dataNo = endNo;
                    }
                    data = this.dataProviders[dataProviderIndex].GetScanData(dataNo);
                }
            }
            return data;
        }

        /// <summary>
        /// Each -1 bound is replaced by the provider's own bound, and the span is capped to
        /// maxDataNumToRequire scans. For a provider holding 0..5000, a request of -1..-1 becomes
        /// 0..5000 and then 0..999.
        /// </summary>
        public IDataProvider GetDataProvider(int dataProviderIndex, ref Int64 startNo, ref Int64 endNo)
        {
            IDataProvider provider = null;

            lock (this.lockObject)
            {
                if (IsDataProviderReady(dataProviderIndex))
                {
                    Int64 providerStartNo, providerEndNo;
                    GetDataRange(dataProviderIndex, out providerStartNo, out providerEndNo);

                    if (startNo == -1)
                    {
                        startNo = providerStartNo;
                    }
                    if (endNo == -1)
                    {
                        endNo = providerEndNo;
                    }

                    if ((endNo - startNo + 1) > maxDataNumToRequire)
                    {
                        endNo = startNo + maxDataNumToRequire - 1;
                    }

                    // A span reaching outside the provider's range returns null, but startNo and
                    // endNo may already hold the filled-in or capped values; on success they are
                    // overwritten with the range of the returned provider.
                    if (startNo >= providerStartNo &&
                            startNo <= providerEndNo &&
                            endNo >= providerStartNo &&
                            endNo <= providerEndNo &&
                            endNo >= startNo)
                    {
                        dataProviders[dataProviderIndex].GetData(startNo, endNo, ref provider);
                        provider.GetDataRange(ref startNo, ref endNo);
                    }
                }
            }
            return provider;
        }

        /// <summary>
        /// The start index is raised to 0, and an end of -1 or past the last mark becomes MarkNum -
        /// 1. With 3 marks, -5..-1 becomes 0..2; with no marks the end becomes -1 and the list is
        /// empty. Marks that GetMark rejects are skipped.
        /// </summary>
        public List<DataMark> GetMarks(int dataProviderIndex, ref int startIndex, ref int endIndex)
        {
            List<DataMark> _marks = new List<DataMark>();
            lock (this.lockObject)
            {
                if (IsDataProviderReady(dataProviderIndex))
                {
                    if (startIndex < 0)
                    {
                        startIndex = 0;
                    }
                    int num = this.dataProviders[dataProviderIndex].MarkNum;
                    if (endIndex == -1 || endIndex >= num)
                    {
                        endIndex = num - 1;
                    }

                    IDataProvider provider = this.dataProviders[dataProviderIndex];
                    for (int i = startIndex; i <= endIndex; i++)
                    {
                        DataMark _mark = new DataMark();
                        if (provider.GetMark(i, ref _mark))
                        {
                            _marks.Add(_mark);
                        }
                    }
                }
            }
            return _marks;
        }

        /// <summary>
        /// Stops at the first channel holding an alarm; the outer break leaves the provider loop as
        /// soon as ret is set.
        /// </summary>
        public bool GetAlarmHold()
        {
            bool ret = false;
            lock (this.lockObject)
            {
                foreach (IDataProvider provider in this.dataProviders)
                {
                    for (int i = 0; i < provider.TagNum; i++)
                    {
                        if (provider.GetChannel(i).GetAlarmHold())
                        {
                            ret = true;
                            break;
                        }
                    }
                    if (ret)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Acknowledges every channel of every provider, including groups that are not recorded.
        /// </summary>
        public void AckAlarm()
        {
            lock (this.lockObject)
            {
                foreach (IDataProvider provider in this.dataProviders)
                {
                    for (int i = 0; i < provider.TagNum; i++)
                    {
                        provider.GetChannel(i).AckAlarm();
                    }
                }
            }
        }

        /// <summary>
        /// The mark carries both the scan's own time, read from the provider, and the wall-clock
        /// time of the call. It is also written to the data file of the same index when one is
        /// open.
        /// </summary>
        public bool AppendMark(int dataProviderIndex, Int64 groupMask, Int64 dataNo, String label)
        {
            bool bSucc = false;
            lock (this.lockObject)
            {
                if (IsDataProviderReady(dataProviderIndex))
                {
                    IDataProvider provider = this.dataProviders[dataProviderIndex];
                    DateTime dataTime;
                    provider.GetTime(dataNo, out dataTime);
                    DataMark mark = new DataMark() { dataNo = dataNo, dataTime = dataTime, groupMask = groupMask, time = DateTime.Now, label = label };
                    provider.AppendMark(mark);
                    if (dataProviderIndex < this.dataFiles.Count && this.dataFiles[dataProviderIndex] != null)
                    {
                        this.dataFiles[dataProviderIndex].AppendMark(mark);
                    }
                    // True means only that the provider was ready and the mark was handed on; the
                    // append results are not read.
                    bSucc = true;
                }
            }
            return bSucc;
        }

        /// <summary>
        /// dataProviderIndex must be a valid index, because the current provider is read before
        /// IsDataProviderReady runs. The copy has the same tags, origin and interval, with a size
        /// from GetProviderMaxDataNum, and is filled with data only when the source is ready.
        /// </summary>
        public IDataProvider CloneDataProvider(int dataProviderIndex)
        {
            IDataProvider provider = null;

            lock (this.lockObject)
            {
                IDataProvider curProvide = this.dataProviders[dataProviderIndex];
                Int64 originNo = curProvide.OriginNo;
                DateTime originTime = curProvide.OriginTime;

                provider = new MemDataProvider(curProvide.Tags, originNo, originTime,
                        curProvide.Interval, GetProviderMaxDataNum(curProvide.Interval),
                        true, false);
                if (IsDataProviderReady(dataProviderIndex))
                {
                    provider.AppendData(curProvide);
                }
            }

            return provider;
        }

        /// <summary>
        /// Returns a new list in ByAlarmTime order, so the caller can iterate it after the lock is
        /// released.
        /// </summary>
        public List<AlarmInfo> GetAlarms()
        {
            lock (this.lockObject)
            {
                return new List<AlarmInfo>(alarms);
            }
        }

        /// <summary>
        /// Requires an attached device; no null check is made here.
        /// </summary>
        public String GetDeviceSerialNo()
        {
            return this.device.GetDeviceSerialNo();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Works only after the device reports a started monitor session, and then reads the newest
        /// session. When no session has started, no providers are built, OnStartMonitor fails and
        /// the next tick tries again. Device group i becomes provider i, barricade i, offset i and
        /// info i.
        /// </summary>
        protected virtual void ConstructDataProvider()
        {
            if (this.device.IsMonitorSessionStarted())
            {
                this.deviceSessionNo = this.device.GetNewestSessionNo();
                DeviceMonitorSetting dms = this.device.GetSetting(this.deviceSessionNo);
                MonitorGroupInfos = new List<MonitorGroupInfo>();
                for (int i = 0; i < dms.MonitorGroups.Count; i++)
                {
                    MonitorGroupSetting mgs = dms.MonitorGroups[i];
                    List<TagInfo> tags = new List<TagInfo>();
                    for (int j = 0; j < mgs.Channels.Count; j++)
                    {
                        ChannelInfo ch = mgs.Channels[j];
                        int datatype = 0;
                        ChannelTypeConvertor.ConvertChTypeToDataType(ch.type, ref datatype);
                        // Each tag's index and device channel number are the channel's position j
                        // in the group, and every tag uses device index 0.
                        TagInfo tag = new TagInfo()
                        {
                            index = (Int16)j,
                            tagNo = ch.tagNo,
                            tagComment = ch.tagComment,
                            decimalPoint = (Int16)ch.decimalPoint,
                            devChNo = j,
                            devIndex = 0,
                            dataType = datatype,
                            channelInfo = ch
                        };
                        tags.Add(tag);
                    }
                    // The group's origin number and time define the first data number held by the
                    // provider, and the barricade starts at that origin.
                    DateTime originTime = this.device.GetOriginTime(this.deviceSessionNo, i);
                    Int64 originNo = this.device.GetOriginNo(this.deviceSessionNo, i);
                    // One barricade is created per group and its id is stored in the same
                    // position. OnUpdateData moves it forward as scans are read, and
                    // ClearDeviceBarricades removes it.
                    Int64 barricadeId = this.device.CreateBarricade(this.deviceSessionNo, i);
                    this.device.UpdateBarricade(this.deviceSessionNo, i, barricadeId, originNo);
                    this.deviceBarricadeIds.Add(barricadeId);
                    IDataProvider mdp = new MemDataProvider(
                                tags,
                                originNo, originTime,
                                mgs.MonitorInterval,
                                this.BufferDataNum, true, false
                                );

                    this.dataProviders.Add(mdp);
                    // An offset of 0 makes provider data numbers equal to device numbers until
                    // OnDeviceDataLack changes it for a new session.
                    this.dataNoOffsets.Add(0);

                    MonitorGroupInfo mdInfo = new MonitorGroupInfo(mgs.MonirotGroupNo, mgs.MonitorInterval, mgs.RecordInterval);
                    mdInfo.DataProvider = mdp;
                    MonitorGroupInfos.Add(mdInfo);
                }
                // The tick period follows the fastest group's interval.
                UpdateScanInterval();
            }
        }

        /// <summary>
        /// Called from OnScan while running. It reads each group's new scans from the current
        /// device session into its provider, then checks stop conditions, and finally handles a
        /// device session that has ended.
        /// </summary>
        protected virtual void OnUpdateData()
        {
            lock (this.lockObject)
            {
                LoggerStatus _status = GetLoggerStatus();
                // Filled with nulls first, so the list index matches the provider index; groups
                // without new data stay null for the checker.
                List<IDataProvider> _dataToBeProcessed = new List<IDataProvider>();
                for (int i = 0; i < this.dataProviders.Count; i++)
                {
                    _dataToBeProcessed.Add(null);
                }
                for (int i = 0; i < this.dataProviders.Count; i++)
                {
                    IDataProvider provider = this.dataProviders[i];
                    Int64 bufferStartNo = 0, bufferEndNo = 0;
                    this.device.GetDataRange(this.deviceSessionNo, i, ref bufferStartNo, ref bufferEndNo);
                    // The next device number wanted is the provider's NextNo minus the offset.
                    // With offset 0, NextNo 500 and a device range ending at 620, the read starts
                    // at device number 500 and asks for up to 1000 scans.
                    if (bufferEndNo >= provider.NextNo - this.dataNoOffsets[i])
                    {
                        Int64 beginNo = provider.NextNo - this.dataNoOffsets[i];
                        byte[] datas = null;
                        this.device.GetMultiScanData(this.deviceSessionNo, i, beginNo, 1000, ref datas);
                        if (datas != null)
                        {
                            // The data is stored under the provider's numbering, device number
                            // plus offset, which keeps numbers rising across sessions.
                            Int64 dataNum = provider.AppendData(beginNo + this.dataNoOffsets[i], datas);

                            // AlarmHelper updates the alarm history and the list of ongoing alarms
                            // for the newly added range. When it reports a change, alarmOn is
                            // recomputed from whether any alarm is still ongoing, and
                            // AlarmChangedEvent is raised with null sender and arguments.
                            bool bHasAlarm = AlarmHelper.AddAlarms(ref this.alarms, ref this.alarmsOnGoing,
                                                 provider, beginNo + this.dataNoOffsets[i], provider.NextNo);

                            if (bHasAlarm)
                            {
                                LoggerState state = GetLoggerState();
                                state.alarmOn = this.alarmsOnGoing.Count > 0;
                                SetLoggerState(state);
                            }
                            if (bHasAlarm && this.AlarmChangedEvent != null)
                                this.AlarmChangedEvent(null, null);

                            // In Record, and while the checker needs checking, the new slice is
                            // kept for the stop-condition check after the loop.
                            if (_status == LoggerStatus.Record && conditionChecker != null && conditionChecker.NeedCheck)
                            {
                                IDataProvider data = null;
                                provider.GetData(beginNo + this.dataNoOffsets[i], beginNo + this.dataNoOffsets[i] + dataNum, ref data);
                                _dataToBeProcessed[i] = data;
                            }
                            // In Record, dataFiles holds one entry per group from OnStartRecord,
                            // with null for unused groups, so index i is valid here.
                            if (_status == LoggerStatus.Record && this.dataFiles[i] != null)
                            {
                                this.dataFiles[i].AppendData(beginNo + this.dataNoOffsets[i], datas);
                            }
                            // The barricade is moved after each append, once the appended data has
                            // been handed to the file and the checker, to the first scan not read yet.
                            this.device.UpdateBarricade(this.deviceSessionNo, i, this.deviceBarricadeIds[i], provider.NextNo - this.dataNoOffsets[i]);
                        }
                    }
                }

                // The checker is set up on the first tick that needs it; if Setup leaves it not
                // Ready, it is tried again on the next tick before any check is made.
                if (_status == LoggerStatus.Record && conditionChecker != null && conditionChecker.NeedCheck)
                {
                    if (!conditionChecker.Ready)
                    {
                        conditionChecker.Setup(_dataToBeProcessed, this.MonitorGroupInfos);
                    }
                    if (conditionChecker.Ready)
                    {
                        conditionChecker.CheckCondition(_dataToBeProcessed);
                    }
                }

                // A device session is handled as ended only after the device reports it stopped
                // and every scan of it has been read into the providers.
                if (this.device.IsSessionStopped(this.deviceSessionNo) && IsSessionReadComplete(this.deviceSessionNo))
                {
                    // The session number and barricade ids are copied first, because
                    // OnDeviceDataLack replaces both with the next session's. The old barricades
                    // are then removed using the copies.
                    Int64 stoppedSessionNo = this.deviceSessionNo;
                    List<Int64> stoppedBarricadeIds = new List<Int64>(this.deviceBarricadeIds);

                    MonitorSessionStopReason stopReason = MonitorSessionStopReason.None;
                    if (this.device.GetSessionStopReason(this.deviceSessionNo, ref stopReason))
                    {
                        // A config change is only reported through DeviceConfigChangedEvent; a
                        // data lack moves reading to the next session. Other reasons lead only to
                        // barricade removal.
                        if (stopReason == MonitorSessionStopReason.ConfigChanged)
                        {
                            if (this.DeviceConfigChangedEvent != null)
                                this.DeviceConfigChangedEvent(this, null);
                        }
                        else if (stopReason == MonitorSessionStopReason.DataLack)
                        {
                            OnDeviceDataLack();
                        }
                    }

                    ClearDeviceBarricades(stoppedSessionNo, stoppedBarricadeIds);
                }
            }
        }

        #endregion

        #region Others
        #region Simulation
        public void SetSimulationParam(SimulationParam param)
        {
            lock (this.lockObject)
            {
                this.simulationParam = param;
            }
        }

        public SimulationParam GetSimulationParam()
        {
            lock (this.lockObject)
            {
                return this.simulationParam;
            }
        }
        #endregion
        #endregion

        #region Private Methods
        #region ScanThread
        /// <summary>
        /// Data is read and files are written first, based on the status at the start of the tick;
        /// the transition chosen from the current and requested status follows. A failed
        /// OnStartMonitor or OnStartRecord leaves both values as they are, so the step is tried
        /// again on the next tick.
        /// </summary>
        private void OnScan(DateTime time, bool skip)
        {
            LoggerStatus oldStatus = GetLoggerStatus();
            LoggerStatus nextStatus = GetNextLoggerStatus();

            if (LoggerState.IsRunning(oldStatus))
            {
                OnUpdateData();
                OnWriteFile();
            }

            if (oldStatus == LoggerStatus.Stop)
            {
                if (nextStatus == LoggerStatus.Monitor)
                {
                    if (OnStartMonitor())
                    {
                        SetLoggerStatus(LoggerStatus.Monitor);
                        SetNextLoggerStatus(LoggerStatus.None);
                    }
                }
                else if (nextStatus == LoggerStatus.Record)
                {
                    // A Record request from Stop moves only to Monitor and leaves nextStatus as
                    // Record, so the following tick makes the Monitor-to-Record step.
                    if (OnStartMonitor())
                    {
                        SetLoggerStatus(LoggerStatus.Monitor);
                    }
                }
            }
            else if (oldStatus == LoggerStatus.Monitor)
            {
                if (nextStatus == LoggerStatus.Record)
                {
                    if (OnStartRecord())
                    {
                        SetLoggerStatus(LoggerStatus.Record);
                        SetNextLoggerStatus(LoggerStatus.None);
                    }
                }
            }
            else if (oldStatus == LoggerStatus.Record)
            {
                if (nextStatus == LoggerStatus.Monitor)
                {
                    // Files are closed and the stop action runs before the state shows Monitor;
                    // ResetRecordStatus clears the record-related state fields.
                    OnStopRecord();
                    LoggerState state = GetLoggerState();
                    state.status = LoggerStatus.Monitor;
                    state.ResetRecordStatus();
                    SetLoggerState(state);
                    SetNextLoggerStatus(LoggerStatus.None);
                }
            }
        }

        /// <summary>
        /// 由于点击Stop Monitor、Stop Record使setting在状态机的下一次scan之前还是可选的
        ///  故用此种方法检测处理Stop
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnScanThreadStop(object sender, EventArgs e)
        {
            LoggerStatus curStatus = GetLoggerStatus();
            LoggerStatus desireStatus = GetNextLoggerStatus();
            // Acts only when a running logger was asked to stop; a logger in Record first closes
            // its files through OnStopRecord.
            if (LoggerState.IsRunning(curStatus) && desireStatus == LoggerStatus.Stop)
            {
                if (curStatus == LoggerStatus.Record)
                {
                    OnStopRecord();
                }
                OnStopMonitor();
                LoggerState state = GetLoggerState();
                state.status = LoggerStatus.Stop;
                state.ResetRecordStatus();
                SetLoggerState(state);
                SetNextLoggerStatus(LoggerStatus.None);
            }

            // Whenever the thread stops with a device attached, the current session's barricades
            // are removed and the id list is emptied, even if no transition took place.
            if (device != null)
            {
                ClearDeviceBarricades(this.deviceSessionNo);
            }
        }
        #endregion

        #region Device Operatoin
        /// <summary>
        /// Removes the barricades of the live id list and then empties it, so later reads start
        /// from an empty list.
        /// </summary>
        private void ClearDeviceBarricades(Int64 sessionNo)
        {
            ClearDeviceBarricades(sessionNo, this.deviceBarricadeIds);
            this.deviceBarricadeIds.Clear();
        }

        /// <summary>
        /// The position in the list is used as the monitor group index, matching the order in which
        /// ConstructDataProvider and OnDeviceDataLack add the ids.
        /// </summary>
        private void ClearDeviceBarricades(Int64 sessionNo, List<Int64> barricadeIds)
        {
            if (this.device != null)
            {
                for (int i = 0; i < barricadeIds.Count; i++)
                {
                    this.device.RemoveBarricade(sessionNo, i, barricadeIds[i]);
                }
            }
        }

        /// <summary>
        /// True when, for every group, the device's newest number lies below the next number
        /// wanted. With offset 0, NextNo 621 and a device end of 620, that group is complete. With
        /// no providers the result is true.
        /// </summary>
        private bool IsSessionReadComplete(Int64 sessionNo)
        {
            bool bRtn = true;

            for (int i = 0; i < this.dataProviders.Count; i++)
            {
                IDataProvider provider = this.dataProviders[i];

                Int64 bufferStartNo = 0, bufferEndNo = 0;
                this.device.GetDataRange(this.deviceSessionNo, i, ref bufferStartNo, ref bufferEndNo);
                if (bufferEndNo >= provider.NextNo - this.dataNoOffsets[i])
                {
                    bRtn = false;
                    break;
                }
            }
            return bRtn;
        }
        #endregion

        /// <summary>
        /// Uses the smallest provider interval in seconds, held within 0.1 and 60. Intervals of
        /// 0.05 and 1 give 0.1 s, and a single interval of 120 gives 60 s. With no providers the
        /// thread's interval is left unchanged.
        /// </summary>
        private void UpdateScanInterval()
        {
            if (this.dataProviders.Count > 0)
            {
                double interval = Double.MaxValue;
                foreach (IDataProvider provider in this.dataProviders)
                {
                    if (interval > provider.Interval)
                    {
                        interval = provider.Interval;
                    }
                }
                if (interval < 0.1)
                {
                    interval = 0.1;
                }
                if (interval > 60)
                {
                    interval = 60;
                }
                this.scanThread.Interval = TimeSpan.FromSeconds(interval);
            }
        }

        /// <summary>
        /// Runs on the task started by a control call. It polls every 20 ms until the tick logic
        /// reaches the desired status, or until an error has answered the operation.
        /// </summary>
        private void WaitForCtrlOprtFinish(CtrlOprtType oprtType, LoggerStatus desireStatus)
        {
            while (true)
            {
                if (this.GetLoggerStatus() == desireStatus)
                {
                    lock (this.lockObject)
                    {
                        // The type check makes sure this wait answers and clears only its own
                        // operation, not one accepted after an error had cleared it.
                        if (this.ctrlOprt != null && this.ctrlOprt.OprtType == oprtType)
                        {
                            Action<WorkErrorCode> resultHandler = this.ctrlOprt.ResultHandler;
                            if (resultHandler != null)
                            {
                                resultHandler(WorkErrorCode.None);
                            }
                            this.ctrlOprt = null;
                        }
                    }
                    break;
                }
                // An operation that an error has already answered and cleared is waited for no
                // longer.
                WorkCtrlOprt oprt = this.ctrlOprt;
                if (oprt == null || oprt.OprtType != oprtType)
                {
                    break;
                }
                // Blocks this task's thread between checks; the status itself only changes on
                // scan-thread ticks.
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Only a pending StartCollection or StartRecord operation that has a result handler can
        /// take a device error. The four mapped error types become lastError and are passed to the
        /// handler inside the lock; the operation is then cleared, which also ends the
        /// WaitForCtrlOprtFinish loop.
        /// </summary>
        private void OnDeviceMonitorError(object sender, MonitorErrorType errType)
        {
            bool bErrorProcessed = false;
            lock (this.lockObject)
            {
                if (this.ctrlOprt != null && this.ctrlOprt.ResultHandler != null)
                {
                    if (this.ctrlOprt.OprtType == CtrlOprtType.StartCollection ||
                            this.ctrlOprt.OprtType == CtrlOprtType.StartRecord)
                    {
                        WorkErrorCode errCode = WorkErrorCode.None;
                        switch (errType)
                        {
                            case MonitorErrorType.ConnectFailed:
                                errCode = WorkErrorCode.ConnectFailed;
                                break;
                            case MonitorErrorType.AccessDenied:
                                errCode = WorkErrorCode.AccessDenied;
                                break;
                            case MonitorErrorType.ReadDataError:
                                errCode = WorkErrorCode.ReadDataError;
                                break;
                            case MonitorErrorType.NoAvailableChannel:
                                errCode = WorkErrorCode.NoAvailableChannel;
                                break;
                            default:
                                break;
                        }

                        if (errCode != WorkErrorCode.None)
                        {
                            SetLastError(errCode);
                            this.ctrlOprt.ResultHandler(errCode);
                            this.ctrlOprt = null;
                            bErrorProcessed = true;
                        }
                    }
                }
            }

            // Errors that did not answer a pending operation are passed on to MonitorErrorEvent
            // with this instance as sender.
            if (!bErrorProcessed && this.MonitorErrorEvent != null)
                this.MonitorErrorEvent(this, errType);
        }

        /// <summary>
        /// Providers are built only while the list is empty; later starts reuse the existing ones.
        /// Success needs at least one provider and raises DataProviderReadyEvent. The alarm lists
        /// are emptied whether or not the start succeeds.
        /// </summary>
        private bool OnStartMonitor()
        {
            bool success = false;
            lock (this.lockObject)
            {
                if (this.dataProviders.Count <= 0)
                {
                    ConstructDataProvider();
                }

                if (this.dataProviders.Count > 0)
                {
                    success = true;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Monitor started.");
                    if (this.DataProviderReadyEvent != null)
                    {
                        this.DataProviderReadyEvent(this, null);
                    }
                }

                this.alarms.Clear();
                // alarmsOnGoing is not created by the constructor; it is created here, before any
                // OnUpdateData call, which runs only after a successful start.
                if (this.alarmsOnGoing == null)
                {
                    this.alarmsOnGoing = new List<AlarmInfo>();
                }
                this.alarmsOnGoing.Clear();
            }
            return success;
        }

        private void OnStopMonitor()
        {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Monitor stopped.");
        }

        /// <summary>
        /// Consumes the start action once under the lock, and runs the device calls for it outside
        /// the lock. It then creates one data file for each used monitor group and resets the
        /// stop-condition checker.
        /// </summary>
        private bool OnStartRecord()
        {
            bool bRet = true;

            RecordStartAction tmpRecordStartAction = RecordStartAction.None;

            lock (this.lockObject)
            {
                tmpRecordStartAction = this.recordStartAction;
                this.recordStartAction = RecordStartAction.None;
            }

            ProcessRecordStartAction(tmpRecordStartAction);

            lock (this.lockObject)
            {
                int tagGroupNum = this.MonitorGroupInfos.Count;
                // With more than one group the files are told they belong to a multi-group record;
                // all files share one Guid and one suffix.
                bool multiTagGroups = tagGroupNum > 1;
                LoggerState state = GetLoggerState();
                state.recordTime = new TimeSpan(0);
                bool bFileError = false;
                bool bSucc = true;
                Guid fileGuid = Guid.NewGuid();
                DateTime createTime = DateTime.MinValue;
                // Makes sure displaySettings has an entry for each provider before
                // displaySettings[i] is read below.
                this.CheckDisplaySetting();

                String tmpSuffix = string.Empty;
                // The suffix is either "-" plus the 14-digit local time, or a suffix from
                // WorkDataFile.MakeUniqueFileNameSuffix based on the target path and name.
                if (this.appendTimeToPath)
                {
                    DateTime now = DateTime.Now;
                    String strNow = now.ToString("yyyyMMddHHmmss");
                    tmpSuffix = "-" + strNow;
                }
                else
                {
                    tmpSuffix = WorkDataFile.MakeUniqueFileNameSuffix(this.dataFilePath, this.dataFileName);
                }

                for (int i = 0; i < tagGroupNum; i++)
                {
                    MonitorGroupInfo mgInfo = this.MonitorGroupInfos[i];
                    if (mgInfo != null && mgInfo.Used)
                    {
                        string serialNo = (this.device == null) ? "123456789" : this.device.GetDeviceSerialNo();
                        WorkDataFile file = new WorkDataFile(
                                    this.dataFilePath,
                                    this.dataFileName,
                                    multiTagGroups,
                                    mgInfo.MonitorGroupNo,
                                    mgInfo.RecordInterval,
                                    fileGuid,
                                    serialNo);
                        // Every file takes the origin time of the first used group's provider as
                        // its create time.
                        if (createTime == DateTime.MinValue)
                        {
                            createTime = this.dataProviders[i].OriginTime;
                        }
                        file.CreateTime = createTime;
                        file.Suffix = tmpSuffix;

                        // Because || short-circuits, after the first failed Open or Setup the
                        // later files are neither opened nor set up, but they are still added to
                        // dataFiles.
                        bFileError = bFileError || !file.Open();
                        if (!bFileError)
                        {
                            bFileError = bFileError || !file.Setup(this.dataProviders[i], mgInfo.RecordInterval, this.displaySettings[i]);
                        }
                        this.dataFiles.Add(file);
                        if (MonitorGroupInfos[i] != null)
                        {
                            MonitorGroupInfos[i].FileName = file.GetDataFileName();
                        }
                        bSucc = true;
                    }
                    else
                    {
                        // Null placeholders keep dataFiles aligned with dataProviders, so
                        // OnUpdateData and AppendMark can index them by group.
                        this.dataFiles.Add(null);
                    }
                    bRet &= bSucc;
                }
                // The write-error flag only accumulates: it is ORed with the earlier value and
                // cleared only through state reset.
                state.writtingError = state.writtingError || bFileError;
                SetLoggerState(state);

                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Record started.");
                if (this.RecordStartedEvent != null)
                {
                    this.RecordStartedEvent(this, null);
                }

                if (bRet)
                {
                    conditionChecker.Reset();
                    conditionChecker.ConditionSetting = this.scSetting;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Each action calls the device in a fixed order: math is reset before it is started, and
        /// started before recording. RecordStartAction.None and any other value do nothing, as does
        /// a missing device.
        /// </summary>
        private void ProcessRecordStartAction(RecordStartAction act)
        {
            if (this.device != null)
            {
                switch (act)
                {
                    case RecordStartAction.StartRecord:
                        this.device.StartRecord();
                        break;
                    case RecordStartAction.StartCalcAndRecord:
                        this.device.StartMath();
                        this.device.StartRecord();
                        break;
                    case RecordStartAction.ResetCalcAndRecord:
                        this.device.ResetMath();
                        this.device.StartMath();
                        this.device.StartRecord();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Files are closed and the list is cleared before the event and the device stop action.
        /// OnUpdateData and OnWriteFile touch the list only in Record, and AppendMark checks its
        /// bounds.
        /// </summary>
        private void OnStopRecord()
        {

            foreach (WorkDataFile file in this.dataFiles)
            {
                if (file != null)
                {
                    file.Close();
                }
            }
            this.dataFiles.Clear();
            if (RecordStoppedEvent != null)
            {
                RecordStoppedEvent(this, null);
            }

            LogWriter.Instance.WriteToLog(EventLogEntryType.Information, "Record stopped.");

            RecordStopAction tmpRecordStopAction = RecordStopAction.None;
            lock (this.lockObject)
            {
                // The stop action is taken and reset under the lock, so it runs once even if a new
                // one is stored later.
                tmpRecordStopAction = this.recordStopAction;
                this.recordStopAction = RecordStopAction.None;
            }

            ProcessRecordStopAction(tmpRecordStopAction);
        }

        /// <summary>
        /// StopCalcAndRecord stops math before recording. Any other value, or a missing device,
        /// does nothing.
        /// </summary>
        void ProcessRecordStopAction(RecordStopAction act)
        {
            if (this.device != null)
            {
                switch (act)
                {
                    case RecordStopAction.StopRecord:
                        this.device.StopRecord();
                        break;
                    case RecordStopAction.StopCalcAndRecord:
                        this.device.StopMath();
                        this.device.StopRecord();
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Moves reading to the next device session after a data lack; nothing changes when the
        /// device reports no next session. New barricades replace the id list, and the caller
        /// removes the old ones.
        /// </summary>
        private void OnDeviceDataLack()
        {
            Int64 sessionNo = 0;
            if (this.device.GetNextSessionNo(this.deviceSessionNo, ref sessionNo))
            {
                this.deviceBarricadeIds.Clear();
                LoggerStatus status = GetLoggerStatus();
                for (int i = 0; i < this.dataProviders.Count; i++)
                {
                    Int64 id = this.device.CreateBarricade(sessionNo, i);
                    this.device.UpdateBarricade(sessionNo, i, id, this.device.GetOriginNo(sessionNo, i));
                    this.deviceBarricadeIds.Add(id);
                    long lackNum = 0;
                    // The provider is padded with lack data up to NextNo + lackNum, and so is the
                    // open file when recording. With NextNo 1000 and a lack of 50, the value
                    // passed is 1050.
                    if (this.device.GetDataLackNum(this.deviceSessionNo, sessionNo, i, ref lackNum))
                    {
                        Int64 offset = this.dataProviders[i].NextNo + lackNum;
                        this.dataProviders[i].AppendLackData(offset);
                        if (lackNum > 0)
                        {
                            LoggerState state = GetLoggerState();
                            state.dataLack = true;
                            SetLoggerState(state);
                        }
                        if (status == LoggerStatus.Record &&
                            this.dataFiles[i] != null)
                        {
                            this.dataFiles[i].AppendLackData(offset);
                        }
                        // The new offset maps the new session onto the provider's numbers. If
                        // NextNo is 1050 and the new origin is 0, the offset becomes 1050, so
                        // device number 0 is stored as 1050. When GetDataLackNum fails, that
                        // group's offset is unchanged.
                        Int64 newOriginNo = this.device.GetOriginNo(sessionNo, i);
                        this.dataNoOffsets[i] = this.dataProviders[i].NextNo - newOriginNo;
                    }
                }
                this.deviceSessionNo = sessionNo;
            }
        }

        /// <summary>
        /// Flushes the record files at most once per writeFileInterval, updates the record time,
        /// rotates the files when one is full, and reports a met stop condition. Nothing is done
        /// once that condition event has been handled.
        /// </summary>
        private void OnWriteFile()
        {
            if (conditionChecker != null && !conditionChecker.ConditionMeetEventHandled)
            {
                LoggerState state = GetLoggerState();
                DateTime now = DateTime.Now;
                // With a 5 s interval, a write at time t allows the next one only on the first
                // tick more than 5 s later.
                if (state.status == LoggerStatus.Record &&
                        this.dataFiles.Count > 0 &&
                        now - this.lateWriteFileTime > this.writeFileInterval
                        )
                {
                    bool bAnyWriteError = false;
                    foreach (WorkDataFile file in this.dataFiles)
                    {
                        if (file != null && !file.WriteDataFile())
                        {
                            bAnyWriteError = true;
                        }
                    }
                    if (bAnyWriteError && !state.writtingError)
                    {
                        state.writtingError = true;
                    }

                    WorkDataFile workfile = null;
                    // SkipWhile drops the leading nulls, so the first element left is the first
                    // open file, which supplies the record time.
                    List<WorkDataFile> tmpLst = dataFiles.SkipWhile(file => file == null).ToList();
                    if (tmpLst != null && tmpLst.Count > 0)
                    {
                        workfile = tmpLst.First();
                    }
                    if (workfile != null)
                    {
                        // The record time is (records - 1) times the interval. 61 records at 1 s
                        // give 60 s; 0 records give 0 because of Math.Max.
                        state.recordTime = TimeSpan.FromSeconds(Math.Max((workfile.GetRecordDataNum() - 1), 0) * workfile.GetRecordInterval());
                    }
                    SetLoggerState(state);
                    this.lateWriteFileTime = now;
                    // When any file reports its maximum size, all files are closed and replaced by
                    // clones that are opened and set up from the same providers. Each group's
                    // FileName is then updated, and nulls keep their places.
                    if (MaxFileSizeReached())
                    {
                        foreach (WorkDataFile file in this.dataFiles)
                        {
                            if (file != null)
                            {
                                file.Close();
                            }
                        }

                        bool _bFileError = false;
                        List<WorkDataFile> _files = new List<WorkDataFile>();
                        for (int i = 0; i < this.dataFiles.Count; i++)
                        {

                            MonitorGroupInfo mgInfo = this.MonitorGroupInfos[i];
                            if (this.dataFiles[i] != null)
                            {
                                WorkDataFile file = this.dataFiles[i].Clone();
                                _bFileError = _bFileError || !file.Open();
                                if (!_bFileError)
                                {
                                    IDataProvider data = null;
                                    dataProviders[i].GetData(dataProviders[i].NextNo, dataProviders[i].NextNo, ref data);
                                    _bFileError = _bFileError || !file.Setup(dataProviders[i], mgInfo.RecordInterval, this.displaySettings[i]);
                                }
                                _files.Add(file);
                                mgInfo.FileName = file.GetDataFileName();
                            }
                            else
                            {
                                _files.Add(null);
                            }
                        }
                        this.dataFiles = new List<WorkDataFile>(_files);
                    }

                    // Every group's info gets the same record time, taken from the first open
                    // file.
                    for (int i = 0; i < MonitorGroupInfos.Count; i++)
                    {
                        MonitorGroupInfos[i].RecordTime = state.recordTime;
                    }

                    // After MeetConditionEvent is raised with the checker's MeetTime, the handled
                    // flag is set; while it stays set, the outer test skips all further file
                    // writing.
                    if (conditionChecker != null && conditionChecker.ConditionMeet)
                    {
                        if (this.MeetConditionEvent != null)
                        {
                            this.MeetConditionEvent(this, conditionChecker.MeetTime);
                        }
                        conditionChecker.ConditionMeetEventHandled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the first file reporting its maximum size; with no files the result is false.
        /// </summary>
        public bool MaxFileSizeReached()
        {
            bool bMaxFileSizeReached = false;
            if (this.dataFiles != null)
            {
                for (int i = 0; i < this.dataFiles.Count && (!bMaxFileSizeReached); i++)
                {
                    if (this.dataFiles[i] != null)
                        bMaxFileSizeReached = this.dataFiles[i].MaxFileSizeReached();
                }
            }
            return bMaxFileSizeReached;
        }

        /// <summary>
        /// Ready means the index lies within dataProviders and the provider's OriginNo is not
        /// negative.
        /// </summary>
        private bool IsDataProviderReady(int dataProviderIndex)
        {
            bool bRet = false;
            if (dataProviderIndex >= 0 && dataProviderIndex < this.dataProviders.Count)
            {
                bRet = this.dataProviders[dataProviderIndex].OriginNo >= 0;
            }
            return bRet;
        }

        /// <summary>
        /// Replaces the whole state. Callers read it, change fields and write it back, so a flag
        /// set in between by another thread can be overwritten.
        /// </summary>
        private void SetLoggerState(LoggerState state)
        {
            lock (this.lockObject)
            {
                this.state = state;
            }
        }

        private void SetLoggerStatus(LoggerStatus status)
        {
            lock (this.lockObject)
            {
                this.state.status = status;
            }
        }

        private void SetNextLoggerStatus(LoggerStatus status)
        {
            lock (this.lockObject)
            {
                this.nextStatus = status;
            }
        }

        private LoggerStatus GetNextLoggerStatus()
        {
            LoggerStatus status;
            lock (this.lockObject)
            {
                status = this.nextStatus;
            }
            return status;
        }

        private void SetLastError(WorkErrorCode code)
        {
            lock (this.lockObject)
            {
                this.lastError = code;
            }
        }

        //for test
        private void DumpData(IDataProvider data)
        {
            for (long i = data.OriginNo; i < data.OriginNo + data.DataNum; i++)
            {
                double value = 0;
                UInt16 flag = 0;
                data.GetData(0, i, out value, out flag);
                Console.WriteLine("Data No:{0} \t value{1} \t status:{2}", i, value, flag);
            }
        }

        /// <summary>
        /// When the helper finds the settings lacking, the whole list is replaced: one combined
        /// setting is built for all providers, and one setting per provider is extracted from it.
        /// Settings given through SetDisplaySettings are then dropped.
        /// </summary>
        private void CheckDisplaySetting()
        {
            lock (lockObject)
            {
                if (DisplaySettingHelper.LackDisplaySetting(dataProviders, displaySettings))
                {
                    displaySettings = new List<DisplaySetting>();
                    DisplaySetting displaySetting =
                            DisplaySettingHelper.ConstructDisplaySetting(dataProviders, maxDataNumToRequire, 50, LabelMode.ShowTagNo, false);
                    for (int i = 0; i < dataProviders.Count; i++)
                    {
                        displaySettings.Add(DisplaySettingHelper.ExtractDisplaySetting(dataProviders[i], displaySetting));
                    }
                }
            }
        }
        /// <summary>
        /// The count covers MinDataTimeSpan minutes at the given interval, but never less than
        /// MinDataNum. At 0.1 s this gives 3000, raised to 7200; at 0.01 s it gives 30000.
        /// </summary>
        private int GetProviderMaxDataNum(double interval)
        {
            int dataNum = (int)((MinDataTimeSpan * 60) / interval);
            if (dataNum < MinDataNum)
            {
                dataNum = MinDataNum;
            }
            return dataNum;
        }

        protected SimulationParam simulationParam;
        /// <summary>
        /// The expression evaluates to 7200.
        /// </summary>
        protected readonly int MinDataNum = 480 * 3 * 5;
        protected readonly int MinDataTimeSpan = 5;//5mins
        /// <summary>
        /// Caps the span returned by GetDataProvider and is passed to the display-setting
        /// construction in CheckDisplaySetting.
        /// </summary>
        protected const int maxDataNumToRequire = 1000; //单次要求的数据数目
        protected LoggerState state;
        protected IMonitorDevice device;
        /// <summary>
        /// The device session being read, replaced by OnDeviceDataLack when reading moves to the
        /// next session.
        /// </summary>
        protected Int64 deviceSessionNo;
        /// <summary>
        /// Holds one barricade id per monitor group, in group order, for deviceSessionNo.
        /// </summary>
        protected List<Int64> deviceBarricadeIds;

        protected List<IDataProvider> dataProviders;
        /// <summary>
        /// Holds one value per group, where provider data number = device data number + offset; the
        /// offsets start at 0 and are changed only by OnDeviceDataLack.
        /// </summary>
        protected List<Int64> dataNoOffsets;
        protected List<DisplaySetting> displaySettings;
        /// <summary>
        /// Holds one entry per monitor group while recording, with null for unused groups; it is
        /// empty outside Record.
        /// </summary>
        protected List<WorkDataFile> dataFiles;
        protected String dataFilePath;
        protected String dataFileName;
        protected bool appendTimeToPath;

        /// <summary>
        /// Minimum time between two file flushes in OnWriteFile.
        /// </summary>
        protected readonly TimeSpan writeFileInterval = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Status requested by a control call and taken up by OnScan or OnScanThreadStop; None when
        /// nothing is pending.
        /// </summary>
        protected LoggerStatus nextStatus;
        /// <summary>
        /// The single pending control operation. It is cleared either by WaitForCtrlOprtFinish on
        /// success or by OnDeviceMonitorError on a mapped error.
        /// </summary>
        internal WorkCtrlOprt ctrlOprt;
        protected WorkErrorCode lastError;

        protected object lockObject;

        protected SortedSet<AlarmInfo> alarms;
        protected List<AlarmInfo> alarmsOnGoing;

        protected StopConditionChecker conditionChecker;
        protected StopConditionSetting scSetting;

        /// <summary>
        /// Time of the last flush in OnWriteFile, used with writeFileInterval to space flushes
        /// apart.
        /// </summary>
        protected DateTime lateWriteFileTime;

        protected ScanThread scanThread;

        /// <summary>
        /// Event fields raised from the scan thread with null event arguments; AlarmChangedEvent
        /// also has a null sender.
        /// </summary>
        public EventHandler DataProviderReadyEvent;
        public EventHandler DeviceConfigChangedEvent;
        public MonitorErrorEventHandler MonitorErrorEvent;
        public EventHandler RecordStartedEvent;
        public EventHandler RecordStoppedEvent;
        public EventHandler AlarmChangedEvent;
        public MeetConditionEventHandler MeetConditionEvent;

        /// <summary>
        /// Stored by StartRecord and consumed once by OnStartRecord, which resets it to None;
        /// recordStopAction works the same way with the stop calls and OnStopRecord.
        /// </summary>
        private RecordStartAction recordStartAction;
        private RecordStopAction recordStopAction;
    }
}
