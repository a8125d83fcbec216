/*
 * Turns Support.MessageEvent reports into either a notification banner or a dialog, depending on
 * the report's level. Banner levels go through AddMessage, which sets Message, ImagePath and
 * ShowMessage on the dispatcher captured at construction. Dialog levels go through
 * Support.BeginInvoke or Support.Invoke. They are skipped while IsProductionFullScreen reports
 * true. ImageSrc is built from ImagePath on each read.
 */
using System;
using Shared;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalvoTo
{
    public class MessageNotifierViewModel : ViewModel 
    {
        /// <summary>
        /// This is the dispatcher of the thread that constructs the view model; AddMessage queues
        /// banner updates on it.
        /// </summary>
        private Dispatcher _viewDispatch;
        private string _imagePath;
        private string _message;
        private bool _bShowMessage = false;

        public MessageNotifierViewModel()
        {
            _viewDispatch = Dispatcher.CurrentDispatcher;
            Support.MessageEvent += new EventHandler<Support.MessageReportedEventArgs>(MessageEvent);
        }

        /// <summary>
        /// Levels not listed here do nothing. Exceptions thrown while dispatching are swallowed,
        /// but those thrown inside queued lambdas happen later, outside this try.
        /// </summary>
        void MessageEvent(object sender, Support.MessageReportedEventArgs e)
        {
            try
            {
                if (e.Level == LogLevel.Notification)
                {
                    AddMessage(e.Message, "/Images/Bulb.png");
                }
                else if (e.Level == LogLevel.Warning)
                {
                    AddMessage(e.Message, "/Images/Warning.png");
                }
                else if (e.Level == LogLevel.Error)
                {
                    AddMessage(e.Message, "/Images/Error.png");
                }
                else if (e.Level == LogLevel.Success)
                {
                    AddMessage(e.Message, "/Images/Pass.png");
                }
                else if (e.Level == LogLevel.MessageBox)
                {
                    // BeginInvoke queues the dialog without waiting, and it is owned by the main
                    // window.
                    Support.BeginInvoke(() =>
                    {
                        if (!IsProductionFullScreen())
                            MessageBox.Show(Application.Current.MainWindow, e.Message, "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
                else if (e.Level == LogLevel.ErrorMessageBox)
                {
                    Support.BeginInvoke(() =>
                      {
                          if (!IsProductionFullScreen())
                              MessageBox.Show(Application.Current.MainWindow, e.Message, "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                      });
                }
                else if (e.Level == LogLevel.MessageBoxModal)
                {
                    // Invoke waits until the queued work is done, so the raising thread waits for
                    // this dialog to close. This box has no owner window, unlike the two above.
                    Support.Invoke(() =>
                    {
                        if (!IsProductionFullScreen())
                            MessageBox.Show(e.Message, "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
                else if (e.Level == LogLevel.RefreshScreen)
                {
                    Support.BeginInvoke(() =>
                        {
                            // This makes WPF re-query CanExecute on commands, so bound buttons
                            // refresh their enabled state.
                            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                        });
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns true whenever the lookup chain fails, for example when the main window is not a
        /// MainWindow or its DataContext is not a MainViewModel.
        /// </summary>
        private bool IsOperatorUser()
        {
            try
            {
                MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
                MainViewModel _mainViewModel = _mainWindow.DataContext as MainViewModel;
                return _mainViewModel.TouchDevice.CurrentUser.IsOperator;
            }
            catch
            { }
            return true;
        }

        /// <summary>
        /// Any failure in this chain, such as a null view model from the 'as' cast, ends in the
        /// catch and returns true, which suppresses all three dialog kinds.
        /// </summary>
        private bool IsProductionFullScreen()
        {
            try
            {
                MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
                MainViewModel _mainViewModel = _mainWindow.DataContext as MainViewModel;
                return _mainViewModel.TouchDevice.IsProductionFullScreen;
            }
            catch
            { }
            return true;
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public bool ShowMessage
        {
            get
            {
                return _bShowMessage;
            }
            set
            {
                // The change notification is raised only when the value actually changes.
                if (_bShowMessage != value)
                {
                    _bShowMessage = value;
                    OnPropertyChanged("ShowMessage");
                }
            }
        }

        public ImageSource ImageSrc
        {
            get
            {
                // A null or empty path falls back to the bulb image; a new BitmapImage is created
                // on every read.
                if (ImagePath == string.Empty || ImagePath == null)
                {
                    return new BitmapImage(new Uri(@"/Images/Bulb.png", UriKind.Relative));
                }
                else
                {
                    return new BitmapImage(new Uri(ImagePath, UriKind.Relative));
                }
            }
        }

        public string ImagePath
        {
            get { return _imagePath; }
            set
            {
                _imagePath = value;
                OnPropertyChanged("ImagePath");
            }
        }

        private void AddMessage(string msg, string imagePath)
        {
            // BeginInvoke lets the raising thread continue without waiting. ImageSrc has no
            // setter, so its change is raised by hand after ImagePath is set.
            _viewDispatch.BeginInvoke(new Action(() =>
            {
                ShowMessage = true;
                Message = msg;
                ImagePath = imagePath;
                OnPropertyChanged("ImageSrc");
            }));
        }
    }
}
