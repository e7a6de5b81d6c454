#region Namespace

using System;
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Device;

#endregion // Namespace

namespace MelviRix.DAQEngine
{

	/// <summary>
	/// 单周期 Work
	/// </summary>
	public class SingleIntervalWork
	{
		/// <summary>
		/// Implement class
		/// </summary>
		private WorkBase workImpl;

		/// <summary>
		/// 数据来源说明来改变时触发
		/// </summary>
		public EventHandler DataProviderReadyEvent {
			// Event handlers are stored on the underlying work, so assigning here replaces any
			// handler already set there.
			get { return workImpl.DataProviderReadyEvent; }
			set { workImpl.DataProviderReadyEvent = value; }
		}

		/// <summary>
		/// 设备配置发生变化
		/// </summary>
		public EventHandler DeviceConfigChangedEvent {
			get { return workImpl.DeviceConfigChangedEvent; }
			set { workImpl.DeviceConfigChangedEvent = value; }
		}

		/// <summary>
		/// 监测设备发生错误
		/// </summary>
		public MonitorErrorEventHandler MonitorErrorEvent {
			get { return workImpl.MonitorErrorEvent; }
			set { workImpl.MonitorErrorEvent = value; }
		}

		/// <summary>
		/// 记录开始完成
		/// </summary>
		public EventHandler RecordStartedEvent {
			get { return workImpl.RecordStartedEvent; }
			set { workImpl.RecordStartedEvent = value; }
		}

		/// <summary>
		/// 记录结束完成
		/// </summary>
		public EventHandler RecordStoppedEvent {
			get { return workImpl.RecordStoppedEvent; }
			set { workImpl.RecordStoppedEvent = value; }
		}

		/// <summary>
		/// 返回正在活动的文件名，如果没有记录返回空字符串
		/// </summary>
		public string ActiveFileName {
			get {
				string fn = "";
				var l = workImpl.ActiveFileNames;
				// When several files are active only the first is reported; an empty list yields
				// an empty string, never null.
				if (l.Count > 0) {
					fn = l[0];
				}
				return fn;
			}
		}
		
		/// <summary>
		/// 缓冲数据的点数
		/// </summary>
		public int BufferDataNum {
			get { return workImpl.BufferDataNum; }
			// Writes go straight to the underlying work, so the value takes effect there and is
			// not kept in this class.
			set { workImpl.BufferDataNum = value; }
		}

		/// <summary>
		/// Initializes a new instance of the SingleIntervalWork class.
		/// </summary>
		/// <param name="device"></param>
		public SingleIntervalWork(IMonitorDevice device)
		{
			// Every member of this class forwards to this one WorkBase, so it owns the device for
			// the lifetime of the wrapper.
			workImpl = new WorkBase(device);
		}
		
	
		/// <summary>
		/// GetLoggerStatus
		/// </summary>
		/// <returns></returns>
		public LoggerStatus GetLoggerStatus()
		{
			return workImpl.GetLoggerStatus();
		}
		
		/// <summary>
		/// GetLoggerState
		/// </summary>
		/// <returns></returns>
		public LoggerState GetLoggerState()
		{
			return workImpl.GetLoggerState();
		}

		/// <summary>
		/// GetLastError
		/// </summary>
		/// <returns></returns>
		public WorkErrorCode GetLastError()
		{
			return workImpl.GetLastError();		
		}
		
		/// <summary>
		/// GetDevCommStatus
		/// </summary>
		public CommStatus GetDevCommStatus()
		{
			return workImpl.GetDevCommStatus();
		}

		/// <summary>
		/// DisplaySetting
		/// </summary>
		/// <param name="setting"></param>
		public void SetDisplaySetting(DisplaySetting setting)
		{
			// The underlying work takes a list of settings, one per interval; this wrapper
			// supplies a single-element list.
			workImpl.SetDisplaySettings(new List<DisplaySetting>{setting});
		}
		
		/// <summary>
		/// StartCollection
		/// </summary>
		/// <param name="resultHandler"></param>
		public bool StartCollection(Action<WorkErrorCode> resultHandler)
		{
			// The bool reports whether the request was accepted; the final outcome arrives later
			// through resultHandler.
			return workImpl.StartCollection(resultHandler);
		}

		/// <summary>
		/// StopCollection
		/// </summary>
		/// <param name="action"></param>
		public bool StopCollection(RecordStopAction action, Action<WorkErrorCode> resultHandler)
		{
			// Both the stop action and the result handler are forwarded unchanged.
			return workImpl.StopCollection(action, resultHandler);
		}

		/// <summary>
		/// StartRecord
		/// </summary>
		/// <param name="dataFilePath"></param>
		/// <param name="dataFileName"></param>
		/// <param name="appendTimeToPath"></param>
		/// <param name="action"></param>
		/// <param name="resultHandler"></param>
		public bool StartRecord(string dataFilePath,
			                    string dataFileName,
			                    bool appendTimeToPath,
			                    RecordStartAction action,
			                    Action<WorkErrorCode> resultHandler)
		{
			// appendTimeToPath and action are forwarded unchanged; the outcome arrives through
			// resultHandler.
			return workImpl.StartRecord(dataFilePath, dataFileName, appendTimeToPath, action, resultHandler);
		}

		/// <summary>
		/// StopRecord
		/// </summary>
		/// <param name="resultHandler"></param>
		public bool StopRecord(RecordStopAction action, Action<WorkErrorCode> resultHandler)
		{
			return workImpl.StopRecord(action, resultHandler);
		}
		
		/// <summary>
		/// StartMath
		/// </summary>
		/// <returns></returns>
		public bool StartMath()
		{
			return workImpl.StartMath();
		}
		
		/// <summary>
		/// StopMath
		/// </summary>
		/// <returns></returns>
		public bool StopMath()
		{
			return workImpl.StopMath();
		}
		
		/// <summary>
		/// ResetMath
		/// </summary>
		/// <returns></returns>
		public bool ResetMath()
		{
			return workImpl.ResetMath();
		}

		/// <summary>
		/// GetDataRange
		/// </summary>
		/// <param name="startNo"></param>
		/// <param name="endNo"></param>
		public void GetDataRange(out long startNo, out long endNo)
		{
			// Index 0 is passed because this wrapper only ever exposes the first interval of the
			// underlying work.
			workImpl.GetDataRange(0, out startNo, out endNo);
		}

		/// <summary>
		/// GetData
		/// </summary>
		/// <param name="dataNo"></param>
		/// <returns></returns>
		public byte[] GetData(long dataNo)
		{
			// Same fixed index 0 as the range query, so data numbers must come from GetDataRange
			// on this wrapper.
			return workImpl.GetData(0, dataNo);
		}

		/// <summary>
		/// GetDataProvider
		/// </summary>
		/// <param name="startNo"></param>
		/// <param name="endNo"></param>
		/// <returns></returns>
		public IDataProvider GetDataProvider(ref long startNo, ref long endNo)
		{
			// The ref bounds go to the underlying work with index 0 and may come back adjusted, so
			// callers should read them again after the call.
			return workImpl.GetDataProvider(0, ref startNo, ref endNo);
		}

		/// <summary>
		/// GetMarks
		/// </summary>
		/// <param name="startIndex"></param>
		/// <param name="endIndex"></param>
		/// <returns></returns>
		public List<DataMark> GetMarks(ref int startIndex, ref int endIndex)
		{
			// Mark indexes are passed by ref like the data bounds and may be narrowed by the
			// underlying work.
			return workImpl.GetMarks(0, ref startIndex, ref endIndex);
		}
		
		/// <summary>
		/// GetAlarmHold
		/// </summary>
		/// <returns></returns>
		public bool GetAlarmHold()
		{
			return workImpl.GetAlarmHold();		
		}
		
		/// <summary>
		/// AckAlarm
		/// </summary>
		public void AckAlarm()
		{
			workImpl.AckAlarm();
		}

		/// <summary>
		/// AppendMark
		/// </summary>
		/// <param name="groupMask"></param>
		/// <param name="dataNo"></param>
		/// <param name="label"></param>
		/// <returns></returns>
		public bool AppendMark(long groupMask, long dataNo, string label)
		{
			// The mark is always appended to interval 0; groupMask still selects groups within
			// that interval.
			return workImpl.AppendMark(0, groupMask, dataNo, label);
		}
		
		/// <summary>
		/// CloneDataProvider
		/// </summary>
		/// <returns></returns>
		public IDataProvider CloneDataProvider()
		{
			// Clones from interval 0 only, matching the other data accessors of this wrapper.
			return workImpl.CloneDataProvider(0);
		}
	}
}
