/*
 * Front object for the acquisition engine; it forwards every call, event property and state query
 * to one WorkBase. The constructor picks the implementation: a device gives a WorkBase that drives
 * that device, and a list of group infos gives a SimulationWork that generates data. Callers start
 * collection, then recording or math, and read data, marks and alarms by provider index through
 * this object. Results of the start and stop commands arrive through the resultHandler callbacks.
 */
using MelviRix.Data.Core;
using MelviRix.Device;
using System;
using System.Collections.Generic;

namespace MelviRix.DAQEngine
{
    public class MultiIntervalWork
    {
        /// <summary>
        /// Set only in the constructors; a null device leaves it unassigned.
        /// </summary>
        WorkBase workImpl;


        /// <summary>
        /// Event properties read and write the delegate held by workImpl, so assigning replaces
        /// every handler there, while += on the property reads, combines and writes back.
        /// </summary>
        public EventHandler DataProviderReadyEvent
        {
            get
            {
                return workImpl.DataProviderReadyEvent;
            }
            set
            {
                workImpl.DataProviderReadyEvent = value;
            }
        }

        public EventHandler DeviceConfigChangedEvent
        {
            get
            {
                return workImpl.DeviceConfigChangedEvent;
            }
            set
            {
                workImpl.DeviceConfigChangedEvent = value;
            }
        }

        public MonitorErrorEventHandler MonitorErrorEvent
        {
            get
            {
                return workImpl.MonitorErrorEvent;
            }
            set
            {
                workImpl.MonitorErrorEvent = value;
            }
        }

        public EventHandler RecordStartedEvent 
        {
            get
            {
                return workImpl.RecordStartedEvent;
            }
            set
            {
                workImpl.RecordStartedEvent = value;
            }
        }

        public EventHandler RecordStoppedEvent
        {
            get
            {
                return workImpl.RecordStoppedEvent;
            }
            set
            {
                workImpl.RecordStoppedEvent = value;
            }
        }

        public EventHandler AlarmChangedEvent
        {
            get
            {
                return workImpl.AlarmChangedEvent;
            }
            set
            {
                workImpl.AlarmChangedEvent = value;
            }
        }

        public MeetConditionEventHandler MeetConditionEvent
        {
            get
            {
                return workImpl.MeetConditionEvent;
            }
            set
            {
                workImpl.MeetConditionEvent = value;
            }
        }

        /// <summary>
        /// Read from workImpl on each access, not cached here.
        /// </summary>
        public List<string> ActiveFileNames
        {
            get
            {
                return workImpl.ActiveFileNames;
            }
        }

        public List<MonitorGroupInfo> MonitorGroupInfos
        {
            get
            {
                return workImpl.MonitorGroupInfos;
            }
        }

        public int BufferDataNum
        {
            get
            {
                return workImpl.BufferDataNum;
            }
            set
            {
                workImpl.BufferDataNum = value;
            }
        }

        /// <summary>
        /// Counted by workImpl on every read.
        /// </summary>
        public int DataProviderNum
        {
            get
            {
                return workImpl.GetDataProviderNum();
            }
        }

        public MultiIntervalWork(IMonitorDevice device)
        {
            if (device != null)
            {
                workImpl = new WorkBase(device);
            }
        }

        /// <summary>
        /// Simulation mode: no device is used, and the group infos supply the intervals at which
        /// data is generated.
        /// </summary>
        public MultiIntervalWork(List<MonitorGroupInfo> infos)
        {
            workImpl = new SimulationWork(infos);
        }

        public LoggerStatus GetLoggerStatus()
        {
            // SimulationWork compares this status with LoggerStatus.Record once per tick to decide
            // whether new scans are written to files and checked for the stop condition.
            return workImpl.GetLoggerStatus();
        }

        /// <summary>
        /// 取得引擎状态
        /// </summary>
        /// <returns>引擎状态</returns>
        public LoggerState GetLoggerState()
        {
            return workImpl.GetLoggerState();
        }

        /// <summary>
        /// 取得最后发生的错误
        /// </summary>
        public WorkErrorCode GetLastError()
        {
            return workImpl.GetLastError();
        }

        /// <summary>
        /// 取得设备通信状态
        /// </summary>
        /// <returns>通信状态</returns>
        public CommStatus GetDevCommStatus()
        {
            return workImpl.GetDevCommStatus();
        }

        /// <summary>
        /// 设置画面显示设定内容
        /// </summary>
        /// <param name="settings">画面显示设定内容</param>

        public void SetDisplaySetting(List<DisplaySetting> settings)
        {
            workImpl.SetDisplaySettings(settings);
        }

        public void SetStopCondition(StopConditionSetting setting)
        {
            // StopConditionChecker only checks settings whose Type is AutoStop; a new
            // StopConditionSetting defaults to ManualStop.
            workImpl.SetStopCondition(setting);
        }

        /// <summary>
        /// 开始数据收集（刷新和数据图显等收集数据同步使用）
        /// </summary>
        /// <param name="resultHandler">结果处理函数</param>
        /// <returns>命令发送成功返回：True,失败为：False</returns>
        public bool StartCollection(Action<WorkErrorCode> resultHandler)
        {
            return workImpl.StartCollection(resultHandler);
        }

        /// <summary>
        /// 停止收集（刷新停止和数据图显等收集数据同步停止）
        /// </summary>
        /// <param name="action">停止记录设置项（1：停止记录但继续收集，2：停止记录同时停止收集）</param>
        /// <param name="resultHandler">结果处理函数</param>
        /// <returns>命令发送成功返回：True,失败为：False</returns>
        public bool StopCollection(RecordStopAction action, Action<WorkErrorCode> resultHandler)
        {
            return workImpl.StopCollection(action, resultHandler);
        }

        /// <summary>
        /// 开始记录
        /// </summary>
        /// <param name="dataFilePath">文件路径</param>
        /// <param name="dataFileName">文件名</param>
        /// <param name="appendTimeToPath">是否在文件名致为子文件夹</param>
        /// <param name="action">开始记录行为</param>
        /// <param name="resultHandler">结果处理函数</param>
        /// <returns>命令发送成功返回：True,失败为：False</returns>
        public bool StartRecord(String dataFilePath, String dataFileName, 
            bool appendTimeToPath, RecordStartAction action, 
            Action<WorkErrorCode> resultHandler)
        {
            return workImpl.StartRecord(dataFilePath, dataFileName, 
                appendTimeToPath, action, resultHandler);
        }

        /// <summary>
        /// 停止记录（收集继续中）
        /// </summary>
        /// <param name="action">停止记录行为</param>
        /// <param name="resultHandler">结果处理函数</param>
        /// <returns>命令发送成功返回：True,失败为：False</returns>
        public bool StopRecord(RecordStopAction action, Action<WorkErrorCode> resultHandler)
        {
            return workImpl.StopRecord(action, resultHandler);
        }

        /// <summary>
        /// 开始数学处理
        /// </summary>
        /// <returns>命令发送成功返回：True,失败为：False</returns>
        public bool StartMath()
        {
            return workImpl.StartMath();
        }

        /// <summary>
        /// 停止数学处理
        /// </summary>
        /// <returns>命令发送成功返回：True,失败为：False</returns>
        public bool StopMath()
        {
            return workImpl.StopMath();
        }

        /// <summary>
        /// 数学处理复位
        /// </summary>
        /// <returns>命令发送成功返回：True,失败为：False</returns>
        public bool ResetMath()
        {
            return workImpl.ResetMath();
        }

        /// <summary>
        /// 取得最近获取的数据编号范围
        /// </summary>
        /// <param name="dataProviderIndex">数据提供者下标</param>
        /// <param name="startNo">返回数据范围开始编号</param>
        /// <param name="endNo">返回数据范围结束编号</param>
        public void GetDataRange(int dataProviderIndex, out long startNo, out long endNo)
        {
            workImpl.GetDataRange(dataProviderIndex, out startNo, out endNo);
        }

        /// <summary>
        /// 取得指定数据编号的数据
        /// </summary>
        /// <param name="dataNo">指定数据编号</param>
        /// <returns>数据(失败返回nul)</returns>
        public byte[] GetData(int dataProviderIndex, long dataNo)
        {
            return workImpl.GetData(dataProviderIndex, dataNo);
        }

        public IDataProvider GetDataProvider(int dataProviderIndex, ref long startNo, ref long endNo)
        {
            // startNo and endNo are passed by reference, so workImpl can both read and rewrite
            // them.
            return workImpl.GetDataProvider(dataProviderIndex, ref startNo, ref endNo);
        }

        public List<DataMark> GetMarks(int dataProviderIndex, ref int startIndex, ref int endIndex)
        {
            // startIndex and endIndex are passed by reference to workImpl in the same way as the
            // range in GetDataProvider.
            return workImpl.GetMarks(dataProviderIndex, ref startIndex, ref endIndex);
        }

        public bool GetAlarmHold()
        {
            return workImpl.GetAlarmHold();
        }

        public void AckAlarm()
        {
            workImpl.AckAlarm();
        }

        public bool AppendMark(int dataProviderIndex, Int64 groupMask, long dataNo, String label)
        {
            return workImpl.AppendMark(dataProviderIndex, groupMask, dataNo, label);
        }

        public IDataProvider CloneDataProvider(int dataProviderIndex)
        {
            return workImpl.CloneDataProvider(dataProviderIndex);
        }

        public List<AlarmInfo> GetAlarms()
        {
            return workImpl.GetAlarms();
        }

        public void SetSimuParam(SimulationParam param)
        {
            workImpl.SetSimulationParam(param);
        }

        public SimulationParam GetSimuParam()
        {
            // In a SimulationWork, simulationParam starts as a half-sine wave from -100 to 100
            // with period 10.
            return workImpl.GetSimulationParam();
        }

    }
}
