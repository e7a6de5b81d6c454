using System;

namespace MelviRix.Device
{
    /// <summary>
    /// The data logger as the engine drives it. The logger takes scans in sessions: Start begins a
    /// new session, numbered per group from its origin scan; a barricade is a reader's position in
    /// a group's scans, and holds them while it stands.
    /// </summary>
    public interface IMonitorDevice
    {
        event MonitorErrorEventHandler OnMonitorError;

        CommStatus GetCommStatus();
        void Start();
        void Stop();
        bool StartMath();
        bool StopMath();
        bool ResetMath();
        void StartRecord();
        void StopRecord();
        bool IsMonitorSessionStarted();
        long GetNewestSessionNo();

        /// <summary>
        /// The session that followed the given one; false when there is none.
        /// </summary>
        bool GetNextSessionNo(long sessionNo, ref long nextSessionNo);
        DeviceMonitorSetting GetSetting(long sessionNo);
        long GetOriginNo(long sessionNo, int group);
        DateTime GetOriginTime(long sessionNo, int group);

        /// <summary>
        /// Numbers of the first and the last readable scan of a group.
        /// </summary>
        void GetDataRange(long sessionNo, int group, ref long startNo, ref long endNo);

        /// <summary>
        /// Up to num readable scans from beginNo on, one after the other; null when there is none.
        /// </summary>
        void GetMultiScanData(long sessionNo, int group, long beginNo, int num, ref byte[] data);
        long CreateBarricade(long sessionNo, int group);
        void UpdateBarricade(long sessionNo, int group, long barricadeId, long no);
        void RemoveBarricade(long sessionNo, int group, long barricadeId);
        bool IsSessionStopped(long sessionNo);
        bool GetSessionStopReason(long sessionNo, ref MonitorSessionStopReason reason);

        /// <summary>
        /// Scans lost between the last readable scan of the old session and the new origin.
        /// </summary>
        bool GetDataLackNum(long oldSessionNo, long newSessionNo, int group, ref long lackNum);
        string GetDeviceSerialNo();
    }

    /// <summary>
    /// State of the link to the device.
    /// </summary>
    public enum CommStatus
    {
        Disconnected,
        Connected,
    }

    /// <summary>
    /// Errors the device reports while monitoring.
    /// </summary>
    public enum MonitorErrorType
    {
        ConnectFailed,
        AccessDenied,
        ReadDataError,
        NoAvailableChannel,
    }

    public delegate void MonitorErrorEventHandler(object sender, MonitorErrorType errorType);

    /// <summary>
    /// Why a session stopped.
    /// </summary>
    public enum MonitorSessionStopReason
    {
        None,
        ConfigChanged,
        DataLack,
    }
}
