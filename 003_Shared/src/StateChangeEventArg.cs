using System;

namespace Shared
{
    /// <summary>
    /// Arguments of a bridge or chip state change.
    /// </summary>
    public class StateChangeEventArg : EventArgs
    {
        public STATE State { get; set; }
        public uint BoardID { get; set; }
    }
}
