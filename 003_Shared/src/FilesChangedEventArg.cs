using System;

namespace Shared
{
    /// <summary>
    /// Arguments sent when the analysed file set changes: the mean values of the drive, sense and
    /// pixel results with their standard deviations. Null arrays mean no data.
    /// </summary>
    public class FilesChangedEventArg : EventArgs
    {
        public double[] Drive { get; set; }
        public double[] Sense { get; set; }
        public double[] Pixel { get; set; }
        public double DriveStd { get; set; }
        public double SenseStd { get; set; }
        public double PixelStd { get; set; }
    }
}
