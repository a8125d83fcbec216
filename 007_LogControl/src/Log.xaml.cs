/*
 * Code-behind for the log view: it creates a LogViewModel, makes it the DataContext, sends button
 * and check box actions to it, and keeps the newest log entry scrolled into view. Scroll requests
 * can come from the view model's UpdateViewEvent, from a collection change or from the list
 * becoming visible. Each request is posted through the list's dispatcher using one cached
 * delegate, so the scroll runs later on the UI thread instead of inline.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Shared;

namespace LogControl
{
    /// <summary>
    /// Interaction logic for Log.xaml
    /// </summary>
    public partial class Log : UserControl
    {
        #region Private Members

        /// <summary>
        /// Created once in the constructor and also used as the DataContext, so the markup bindings
        /// and these handlers work with the same instance.
        /// </summary>
        private LogViewModel _viewModel;
        /// <summary>
        /// Holds UpdateEventView as a single cached delegate, so each BeginInvoke call reuses it
        /// rather than creating a new Action.
        /// </summary>
        private Action _updateEventViewAction;
        #endregion

        #region Construction

        public Log()
        {
            InitializeComponent();
            _viewModel = new LogViewModel();
            DataContext = _viewModel;
            _updateEventViewAction = UpdateEventView;
            // The delegate is assigned before this subscription, so the first UpdateViewEvent can
            // already be posted.
            _viewModel.UpdateViewEvent += ViewModel_UpdateViewEvent;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Scrolls to the last item, which is the newest one because the view model appends entries
        /// at the end. The count check avoids indexing an empty list after Clear.
        /// </summary>
        private void UpdateEventView()
        {
            if(EventLog.Items.Count > 0)
                EventLog.ScrollIntoView(EventLog.Items[EventLog.Items.Count-1]);
        }

        private void ViewModel_UpdateViewEvent(object sender, EventArgs e)
        {
            // The view model raises this event from inside its own update, so the scroll is queued
            // on the dispatcher rather than done during that call.
            EventLog.Dispatcher.BeginInvoke(_updateEventViewAction);
        }

        private void EventList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            EventLog.Dispatcher.BeginInvoke(_updateEventViewAction);
        }

        private void EventLog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue holds the new IsVisible value, and a list that is being hidden does not
            // need scrolling.
            if ((bool)e.NewValue)
            {
                // If the control is made visible then ensure the last updated item is visible to user
                EventLog.Dispatcher.BeginInvoke(_updateEventViewAction);
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.Clear();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.Save();
            }
        }

        /// <summary>
        /// The check box handlers write through to the view model, which stores each flag on
        /// Logger.
        /// </summary>
        private void ShowTouch_Checked(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.ShowTouchData = true;
            }
        }

        private void ShowTouch_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.ShowTouchData = false;
            }
        }

        private void ShowRaw_Checked(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.ShowRawData = true;
            }
        }

        private void ShowRaw_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.ShowRawData = false;
            }
        }
        #endregion
    }
}
