using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// One raw image: a matrix of pixels indexed [tx][rx] plus the values decoded from the report
    /// header. Matrix is never null. Clone and CloneRotate copy into this instance's own pixels,
    /// so a reader holding this object keeps a valid matrix.
    /// </summary>
    public class RawReport
    {
        private List<List<Pixel>> _matrix = new List<List<Pixel>>();

        /// <summary>
        /// Assigning null leaves an empty matrix.
        /// </summary>
        public List<List<Pixel>> Matrix
        {
            get { return _matrix; }
            set { _matrix = value ?? new List<List<Pixel>>(); }
        }

        /// <summary>
        /// One row (tx) of the matrix.
        /// </summary>
        public List<Pixel> this[int row]
        {
            get { return _matrix[row]; }
        }

        /// <summary>
        /// Row count of the matrix.
        /// </summary>
        public int TxCount
        {
            get { return _matrix.Count; }
        }

        /// <summary>
        /// Column count, taken from the first row; 0 for an empty matrix.
        /// </summary>
        public int RxCount
        {
            get { return _matrix.Count > 0 ? _matrix[0].Count : 0; }
        }

        /// <summary>
        /// Status byte of the raw report.
        /// </summary>
        public byte Status { get; set; }

        public uint CalibrationID { get; set; }

        public int MinRawPixelValue { get; set; }
        public int MaxRawPixelValue { get; set; }
        public int MinDeltaValue { get; set; }
        public int MaxDeltaValue { get; set; }

        /// <summary>
        /// Empties the matrix (keeping the list instance) and zeroes the header values.
        /// </summary>
        public void Clear()
        {
            _matrix.Clear();
            Status = 0;
            CalibrationID = 0;
            MinRawPixelValue = 0;
            MaxRawPixelValue = 0;
            MinDeltaValue = 0;
            MaxDeltaValue = 0;
        }

        /// <summary>
        /// Copies the other report into this one. Pixels are reused when the shape matches.
        /// </summary>
        public void Clone(RawReport report)
        {
            CopyHeader(report);
            Resize(report.TxCount, report.RxCount);
            for (int tx = 0; tx < report.TxCount; tx++)
            {
                for (int rx = 0; rx < report.RxCount; rx++)
                {
                    _matrix[tx][rx].Clone(report.Matrix[tx][rx]);
                }
            }
        }

        /// <summary>
        /// Copies the other report transposed: this[rx][tx] takes report[tx][rx], so a 3x5 source
        /// gives a 5x3 matrix.
        /// </summary>
        public void CloneRotate(RawReport report)
        {
            CopyHeader(report);
            Resize(report.RxCount, report.TxCount);
            for (int tx = 0; tx < report.TxCount; tx++)
            {
                for (int rx = 0; rx < report.RxCount; rx++)
                {
                    _matrix[rx][tx].Clone(report.Matrix[tx][rx]);
                }
            }
        }

        private void CopyHeader(RawReport report)
        {
            Status = report.Status;
            CalibrationID = report.CalibrationID;
            MinRawPixelValue = report.MinRawPixelValue;
            MaxRawPixelValue = report.MaxRawPixelValue;
            MinDeltaValue = report.MinDeltaValue;
            MaxDeltaValue = report.MaxDeltaValue;
        }

        /// <summary>
        /// Rebuilds the matrix with new pixels when its shape differs from rows x cols.
        /// </summary>
        private void Resize(int rows, int cols)
        {
            if (TxCount == rows && RxCount == cols)
                return;

            _matrix.Clear();
            for (int r = 0; r < rows; r++)
            {
                List<Pixel> row = new List<Pixel>(cols);
                for (int c = 0; c < cols; c++)
                {
                    row.Add(new Pixel());
                }
                _matrix.Add(row);
            }
        }
    }
}
