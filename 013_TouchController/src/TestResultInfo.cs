/*
 * Carries the outcome of a test run: result text, unit identity and count, log file paths, golden
 * logs, pixel matrices and summaries. TestCompleteEventArg wraps one instance so it can travel
 * with an event, and TestResultInfo is marked Serializable for .NET serialization.
 */
using Shared;
using System;
using System.Collections.Generic;

namespace TouchController
{
    public class TestCompleteEventArg : EventArgs
    {
        public TestResultInfo Info;
    }

    [Serializable]
    public class TestResultInfo
    {
        public string Result { get; set; }
        public string FabName { get; set; }
        public string Serial { get; set; }
        public int TotalProduced { get; set; }
        public string Time { get; set; }
        /// <summary>
        /// Unlike the members around them, these four are public fields rather than properties,
        /// which matters to binding or serializers that only see properties.
        /// </summary>
        public string DriveLogFile;
        public string SenseLogFile;
        public string PixelLogFile;
        public string ProductionLogFolder;
        public string Summary { get; set; }
        public string ColumnNames { get; set; }
        public string DetailedLog { get; set; }
        public string GoldenDriveLog { get; set; }
        public string GoldenSenseLog { get; set; }
        public string GoldenPixelLog { get; set; }
        public List<List<TestPixel>> DriveMatrix { get; set; }
        public List<List<TestPixel>> SenseMatrix { get; set; }
        public List<List<TestPixel>> PixelMatrix { get; set; }
        public List<List<TestPixel>> SensitivityMatrix { get; set; }
        public string TestSummary { get; set; }
        public List<string> TestDetailsList { get; set; }
    }
}
