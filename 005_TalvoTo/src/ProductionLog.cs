/*
 * Builds the text of the per-chip production logs and writes them to disk: a CSV header and
 * summary row, a detailed file of test matrices, and golden-panel matrix files. The constructor
 * fixes one session folder path from the session date, the run mode and the configuration file
 * name, and every save method writes into that folder, creating it when needed. SaveProductionLog
 * is the main path: it appends the header (for a new file) and the summary row to a daily file,
 * then SaveDetailedLog writes the detailed and record files and notifies the server handler, then
 * the configuration file is copied into the folder. SaveGoldenPanelLog instead writes sense, drive
 * and pixel matrices for tests that passed. Every matrix section is rendered by GenerateMatrixLog,
 * which can transpose data for rotated frames and adds Tx/Rx labels around it. Each builder and
 * save method catches its own exceptions and logs an error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using Shared;
using Test;

namespace TalvoTo
{
    /// <summary>
    /// Used for creating the production log files  
    /// </summary>
    public class ProductionLog
    {
        #region -------------------  Class Members ------------------------
        /// <summary>
        /// Every property and log builder reads step flags, results, criteria and the touch device
        /// through this field, so it has to be set before any of them is used.
        /// </summary>
        private ProductionTest _productionTest;    // an instance of ProductionTest class             
        /// <summary>
        /// Set once in the constructor and never changed, so every file written by one instance
        /// lands in the same folder, however late in the session it is saved.
        /// </summary>
        private string _productionLogFolder;       // Production log file folder with date stamp, ex. \Log\Production\09.04.2010-02.23.34-Production(xxxxxx.alravik)
        #endregion

        #region -------------------  Constructors -------------------------
        /// <summary>
        /// Create an instance
        /// </summary>
        /// <param name="productionTest"></param>
        /// <param name="SessionDate"></param>
        /// <param name="isGoldenPanelCollection"></param>
        public ProductionLog(ProductionTest productionTest, DateTime SessionDate, bool isGoldenPanelCollection)
        {
            // Assigned before anything else because AlravikFileName, used below to build the
            // folder name, reads the touch device through this field.
            _productionTest = productionTest;

            string logFolder;
            string sessionFolderName;

            // Golden panel collections go under "GoldenPanels" with a plain "<stamp>-(name)"
            // folder. Normal production goes under "Production" and gets the "-FPC" tag only in
            // FPC mode.
            if (isGoldenPanelCollection == false)
            {
                logFolder = Path.Combine(Logger.LogFolder, "Production");

                // The FPC tag needs both the OpenShorts step enabled and the FPC criteria flag
                // set, so with the step disabled the flag is ignored. SaveProductionLog tests the
                // same condition for its file name, so the folder and the daily file agree.
                if (_productionTest.OpenShortsStep.Enabled == true && OpenShortsTest.Criteria.FPCMode == true)   // create a sessionFolderName, ex- 09.04.2010-02.23.34-Production-FPC(xxxxxx.alravik)
                {
                    // The stamp uses dots and a dash instead of slashes and colons, which keeps it
                    // legal as a single path segment. "hh" is the 12-hour hour.
                    sessionFolderName = String.Format("{0}-Production-FPC({1})", SessionDate.ToString("MM.dd.yyyy-hh.mm.ss"), AlravikFileName);
                }
                else
                {
                    sessionFolderName = String.Format("{0}-Production({1})", SessionDate.ToString("MM.dd.yyyy-hh.mm.ss"), AlravikFileName);
                }
            }
            else
            {
                logFolder = Path.Combine(Logger.LogFolder, "GoldenPanels");
                // Golden-panel folder name: the stamp followed by the configuration file name in
                // brackets, with no mode word.
                sessionFolderName = String.Format("{0}-({1})", SessionDate.ToString("MM.dd.yyyy-hh.mm.ss"), AlravikFileName);
            }

            // Only the path is built here. The directory itself is created by the save methods the
            // first time one of them runs.
            _productionLogFolder = Path.Combine(logFolder, sessionFolderName);
        }
        #endregion

        #region -------------------  Properties ---------------------------
        /// <summary>
        /// Access the productionTest.OpenShortsTest 
        /// </summary>
        public OpenShortsTest OpenShortsTest
        {
            // Each pass-through property resolves the test object through its step on every call,
            // so it always returns whatever test object the step currently holds. The log builders
            // rely on these properties rather than caching the tests.
            get { return _productionTest.OpenShortsStep.OpenShortsTest; }    // get OpenShorts
        }

        /// <summary>
        /// Access the productionTest.PixelTest 
        /// </summary>
        public PixelTest PixelTest
        {
            // Pass-through to the pixel test object held by the pixel step.
            get { return _productionTest.PixelTestStep.PixelTest; }          // get PixelTest
        }

        /// <summary>
        /// Access the productionTest.SensitivityTest 
        /// </summary>
        public SensitivityTest SensitivityTest
        {
            // Pass-through to the sensitivity test object held by the sensitivity step.
            get { return _productionTest.SensitivityTestStep.SensitivityTest; }      // get SensitivityTest
        }

        /// <summary>
        /// Access the productionTest.NoiseTest 
        /// </summary>
        public NoiseTest NoiseTest
        {
            // Pass-through to the standalone noise test. The OpenShorts and pixel tests each carry
            // their own separate NoiseTest, which is reached through those tests.
            get { return _productionTest.NoiseTestStep.NoiseTest; }          // get NoiseTest
        }

        /// <summary>
        /// Access the productionTest.ResetTest
        /// </summary>
        public ResetTest ResetTest
        {
            // Pass-through used only to read the reset test's TestResult for the summary row.
            get { return _productionTest.ResetTestStep.ResetTest; }          // get ResetTest
        }

        /// <summary>
        /// Access the productionTest.HSyncTest
        /// </summary>
        public HSyncTest HSyncTest
        {
            get { return _productionTest.HSyncTestStep.HSyncTest; }          // get HSyncTest
        }

        /// <summary>
        /// Access the productionTest.GSMTest
        /// </summary>
        public GSMTest GSMTest
        {
            get { return _productionTest.GSMTestStep.GSMTest; }          // get GSMTest
        }

        /// <summary>
        /// Read only. Name of the ALRAVIK project or configuration file
        /// </summary>
        public string AlravikFileName
        {
            // AlravikProject takes precedence. The ITBB configuration path is used only when no
            // project is loaded. Only the file name is returned, without its directory.
            get
            {
                if (_productionTest.TouchDevice.AlravikProject != null)
                {
                    // The directory is stripped, so a project at "D:\cfg\panel.x" yields
                    // "panel.x". The same name is used in the folder name, in file names and as
                    // the copy target in CopyAlravikToLogFolder.
                    return Path.GetFileName(_productionTest.TouchDevice.AlravikProject.FileName);
                }
                return Path.GetFileName(_productionTest.TouchDevice.ITBBCfgFile);
            }
        }

        /// <summary>
        /// Read only. Access the Log subfolder
        /// </summary>
        public string ProductionLogFolder
        {
            // Returns the path fixed at construction. The folder may not exist until one of the
            // save methods has created it.
            get { return _productionLogFolder; }
        }
        #endregion

        #region ---------------------  methods  ---------------------------
        /// <summary>
        /// create the Column names of the log file
        /// </summary>
        /// <returns></returns>
        public string CreateColumnName()
        {
            // The header built here must list columns in the same order and under the same
            // conditions as the values in CreateSummaryLog. Each block below mirrors a block
            // there, so a change to one must be made to the other.
            StringBuilder logLine = new StringBuilder();

            try
            {
                // Eight base columns, matching the eight placeholders of the format string in
                // CreateSummaryLog.
                logLine.Append("Chip Serial Number, Panel ID, Fab Name, Sequence,  Processed On,  Firmware, Status,  Comment");

                // OpenShorts headers are skipped in FPC mode, the same as the OpenShorts values in
                // CreateSummaryLog.
                if (_productionTest.OpenShortsStep.Enabled == true && OpenShortsTest.Criteria.FPCMode == false)
                {
                    // The OpenShorts column count depends on chip and protocol. A non-QTC800H chip
                    // with drive buttons gives 5 columns, one without buttons gives 3, and a
                    // QTC800H gives 2.
                    if (_productionTest.TouchDevice.ChipID != Shared.ChipID.QTC800H)
                    {
                        // The choice depends on the button list filled in by the test run, so the
                        // header only matches the row when both are built from the same finished
                        // test, as SaveProductionLog does.
                        if (OpenShortsTest.DriveAvgButtonList.Count != 0) // SD-TT protocol
                        {
                            logLine.Append(", OpenShorts.SensePattern, OpenShorts.BadDrivePixel, OpenShorts.DriveButtons, OpenShorts.BadSensePixel, OpenShorts.SenseButtons");
                        }
                        else
                        {
                            logLine.Append(", OpenShorts.SensePattern, OpenShorts.BadDrivePixel, OpenShorts.BadSensePixel");
                        }
                    }
                    else  // QProx/HP
                    {
                        logLine.Append(", OpenShorts.SensePattern, OpenShorts.BadSensePixel");
                    }
                }

				if (_productionTest.NoiseTestStep.Enabled == true)
				{
					// Noise columns come before pixel columns here and in the summary row, in the
					// order the steps are checked.
					logLine.Append(",NoiseTest.MaxVariation, NoiseTest.MaxVariationAt, NoiseTest.AverageVariation");
				}

                if (_productionTest.PixelTestStep.Enabled == true)
                {
                    // The Buttons column appears only when the pixel test produced button
                    // averages, the same test CreateSummaryLog uses before writing the button
                    // values.
                    if (PixelTest.AvgButtonList.Count != 0) // SD-TT protocol
                    {
                        logLine.Append(",PixelTest.BadPixCount, PixelTest.MinBaseline, PixelTest.MaxBaseline, PixelTest.Buttons, PixelTest.BaselineDelta");
                    }
                    else
                    {
                        logLine.Append(",PixelTest.BadPixCount, PixelTest.MinBaseline, PixelTest.MaxBaseline, PixelTest.BaselineDelta");
                    }
                }

                if (_productionTest.ResetTestStep.Enabled == true)
                {
                    // Reset, HSYNC, GSM and Sensitivity each add one column, which holds that
                    // test's TestResult in the summary row.
                    logLine.Append(",Reset Test");
                }

                if (_productionTest.HSyncTestStep.Enabled == true)
                {
                    logLine.Append(",HSYNC Test");
                }

                if (_productionTest.GSMTestStep.Enabled == true)
                {
                    logLine.Append(",GSM Test");
                }

                if (_productionTest.SensitivityTestStep.Enabled == true)
                {
                    logLine.Append(",Sensitivity Test");
                }

                // Always the last column, whatever steps are enabled.
                logLine.Append(",Total Time(sec)");
            }
            catch (Exception)
            {
                // On an exception the header built so far is still returned, so it may be shorter
                // than the summary row written next to it.
                Shared.Logger.AddError("Failed to create production log column names: test incomplete.");
            }

            return logLine.ToString();
        }

        /// <summary>
        /// create the Result log
        /// </summary>
        /// <returns></returns>
        public string CreateSummaryLog()
        {
            // Builds one CSV row whose cells follow the header from CreateColumnName, starting
            // with the eight base fields and then one group per enabled step.
            StringBuilder logLine = new StringBuilder();

            try
            {
                // The overall result summary becomes the Status column.
                string ResultStringSummary = _productionTest.ResumeStep.TestResultSummary;

                string TestResultString = String.Empty;
                // Step details are gathered only when the overall resume state is Failed, Aborted
                // or Warning. A passing run gets "N/A" in the Comment column.
                if (_productionTest.ResumeStep.State == TestState.Failed || _productionTest.ResumeStep.State == TestState.Aborted || _productionTest.ResumeStep.State == TestState.Warning)
                {
                    foreach (ProductionStep productionstep in _productionTest.SortedProductionSteps)
                    {
                        if (productionstep.State == TestState.Failed || productionstep.State == TestState.Aborted || productionstep.State == TestState.Warning)
                        {
                            // Every step in a Failed, Aborted or Warning state adds "#Name Result
                            // ", in SortedProductionSteps order. Two failing steps A and B give
                            // "#A resA #B resB ".
                            TestResultString += String.Format("#{0} {1} ", productionstep.Name, productionstep.TestResult);
                        }
                    }
                }
                else
                {
                    TestResultString = "N/A";
                }

                // Commas become semicolons so the comment stays one CSV cell, and line breaks
                // become spaces so the row stays on one line. "\r\n" is replaced before the single
                // characters so a CRLF pair turns into one space, not two. For example "x,y\r\nz"
                // becomes "x;y z".
                TestResultString = TestResultString.Replace(',', ';').Replace("\r\n", " ").Replace("\n\r", " ").Replace("\n", " ").Replace("\r", " ");

                // When the device reports no serial string, the running chip count is used
                // instead, formatted with the invariant culture, so chip 17 gets "17".
                string serialHex =
                (_productionTest.TouchDevice.SerialHex != String.Empty)
                    ? _productionTest.TouchDevice.SerialHex
                    : _productionTest.TotalChipsProduced.ToString(CultureInfo.InvariantCulture);

                // The Sequence column also holds TotalChipsProduced. Processed On uses invariant
                // "yyyyMMMd HH:mm:ss": an abbreviated month name, an unpadded day and a 24-hour
                // time. The application and bridge version strings are appended to it.
                logLine.Append(String.Format("{0},{1},{2},{3},{4},{5},{6},{7}",
                    serialHex,
                    _productionTest.Serial,
                    _productionTest.Criteria.Globals.FabName,
                    _productionTest.TotalChipsProduced,
                    _productionTest.ProductionEndDate.ToString("yyyyMMMd HH:mm:ss", CultureInfo.InvariantCulture) + " by tormeVan Studio " + App.GetAppVersionMajMin() + " " + App.GetAppProductVersionRev() + " and " + _productionTest.TouchDevice.BridgeVersionString,
                    _productionTest.TouchDevice.FirmwareVersionString,
                    ResultStringSummary,
                    TestResultString
                    ));

                // No OpenShorts values are written in FPC mode, and CreateColumnName adds no
                // headers for them either.
                if (_productionTest.OpenShortsStep.Enabled == true && OpenShortsTest.Criteria.FPCMode == false)
                {
                    // Same chip and button-list branches as CreateColumnName, so the cell count
                    // matches the header: 5, 3 or 2 cells.
                    if (_productionTest.TouchDevice.ChipID != Shared.ChipID.QTC800H)
                    {
                        if (OpenShortsTest.DriveAvgButtonList.Count != 0) // SD-TT protocol
                        {
                            StringBuilder DriveAvgButtonsString = new StringBuilder();
                            StringBuilder SenseAvgButtonsString = new StringBuilder();

                            // The loop runs over the drive button count and uses the same index
                            // into the sense list. A sense list shorter than the drive list
                            // throws, which the catch below turns into a truncated row.
                            for (int i = 0; i < OpenShortsTest.DriveAvgButtonList.Count; i++)
                            {
                                // Values are space-separated with a trailing space, so three
                                // buttons 10, 11 and 12 form one cell "10 11 12 ".
                                DriveAvgButtonsString.AppendFormat("{0} ", OpenShortsTest.DriveAvgButtonList[i].Value);
                                SenseAvgButtonsString.AppendFormat("{0} ", OpenShortsTest.SenseAvgButtonList[i].Value);
                            }

                            // The ", " separator leaves a leading space in every cell after the
                            // first. This layout is what the header above expects.
                            logLine.Append(string.Format(",{0}, {1}, {2}, {3}, {4}", OpenShortsTest.Criteria.SensePattern, OpenShortsTest.BadDriveUniformityPixelCount, DriveAvgButtonsString, OpenShortsTest.BadSenseUniformityPixelCount, SenseAvgButtonsString));
                        }
                        else
                        {
                            logLine.Append(string.Format(",{0}, {1}, {2}", OpenShortsTest.Criteria.SensePattern, OpenShortsTest.BadDriveUniformityPixelCount, OpenShortsTest.BadSenseUniformityPixelCount));
                        }
                    }
                    else        // QProx/HP
                    {
                        logLine.Append(string.Format(",{0}, {1}", OpenShortsTest.Criteria.SensePattern, OpenShortsTest.BadSenseUniformityPixelCount));
                    }
                }

				if (_productionTest.NoiseTestStep.Enabled == true)
				{
					// "0.##" keeps at most two decimals, so 3.14159 prints as "3.14" and 2.0 as
					// "2". The location is written as "[x y]" with a space, so it stays one cell.
					logLine.Append(string.Format(",{0:0.##}, [{1} {2}], {3:0.##}", NoiseTest.MaxVariation, NoiseTest.MaxVariationLocX, NoiseTest.MaxVariationLocY, NoiseTest.AvgVariation)); // Note: there is no SD-TT rule for noise test
				}

                if (_productionTest.PixelTestStep.Enabled == true)
                {
                    StringBuilder avgButtonString = new StringBuilder();

                    if (PixelTest.AvgButtonList.Count != 0) // SD-TT protocol
                    {
                        for (int i = 0; i < PixelTest.AvgButtonList.Count; i++)
                        {
                            avgButtonString.AppendFormat("{0} ", PixelTest.AvgButtonList[i].Value);
                        }

                        // The BaselineDelta cell is |Max - Min|, so a minimum of 800 and a maximum
                        // of 950 give 150. The button cell sits before it, matching the header
                        // order.
                        logLine.Append(string.Format(",{0}, {1}, {2}, {3}, {4}", PixelTest.BadPixCount, PixelTest.MinBaseline, PixelTest.MaxBaseline, avgButtonString, Math.Abs(PixelTest.MaxBaseline - PixelTest.MinBaseline)));
                    }
                    else
                    {
                        logLine.Append(string.Format(",{0}, {1}, {2}, {3}", PixelTest.BadPixCount, PixelTest.MinBaseline, PixelTest.MaxBaseline, Math.Abs(PixelTest.MaxBaseline - PixelTest.MinBaseline)));
                    }
                }

                if (_productionTest.ResetTestStep.Enabled == true)
                {
                    // Each single-value step writes its TestResult as one cell, in the same order
                    // as the header.
                    logLine.Append(string.Format(",{0}", ResetTest.TestResult));
                }

                if (_productionTest.HSyncTestStep.Enabled == true)
                {
                    logLine.Append(string.Format(",{0}", HSyncTest.TestResult));
                }

                if (_productionTest.GSMTestStep.Enabled == true)
                {
                    logLine.Append(string.Format(",{0}", GSMTest.TestResult));
                }

                if (_productionTest.SensitivityTestStep.Enabled == true)
                {
                    logLine.Append(string.Format(",{0}", SensitivityTest.TestResult));
                }

                // Run time in seconds with at most one decimal: 12.34 s prints as "12.3" and 12.0
                // s as "12".
                logLine.Append(string.Format(",{0:0.#}", (_productionTest.ProductionEndDate - _productionTest.ProductionStartDate).TotalSeconds));
            }
            catch (Exception)
            {
                // On failure the cells appended so far are still returned, so the written row can
                // have fewer cells than the header.
                Shared.Logger.AddError("Failed to create production result log: test incomplete");
            }

            return logLine.ToString();
        }

        /// <summary>
        /// create the Detailed Log
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="resultLog"></param>
        /// <returns></returns>
        public string CreateDetailedLog(string columnName, string resultLog)
        {
            // Builds the detailed log text, ready to be written to a file by SaveDetailedLog. It
            // opens with the header and summary row so the file holds the same data as the daily
            // CSV, then adds one block of matrices per enabled test.
            StringBuilder resultString = new StringBuilder();

            try
            {
                resultString.AppendLine(columnName);        // add column names
                resultString.AppendLine(resultLog);         // add result log
                resultString.AppendLine();                  // add empty line
                resultString.AppendLine();

                // These counts are used only in the "[Tx Rx]" captions, not for indexing.
                int numTx = _productionTest.TouchDevice.Configuration.TouchConfig.TxCount;
                int numRx = _productionTest.TouchDevice.Configuration.TouchConfig.RxCount;

                // In a rotated frame the counts are swapped so the captions match the transposed
                // matrices GenerateMatrixLog writes. For example Tx 10 and Rx 15 give "[15 10]".
                if (_productionTest.TouchDevice.IsRotateFrame)
                {
                    numTx = _productionTest.TouchDevice.Configuration.TouchConfig.RxCount;
                    numRx = _productionTest.TouchDevice.Configuration.TouchConfig.TxCount;
                }

                // Same condition as the summary row: no OpenShorts detail in FPC mode or when the
                // step is disabled.
                if (_productionTest.OpenShortsStep.Enabled == true && OpenShortsTest.Criteria.FPCMode == false)
                {
                    //***********************  OpenShorts Test  ***********************
                    resultString.AppendLine("OpenShorts Test:");

                    // Reused for each golden and tolerance threshold matrix, which are converted
                    // to plain doubles before logging.
                    List<List<double>> thresholdMatrix = null;

                    if (OpenShortsTest.Criteria.EnableIgnoreMatrix == true)
                    {
                        resultString.AppendLine(string.Format("Openshorts ignore matrix [{0} {1}]", numTx, numRx));
                        // A four-argument call can only bind to the TestPixel overload. Here that
                        // logs each pixel's Value with rotation applied.
                        GenerateMatrixLog(OpenShortsTest.Criteria.IgnoreMatrix, resultString, false, true);
                        resultString.AppendLine();
                    }

                    // The drive block is skipped for QTC800H, so only the sense part below is
                    // logged for that chip.
                    if (_productionTest.TouchDevice.ChipID != Shared.ChipID.QTC800H)
                    {
                        // The caption depends on the protocol. With drive buttons present but
                        // IsNORVAVANProtocol false, no caption line is written and the matrix
                        // follows directly.
                        if (OpenShortsTest.DriveAvgButtonList.Count == 0)  // base line protocol
                        {
                            resultString.AppendLine(String.Format("Golden drive uniformity matrix [{0} {1}]", numTx, numRx));
                        }
                        else if (OpenShortsTest.IsNORVAVANProtocol == true)  // SD-TT protocol
                        {
                            StringBuilder driveButtonString = new StringBuilder("Golden button drive values = [ ");
                            for (int i = 0; i < OpenShortsTest.Criteria.Thresholds.Drive.ButtonGoldenValues.Count; i++)
                            {
                                driveButtonString.AppendFormat("{0} ", OpenShortsTest.Criteria.Thresholds.Drive.ButtonGoldenValues[i].Threshold);
                            }
                            driveButtonString.AppendFormat("]");
                            resultString.AppendLine(String.Format("Golden drive uniformity matrix [{0} {1}] {2}", numTx, numRx, driveButtonString));
                        }

                        // GetThresholdMatrix returns a double matrix, so this call uses the double
                        // overload with rotation enabled.
                        thresholdMatrix = XMatrix.GetThresholdMatrix(OpenShortsTest.Criteria.Thresholds.Drive.UniformityMatrix);  // golden and tolerance threshold matrix
                        GenerateMatrixLog(thresholdMatrix, resultString, true);
                        resultString.AppendLine();

                        if (OpenShortsTest.DriveAvgButtonList.Count == 0)   // base line protocol
                        {
                            resultString.AppendLine(String.Format("Drive tolerance matrix [{0} {1}]", numTx, numRx));
                        }
                        else if (OpenShortsTest.IsNORVAVANProtocol == true)  // SD-TT protocol
                        {
                            StringBuilder driveButtonString = new StringBuilder("Button drive tolerance = [ ");
                            for (int i = 0; i < OpenShortsTest.Criteria.Thresholds.Drive.ButtonTolerance.Count; i++)
                            {
                                driveButtonString.AppendFormat("{0} ", OpenShortsTest.Criteria.Thresholds.Drive.ButtonTolerance[i].Threshold);
                            }
                            driveButtonString.AppendFormat("]");
                            resultString.AppendLine(String.Format("Drive tolerance matrix [{0} {1}] {2}", numTx, numRx, driveButtonString));
                        }

                        thresholdMatrix = XMatrix.GetThresholdMatrix(OpenShortsTest.Criteria.Thresholds.Drive.ToleranceMatrix);  // golden and tolerance threshold matrix
                        GenerateMatrixLog(thresholdMatrix, resultString, true);
                        resultString.AppendLine();

                        resultString.AppendLine(String.Format("Drive uniformity matrix [{0} {1}]", numTx, numRx));
                        GenerateMatrixLog(OpenShortsTest.DriveUniformityMatrix, resultString, true);
                        // The uniformity matrix is logged before this check. If the average matrix
                        // is null, a "No results" line replaces the result summary.
                        if (OpenShortsTest.DriveAvgMatrix != null)
                        {
                            if (OpenShortsTest.DriveAvgButtonList.Count == 0)   // base line protocol
                            {
                                // Without buttons the result is only the count of drive pixels out
                                // of tolerance.
                                resultString.AppendLine(String.Format("Result: {0} pixels are out of uniformity tolerance", OpenShortsTest.BadDriveUniformityPixelCount));
                            }
                            else     // SD-TT protocol
                            {
                                StringBuilder avgButtonsString = new StringBuilder("Button = [ ");
                                for (int i = 0; i < OpenShortsTest.DriveAvgButtonList.Count; i++)
                                {
                                    avgButtonsString.AppendFormat("{0} ", OpenShortsTest.DriveAvgButtonList[i].Value);
                                }
                                avgButtonsString.AppendFormat("]");
                                // With buttons the count is followed by the bracketed drive button
                                // averages on the same line.
                                resultString.AppendLine(String.Format("Result: {0} pixels are out of uniformity tolerance. {1}", OpenShortsTest.BadDriveUniformityPixelCount, avgButtonsString));
                            }
                        }
                        else
                        {
                            resultString.AppendLine("No results");
                        }
                        resultString.AppendLine();

                        // The variation matrix follows the uniformity result; if its data is
                        // missing, GenerateMatrixLog writes "No matrix data" in its place.
                        resultString.AppendLine(String.Format("Drive uniformity variation matrix [{0} {1}]", numTx, numRx));
                        GenerateMatrixLog(OpenShortsTest.DriveVariationMatrix, resultString, true);
                        resultString.AppendLine();

                        resultString.AppendLine(String.Format("Average drive matrix [{0} {1}]", numTx, numRx));
                        // Averages, raw values and offsets are logged as each pixel's Value with
                        // rotation; the button values follow on their own line when present.
                        GenerateMatrixLog(OpenShortsTest.DriveAvgMatrix, resultString, false, true);
                        if (OpenShortsTest.DriveAvgButtonList.Count != 0)  // SD-TT protocol
                        {
                            StringBuilder avgButtonsString = new StringBuilder("Button average = [ ");
                            for (int i = 0; i < OpenShortsTest.DriveAvgButtonList.Count; i++)
                            {
                                avgButtonsString.AppendFormat("{0} ", OpenShortsTest.DriveAvgButtonList[i].Value);
                            }
                            avgButtonsString.AppendFormat("]");
                            resultString.AppendLine(string.Format("{0}", avgButtonsString));
                        }
                        resultString.AppendLine();

                        resultString.AppendLine(String.Format("Drive raw matrix [{0} {1}]", numTx, numRx));
                        GenerateMatrixLog(OpenShortsTest.DriveRawMatrix, resultString, false, true);
                        // The raw button line is controlled by the raw button list, independently
                        // of the average list checked above.
                        if (OpenShortsTest.DriveRawButtonList.Count != 0)  // SD-TT protocol
                        {
                            StringBuilder rawButtonsString = new StringBuilder("Button raw = [ ");
                            for (int i = 0; i < OpenShortsTest.DriveRawButtonList.Count; i++)
                            {
                                rawButtonsString.AppendFormat("{0} ", OpenShortsTest.DriveRawButtonList[i].Value);
                            }
                            rawButtonsString.AppendFormat("]");
                            resultString.AppendLine(string.Format("{0}", rawButtonsString));
                        }
                        resultString.AppendLine();

                        // The offset matrix is logged only when the criteria ask for offsets.
                        if (OpenShortsTest.Criteria.UseOffset)
                        {
                            resultString.AppendLine(String.Format("Drive offset matrix [{0} {1}]", numTx, numRx));
                            GenerateMatrixLog(OpenShortsTest.DriveOffsetMatrix, resultString, false, true);
                            if (OpenShortsTest.DriveOffsetButtonList.Count != 0)  // SD-TT protocol
                            {
                                StringBuilder offsetButtonsString = new StringBuilder("Button offset = [ ");
                                for (int i = 0; i < OpenShortsTest.DriveOffsetButtonList.Count; i++)
                                {
                                    offsetButtonsString.AppendFormat("{0} ", OpenShortsTest.DriveOffsetButtonList[i].Value);
                                }
                                offsetButtonsString.AppendFormat("]");
                                resultString.AppendLine(string.Format("{0}", offsetButtonsString));
                            }
                            resultString.AppendLine();
                        }
                    }

                    // The sense block runs for every chip, including QTC800H, using the same
                    // caption, threshold, result and matrix order as the drive block.
                    if (OpenShortsTest.SenseAvgButtonList.Count == 0)   // base line protocol
                    {
                        resultString.AppendLine(String.Format("Golden sense uniformity matrix [{0} {1}]", numTx, numRx));
                    }
                    else if (OpenShortsTest.IsNORVAVANProtocol == true)  // SD-TT protocol
                    {
                        StringBuilder senseButtonString = new StringBuilder("Golden button sense values = [ ");
                        for (int i = 0; i < OpenShortsTest.Criteria.Thresholds.Sense.ButtonGoldenValues.Count; i++)
                        {
                            senseButtonString.AppendFormat("{0} ", OpenShortsTest.Criteria.Thresholds.Sense.ButtonGoldenValues[i].Threshold);
                        }
                        senseButtonString.AppendFormat("]");
                        resultString.AppendLine(String.Format("Golden sense uniformity matrix [{0} {1}] {2}", numTx, numRx, senseButtonString));
                    }

                    thresholdMatrix = XMatrix.GetThresholdMatrix(OpenShortsTest.Criteria.Thresholds.Sense.UniformityMatrix);  // golden and tolerance threshold matrix
                    GenerateMatrixLog(thresholdMatrix, resultString, true);
                    resultString.AppendLine();

                    if (OpenShortsTest.SenseAvgButtonList.Count == 0)   // base line protocol
                    {
                        resultString.AppendLine(String.Format("Sense tolerance matrix [{0} {1}]", numTx, numRx));
                    }
                    else if (OpenShortsTest.IsNORVAVANProtocol == true)  // SD-TT protocol
                    {
                        StringBuilder senseButtonString = new StringBuilder("Button sense tolerance = [ ");
                        for (int i = 0; i < OpenShortsTest.Criteria.Thresholds.Sense.ButtonTolerance.Count; i++)
                        {
                            senseButtonString.AppendFormat("{0} ", OpenShortsTest.Criteria.Thresholds.Sense.ButtonTolerance[i].Threshold);
                        }
                        senseButtonString.AppendFormat("]");
                        resultString.AppendLine(String.Format("Sense tolerance matrix [{0} {1}] {2}", numTx, numRx, senseButtonString));
                    }

                    thresholdMatrix = XMatrix.GetThresholdMatrix(OpenShortsTest.Criteria.Thresholds.Sense.ToleranceMatrix);  // golden and tolerance threshold matrix
                    GenerateMatrixLog(thresholdMatrix, resultString, true);
                    resultString.AppendLine();

                    resultString.AppendLine(String.Format("Sense uniformity matrix [{0} {1}]", numTx, numRx));
                    GenerateMatrixLog(OpenShortsTest.SenseUniformityMatrix, resultString, true);
                    // As for drive, the result line needs the sense average matrix; null gives "No
                    // results".
                    if (OpenShortsTest.SenseAvgMatrix != null)
                    {
                        if (OpenShortsTest.SenseAvgButtonList.Count == 0)   // base line protocol
                        {
                            resultString.AppendLine(String.Format("Result: {0} pixels are out of uniformity tolerance", OpenShortsTest.BadSenseUniformityPixelCount));
                        }
                        else     // SD-TT protocol
                        {
                            StringBuilder avgButtonsString = new StringBuilder("Button = [ ");
                            for (int i = 0; i < OpenShortsTest.SenseAvgButtonList.Count; i++)
                            {
                                avgButtonsString.AppendFormat("{0} ", OpenShortsTest.SenseAvgButtonList[i].Value);
                            }
                            avgButtonsString.AppendFormat("]");
                            resultString.AppendLine(String.Format("Result: {0} pixels are out of uniformity tolerance. {1}", OpenShortsTest.BadSenseUniformityPixelCount, avgButtonsString));
                        }
                    }
                    else
                    {
                        resultString.AppendLine("No results");
                    }
                    resultString.AppendLine();

                    resultString.AppendLine(String.Format("Sense uniformity variation matrix [{0} {1}]", numTx, numRx));
                    GenerateMatrixLog(OpenShortsTest.SenseVariationMatrix, resultString, true);
                    resultString.AppendLine();

                    resultString.AppendLine(String.Format("Average sense matrix [{0} {1}]", numTx, numRx));
                    GenerateMatrixLog(OpenShortsTest.SenseAvgMatrix, resultString, false, true);
                    if (OpenShortsTest.SenseAvgButtonList.Count != 0)  // SD-TT protocol
                    {
                        StringBuilder avgButtonsString = new StringBuilder("Button average = [ ");
                        for (int i = 0; i < OpenShortsTest.SenseAvgButtonList.Count; i++)
                        {
                            avgButtonsString.AppendFormat("{0} ", OpenShortsTest.SenseAvgButtonList[i].Value);
                        }
                        avgButtonsString.AppendFormat("]");
                        resultString.AppendLine(string.Format("{0}", avgButtonsString));
                    }
                    resultString.AppendLine();

                    resultString.AppendLine(String.Format("Sense raw matrix [{0} {1}]", numTx, numRx));
                    GenerateMatrixLog(OpenShortsTest.SenseRawMatrix, resultString, false, true);
                    if (OpenShortsTest.SenseRawButtonList.Count != 0)  // SD-TT protocol
                    {
                        StringBuilder rawButtonsString = new StringBuilder("Button raw = [ ");
                        for (int i = 0; i < OpenShortsTest.SenseRawButtonList.Count; i++)
                        {
                            rawButtonsString.AppendFormat("{0} ", OpenShortsTest.SenseRawButtonList[i].Value);
                        }
                        rawButtonsString.AppendFormat("]");
                        resultString.AppendLine(string.Format("{0}", rawButtonsString));
                    }
                    resultString.AppendLine();

                    if (OpenShortsTest.Criteria.UseOffset)
                    {
                        resultString.AppendLine(String.Format("Sense offset matrix [{0} {1}]", numTx, numRx));
                        GenerateMatrixLog(OpenShortsTest.SenseOffsetMatrix, resultString, false, true);
                        if (OpenShortsTest.SenseOffsetButtonList.Count != 0)  // SD-TT protocol
                        {
                            StringBuilder offsetButtonsString = new StringBuilder("Button offset = [ ");
                            for (int i = 0; i < OpenShortsTest.SenseOffsetButtonList.Count; i++)
                            {
                                offsetButtonsString.AppendFormat("{0} ", OpenShortsTest.SenseOffsetButtonList[i].Value);
                            }
                            offsetButtonsString.AppendFormat("]");
                            resultString.AppendLine(string.Format("{0}", offsetButtonsString));
                        }
                        resultString.AppendLine();
                    }

                    // The OpenShorts test holds its own noise test, separate from the standalone
                    // NoiseTest property. Its absolute threshold is shown in the caption.
                    resultString.AppendLine(String.Format("Openshorts noise matrix [{0} {1}]; Absolute threshold = {2}", numTx, numRx, _productionTest.OpenShortsStep.OpenShortsTest.NoiseTest.Criteria.AbsoluteThreshold));
                    // A skipped noise sub-test writes two placeholder lines instead of the matrix
                    // and the result.
                    if (_productionTest.OpenShortsStep.OpenShortsTest.NoiseTest.State == TestState.Skipped)
                    {
                        resultString.AppendLine("No matrix data");
                        resultString.AppendLine("No results");
                    }
                    else
                    {
                        // (true, true) logs each pixel's Peak2Peak with rotation. The result line
                        // reports the maximum with up to three decimals and its [x y] location.
                        GenerateMatrixLog(_productionTest.OpenShortsStep.OpenShortsTest.NoiseTest.NoiseMatrix, resultString, true, true);
                        resultString.AppendLine(String.Format("Result: Max = {0:0.###} at [{1} {2}]", _productionTest.OpenShortsStep.OpenShortsTest.NoiseTest.MaxVariation, _productionTest.OpenShortsStep.OpenShortsTest.NoiseTest.MaxVariationLocX, _productionTest.OpenShortsStep.OpenShortsTest.NoiseTest.MaxVariationLocY));
                    }
                    resultString.AppendLine();

                    // The scale matrix is logged only when the criteria enable it.
                    if (OpenShortsTest.Criteria.EnableScaleMatrix == true)
                    {
                        resultString.AppendLine("Openshorts scale matrix:");
                        GenerateMatrixLog(OpenShortsTest.Criteria.ScaleMatrix, resultString, true);
                        resultString.AppendLine();
                    }
                }

                // Standalone noise section. It starts with an extra blank line to separate it from
                // the preceding block.
                if (_productionTest.NoiseTestStep.Enabled == true)
                {
                    resultString.AppendLine();
                    resultString.AppendLine("Noise Test:");

                    resultString.AppendLine(String.Format("Noise matrix [{0} {1}]; Absolute threshold = {2}", numTx, numRx, NoiseTest.Criteria.AbsoluteThreshold));
                    if (NoiseTest.State == TestState.Skipped)
                    {
                        resultString.AppendLine("No matrix data");
                        resultString.AppendLine("No results");
                    }
                    else
                    {
                        GenerateMatrixLog(NoiseTest.NoiseMatrix, resultString, true, true);
                        resultString.AppendLine(String.Format("Result: Max = {0:0.###} at [{1} {2}]", NoiseTest.MaxVariation, NoiseTest.MaxVariationLocX, NoiseTest.MaxVariationLocY));
                    }
                    resultString.AppendLine();
				}

                if (_productionTest.PixelTestStep.Enabled == true)
                {
                    //***********************  Pixel Test  ***********************
                    resultString.AppendLine();
                    resultString.AppendLine("Pixel Test:");

                    List<List<double>> thresholdMatrix = null;

                    // The ignore matrix is logged only when enabled, as pixel Values with
                    // rotation.
                    if (PixelTest.Criteria.EnableIgnoreMatrix == true)
                    {
                        resultString.AppendLine(string.Format("Pixel test ignore matrix [{0} {1}]", numTx, numRx));
                        GenerateMatrixLog(PixelTest.Criteria.IgnoreMatrix, resultString, false, true);
                        resultString.AppendLine();
                    }

                    if (PixelTest.AvgButtonList.Count == 0) // base line protocol
                    {
                        // Difference matrices are one smaller in each direction, so the caption
                        // subtracts one: 10 Tx by 15 Rx gives "[9 14]".
                        resultString.AppendLine(String.Format("Golden pixel difference matrix [{0} {1}]", numTx - 1, numRx - 1));
                    }
                    else if (PixelTest.IsNORVAVANProtocol == true) // SD-TT protocol
                    {
                        StringBuilder avgButtonsString = new StringBuilder("Golden button values = [ ");
                        for (int i = 0; i < PixelTest.Criteria.ButtonGoldenValues.Count; i++)
                        {
                            avgButtonsString.AppendFormat("{0} ", PixelTest.Criteria.ButtonGoldenValues[i].Threshold);
                        }
                        avgButtonsString.AppendFormat("]");
                        resultString.AppendLine(String.Format("Golden pixel difference matrix [{0} {1}] {2}", numTx - 1, numRx - 1, avgButtonsString));
                    }

                    // Golden and tolerance values are converted to doubles and logged through the
                    // double overload with rotation.
                    thresholdMatrix = XMatrix.GetThresholdMatrix(PixelTest.Criteria.GoldenDiffMatrix);  // golden and tolerance threshold matrix
                    GenerateMatrixLog(thresholdMatrix, resultString, true);
                    resultString.AppendLine();

                    if (PixelTest.AvgButtonList.Count == 0) // base line protocol
                    {
                        resultString.AppendLine(String.Format("Pixel tolerance matrix [{0} {1}]", numTx - 1, numRx - 1));
                    }
                    else if (PixelTest.IsNORVAVANProtocol == true) // SD-TT protocol
                    {
                        StringBuilder avgButtonsString = new StringBuilder("Button tolerance = [ ");
                        for (int i = 0; i < PixelTest.Criteria.ButtonTolerance.Count; i++)
                        {
                            avgButtonsString.AppendFormat("{0} ", PixelTest.Criteria.ButtonTolerance[i].Threshold);
                        }
                        avgButtonsString.AppendFormat("]");
                        resultString.AppendLine(String.Format("Pixel tolerance matrix [{0} {1}] {2}", numTx - 1, numRx - 1, avgButtonsString));
                    }

                    thresholdMatrix = XMatrix.GetThresholdMatrix(PixelTest.Criteria.ToleranceMatrix);  // golden and tolerance threshold matrix
                    GenerateMatrixLog(thresholdMatrix, resultString, true);
                    resultString.AppendLine();

                    // The caption carries the min, max and delta baseline thresholds the averages
                    // were judged against.
                    resultString.AppendLine(String.Format("Average pixel matrix [{0} {1}]: Min baseline threshold = {2}; Max baseline threshold ={3}; Delta baseline threshold={4}", numTx, numRx, PixelTest.Criteria.MinBaselineThreshold, PixelTest.Criteria.MaxBaselineThreshold, PixelTest.Criteria.DeltaBaselineThreshold));
                    GenerateMatrixLog(PixelTest.PixelAvgMatrix, resultString, false, true);
                    // The average matrix has already been logged. A null matrix leads to "No
                    // results" instead of the baseline summary.
                    if (PixelTest.PixelAvgMatrix != null)
                    {
                        if (PixelTest.AvgButtonList.Count == 0) // base line protocol
                        {
                            // The summary gives the out-of-range count and the min and max
                            // baselines, each with its [x y] location.
                            resultString.AppendLine(string.Format("Result: Out of range occurrences = {0}; Min Baseline = {1:0.###} at [{2} {3}]; Max Baseline = {4:0.###} at [{5} {6}]", PixelTest.BadPixCount, PixelTest.MinBaseline, PixelTest.MinBaselineX, PixelTest.MinBaselineY, PixelTest.MaxBaseline, PixelTest.MaxBaselineX, PixelTest.MaxBaselineY));
                        }
                        else // SD-TT protocol
                        {
                            StringBuilder avgButtonsString = new StringBuilder("Button = [");
                            for (int i = 0; i < PixelTest.AvgButtonList.Count; i++)
                            {
                                avgButtonsString.AppendFormat("{0} ", PixelTest.AvgButtonList[i].Value);
                            }
                            avgButtonsString.AppendFormat("]");
                            resultString.AppendLine(string.Format("Result: Out of range occurrences = {0}; Min Baseline = {1:0.###} at [{2} {3}]; Max Baseline = {4:0.###} at [{5} {6}]; {7}", PixelTest.BadPixCount, PixelTest.MinBaseline, PixelTest.MinBaselineX, PixelTest.MinBaselineY, PixelTest.MaxBaseline, PixelTest.MaxBaselineX, PixelTest.MaxBaselineY, avgButtonsString));
                        }
                    }
                    else
                    {
                        resultString.AppendLine("No results");
                    }
                    resultString.AppendLine();

                    resultString.AppendLine(String.Format("Pixel difference matrix [{0} {1}]", numTx - 1, numRx - 1));
                    // Difference values are logged unscaled, as each pixel's Value with rotation.
                    GenerateMatrixLog(PixelTest.DiffMatrix, resultString, false, true);
                    resultString.AppendLine();

                    resultString.AppendLine(String.Format("Pixel uniformity variation matrix [{0} {1}]", numTx - 1, numRx - 1));
                    GenerateMatrixLog(PixelTest.PixelVariationMatrix, resultString, true);
                    resultString.AppendLine();

                    resultString.AppendLine(String.Format("Pixel raw matrix [{0} {1}]", numTx, numRx));
                    GenerateMatrixLog(PixelTest.PixelRawMatrix, resultString, false, true);
                    // The raw button line appears only when the raw button list is non-empty.
                    if (PixelTest.RawButtonList.Count != 0)  // SD-TT protocol
                    {
                        StringBuilder RawButtonsString = new StringBuilder("Button raw = [ ");
                        for (int i = 0; i < PixelTest.RawButtonList.Count; i++)
                        {
                            RawButtonsString.AppendFormat("{0} ", PixelTest.RawButtonList[i].Value);
                        }
                        RawButtonsString.AppendFormat("]");
                        resultString.AppendLine(string.Format("{0}", RawButtonsString));
                    }
                    resultString.AppendLine();

                    if (PixelTest.Criteria.UseOffset)
                    {
                        resultString.AppendLine(String.Format("Pixel offset matrix [{0} {1}]", numTx, numRx));
                        GenerateMatrixLog(PixelTest.PixelOffsetMatrix, resultString, false, true);
                        if (PixelTest.OffsetButtonList.Count != 0)  // SD-TT protocol
                        {
                            StringBuilder offsetButtonsString = new StringBuilder("Button offset = [ ");
                            for (int i = 0; i < PixelTest.OffsetButtonList.Count; i++)
                            {
                                offsetButtonsString.AppendFormat("{0} ", PixelTest.OffsetButtonList[i].Value);
                            }
                            offsetButtonsString.AppendFormat("]");
                            resultString.AppendLine(string.Format("{0}", offsetButtonsString));
                        }
                        resultString.AppendLine();
                    }

                    // The pixel test's own noise sub-test, handled like the OpenShorts one:
                    // placeholder lines when skipped, otherwise Peak2Peak matrix and maximum.
                    resultString.AppendLine(String.Format("Pixel test noise matrix [{0} {1}]; Absolute Threshold = {2}", numTx, numRx, _productionTest.PixelTestStep.PixelTest.NoiseTest.Criteria.AbsoluteThreshold));
                    if (_productionTest.PixelTestStep.PixelTest.NoiseTest.State == TestState.Skipped)
                    {
                        resultString.AppendLine("No matrix data");
                        resultString.AppendLine("No results");
                    }
                    else
                    {
                        GenerateMatrixLog(_productionTest.PixelTestStep.PixelTest.NoiseTest.NoiseMatrix, resultString, true, true);
                        resultString.AppendLine(String.Format("Result: Max = {0:0.###} at [{1} {2}]", _productionTest.PixelTestStep.PixelTest.NoiseTest.MaxVariation, _productionTest.PixelTestStep.PixelTest.NoiseTest.MaxVariationLocX, _productionTest.PixelTestStep.PixelTest.NoiseTest.MaxVariationLocY));
                    }
                    resultString.AppendLine();
                }

                if (_productionTest.SensitivityTestStep.Enabled == true)
                {
                    resultString.AppendLine();
                    resultString.AppendLine("Sensitivity test:");

                    // The caption shows the low and high thresholds; the averaged sensitivity
                    // matrix follows as pixel Values.
                    resultString.AppendLine(String.Format("Sensitivity matrix [{0} {1}] Low threshold = {2}; High Threshold = {3}", numTx, numRx, SensitivityTest.Criteria.LowThreshold, SensitivityTest.Criteria.HighThreshold));

                    GenerateMatrixLog(SensitivityTest.AvgMatrix, resultString, false, true);
                    resultString.AppendLine();
                }

                // A "Dummy:" line and a blank line always end the detailed text, whatever steps
                // are enabled.
                resultString.AppendLine("Dummy:"); // empty column
                resultString.AppendLine();  // empty column
            }
            catch (Exception)
            {
                // On failure the text built so far is returned and still written by
                // SaveDetailedLog.
                Shared.Logger.AddError("Failed to create detailed production log: test incomplete");
            }

            return resultString.ToString();
        }

        /// <summary>
        /// create the golden drive log
        /// </summary>
        /// <returns></returns>
        public string CreateGoldenDriveLog()
        {
            // Returns the drive averages of a passed OpenShorts test, optionally preceded by a
            // button line. Any other state yields an empty string, which SaveGoldenPanelLog treats
            // as nothing to write.
            StringBuilder resultString = new StringBuilder();

            try
            {
                if (OpenShortsTest.State == TestState.Passed)
                {
                    if (OpenShortsTest.DriveAvgButtonList.Count != 0) // SD-TT protocol
                    {
                        StringBuilder avgButtonsString = new StringBuilder("Button = [ ");
                        for (int i = 0; i < OpenShortsTest.DriveAvgButtonList.Count; i++)
                        {
                            avgButtonsString.AppendFormat("{0} ", OpenShortsTest.DriveAvgButtonList[i].Value);
                        }
                        avgButtonsString.AppendFormat("]");
                        resultString.AppendLine(string.Format("{0}", avgButtonsString));
                    }

                    // (false, false) logs Values without rotation, so golden files keep the
                    // device's own orientation.
                    GenerateMatrixLog(OpenShortsTest.DriveAvgMatrix, resultString, false, false);
                }
            }
            catch (Exception)
            {
                Shared.Logger.AddError("Failed to create golden drive log: test incomplete");
            }

            return resultString.ToString();
        }

        /// <summary>
        /// create the golden sense log
        /// </summary>
        /// <returns></returns>
        public string CreateGoldenSenseLog()
        {
            // Sense counterpart of CreateGoldenDriveLog: empty unless OpenShorts passed, otherwise
            // an optional button line and the unrotated sense averages.
            StringBuilder resultString = new StringBuilder();

            try
            {
                if (OpenShortsTest.State == TestState.Passed)
                {
                    if (OpenShortsTest.SenseAvgButtonList.Count != 0) // SD-TT protocol
                    {
                        StringBuilder avgButtonsString = new StringBuilder("Button = [ ");
                        for (int i = 0; i < OpenShortsTest.SenseAvgButtonList.Count; i++)
                        {
                            avgButtonsString.AppendFormat("{0} ", OpenShortsTest.SenseAvgButtonList[i].Value);
                        }
                        avgButtonsString.AppendFormat("]");
                        resultString.AppendLine(string.Format("{0}", avgButtonsString));
                    }

                    GenerateMatrixLog(OpenShortsTest.SenseAvgMatrix, resultString, false, false);
                }
            }
            catch (Exception)
            {
                Shared.Logger.AddError("Failed to create production log: test incomplete");
            }

            return resultString.ToString();
        }

        /// <summary>
        /// create the golden pixel log
        /// </summary>
        /// <returns></returns>
        public string CreateGoldenPixelLog()
        {
            // Golden pixel data is the difference matrix of a passed pixel test; any other state
            // yields an empty string.
            StringBuilder resultString = new StringBuilder();

            try
            {
                if (PixelTest.State == TestState.Passed)
                {
                    // Unlike the drive and sense versions, the button line here also requires the
                    // device's IsNORVAVANProtocol flag.
                    if ((PixelTest.AvgButtonList.Count != 0) && PixelTest.TouchDevice.IsNORVAVANProtocol == true)   // SD-TT protocol
                    {
                        StringBuilder avgButtonsString = new StringBuilder("Button = [ ");
                        for (int i = 0; i < PixelTest.AvgButtonList.Count; i++)
                        {
                            avgButtonsString.AppendFormat("{0} ", PixelTest.AvgButtonList[i].Value);
                        }
                        avgButtonsString.AppendFormat("]");
                        resultString.AppendLine(string.Format("{0}", avgButtonsString));
                    }

                    // Difference Values are written unrotated, the same orientation as the other
                    // golden files.
                    GenerateMatrixLog(PixelTest.DiffMatrix, resultString, false, false);
                }
            }
            catch (Exception)
            {
                Shared.Logger.AddError("Failed to create golden pixel log: test incomplete");
            }

            return resultString.ToString();
        }

        #region -------------------  log files  ---------------------------
        /// <summary>
        /// save the production test log as .csv file
        /// </summary>
        public void SaveProductionLog()
        {
            // Order matters: header and row first, then the detailed and record files, then the
            // configuration copy. Any exception stops the remaining steps and is logged.
            try
            {
                if (!Directory.Exists(ProductionLogFolder))                       // check if subfolder exist, if not then create it
                {
                    Directory.CreateDirectory(ProductionLogFolder);
                }

                // prepare the file Name using AlravikFileName, ex "Machine[1]-09-04-2010-Production(xxxxxx.alravik).csv", it is stored in production subfolder.
                string fileName;

                // Same condition as the constructor's folder name, so FPC runs use "-FPC" in both
                // names.
                if (_productionTest.OpenShortsStep.Enabled == true && OpenShortsTest.Criteria.FPCMode == true)
                {
                    // The file is named by machine, save day and configuration, with the date
                    // taken from the clock at save time. All chips of one day therefore append to
                    // one file, and a session spanning midnight starts a new file, with its own
                    // header, in the same folder.
                    fileName = String.Format("Machine[{0}]-{1}-Production-FPC({2}).csv", _productionTest.MachineID, DateTime.Now.ToString("MM-dd-yyyy"), AlravikFileName);
                }
                else
                {
                    fileName = String.Format("Machine[{0}]-{1}-Production({2}).csv", _productionTest.MachineID, DateTime.Now.ToString("MM-dd-yyyy"), AlravikFileName);
                }

                string filePath = Path.Combine(ProductionLogFolder, fileName);

                TextWriter outputStream;

                // Header and row are both built before any write, from the same test state, so
                // their columns line up.
                string logColumnName = CreateColumnName();            // generate column name for the log file
                string logLine = CreateSummaryLog();                  // genereate the data line string

                // write the column name and data line into the log file as 2 lines
                if (File.Exists(filePath) == false)                   // if the file didn't exist yet, create a new log file
                {
                    // The header is written only when the file is new. A first chip produces two
                    // lines and each later chip adds one.
                    outputStream = new StreamWriter(filePath, /*append = */true);
                    outputStream.WriteLine(logColumnName);            // write a column name first
                    outputStream.Close();
                }

                // Written with its own append writer; Close flushes and releases the file before
                // the detailed log is written.
                outputStream = new StreamWriter(filePath, /*append = */true);
                outputStream.WriteLine(logLine);                      // write it into the log file
                outputStream.Close();

                // SaveDetailedLog catches its own errors, so a failure there does not stop the
                // configuration copy.
                SaveDetailedLog(logColumnName, logLine);

                // Runs after every chip but copies only once per folder, because
                // CopyAlravikToLogFolder returns early when the file is already there.
                CopyAlravikToLogFolder();
            }
            catch (Exception)
            {
                Shared.Logger.AddError("Failed to create production log: test incomplete");
            }
        }

        /// <summary>
        /// save the golden panel log as .csv file
        /// </summary>
        public void SaveGoldenPanelLog()
        {
            // Writes up to three golden files (sense, drive, pixel) for the current chip, each
            // only for a passed test.
            try
            {
                if (!Directory.Exists(ProductionLogFolder))        // check if subfolder exist, if not then create it
                {
                    Directory.CreateDirectory(ProductionLogFolder);
                }

                // The configuration is copied before any golden file, so it is in the folder even
                // if a later write fails.
                CopyAlravikToLogFolder();

                string resultString;

                // Sense and drive files depend on OpenShorts passing; the pixel file below depends
                // only on the pixel test.
                if (OpenShortsTest.State == TestState.Passed)
                {
                    // Named by machine, serial and chip count, so rerunning the same count
                    // overwrites rather than appends, thanks to the delete below.
                    string logFileName = String.Format("Machine[{0}]-[{1}]-Sense-{2}.csv", _productionTest.MachineID, _productionTest.Serial, _productionTest.TotalChipsProduced);
                    string logFilePath = Path.Combine(ProductionLogFolder, logFileName);

                    if (File.Exists(logFilePath))  // if there is an old log exist, delete it first
                    {
                        File.Delete(logFilePath);
                    }

                    resultString = CreateGoldenSenseLog();

                    // An empty result means the builder found the test not passed, so no file is
                    // created.
                    if (!string.IsNullOrEmpty(resultString))
                    {
                        StreamWriter outputStream = new StreamWriter(logFilePath, /*append = */true);
                        outputStream.WriteLine(resultString.ToString());
                        outputStream.Close();
                    }

                    // QTC800H chips get no drive file, matching the missing drive block in the
                    // detailed log.
                    if (_productionTest.TouchDevice.ChipID != Shared.ChipID.QTC800H)
                    {
                        logFileName = String.Format("Machine[{0}]-[{1}]-Drive-{2}.csv", _productionTest.MachineID, _productionTest.Serial, _productionTest.TotalChipsProduced);
                        logFilePath = Path.Combine(ProductionLogFolder, logFileName);

                        if (File.Exists(logFilePath))  // if there is an old log exist, delete it first
                        {
                            File.Delete(logFilePath);
                        }

                        resultString = CreateGoldenDriveLog();

                        if (!string.IsNullOrEmpty(resultString))
                        {
                            StreamWriter outputStream = new StreamWriter(logFilePath, /*append = */true);
                            outputStream.WriteLine(resultString.ToString());
                            outputStream.Close();
                        }
                    }
                }

                // Checked independently of OpenShorts, so a pixel file can be written even when
                // the sense and drive files are not.
                if (PixelTest.State == TestState.Passed)
                {
                    string logFileName = String.Format("Machine[{0}]-[{1}]-Pixel-{2}.csv", _productionTest.MachineID, _productionTest.Serial, _productionTest.TotalChipsProduced);
                    string logFilePath = Path.Combine(ProductionLogFolder, logFileName);

                    if (File.Exists(logFilePath))  // if there is an old log exist, delete it first
                    {
                        File.Delete(logFilePath);
                    }

                    resultString = CreateGoldenPixelLog();

                    if (!string.IsNullOrEmpty(resultString))
                    {
                        StreamWriter outputStream = new StreamWriter(logFilePath, /*append = */true);
                        outputStream.WriteLine(resultString.ToString());
                        outputStream.Close();
                    }
                }
            }
            catch (Exception)
            {
                Shared.Logger.AddError("Failed to create golden production log: test incomplete");
            }
        }

        /// <summary>
        /// Copies the active configuration into the session folder under its bare file name. A
        /// package-style name is saved through the project; any other is copied as a file from the
        /// project or ITBB configuration path.
        /// </summary>
        private void CopyAlravikToLogFolder()
        {
            // The target name comes from AlravikFileName, so it matches the file selected by the
            // same project-or-ITBB rule.
            string destFileName = Path.Combine(ProductionLogFolder, AlravikFileName);

            // This early return makes the copy happen once per folder and keeps File.Copy below
            // from failing on an existing target.
            if (File.Exists(destFileName) == true)
            {
                return; // file is already in the log folder
            }

            // The package branch dereferences AlravikProject without a null check. It relies on an ALRAVIK
            // file name coming only from AlravikProject.FileName, as the AlravikFileName getter does.
            if (Shared.Support.IsALRAVIKFile(AlravikFileName))  // ALRAVIK file is saved as a package
            {
                // save ALRAVIK file
                var destPackage = _productionTest.TouchDevice.AlravikProject.CopyCurrentTo(destFileName);
                // The package returned for the target path is saved, flushed and closed here, so
                // it is finished when the method returns.
                _productionTest.TouchDevice.AlravikProject.SavePackage(destPackage);
                destPackage.Flush();
                destPackage.Close();
            }
            else
            {
                // The source mirrors AlravikFileName: the project file when a project is loaded,
                // otherwise the ITBB configuration file.
                if (_productionTest.TouchDevice.AlravikProject != null)
                {
                    File.Copy(_productionTest.TouchDevice.AlravikProject.FileName, destFileName);
                }
                else
                {
                    File.Copy(_productionTest.TouchDevice.ITBBCfgFile, destFileName);
                }
            }
        }

        /// <summary>
        /// Writes an optional record file and the detailed log for one chip, then hands the
        /// detailed text to the server handler. Errors are caught here with the exception text
        /// included.
        /// </summary>
        private void SaveDetailedLog(string columnNameString, string logLineString)
        {
            try
            {
                if (!Directory.Exists(ProductionLogFolder))                       // check if subfolder exist, if not then create it
                {
                    Directory.CreateDirectory(ProductionLogFolder);
                }

                StreamWriter outputStream;

                // RecordType selects a "-Comm" or "-Data" record file; at most one of the two
                // blocks runs, and neither runs for other record types.
                if (Logger.RecordType == Record_Type.ProductionCommunication)
                {
                    // "0000" pads the chip count to four digits, so 7 becomes "0007", while 12345
                    // stays "12345".
                    string recordDataFileName = String.Format("Machine[{0}]-[{1}](FabName {2})-{3:0000}-Comm.csv", _productionTest.MachineID, _productionTest.Serial, _productionTest.Criteria.Globals.FabName, _productionTest.TotalChipsProduced);

                    string recordDataFilePath = Path.Combine(ProductionLogFolder, recordDataFileName);

                    // The old file is deleted so the append writer below starts from an empty
                    // file.
                    if (File.Exists(recordDataFilePath))  // if there is an old log exist, delete it first
                    {
                        File.Delete(recordDataFilePath);
                    }

                    using (outputStream = new StreamWriter(recordDataFilePath, append: true))
                    {
                        // Every line collected in Logger.RecordStringList is written in list
                        // order.
                        foreach (string recordLine in Logger.RecordStringList)
                        {
                            outputStream.WriteLine(recordLine);
                        }
                    }
                }

                if (Logger.RecordType == Record_Type.Production)
                {
                    string recordDataFileName = String.Format("Machine[{0}]-[{1}](FabName {2})-{3:0000}-Data.csv", _productionTest.MachineID, _productionTest.Serial, _productionTest.Criteria.Globals.FabName, _productionTest.TotalChipsProduced);
                    string recordDataFilePath = Path.Combine(ProductionLogFolder, recordDataFileName);

                    if (File.Exists(recordDataFilePath))  // if there is an old log exist, delete it first
                    {
                        File.Delete(recordDataFilePath);
                    }

                    using (outputStream = new StreamWriter(recordDataFilePath, append: true))
                    {
                        foreach (string recordLine in Logger.RecordStringList)
                        {
                            outputStream.WriteLine(recordLine);
                        }
                    }
                }

                string logDetailedFileName = string.Empty;

                // When enabled, the file name starts with the overall result summary; otherwise it
                // starts with the machine tag.
                if (_productionTest.Criteria.Globals.LogFileNameHasTestResult == true)
                {
                    logDetailedFileName = String.Format("{0}-Machine[{1}]-[{2}](FabName {3})-{4:0000}.csv", _productionTest.ResumeStep.TestResultSummary, _productionTest.MachineID, _productionTest.Serial, _productionTest.Criteria.Globals.FabName, _productionTest.TotalChipsProduced);
                }
                else
                {
                    logDetailedFileName = String.Format("Machine[{0}]-[{1}](FabName {2})-{3:0000}.csv", _productionTest.MachineID, _productionTest.Serial, _productionTest.Criteria.Globals.FabName, _productionTest.TotalChipsProduced);
                }

                string logDetailedFilePath = Path.Combine(ProductionLogFolder, logDetailedFileName);

                string resultString = string.Empty;

                // Deleting first means the append writer holds only this run's text for this chip
                // count.
                if (File.Exists(logDetailedFilePath))  // if there is an old log exist, delete it first
                {
                    File.Delete(logDetailedFilePath);
                }

                using (outputStream = new StreamWriter(logDetailedFilePath, /*append = */true))
                {
                    // The text is built inside the using block, after the file is opened, and kept
                    // in resultString for the handler call below.
                    resultString = CreateDetailedLog(columnNameString, logLineString);
                    outputStream.WriteLine(resultString);
                }

                // call External server to process the log file
                if (_productionTest.ServerLogHandler != null)
                {
                    // The handler runs after the file is closed and gets the file name without its
                    // folder plus the full detailed text. Any exception it throws is caught and
                    // logged below.
                    _productionTest.ServerLogHandler(this, new TouchController.ProductionLogArg { FileName = logDetailedFileName, Log = resultString });
                }
            }
            catch (Exception ex)
            {
                // Unlike the other catches, this one passes the exception to the log.
                Shared.Logger.AddError("Failed to log production result: {0}", ex);
            }
        }
        #endregion ------------------  log files  ---------------------------

        #region -------------------------- matrixLog ------------------------
        /// <summary>
        /// Writes matrix m as CSV text: a header row of sorted column numbers, one line per row
        /// starting with its row number and ending with a sequence label, and a footer of sequence
        /// labels. The text is built in a local buffer and appended to resultString only when
        /// complete, so a failure leaves just "No matrix data".
        /// </summary>
        private void GenerateMatrixLog(List<List<double>> m, StringBuilder resultString, bool enableRotate = true)
        {
            StringBuilder targetMatrixLog = new StringBuilder();
            StringBuilder newLine = new StringBuilder();
            List<String> rXSeq = new List<string>();
            List<String> tXSeq = new List<string>();

            List<List<double>> targetMatrix;

            List<int> tXSeqRotate = new List<int>();
            List<int> rXSeqRotate = new List<int>();

            try
            {
                // Rotation needs both the caller's flag and a rotated device frame; otherwise the
                // data is logged as given.
                if (enableRotate == true && _productionTest.TouchDevice.IsRotateFrame == true)
                {
                    // Rotate the matrix data for logging
                    targetMatrix = new List<List<double>>();
                    // Transpose: row i of the result is column i of m, so the 2x3 input
                    // [[1,2,3],[4,5,6]] becomes [[1,4],[2,5],[3,6]]. The width is taken from m[0],
                    // so a null or empty m throws into the catch.
                    for (int i = 0; i < m[0].Count; i++)
                    {
                        List<double> subTargetMatrix = new List<double>();

                        for (int j = 0; j < m.Count; j++)
                        {
                            subTargetMatrix.Add(m[j][i]);
                        }
                        targetMatrix.Add(subTargetMatrix);
                    }

                    // Sequence of TX and RX from OblaRixTP structure
                    for (int i = 0; i < _productionTest.TouchDevice.RxSeq.Count; i++)
                    {
                        // In the rotated frame the RX labels end each row and the TX labels go in
                        // the footer. The normal branch swaps the two lists.
                        rXSeq.Add(String.Format("RX{0}", _productionTest.TouchDevice.RxSeq[i]));
                    }
                    for (int i = 0; i < _productionTest.TouchDevice.TxSeq.Count; i++)
                    {
                        tXSeq.Add(String.Format("TX{0}", _productionTest.TouchDevice.TxSeq[i]));
                    }

                    // Actual sequence of TX and RX from configuration file
                    for (int i = 0; i < _productionTest.TouchDevice.Configuration.TouchConfig.TxArray.Count; i++)
                    {
                        // Entries numbered 255 are left out of the labels. The rest are sorted
                        // ascending, so labels run in increasing order whatever their order in the
                        // configuration.
                        if (_productionTest.TouchDevice.Configuration.TouchConfig.TxArray[i].Number != 255)
                            rXSeqRotate.Add((int)_productionTest.TouchDevice.Configuration.TouchConfig.TxArray[i].Number);
                    }
                    rXSeqRotate.Sort(); // Rx in rotate frame
                    for (int i = 0; i < _productionTest.TouchDevice.Configuration.TouchConfig.RxArray.Count; i++)
                    {
                        if (_productionTest.TouchDevice.Configuration.TouchConfig.RxArray[i].Number != 255)
                            tXSeqRotate.Add((int)_productionTest.TouchDevice.Configuration.TouchConfig.RxArray[i].Number);
                    }
                    tXSeqRotate.Sort(); // Tx in rotate frame
                }
                else
                {
                    // Without rotation the caller's matrix is used directly, with no copy.
                    targetMatrix = m;

                    // Sequence of TX and RX from OblaRixTP structure
                    for (int i = 0; i < _productionTest.TouchDevice.RxSeq.Count; i++)
                    {
                        tXSeq.Add(String.Format("RX{0}", _productionTest.TouchDevice.RxSeq[i]));
                    }
                    for (int i = 0; i < _productionTest.TouchDevice.TxSeq.Count; i++)
                    {
                        rXSeq.Add(String.Format("TX{0}", _productionTest.TouchDevice.TxSeq[i]));
                    }

                    // Actual sequence of TX and RX from configuration file
                    for (int i = 0; i < _productionTest.TouchDevice.Configuration.TouchConfig.TxArray.Count; i++)
                    {
                        // In the normal frame the sorted Tx numbers label rows and the sorted Rx
                        // numbers label columns; the rotated branch swaps them.
                        if (_productionTest.TouchDevice.Configuration.TouchConfig.TxArray[i].Number != 255)
                            tXSeqRotate.Add((int)_productionTest.TouchDevice.Configuration.TouchConfig.TxArray[i].Number);
                    }
                    tXSeqRotate.Sort(); // Tx in normal frame
                    for (int i = 0; i < _productionTest.TouchDevice.Configuration.TouchConfig.RxArray.Count; i++)
                    {
                        if (_productionTest.TouchDevice.Configuration.TouchConfig.RxArray[i].Number != 255)
                            rXSeqRotate.Add((int)_productionTest.TouchDevice.Configuration.TouchConfig.RxArray[i].Number);
                    }
                    rXSeqRotate.Sort(); // Rx in normal frame
                }

                for (int row = 0; row < targetMatrix.Count; row++)
                {
                    // The header row is written once, before the first data row. It starts with a
                    // comma so the numbers sit above the data columns, not the row-label column.
                    if (row == 0)
                    {
                        // Insert spaces for the first element of tXSeq column, so it can line up with other tXSeq at each rows
                        newLine.AppendFormat(",");

                        // Insert index label for each column, showing the indexes of the active Rx lines on the top row of buffer
                        for (int column = 0; column < targetMatrix[0].Count; column++)
                        {
                            // Each column needs a label, so a label list shorter than the matrix
                            // width throws and the whole matrix becomes "No matrix data".
                            newLine.AppendFormat("{0:0.###},", rXSeqRotate[column]);
                        }

                        targetMatrixLog.AppendLine(newLine.ToString());
                        newLine.Clear();
                    }

                    // Add the buffer data to matrix log
                    for (int column = 0; column < targetMatrix[0].Count; column++)
                    {
                        // The row number is written once, before the first value of each row.
                        if (column == 0)
                        {
                            // Insert index label for each row, showing the indexes of the active Tx lines at the start of the row
                            newLine.AppendFormat("{0:0.###},", tXSeqRotate[row]);
                        }

                        // Whole numbers print without decimals and fractional ones with exactly
                        // three: 42.0 gives "42" and 1.5 gives "1.500".
                        if (targetMatrix[row][column] % 1 == 0)
                        {
                            newLine.AppendFormat("{0:0.###},", targetMatrix[row][column]);
                        }
                        else
                        {
                            newLine.AppendFormat("{0:F3},", targetMatrix[row][column]);
                        }
                    }

                    // Add the sequence label at the end of the row
                    if (rXSeq != null)
                    {
                        // The row's sequence label closes the line and needs an entry for every
                        // row.
                        newLine.AppendFormat("{0:0.###}", rXSeq[row]);
                    }

                    targetMatrixLog.AppendLine(newLine.ToString());
                    newLine.Clear();
                }

                // The footer also starts with a comma, to skip the row-label column, and then puts
                // one sequence label under each data column.
                newLine.AppendFormat(",");
                for (int column = 0; column < targetMatrix[0].Count; column++)
                {
                    // Add the sequence label below each column
                    if (tXSeq != null)
                    {
                        newLine.AppendFormat("{0:0.###},", tXSeq[column]);
                    }
                }
                targetMatrixLog.AppendLine(newLine.ToString());

                // Reached only when every row and label was built, so resultString gets either the
                // whole matrix or nothing from it.
                resultString.Append(targetMatrixLog);
            }
            catch
            {
                // Any failure above (null or empty matrix, ragged rows, short label lists) yields
                // this single line in place of the matrix.
                resultString.Append("No matrix data\n");
            }
        }

        /// <summary>
        /// Converts a pixel matrix to doubles, taking each pixel's Peak2Peak when bLogPeak2Peak is
        /// true and its Value otherwise, then renders it with the double overload. The width comes
        /// from the first row, so shorter rows throw.
        /// </summary>
        private void GenerateMatrixLog(List<List<TestPixel>> matrix, StringBuilder resultString, bool bLogPeak2Peak = false, bool enableRotate = true)
        {
            try
            {
                List<List<double>> targetMatrix = new List<List<double>>();

                for (int i = 0; i < matrix.Count; i++)
                {
                    List<double> subTargetMatrix = new List<double>();
                    for (int j = 0; j < matrix[0].Count; j++)
                    {
                        if (bLogPeak2Peak)
                            subTargetMatrix.Add((double)matrix[i][j].Peak2Peak);
                        else
                            subTargetMatrix.Add((double)matrix[i][j].Value);
                    }
                    targetMatrix.Add(subTargetMatrix);
                }

                // The double overload has its own catch, so this method's catch only sees failures
                // during the conversion, such as a null matrix.
                GenerateMatrixLog(targetMatrix, resultString, enableRotate);
            }
            catch
            {
                // Same placeholder as the double overload, so a caption is always followed by
                // either data or this line.
                resultString.Append("No matrix data\n");
            }
        }
        #endregion------------------------ matrixLog ------------------------
        #endregion------------------------ methods ------------------------
    }
}
