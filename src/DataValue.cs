/*
 * One data sample: a double value, a status code and a timestamp.
 */
using System;

namespace MelviRix.DAQEngine
{
    // 1個數據值
    struct DataValue
    {
        public double Data;
        public ushort Status;
        public System.DateTime Time;
    };
}
