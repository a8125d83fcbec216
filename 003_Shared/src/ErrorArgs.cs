using System;

namespace Shared
{
    /// <summary>
    /// Event argument of Error reporting
    /// </summary>
    public class ErrorArgs : EventArgs
    {
        private string _error;

        /// <summary>
        /// Stores the text as given; null is not rejected.
        /// </summary>
        public ErrorArgs(string error)
        {
            _error = error;
        }

        public string Error { get { return _error; } }
    }
}
