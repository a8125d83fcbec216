using System.Collections.Generic;

namespace ChartControl
{
    /// <summary>
    /// One line of a chart: its legend name (may be null) and its points, one per x step.
    /// Writers lock the list of channels that holds it while they change Data.
    /// </summary>
    public class DataChannel
    {
        public string Name { get; set; }
        public List<double> Data { get; set; }
    }
}
