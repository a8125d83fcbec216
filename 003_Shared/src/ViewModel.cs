using System;
using System.Threading;

namespace Shared
{
    /// <summary>
    /// Base of the view models. Besides change notices it offers a worker thread: GoThread wakes
    /// it, it then runs OnThreadedTick once and rests RefreshPeriod milliseconds, so a burst of
    /// wake-ups is handled in one tick.
    /// </summary>
    public class ViewModel : Model
    {
        private Thread _thread;
        private readonly AutoResetEvent _tickEvent = new AutoResetEvent(false);

        /// <summary>
        /// Pause in milliseconds after each tick; it can be changed while the thread runs.
        /// </summary>
        public int RefreshPeriod { get; set; }

        /// <summary>
        /// Starts the background worker once; a later call only changes the refresh period.
        /// </summary>
        /// <param name="refreshPeriod">pause after each tick in milliseconds</param>
        /// <param name="priority">priority of the worker thread</param>
        protected void StartThread(int refreshPeriod, ThreadPriority priority)
        {
            RefreshPeriod = refreshPeriod;
            if (_thread != null)
                return;

            _thread = new Thread(ThreadProc)
            {
                IsBackground = true,
                Priority = priority,
                Name = GetType().Name
            };
            _thread.Start();
        }

        /// <summary>
        /// Wakes the worker thread for one tick.
        /// </summary>
        protected void GoThread()
        {
            _tickEvent.Set();
        }

        /// <summary>
        /// Work done on the worker thread after each wake-up.
        /// </summary>
        protected virtual void OnThreadedTick()
        {
        }

        private void ThreadProc()
        {
            while (true)
            {
                _tickEvent.WaitOne();
                try
                {
                    OnThreadedTick();
                }
                catch (Exception ex)
                {
                    Logger.AddError("{0}: {1}", GetType().Name, ex.Message);
                }
                Thread.Sleep(RefreshPeriod);
            }
        }
    }
}
