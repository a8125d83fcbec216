/*
 * Shows the latest error reported through Logger and clears it once a ten-second timer elapses;
 * the LastErrorMessage setter drives HasError, starts the timer and raises both change
 * notifications.
 */
using System;
using Shared;
using System.Timers;


namespace TalvoTo
{
    internal class ErrorGadgetViewModel : ViewModel 
    {
        private string _lastErrorMessge;
        /// <summary>
        /// The interval is in milliseconds, so 10000.0 is ten seconds; Timer_Elapsed stops the
        /// timer on its first tick.
        /// </summary>
        private Timer _timer = new Timer(10000.0);

        public ErrorGadgetViewModel()
        {
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            Logger.NewErrorEvent += new EventHandler<ErrorArgs>(NewErrorEvent);
        }

        void NewErrorEvent(object sender, ErrorArgs e)
        {
            // display latest error message
            LastErrorMessage = e.Error;
        }

        void  Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // whipe out messages after x seconds
            _timer.Stop();
            LastErrorMessage = string.Empty;
        }

        public string LastErrorMessage
        {
            get { return _lastErrorMessge; }
            set
            {
                // A leading space is added, so "Disk full" is stored as " Disk full", while the
                // empty check below tests the raw value.
                _lastErrorMessge = " " + value;

                if (value == string.Empty)
                    HasError = false;
                else
                {
                    HasError = true;
                    _timer.Start();
                }

                OnPropertyChanged("LastErrorMessage");
                OnPropertyChanged("HasError");
            }
        }

        public bool HasError
        {
            get;
            set;
        }
   

    }
}
