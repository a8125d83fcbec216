using System;

namespace Shared
{
    /// <summary>
    /// Arguments for open action
    /// </summary>
    public class OpenFilesEventArg : EventArgs
    {
        /// <summary>
        /// File to be analyzed
        /// </summary>
        public String File { get; set; }
    }
}
