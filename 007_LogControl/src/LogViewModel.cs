/*
 * Moves entries from the shared Logger.EventList into an ObservableCollection that the view binds
 * to, keeping at most the 1000 newest. Each Logger.NewLoggerEvent calls the base class's GoThread.
 * The OnThreadedTick override then queues AddLogItems through Support.BeginInvoke at
 * ApplicationIdle priority. AddLogItems locks the source, copies the pending entries sorted by
 * Time, empties the source and raises UpdateViewEvent so the view can scroll. The touch and raw
 * display flags are stored on Logger itself. Save writes the current items to a file the user
 * picks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Shared;

namespace LogControl
{
    public class LogViewModel : ViewModel
    {
        #region Private Members

        /// <summary>
        /// Entries are appended in order and trimmed from the front, so index 0 is always the
        /// oldest entry still kept.
        /// </summary>
        private ObservableCollection<LogItem> _eventList = new ObservableCollection<LogItem>();

        #endregion

        #region Construction

        public LogViewModel()
        {
            // Later passes are triggered by logger events, and the GoThread call below triggers
            // one extra pass at construction.
            Logger.NewLoggerEvent += Logger_NewLoggerEvent;
            StartThread(200, ThreadPriority.Normal);
            GoThread();
        }

        private void Logger_NewLoggerEvent(object sender, EventArgs e)
        {
            GoThread();
        }

        protected override void OnThreadedTick()
        {
            // At ApplicationIdle priority the copy runs only when the dispatcher has no
            // higher-priority work, so bursts of logging wait behind input and rendering.
            Support.BeginInvoke(DispatcherPriority.ApplicationIdle,
                                () =>
                                    {
                                        AddLogItems();
                                    });
        }

        private void AddLogItems()
        {
            // The lock on Logger.EventList is held across the copy and the Clear, so no entry can
            // be added in between and then cleared without being copied, provided writers lock the
            // same list.
            lock (Logger.EventList)
            {
                // A sorted snapshot of the source: entries with Time 5 and then 3 are appended as
                // 3, then 5.
                var events = Logger.EventList.OrderBy(o => o.Time).ToList();
                if (events.Count > 0)
                {
                    foreach (var item in events)
                    {
                        EventList.Add(item);
                    }

                    Logger.EventList.Clear();

                    // Drops the oldest entries from the front: with 995 existing and 10 new
                    // entries (1005 in all), five RemoveAt(0) calls leave 1000.
                    while (EventList.Count > 1000)
                    {
                        EventList.RemoveAt(0);
                    }

                    // The handler is copied to a local first, so an unsubscribe between the null
                    // check and the call cannot make the call fail. Sender is this and the event
                    // args are null.
                    var handler = UpdateViewEvent;
                    if (handler != null)
                        handler(this, null);
                }
            }
        }

        /// <summary>
        /// Moves the first count entries in their existing order, without sorting. Zero or a
        /// negative count does nothing. A count larger than the source's length makes the indexer
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private void AddLogItems(int count)
        {
            lock (Logger.EventList)
            {
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        EventList.Add(Logger.EventList[i]);
                    }
                    Logger.EventList.RemoveRange(0, count);

                    while (EventList.Count > 1000)
                    {
                        EventList.RemoveAt(0);
                    }

                    var handler = UpdateViewEvent;
                    if (handler != null)
                        handler(this, null);
                }
            }
        }
        #endregion

        #region Public Properties

        public ObservableCollection<LogItem> EventList
        {
            get { return _eventList; }
        }

        public bool ShowTouchData
        {
            // The flag lives on Logger, so it is shared with anything else that reads
            // Logger.ShowTouch. PropertyChanged is raised only when the value actually changes.
            get { return Logger.ShowTouch; }
            set
            {
                if (Logger.ShowTouch != value)
                {
                    Logger.ShowTouch = value;
                    OnPropertyChanged("ShowTouchData");
                }
            }
        }

        public bool ShowRawData
        {
            get { return Logger.ShowRaw; }
            set
            {
                if (Logger.ShowRaw != value)
                {
                    Logger.ShowRaw = value;
                    OnPropertyChanged("ShowRawData");
                }
            }
        }

        #endregion

        #region Public Methods

        public void Clear()
        {
            lock(EventList)
            {
                EventList.Clear();
            }
        }

        public void Save()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.DefaultExt = "*.csv";
            dialog.Filter = "CSV File (*.csv)|*.csv";
            var result = dialog.ShowDialog();
            // Writes only when the dialog is confirmed, that is when ShowDialog returns true
            // rather than false or null. File.Create overwrites any existing file with that name.
            if(result == true)
            {
                try
                {
                    using(var writer = new StreamWriter(File.Create(dialog.FileName)))
                    {
                        lock (EventList)
                        {
                            foreach (var item in EventList)
                            {
                                // Writes one line per entry using LogItem.ToString, so the file's
                                // column layout depends entirely on that method.
                                writer.WriteLine(item.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while creating or writing the file is shown to the user in a
                    // message box instead of being thrown.
                    MessageBox.Show(ex.Message);
                }
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised only after a pass that added at least one entry.
        /// </summary>
        public event EventHandler UpdateViewEvent;

        #endregion
    }
}
