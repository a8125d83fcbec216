using System;

namespace Shared
{
    /// <summary>
    /// Event argument of requesting specific module to show
    /// </summary>
    public class PanelAnalysisEventArg : EventArgs
    {
        /// <summary>
        /// Settable after construction; handlers read ID to pick the module shown.
        /// </summary>
        public PanelAnalysisDataID ID { get; set; }
    }
}
