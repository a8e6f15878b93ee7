/*
 * Runs timer Elapsed handlers while dropping overlapping runs. A System.Timers.Timer that uses
 * this instance as its SynchronizingObject hands each tick to BeginInvoke. BeginInvoke tries the
 * lock without waiting, calls the handler on the current thread, and then releases the lock. A
 * tick that arrives while an earlier handler still holds the lock is logged as an overrun and
 * skipped.
 */
using log4net;
using System;
using System.Threading;

namespace FentaTo
{
    public class SyncInvoke: System.ComponentModel.ISynchronizeInvoke
    {
        private readonly object _lock = new object();
        private readonly ILog Logger;
        public SyncInvoke(ILog logger)
        {
            Logger = logger;
        }

        public bool InvokeRequired => true;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            var lockWasTaken = false;
            try
            {
                Monitor.TryEnter(_lock, ref lockWasTaken);
                // The casts require an ElapsedEventHandler and args holding the sender then
                // ElapsedEventArgs; any other delegate or argument shape throws.
                if (lockWasTaken)
                {
                    ((System.Timers.ElapsedEventHandler)method).Invoke(args[0], (System.Timers.ElapsedEventArgs)args[1]);
                    return null;
                }
                else
                {
                    var methodName = method.Method.ReflectedType?.FullName + "." + method.Method.Name;
                    Logger.Error($"CyclicTimer overrun. Can't Execute {methodName}.");
                }
                return null;
            }
            finally
            {
                if (lockWasTaken)
                    Monitor.Exit(_lock);

            }
        }

        public object EndInvoke(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public object Invoke(Delegate method, object[] args)
        {
            throw new NotSupportedException();
        }

    }
}
