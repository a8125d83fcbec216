/*
 * Keeps the logon state for a touch device: a fixed list of four users, each with a password from
 * application settings, and the device's current user. On construction it reads the last user and
 * password from the isolated storage file "UserLogon" and, if the name matches a list entry, makes
 * that entry current. Login picks the first user whose password matches, persists it and hides the
 * password box. LogOut reverts to the first list entry and shows the box again. Changes are
 * reported through UserChanged and ViewChanged, and the logon window uses ViewChanged to refocus
 * its password field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows;
using System.Collections;
using System.Windows.Input;
using Shared;
using TalvoTo.Properties;
using TouchController;

namespace TalvoTo
{
    public class UserLogonViewModel : ViewModel
    {
        /// <summary>
        /// Holds the current user: CurrentUser reads and writes straight through to the device, so
        /// the view model keeps no user of its own.
        /// </summary>
        TouchController.Device _touchDevice;

        bool _isPasswordBoxVisible;
        /// <summary>
        /// The setter raises ViewChanged on every assignment, even when the value is unchanged, so
        /// each login and each logout reaches the listeners.
        /// </summary>
        public bool IsPasswordBoxVisible
        {
            get
            {
                return _isPasswordBoxVisible;
            }

            set
            {
                _isPasswordBoxVisible = value;
                OnPropertyChanged("IsPasswordBoxVisible");
                if (ViewChanged != null) ViewChanged(this, null);
            }
        }

        /// <summary>
        /// List order matters, because index 0 is the fallback for a failed login, a logout and an
        /// unmatched stored name. The passwords are read from settings once, when the view model is
        /// built.
        /// </summary>
        readonly List<User> _users =  new List<User>()
        {
            new User() { Name = UserName.Operator, Desc = "Demo", Password = Settings.Default.UserL1Password},
            new User() { Name = UserName.Customer, Desc = "Engineer", Password = Settings.Default.UserL2Password },
            new User() { Name = UserName.FAE, Desc = "FAE", Password = Settings.Default.UserL3Password },
            new User() { Name = UserName.Internal, Desc = "Internal", Password = Settings.Default.UserL9Password }
        };

        public IEnumerable<User> Users { get { return _users; } }

        string _passwordString = string.Empty;
        public string PasswordString
        {
            get { return _passwordString; }
            set
            {
                _passwordString = value;
                OnPropertyChanged("PasswordString");
            }
        }

        /// <summary>
        /// Raises UserChanged only when the new user differs from the device's current one, and
        /// raises no PropertyChanged for itself.
        /// </summary>
        public User CurrentUser
        {
            get { return _touchDevice.CurrentUser; }
            set 
            {
                if (_touchDevice.CurrentUser != value)
                {
                    _touchDevice.CurrentUser = value;
                    if (UserChanged != null) UserChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler UserChanged;
        public event EventHandler ViewChanged;

        RelayCommand _logOutCommand;
        public ICommand LogOutCommand
        {
            get
            {
                if (_logOutCommand == null) _logOutCommand = new RelayCommand(
                       (param) => LogOut(), (param) => true);
                return _logOutCommand;
            }
        }

        /// <summary>
        /// Any exception while reading storage is logged, including a FormatException from a
        /// malformed stored password, and the device's current user is left as it was.
        /// </summary>
        public UserLogonViewModel(TouchController.Device device)
        {
            try
            {
                string user = string.Empty;
                string pwd = string.Empty;
                _touchDevice = device;
                ReadUser(out user, out pwd);

                // Compares the stored name with the text of each entry's Name. With no match the
                // stored password is discarded and the device's current user is not changed.
                User logInUser = _users.Where(s => s.Name.ToString() == user).FirstOrDefault();
                if (logInUser == null)
                {
                    logInUser = _users[0];
                    PasswordString = string.Empty;
                }
                else
                {
                    CurrentUser = logInUser;
                    PasswordString = pwd;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);
            }
        }

        public bool Login(string pwd)
        {
            bool succeed = false;
            PasswordString = pwd;
            // The first entry whose password equals the input wins, so if two settings hold the
            // same password the earlier user is chosen.
            User tmp = _users.Where(u => u.Password == PasswordString).FirstOrDefault();

            // On failure the current user falls back to the first entry and nothing is persisted.
            if (tmp == null)
            {
                CurrentUser = _users[0];
                return succeed;
            }

            CurrentUser = tmp;
            PersistUser(CurrentUser, PasswordString);
            IsPasswordBoxVisible = false;

            succeed = true;
            return succeed;
        }


        private void LogOut()
        {
            CurrentUser = _users[0];
            // Persists the first user together with that user's own settings password rather than
            // an empty string.
            PersistUser(CurrentUser, Settings.Default.UserL1Password);
            PasswordString = string.Empty;
            IsPasswordBoxVisible = true;
        }

        /// <summary>
        /// Overwrites the file (FileMode.Create) with one line: "&lt;user&gt; &lt;password as
        /// Base64 of its UTF-16 bytes&gt;". For example, the password "ab" becomes the bytes 61 00
        /// 62 00 and is written as "YQBiAA==". The name part comes from the User's ToString.
        /// </summary>
        private void PersistUser(User user, string password)
        {
            const string isoFile = "UserLogon";

            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForDomain())
            {
                using (var isfs = new IsolatedStorageFileStream(isoFile, FileMode.Create, storage))
                {
                    using (var writer = new StreamWriter(isfs))
                    {
                        string Write = string.Format("{0} {1}", user, Convert.ToBase64String(Encoding.Unicode.GetBytes(password)));
                        writer.Write(Write);
                        writer.Flush();
                    }
                }
            }
        }


        /// <summary>
        /// Reads the line that PersistUser writes. If no file exists, it creates one holding "L1"
        /// and the first user's settings password and returns those two values.
        /// </summary>
        private void ReadUser(out string user, out string password)
        {
            const string isoFile = "UserLogon";
            password = string.Empty;
            string content = string.Empty;

            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForDomain())
            {

                if (storage.GetFileNames(isoFile).Length <= 0)
                {
                    using (var isfsTarget = new IsolatedStorageFileStream(isoFile, FileMode.Create, storage))
                    {
                        using (var writer = new StreamWriter(isfsTarget))
                        {
                            user = "L1";
                            password = Settings.Default.UserL1Password;
                            string Write = string.Format("{0} {1}", user, Convert.ToBase64String(Encoding.Unicode.GetBytes(password)));
                            writer.Write(Write);
                            writer.Flush();
                        }
                    }
                    return;
                }

                using (var isfsSource = new IsolatedStorageFileStream(isoFile, FileMode.Open, storage))
                {
                    using (var reader = new StreamReader(isfsSource))
                    {
                        content = reader.ReadToEnd();
                        // Base64 text holds no spaces, so a well-formed line splits into exactly
                        // two parts. A name containing a space yields more parts, which falls back
                        // to the defaults.
                        string line = content.TrimEnd(new char[] { '\r', '\n' });
                        string[] array = line.Split(new char[] { ' ' });

                        if (array.Count() == 2)
                        {
                            user = array[0];
                            // Convert.FromBase64String throws on malformed text, and the exception
                            // propagates to the constructor's catch.
                            password = Encoding.Unicode.GetString(Convert.FromBase64String(array[1]));
                        }
                        else
                        {
                            user = "L1";
                            password = Settings.Default.UserL1Password;
                        }
                    }
                }
            }
        }
    }
}
