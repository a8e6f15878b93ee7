/*
 * Lets callers use System.Timers.Timer through the ITimer interface. Timer explicitly implements
 * each interface member by forwarding to the inherited one, so both views share one interval,
 * enabled state and handler list.
 */
using System;
using System.Timers;

namespace Timers
{
    public interface ITimer: System.IDisposable
    {
        event ElapsedEventHandler Elapsed;
        double Interval { get; set; }
        bool AutoReset { get; set; }
        bool Enabled { get; set; }
        System.ComponentModel.ISynchronizeInvoke SynchronizingObject { get; set; }
        void Start();
        void Stop();
    }

    public class Timer : System.Timers.Timer, ITimer
    {
        public Timer()
        {
        }
        /// <summary>
        /// Handlers added through ITimer attach to the base Elapsed event, so they fire whenever
        /// the base timer raises it.
        /// </summary>
        event ElapsedEventHandler ITimer.Elapsed
        {
            add { base.Elapsed += value; }
            remove { base.Elapsed -= value; }
        }
        double ITimer.Interval { get => Interval; set => Interval = value; }
        bool ITimer.AutoReset { get => AutoReset; set => AutoReset = value; }
        bool ITimer.Enabled { get => Enabled; set => Enabled = value; }
        System.ComponentModel.ISynchronizeInvoke ITimer.SynchronizingObject { get => SynchronizingObject; set => SynchronizingObject = value; }
        void ITimer.Start()
        {
            base.Start();
        }
        void ITimer.Stop()
        {
            base.Stop();
        }

    }

}
