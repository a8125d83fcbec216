/*
 * Takes a table of pixel readings per phase, either from a file or from tab-separated text with a
 * header line, and turns it into one series per pixel. SinFit fits each series against the phase
 * list with TwoResult and arranges the fits as a grid of rows by columns; the delta and min/max
 * queries and the output text all read that grid. The readings must be loaded and transposed
 * before SinFit, and SinFit must run before the grid is read. Input and output can also be saved
 * in comma and tab versions under the logger's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Shared;

namespace SensorTuningControl
{
    class SignalProcessingModel
    {

        private readonly List<short> _phases = new List<short>();
        private readonly List<List<TwoResult>> _results = new List<List<TwoResult>>();
        private const int MaxPhaseCount = 33;

        private int MaxPixelCount;


        #region PhasePixelValues

        /// <summary>
        /// Rows are phases and columns are pixels, in the order of Phases.
        /// </summary>
        private List<List<int>> _allPhasesPixelValues = new List<List<int>>();

        /// <summary>
        /// Transposed form with one list per pixel, holding that pixel's value at each phase; it is
        /// filled by ConvertPhasePixelValuesIntoPixelPhaseValues, not by the input readers.
        /// </summary>
        private List<List<int>> _allPixelsPhaseValues = new List<List<int>>();
        internal bool CanSinFit
        {
            get
            {
                return HasInputData;
            }
        }
        internal bool HasInputData
        {
            get
            {
                // Both the per-pixel series and the phase list must be non-empty; the per-phase
                // table is not checked.
                return !AllPixelsPhaseValues.IsNullOrEmpty() && !Phases.IsNullOrEmpty();
            }
        }

        internal List<List<int>> AllPixelsPhaseValues
        {
            get
            {
                return _allPixelsPhaseValues;
            }
            set
            {
                _allPixelsPhaseValues = value;
            }
        }

        internal List<short> Phases
        {
            get { return _phases; }
        }

        internal string InputText
        {
            get
            {
                return GetInputText('\t');
            }
            set
            {
                // Fills only the per-phase table and the phases; SinFit needs a following
                // ConvertPhasePixelValuesIntoPixelPhaseValues call.
                string[] lines = value.Split(new[] { '\n' });
                ReadInputLines(lines);
            }
        }

        internal string GetInputText(char separator = ',')
        {
            StringBuilder sb = new StringBuilder();
            IList<string> inputLines = GetInputLines(separator);
            foreach (string inputLine in inputLines)
            {
                sb.AppendLine(inputLine);
            }

            return sb.ToString();
        }

        internal void SaveInputText(int scanFrequency, short offsetPhaseDelay, short offsetAmplitude)
        {
            SaveText(scanFrequency, offsetPhaseDelay, offsetAmplitude, "Input", GetInputText);
        }
        internal void SaveOutputText(int scanFrequency, short offsetPhaseDelay, short offsetAmplitude)
        {
            SaveText(scanFrequency, offsetPhaseDelay, offsetAmplitude, "Output", GetOutputText);
        }
        private void SaveText(int scanFrequency, short offsetPhaseDelay, short offsetAmplitude, string type, Func<char, string> getText)
        {
            // Example: type "Input", frequency 250, delay 3 and amplitude 10 give
            // "Input_Freq250_OPD3_OA10_" followed by a time-based suffix.
            string fileName = string.Format("{0}_Freq{1}_OPD{2}_OA{3}_{4}", type, scanFrequency, offsetPhaseDelay, offsetAmplitude, XFile.GetFileNameFromTime(DateTime.Now));

            string timeFolder = XFile.GetFileNameFromDate(DateTime.Now);
            // Files go under the logger's folder, in Sensor Tuning, then a date-named folder, then
            // SinFit, which is created when missing.
            string tuningResultsFolder = System.IO.Path.Combine(Shared.Logger.LogFolder, System.IO.Path.Combine("Sensor Tuning", timeFolder));
            string sinFitFolder = System.IO.Path.Combine(tuningResultsFolder, "SinFit");

            if (!Directory.Exists(sinFitFolder))
            {
                Directory.CreateDirectory(sinFitFolder);
            }

            string filePath = System.IO.Path.Combine(sinFitFolder, fileName);

            string file = filePath + ".csv";
            string file2 = filePath + ".txt";

            // The same content is written twice, comma-separated as .csv and tab-separated as
            // .txt.
            File.WriteAllText(file, getText(','));
            File.WriteAllText(file2, getText('\t'));
        }

        #endregion
        #region SinFit

        internal void SinFit(int rowCount, int colCount)
        {
            MaxPixelCount = rowCount * colCount;

            _results.Clear();

            int num = 0;
            _results.Clear();

            for (int i = 0; i < rowCount; i++)
            {
                List<TwoResult> resultRow = new List<TwoResult>();
                for (int j = 0; j < colCount; j++)
                {
                    // Series are consumed in row-major order: with colCount 3, row 1 column 1
                    // takes series 4. There must be at least rowCount times colCount series, each
                    // paired index by index with Phases.
                    List<int> pixelValues = AllPixelsPhaseValues[num++];

                    TwoResult result = new TwoResult();
                    var phases = Phases;
                    result.SinFit(phases, pixelValues);
                    
                    resultRow.Add(result);
                }
                _results.Add(resultRow);
            }
        }

        internal double GetDeltaPhaseCount(int x1, int y1, int x2, int y2)
        {
            // x is the row and y the column of the grid built by SinFit; the result is the
            // absolute gap, so 7.5 and 3 give 4.5.
            var row = _results[x1];
            double first = row[y1].PhaseCount;
            row = _results[x2];
            double second = row[y2].PhaseCount;
            return Math.Abs(first - second);
        }

        internal void GetDeltaPhaseCount(out int minRow, out int minCol, out int maxRow, out int maxCol, out float minResult, out float maxResult)
        {
            minRow = 0;
            minCol = 0;
            maxRow = 0;
            maxCol = 0;
            // Sentinels let the first cell set both extremes; an empty grid returns them
            // unchanged, with all positions at 0.
            minResult = Single.MaxValue;
            maxResult = Single.MinValue;

            for (int i = 0; i < _results.Count; i++)
            {
                var resultRow = _results[i];
                for (int j = 0; j < resultRow.Count; j++)
                {
                    var result = resultRow[j];
                    // Strict comparisons keep the first cell in row-major order when several cells
                    // share the extreme.
                    if (result.PhaseCount < minResult)
                    {
                        minRow = i;
                        minCol = j;
                        minResult = result.PhaseCount;
                    }
                    if (result.PhaseCount > maxResult)
                    {
                        maxRow = i;
                        maxCol = j;
                        maxResult = result.PhaseCount;
                    }

                }
            }
        }
        #endregion
        #region Output

        internal string OutputText
        {
            get
            {
                return GetOutputText();
            }
            set
            {
                // Each cell keeps only PhaseCount, and int.TryParse leaves 0 for any cell it
                // cannot read, so "8.5" becomes 0.
                PopulateMatrix(_results, value, '\t');
            }
        }
        #endregion

        #region PixelPhaseValues
        internal List<List<int>> AllPhasesPixelValues
        {
            get
            {
                return _allPhasesPixelValues;
            }
            set
            {
                _allPhasesPixelValues = value;
            }
        }

        internal string GetOutputText(char seprator = '\t')
        {            
            return XMatrix.GetText(_results, t => t.PhaseCount.ToString(), seprator, true);
        }

        internal void WriteOutput(string fileName)
        {
            try
            {
                // Writes the tab form; failures are logged instead of thrown.
                File.WriteAllText(fileName, OutputText);
            }
            catch (Exception e)
            {
                Shared.Logger.AddError(e.Message);
            }
        }
        internal static void PopulateMatrix(List<List<TwoResult>> matrix, string text, char separator = ',')
        {
            Func<string, TwoResult> createNew = s =>
            {
                TwoResult res = new TwoResult();

                int phaseCount;
                int.TryParse(s, out phaseCount);
                res.PhaseCount = phaseCount;
                return res;
            };

            XMatrix.PopulateMatrix(matrix, text, createNew, separator);
        }

        internal void ReadInputFile(string fileName)
        {
            string[] inputLines = null;
            try
            {
                inputLines = File.ReadAllLines(fileName);
                // Unlike the InputText setter, this overload also transposes the table; a file
                // that cannot be read is logged and leaves the data as it was.
                ReadInputFile(inputLines);
            }
            catch (Exception e)
            {
                Shared.Logger.AddError("Error reading file '" + fileName + "'\r\n" + e.Message);
            }
        }


        internal void ReadInputFile(IList<string> inputLines)
        {
            ReadInputLines(inputLines);
            ConvertPhasePixelValuesIntoPixelPhaseValues();
        }

        internal IList<string> GetInputLines(char separator = ',')
        {
            List<string> inputLines = new List<string>();
            try
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("Phase");

                // The header names one column per pixel of the first phase row, e.g. "Phase,Pixel
                // 0,Pixel 1". With no rows this index throws, which is logged and yields an empty
                // list.
                var row = AllPhasesPixelValues[0];
                int pixelsCount = row.Count;
                for (int i = 0; i < pixelsCount; i++)
                {
                    sb.Append(separator);
                    sb.Append("Pixel");
                    sb.Append(" ");
                    sb.Append(i);
                }
                inputLines.Add(sb.ToString());

                for (int j = 0; j < Phases.Count; j++)
                {
                    sb.Clear();
                    sb.Append(Phases[j]);

                    var pixelValues = AllPhasesPixelValues[j];
                    foreach (int pixelValue in pixelValues)
                    {
                        // Written as short, matching the short parsing in ReadInputLines.
                        short pixelValueShort = (short)pixelValue;
                        sb.Append(separator);
                        sb.Append(pixelValueShort);
                    }
                    inputLines.Add(sb.ToString());
                }
            }
            catch (Exception e)
            {
                Shared.Logger.AddError(e.Message);
            }

            return inputLines;
        }

        internal void ReadInputLines(IList<string> inputLines)
        {
            try
            {
                // Null or empty input returns before clearing, so the existing data stays.
                if (inputLines.IsNullOrEmpty())
                {
                    return;
                }

                AllPhasesPixelValues.Clear();
                Phases.Clear();
                // Index 0 is the header and is skipped; later lines are split on tabs only, so
                // this reads the tab form written to .txt and by InputText.
                for (int i = 1; i < inputLines.Count; i++)
                {
                    List<short> charSeparatedTextShorts = Shared.BytesConverter.ConvertCharSeparatedTextShortsToShorts(inputLines[i], '\t');

                    // The first field is the phase, and the rest are that phase's pixel values in
                    // column order.
                    short phase = charSeparatedTextShorts[0];
                    Phases.Add(phase);

                    List<int> pixelValues = new List<int>();

                    for (int j = 1; j < charSeparatedTextShorts.Count; j++)
                    {
                        short shortValue = charSeparatedTextShorts[j];
                        pixelValues.Add(shortValue);
                    }
                    AllPhasesPixelValues.Add(pixelValues);
                }

            }
            catch (Exception e)
            {
                // Both tables were cleared before parsing, so an exception part way leaves only
                // the lines read so far.
                Shared.Logger.AddError(e.Message);
            }
        }

        internal void SetPixelNumber(int num)
        {
            MaxPixelCount = num;
        }
        internal void ConvertPhasePixelValuesIntoPixelPhaseValues()
        {
            _allPixelsPhaseValues.Clear();

            // Example: phase rows [10, 20] and [11, 21] become pixel series [10, 11] and [20, 21].
            for (int i = 0; i < AllPhasesPixelValues.Count; i++)
            {
                var couplePixelValues = AllPhasesPixelValues[i];
                for (int j = 0; j < couplePixelValues.Count; j++)
                {
                    var pixelValue = couplePixelValues[j];

                    if (!_allPixelsPhaseValues.IsValidIndex(j))
                    {
                        _allPixelsPhaseValues.Add(new List<int>());
                    }

                    _allPixelsPhaseValues[j].Add(pixelValue);                    
                }
            }
        }        
        #endregion
    }
}
