/*
 * Event arguments that carry one settable text message to event handlers.
 */
using System;
using System.Net.Sockets;

using Shared;

namespace TouchController
{
    public class SocketMessageArg : EventArgs
    {
        public string Message
        {
            get;
            set;
        }
    }
}
