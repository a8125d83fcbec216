using System;

namespace Shared
{
    /// <summary>
    /// Arguments of touches received from a bridge: the first NumberOfTouch entries of Touches are
    /// valid.
    /// </summary>
    public class TouchEventArg : EventArgs
    {
        public Touch[] Touches { get; set; }
        public int NumberOfTouch { get; set; }
        public uint BoardID { get; set; }
    }
}
