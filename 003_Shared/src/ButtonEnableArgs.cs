using System;
using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// Argument of events on enabling or diabling button commands
    /// </summary>
    public class ButtonEnableArgs : EventArgs
    {
        /// <summary>
        /// Handlers flip entries through ButtonEnables; this list object is never replaced after
        /// construction.
        /// </summary>
        private List<bool> _buttonEnables = new List<bool>();
        /// <summary>
        /// Creates count entries, all false; zero or negative count leaves the list empty.
        /// </summary>
        public ButtonEnableArgs(int count)
        {
            for (var i = 0; i < count; i++)
            {
                ButtonEnables.Add(false);
            }
        }
        public List<bool> ButtonEnables { get { return _buttonEnables; } }
    }
}
