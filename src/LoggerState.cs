#region Namespace

using System;

using MelviRix.Data.Provider;
using MelviRix.Data.Core;

#endregion // Namespace

namespace MelviRix.DAQEngine
{

	/// <summary>
	/// LoggerState
	/// </summary>
	public struct LoggerState
	{
		/// <summary>
		/// Status of Logger
		/// </summary>
		public LoggerStatus status;

		/// <summary>
		/// 是否已经发生报警
		/// </summary>
		public bool alarmOn;

		/// <summary>
		/// 数据缺失
		/// </summary>
		public bool dataLack;
		
		/// <summary>
		/// 文件写入错误
		/// </summary>
		public bool writtingError;

		/// <summary>
		/// 记录时间
		/// </summary>
		public TimeSpan recordTime;

		/// <summary>
		/// IsRunning
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static bool IsRunning(LoggerStatus s)
		{
			// Every status except Wait and Stop counts as running, so a newly added status is
			// treated as running by default.
			return !(s == LoggerStatus.Wait || s == LoggerStatus.Stop);
		}

		/// <summary>
		/// ResetRecordStatus
		/// </summary>
		public void ResetRecordStatus()
		{
			// Only record-specific fields are cleared; status, alarmOn and dataLack keep their
			// values across a new recording.
			recordTime = new TimeSpan(0);
			writtingError = false;
		}
	}
}
