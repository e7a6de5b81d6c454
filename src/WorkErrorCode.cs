namespace MelviRix.DAQEngine
{
    /// <summary>
    /// Device Access Errors
    /// </summary>
    public enum WorkErrorCode
    {
        /// <summary>
        /// No Error
        /// </summary>
        None,

        /// <summary>
        /// Connect Failed
        /// </summary>
        ConnectFailed,

        /// <summary>
        /// Access Denied
        /// </summary>
        AccessDenied,

        /// <summary>
        /// 监控采集事件， 读数据出错
        /// </summary>
        ReadDataError,

        /// <summary>
        /// 监控采集事件， 没有可用通道
        /// </summary>
        NoAvailableChannel
    }
}
