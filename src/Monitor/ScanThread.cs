using System;
using System.Threading;
using MelviRix.Log;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Background thread that raises OnScan once per Interval until Stop is called.
    /// </summary>
    public class ScanThread
    {
        /// <summary>
        /// time is the tick's time; skip is true when the tick came late and ticks were missed.
        /// </summary>
        public delegate void ScanHandler(DateTime time, bool skip);

        public event ScanHandler OnScan;
        public event EventHandler OnStop;

        private readonly object lockObject = new object();
        private Thread thread;
        private ManualResetEvent stopSignal;
        private TimeSpan interval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Read afresh for every tick, so it may be changed while running, also from OnScan.
        /// </summary>
        public TimeSpan Interval
        {
            get
            {
                lock (this.lockObject)
                {
                    return this.interval;
                }
            }
            set
            {
                lock (this.lockObject)
                {
                    this.interval = value;
                }
            }
        }

        public ScanThread()
        {
        }

        /// <summary>
        /// Starts the thread; does nothing while it is running.
        /// </summary>
        public void Start()
        {
            lock (this.lockObject)
            {
                if (this.thread != null)
                {
                    return;
                }
                this.stopSignal = new ManualResetEvent(false);
                this.thread = new Thread(Run) { IsBackground = true, Name = "ScanThread" };
                this.thread.Start(this.stopSignal);
            }
        }

        /// <summary>
        /// Ends the thread, waits for it, then raises OnStop. The thread can be started again.
        /// </summary>
        public void Stop()
        {
            Thread stopped;
            lock (this.lockObject)
            {
                stopped = this.thread;
                if (stopped == null)
                {
                    return;
                }
                this.stopSignal.Set();
                this.thread = null;
            }
            if (stopped != Thread.CurrentThread)
            {
                stopped.Join();
            }
            if (OnStop != null)
            {
                OnStop(this, EventArgs.Empty);
            }
        }

        private void Run(object state)
        {
            ManualResetEvent signal = (ManualResetEvent)state;
            DateTime next = DateTime.Now;
            while (!signal.WaitOne(0))
            {
                TimeSpan wait = next - DateTime.Now;
                if (wait > TimeSpan.Zero && signal.WaitOne(wait))
                {
                    break;
                }
                DateTime now = DateTime.Now;
                bool skip = now - next >= Interval;
                try
                {
                    if (OnScan != null)
                    {
                        OnScan(next, skip);
                    }
                }
                catch (Exception e)
                {
                    // One failed tick is logged; the next tick runs as planned.
                    LogWriter.Instance.WriteToLog(e);
                }
                TimeSpan tickInterval = Interval;
                next = skip ? now + tickInterval : next + tickInterval;
            }
        }
    }
}
