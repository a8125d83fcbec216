using System;
using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// Arguments of a command log message. A handler may append the text it shows to
    /// DetailedReport when that list is given.
    /// </summary>
    public class CommandLogEventArg : EventArgs
    {
        public string Message { get; set; }
        public LogLevels Level { get; set; }
        public LogColors MessageColor { get; set; }
        public List<string> DetailedReport { get; set; }
    }
}
