/*
 * Logon window code-behind: it binds to a UserLogonViewModel, selects and refocuses the password
 * box whenever the view model raises ViewChanged, and closes after a successful login.
 */
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon;
using System;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for UserLogonWindow.xaml
    /// </summary>
    public partial class UserLogonWindow : RibbonWindow
    {
        public UserLogonWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null view model is ignored. Each call adds another ViewChanged subscription.
        /// </summary>
        public void SetViewModel(UserLogonViewModel vm)
        {
            if (vm != null)
            {
                DataContext = vm;
                vm.ViewChanged += ViewChangedHandler;
            }
        }
        private void ViewChangedHandler(object sender, EventArgs e)
        {
            txtPassword.SelectAll();
            txtPassword.Focus();
        }

        #region Command Handlers

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // An empty password never reaches Login, so it cannot reset the current user to the
            // first entry.
            if (txtPassword.Password == string.Empty) return;

            UserLogonViewModel vm = DataContext as UserLogonViewModel;
            // On a failed login the window stays open.
            if (vm != null && vm.Login(txtPassword.Password))
            {
                Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

    }
}
