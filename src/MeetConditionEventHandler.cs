/*
 * Delegate signature: sender plus a DateTime passed as meetTime.
 */
using System;

namespace MelviRix.DAQEngine
{
    public delegate void MeetConditionEventHandler(object sender, DateTime meetTime);
}
