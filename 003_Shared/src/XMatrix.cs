using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Shared
{
    /// <summary>
    /// Helpers for matrices held as lists of rows (matrix[row][col]). Matrix text has one row per
    /// line when lineBreak is set; otherwise every row ends with the separator instead, so texts
    /// can be joined and parsed back as one.
    /// </summary>
    public static class XMatrix
    {
        #region Size

        /// <summary>
        /// Row count and the column count of the first row; 0, 0 for an empty matrix.
        /// </summary>
        public static void GetMatrixSize<T>(List<List<T>> matrix, ref int rows, ref int cols)
        {
            rows = matrix.Count;
            cols = rows > 0 ? matrix[0].Count : 0;
        }

        public static void GetMatrixSize(List<List<TestPixel>> matrix, out int rows, out int cols)
        {
            rows = matrix.Count;
            cols = rows > 0 ? matrix[0].Count : 0;
        }

        /// <summary>
        /// True when both matrices have the same row count and the same length in each row. A
        /// null matrix matches nothing.
        /// </summary>
        public static bool IsSameDimensions<T1, T2>(List<List<T1>> a, List<List<T2>> b)
        {
            if (a == null || b == null || a.Count != b.Count)
                return false;

            for (int r = 0; r < a.Count; r++)
            {
                if (a[r].Count != b[r].Count)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the matrix as rows x cols cells, every cell set to value.
        /// </summary>
        public static void Resize<T>(List<List<T>> matrix, int rows, int cols, T value)
        {
            matrix.Clear();
            for (int r = 0; r < rows; r++)
            {
                List<T> row = new List<T>(cols);
                for (int c = 0; c < cols; c++)
                {
                    row.Add(value);
                }
                matrix.Add(row);
            }
        }

        /// <summary>
        /// Gives the matrix the shape rows x cols, filling it with new cells, unless it already
        /// has that shape.
        /// </summary>
        private static void EnsureSize<T>(List<List<T>> matrix, int rows, int cols, Func<T> create)
        {
            if (matrix.Count == rows && (rows == 0 || matrix.All(row => row.Count == cols)))
                return;

            matrix.Clear();
            for (int r = 0; r < rows; r++)
            {
                List<T> row = new List<T>(cols);
                for (int c = 0; c < cols; c++)
                {
                    row.Add(create());
                }
                matrix.Add(row);
            }
        }

        #endregion

        #region Copy and compare

        /// <summary>
        /// Copies the pixel values of source into destination, which takes the shape of source.
        /// </summary>
        public static void Copy(List<List<Pixel>> destination, List<List<Pixel>> source)
        {
            EnsureSize(destination, source.Count, source.Count > 0 ? source[0].Count : 0, () => new Pixel());
            for (int r = 0; r < destination.Count; r++)
            {
                for (int c = 0; c < destination[r].Count; c++)
                {
                    destination[r][c].Clone(source[r][c]);
                }
            }
        }

        /// <summary>
        /// Copies the values of source into destination, which takes the shape of source.
        /// </summary>
        public static void Copy<T>(List<List<T>> destination, List<List<T>> source)
        {
            EnsureSize(destination, source.Count, source.Count > 0 ? source[0].Count : 0, () => default(T));
            for (int r = 0; r < destination.Count; r++)
            {
                for (int c = 0; c < destination[r].Count; c++)
                {
                    destination[r][c] = source[r][c];
                }
            }
        }

        /// <summary>
        /// True when both lists hold equal items in the same order.
        /// </summary>
        public static bool IsIdentical<T>(List<T> a, List<T> b)
        {
            if (a == null || b == null)
                return a == b;

            return a.Count == b.Count && a.SequenceEqual(b);
        }

        #endregion

        #region Averages

        /// <summary>
        /// Cell by cell average of the matrices into destination, which takes their shape. Value
        /// is rounded to an integer; NormalizedValue is averaged as well.
        /// </summary>
        public static void GetAverageMatrix(List<List<Pixel>> destination, List<List<List<Pixel>>> matrices)
        {
            if (matrices.Count == 0)
                return;

            int rows = matrices[0].Count;
            int cols = rows > 0 ? matrices[0][0].Count : 0;
            EnsureSize(destination, rows, cols, () => new Pixel());
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    double sum = 0;
                    double normalizedSum = 0;
                    for (int n = 0; n < matrices.Count; n++)
                    {
                        sum += matrices[n][r][c].Value;
                        normalizedSum += matrices[n][r][c].NormalizedValue;
                    }
                    destination[r][c].Value = (int)Math.Round(sum / matrices.Count);
                    destination[r][c].NormalizedValue = normalizedSum / matrices.Count;
                }
            }
        }

        /// <summary>
        /// Cell by cell average of the matrices, rounded to integers, into destination.
        /// </summary>
        public static void GetAverageMatrix(List<List<int>> destination, List<List<List<int>>> matrices)
        {
            if (matrices.Count == 0)
                return;

            List<List<double>> average = CreateAverageMatrix(matrices);
            EnsureSize(destination, average.Count, average.Count > 0 ? average[0].Count : 0, () => 0);
            for (int r = 0; r < average.Count; r++)
            {
                for (int c = 0; c < average[r].Count; c++)
                {
                    destination[r][c] = (int)Math.Round(average[r][c]);
                }
            }
        }

        /// <summary>
        /// Cell by cell average of the matrices into destination, without rounding.
        /// </summary>
        public static void GetAverageMatrixDouble(List<List<double>> destination, List<List<List<int>>> matrices)
        {
            if (matrices.Count == 0)
                return;

            List<List<double>> average = CreateAverageMatrix(matrices);
            Copy(destination, average);
        }

        /// <summary>
        /// New matrix holding the cell by cell average of the matrices, which must all have the
        /// shape of the first one.
        /// </summary>
        public static List<List<double>> CreateAverageMatrix<T>(List<List<List<T>>> matrices) where T : IConvertible
        {
            List<List<double>> average = new List<List<double>>();
            if (matrices.Count == 0)
                return average;

            for (int r = 0; r < matrices[0].Count; r++)
            {
                List<double> row = new List<double>();
                for (int c = 0; c < matrices[0][r].Count; c++)
                {
                    double sum = 0;
                    for (int n = 0; n < matrices.Count; n++)
                    {
                        sum += matrices[n][r][c].ToDouble(CultureInfo.InvariantCulture);
                    }
                    row.Add(sum / matrices.Count);
                }
                average.Add(row);
            }
            return average;
        }

        /// <summary>
        /// New matrix holding the standard deviation of each cell over the matrices, around the
        /// given average matrix. The population form is used (divided by the matrix count).
        /// </summary>
        public static List<List<double>> CreateStandardDeviationMatrix<T>(List<List<double>> average, List<List<List<T>>> matrices) where T : IConvertible
        {
            List<List<double>> deviation = new List<List<double>>();
            for (int r = 0; r < average.Count; r++)
            {
                List<double> row = new List<double>();
                for (int c = 0; c < average[r].Count; c++)
                {
                    double sumOfSquares = 0;
                    for (int n = 0; n < matrices.Count; n++)
                    {
                        double difference = matrices[n][r][c].ToDouble(CultureInfo.InvariantCulture) - average[r][c];
                        sumOfSquares += difference * difference;
                    }
                    row.Add(matrices.Count > 0 ? Math.Sqrt(sumOfSquares / matrices.Count) : 0);
                }
                deviation.Add(row);
            }
            return deviation;
        }

        /// <summary>
        /// Fills averages with the rounded average of each row.
        /// </summary>
        public static void GetRowAverage(List<int> averages, List<List<Pixel>> matrix)
        {
            averages.Clear();
            for (int r = 0; r < matrix.Count; r++)
            {
                double sum = 0;
                for (int c = 0; c < matrix[r].Count; c++)
                {
                    sum += matrix[r][c].Value;
                }
                averages.Add(matrix[r].Count > 0 ? (int)Math.Round(sum / matrix[r].Count) : 0);
            }
        }

        /// <summary>
        /// Fills averages with the rounded average of each column.
        /// </summary>
        public static void GetColAverage(List<int> averages, List<List<Pixel>> matrix)
        {
            averages.Clear();
            int cols = matrix.Count > 0 ? matrix[0].Count : 0;
            for (int c = 0; c < cols; c++)
            {
                double sum = 0;
                for (int r = 0; r < matrix.Count; r++)
                {
                    sum += matrix[r][c].Value;
                }
                averages.Add((int)Math.Round(sum / matrix.Count));
            }
        }

        /// <summary>
        /// Rounded average of all pixel values; 0 for an empty matrix.
        /// </summary>
        public static int FindAverage(List<List<Pixel>> matrix)
        {
            return (int)Math.Round(FindAverage(matrix, p => p.Value));
        }

        /// <summary>
        /// Average of all pixel values; 0 for an empty matrix.
        /// </summary>
        public static double FindAverage(List<List<TestPixel>> matrix)
        {
            return FindAverage(matrix, p => p.Value);
        }

        /// <summary>
        /// Average of all values; 0 for an empty matrix.
        /// </summary>
        public static double FindAverage(List<List<int>> matrix)
        {
            return FindAverage(matrix, v => v);
        }

        /// <summary>
        /// Average of all values; 0 for an empty matrix.
        /// </summary>
        public static double FindAverage(List<List<double>> matrix)
        {
            return FindAverage(matrix, v => v);
        }

        private static double FindAverage<T>(List<List<T>> matrix, Func<T, double> value)
        {
            double sum = 0;
            int count = 0;
            foreach (List<T> row in matrix)
            {
                foreach (T cell in row)
                {
                    sum += value(cell);
                    count++;
                }
            }
            return count > 0 ? sum / count : 0;
        }

        /// <summary>
        /// Average over all rows of the columns startCol to endCol (both included), leaving out
        /// columns whose channel is not connected (channel number 255 or no channel entry).
        /// </summary>
        public static double FindColAverageForConnectedChannels(List<List<int>> matrix, List<Channels> channels, int startCol, int endCol)
        {
            double sum = 0;
            int count = 0;
            foreach (List<int> row in matrix)
            {
                for (int c = Math.Max(startCol, 0); c <= endCol && c < row.Count; c++)
                {
                    if (c < channels.Count && channels[c].Number != 255)
                    {
                        sum += row[c];
                        count++;
                    }
                }
            }
            return count > 0 ? sum / count : 0;
        }

        /// <summary>
        /// Average over all columns of the rows startRow to endRow (both included), leaving out
        /// rows whose channel is not connected (channel number 255 or no channel entry).
        /// </summary>
        public static double FindRowAverageForConnectedChannels(List<List<int>> matrix, List<Channels> channels, int startRow, int endRow)
        {
            double sum = 0;
            int count = 0;
            for (int r = Math.Max(startRow, 0); r <= endRow && r < matrix.Count; r++)
            {
                if (r < channels.Count && channels[r].Number != 255)
                {
                    foreach (int value in matrix[r])
                    {
                        sum += value;
                        count++;
                    }
                }
            }
            return count > 0 ? sum / count : 0;
        }

        #endregion

        #region Test pixel matrices

        /// <summary>
        /// The Value of each pixel.
        /// </summary>
        public static List<List<int>> GetValueMatrix(List<List<TestPixel>> matrix)
        {
            if (matrix == null)
                return null;

            return matrix.Select(row => row.Select(p => p.Value).ToList()).ToList();
        }

        /// <summary>
        /// The Threshold of each pixel.
        /// </summary>
        public static List<List<double>> GetThresholdMatrix(List<List<TestPixel>> matrix)
        {
            if (matrix == null)
                return null;

            return matrix.Select(row => row.Select(p => p.Threshold).ToList()).ToList();
        }

        #endregion

        #region Text

        /// <summary>
        /// Each value formatted with format (for example "{0,5}") and separated by separator. A
        /// null matrix gives an empty string.
        /// </summary>
        public static string GetText<T>(List<List<T>> matrix, string format, char separator, bool lineBreak = false)
        {
            return GetText(matrix, value => string.Format(format, value), separator, lineBreak);
        }

        /// <summary>
        /// Each value turned into text by toText and separated by separator. A null matrix gives
        /// an empty string.
        /// </summary>
        public static string GetText<T>(List<List<T>> matrix, Func<T, string> toText, char separator, bool lineBreak = false)
        {
            if (matrix == null)
                return string.Empty;

            StringBuilder builder = new StringBuilder();
            foreach (List<T> row in matrix)
            {
                for (int c = 0; c < row.Count; c++)
                {
                    if (c > 0)
                        builder.Append(separator);
                    builder.Append(toText(row[c]));
                }

                if (lineBreak)
                    builder.AppendLine();
                else
                    builder.Append(separator);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Parses matrix text: one row per line, values split by separator. Blank lines and empty
        /// values are skipped; a value that does not parse throws.
        /// </summary>
        public static List<List<int>> GetIntMatrix(string text, char separator)
        {
            return ParseMatrix(text, separator, s => int.Parse(s));
        }

        public static List<List<double>> GetDoubleMatrix(string text, char separator)
        {
            return ParseMatrix(text, separator, s => double.Parse(s));
        }

        /// <summary>
        /// Parses matrix text of hexadecimal words, for example "0001 00FF".
        /// </summary>
        public static List<List<UInt16>> GetUInt16MatrixHex(string text, char separator)
        {
            return ParseMatrix(text, separator, s => UInt16.Parse(s, NumberStyles.HexNumber));
        }

        /// <summary>
        /// Replaces the contents of matrix with the cells parsed from text by create.
        /// </summary>
        public static void PopulateMatrix<T>(List<List<T>> matrix, string text, Func<string, T> create, char separator)
        {
            List<List<T>> parsed = ParseMatrix(text, separator, create);
            matrix.Clear();
            matrix.AddRange(parsed);
        }

        private static List<List<T>> ParseMatrix<T>(string text, char separator, Func<string, T> parse)
        {
            List<List<T>> matrix = new List<List<T>>();
            if (string.IsNullOrEmpty(text))
                return matrix;

            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<T> row = new List<T>();
                foreach (string item in line.Split(separator))
                {
                    if (!string.IsNullOrWhiteSpace(item))
                        row.Add(parse(item.Trim()));
                }
                if (row.Count > 0)
                    matrix.Add(row);
            }
            return matrix;
        }

        #endregion

        #region Bytes

        /// <summary>
        /// The words row by row, each as two bytes, low byte first.
        /// </summary>
        public static List<byte> UIntMatrixToByteList(List<List<UInt16>> matrix)
        {
            List<byte> bytes = new List<byte>();
            foreach (List<UInt16> row in matrix)
            {
                foreach (UInt16 word in row)
                {
                    BytesConverter.AddUInt16(bytes, word);
                }
            }
            return bytes;
        }

        /// <summary>
        /// Checksum of a configuration block: the sum of its little-endian 16-bit words, kept to
        /// 16 bits. An odd last byte counts as a low byte.
        /// </summary>
        public static ushort CalculateChecksum(List<byte> buffer)
        {
            ushort sum = 0;
            for (int i = 0; i < buffer.Count; i += 2)
            {
                int word = buffer[i];
                if (i + 1 < buffer.Count)
                    word += buffer[i + 1] << 8;
                sum = (ushort)(sum + word);
            }
            return sum;
        }

        #endregion
    }
}
