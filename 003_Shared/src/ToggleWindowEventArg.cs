using System;

namespace Shared
{
    /// <summary>
    /// Arguments for toggling show/hide specific window
    /// </summary>
    public class ToggleWindowEventArg : EventArgs
    {
        /// <summary>
        /// Picks which window to toggle; unset, it keeps its type's default.
        /// </summary>
        public ToggleWindowID ID { get; set; }
    }
}
