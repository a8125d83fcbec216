using System;
using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// Arguments of a frame received from a bridge: the raw frame bytes and the board they came
    /// from. Bridges refill one instance for every frame, so handlers copy what they keep.
    /// </summary>
    public class FrameEventArg : EventArgs
    {
        public uint BoardID { get; set; }
        public List<byte> Bytes { get; set; }
    }
}
