using System;

namespace Shared
{
    /// <summary>
    /// A report the device can send: its ID, its payload size and a readable description.
    /// </summary>
    public class Report
    {
        public readonly MTPReportID ID;
        public readonly int SizeInBytes;

        public string Description;

        public Report(MTPReportID id, int sizeInBytes, string description)
        {
            ID = id;
            SizeInBytes = sizeInBytes;
            Description = description;
        }

        public static MTPReportID Int2ReportID(int id)
        {
            MTPReportID reportId = MTPReportID.UnknownReport;
            // The ID is a 16-bit word; read as Int16, IDs from 0x8000 up (e.g. 0xBADC) come in negative.
            id &= 0xFFFF;
            // An integer that has no defined enum member maps to UnknownReport.
            if (Enum.IsDefined(typeof(MTPReportID), id))
            {
                reportId = (MTPReportID)Enum.ToObject(typeof(MTPReportID), id);
            }
            return reportId;
        }
    }
}
