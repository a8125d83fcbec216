/*
 * Measures per-pixel noise on a touch controller by tracking each pixel's minimum and maximum raw
 * reading and reporting the largest and mean peak-to-peak spread against a threshold. Check starts
 * RunNoiseTest on a background thread and waits on the stop, complete, chip-reset and
 * USB-disconnect events or a timeout, then turns whichever fired into a result. The worker either
 * gets a ready-made matrix from a bridge device or collects sample frames through DataCollector
 * after InitChipState. One of the CalculateNoiseTestResult overloads then fills NoiseMatrix, and
 * CalculateResults sets the state, text and bin code. RunContinuous instead updates the same
 * matrix and figures on every FrameProcessed event until StopTest signals the stop event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TouchController;
using Shared;

namespace Test
{
    public class NoiseTest : TestBase
    {
        #region Members

        /// <summary>
        /// Noise test result.
        /// </summary>
        private List<List<TestPixel>> _noiseMatrix;

        /// <summary>
        /// The maximum variation.
        /// </summary>
        private long _maxVariation;

        /// <summary>
        /// The average variation.
        /// </summary>
        private long _avgVariation;

        /// <summary>
        /// X location of the maximum variation.
        /// </summary>
        private int _maxVariationLocX;

        /// <summary>
        /// Y location of the maximum variation.
        /// </summary>
        private int _maxVariationLocY;       

        /// <summary>
        /// Thread used to transfer data from device.
        /// </summary>
        private Thread _worker;

        /// <summary>
        /// Event that is signaled when test is complete.
        /// </summary>
        AutoResetEvent _completeEvent;

        /// <summary>
        /// Event that is signaled when test is stopped.
        /// </summary>
        AutoResetEvent _stopEvent;

        /// <summary>
        /// These are the various events that can end the test early.
        /// </summary>
        WaitHandle[] _waitHandles;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor of NoiseTest.
        /// </summary>
        public NoiseTest(Device device)
        {
            // Both events start unsignaled, so a wait on them returns only after the worker or
            // StopTest sets one. They must exist before Reset below, which calls Reset on them.
            this._completeEvent = new AutoResetEvent(false);
            this._stopEvent = new AutoResetEvent(false);

            // The device is assigned before Reset because Reset also clears the device's
            // SystemReadyEvent and UsbUnexpectedDisconnectedEvent.
            this.TouchDevice = device;         
            
            this.Reset();
        }
        #endregion

        /// <summary>
        /// Gets the test criteria.
        /// </summary>
        public NoiseTestConfig Criteria
        {
            get 
            {
                // Check, CalculateResults and the frame handler all read members of Criteria, so
                // ProductionConfig must be set before any of them runs.
                if (ProductionConfig != null)
                {
                    return ProductionConfig.NoiseTestConfig;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the noise detailed test result.
        /// </summary>
        public List<List<TestPixel>> NoiseMatrix 
        {
            get
            {
                return this._noiseMatrix;
            }
            set
            {
                // A notification is raised only when the reference changes; editing pixels inside
                // the current matrix raises none.
                if (this._noiseMatrix != value)
                {
                    this._noiseMatrix = value;
                    this.OnPropertyChanged("NoiseMatrix");
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum variation.
        /// </summary>
        public long MaxVariation 
        {
            get 
            {
                return this._maxVariation;
            }
            set
            {
                if (this._maxVariation != value)
                {
                    this._maxVariation = value;
                    this.OnPropertyChanged("MaxVariation");
                }
            }
        }

        /// <summary>
        /// Gets or sets max varition X location.
        /// </summary>
        public int MaxVariationLocX
        {
            get
            {
                return this._maxVariationLocX;
            }
            set
            {
                if (this._maxVariationLocX != value)
                {
                    this._maxVariationLocX = value;
                    this.OnPropertyChanged("MaxVariationLocX");
                    // MaxVariationLocation is built from both coordinates, so a change to either
                    // one also notifies that property.
                    this.OnPropertyChanged("MaxVariationLocation");
                }
            }
        }

        /// <summary>
        /// Gets or sets max variation Y location.
        /// </summary>
        public int MaxVariationLocY
        {
            get
            {
                return this._maxVariationLocY;
            }
            set
            {
                if (this._maxVariationLocY != value)
                {
                    this._maxVariationLocY = value;
                    this.OnPropertyChanged("MaxVariationLocY");
                    this.OnPropertyChanged("MaxVariationLocation");
                }
            }
        }

        /// <summary>
        /// Gets max variation location.
        /// </summary>
        public string MaxVariationLocation
        {
            get
            {
                // For example, X 3 and Y 7 give "[3, 7]".
                return string.Format("[{0}, {1}]", this.MaxVariationLocX, this.MaxVariationLocY);
            }
        }

        /// <summary>
        /// Gets or sets the average variation.
        /// </summary>
        public long AvgVariation 
        {
            get 
            {
                return this._avgVariation;
            }
            set
            {
                if (this._avgVariation != value)
                {
                    this._avgVariation = value;
                    this.OnPropertyChanged("AvgVariation");
                }
            }
        }

        #region Methods
        /// <summary>
        /// Reset the test.
        /// </summary>
        public override void Reset()
        {
            // Reset base class components.
            base.Reset();

            // Clearing the test events and the device events stops a signal left over from an
            // earlier run from ending the next wait at once.
            this._completeEvent.Reset();
            this._stopEvent.Reset();
            this.TouchDevice.SystemReadyEvent.Reset();
            this.TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();

            // Reset test fields.
            this.State = TestState.NotPerformed;
            this.TestResult = "Test not performed";
            // Clearing the bin code keeps a noise-fail code from an earlier run from being carried
            // into this one.
            this.BinCode.Clear();

            this.MaxVariation = 0;
            this.AvgVariation = 0;
            this.MaxVariationLocX = 0;
            this.MaxVariationLocY = 0;
            this.NoiseMatrix = null;
            // This flag makes InitChipState reset the chip on the TouchImager-or-later protocol
            // path.
            this.NeedResetChipForTest = true;     
        }

        /// <summary>
        /// Check noise test result.
        /// </summary>
        public override void Check()
        {
            // Returning here means no worker thread is started and no wait takes place.
            if (!this.TouchDevice.IsDeviceReady)
            {
                State = TestState.Failed;
                this.TestResult = "Failed. Device is not connected.";
                return;
            }

            // The array is built once and reused, and its order fixes the indexes tested below: 0
            // stop, 1 complete, 2 system ready, 3 USB disconnected.
            if (_waitHandles == null)
            {
                _waitHandles = new WaitHandle[4];
                _waitHandles[0] = _stopEvent;
                _waitHandles[1] = _completeEvent;
                _waitHandles[2] = this.TouchDevice.SystemReadyEvent;
                _waitHandles[3] = this.TouchDevice.UsbUnexpectedDisconnectedEvent;
            }

            // The device events are cleared again just before the worker starts, so only events
            // raised during this run can end the wait.
            this.TouchDevice.SystemReadyEvent.Reset();
            this.TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();

            this._worker = new Thread(this.RunNoiseTest);
            // As a background thread, the worker does not keep the process alive.
            this._worker.IsBackground = true;
            this._worker.Start();
            
            // WaitAny returns the lowest index among the signaled handles, or WaitTimeout after
            // TimeoutPeriod milliseconds. For example, if stop and complete are both signaled, it
            // returns 0 and the test reports Aborted.
            int index = WaitHandle.WaitAny(_waitHandles, this.Criteria.TimeoutPeriod);
            // If the wait ended for any reason other than completion, the worker may still be
            // running. Abort raises ThreadAbortException inside it, and Join then waits up to 500
            // ms for it to finish.
            if (_worker.IsAlive)
            {
                _worker.Abort();
                _worker.Join(500);
            }

            // Index 1 (complete) has no branch, so State and TestResult keep the values the worker
            // set in CalculateResults or in its exception handler.
            if (index == WaitHandle.WaitTimeout)
            {
                this.State = TestState.Failed;
                this.TestResult = string.Format("Failed. Failed on timeout ({0}ms).", this.Criteria.TimeoutPeriod);
            }
            else if (index == 0)
            {
                this.State = TestState.Aborted;
                this.TestResult = "Aborted. Test was force stopped.";
            }
            else if (index == 3)
            {
                this.State = TestState.Failed;
                this.TestResult = "Failed. USB lost connection.";
            }
            else if (index == 2)
            {
                this.State = TestState.Failed;
                this.TestResult = "Failed. Chip reset unexpectedly.";
            }
        }

        /// <summary>
        /// Initialize chip state.
        /// </summary>
        private void InitChipState(DataCollector collector)
        {
            // Newer protocols reset the chip only on request and set a test scan frequency. Older
            // ones always reset and turn off frequency hopping, force active mode and fix the
            // frame rate.
            if (this.TouchDevice.ProtocolVersion >= ProtocolVersion.TouchImager)
            {
                if (NeedResetChipForTest)
                {
                    if (!this.TouchDevice.ResetDevice())
                    {
                        throw new Exception("failed to reset device");
                    }
                }              

                // Only these chip IDs get the configured test frequency; every other chip keeps
                // its current scan frequency.
                if (TouchDevice.ChipID == ChipID.QTC800T)
                {
                    TouchConfigMax11945P12 config = TouchDevice.Configuration.TouchConfig as TouchConfigMax11945P12;
                    this.TouchDevice.SetScanFreq(config.ManTestFrequency);
                }
                else if (TouchDevice.ChipID == ChipID.QTC800S || TouchDevice.ChipID == ChipID.QTC801S)
                {
                    TouchConfigTC800P13 config = TouchDevice.Configuration.TouchConfig as TouchConfigTC800P13;
                    this.TouchDevice.SetScanFreq(config.ManTestFrequency);
                }

                // Baseline mode goes off and data mode goes to Raw so the collected frames carry
                // the raw readings that the spread is computed from.
                this.TouchDevice.SetBaselineMode(BaselineMode.Off);
                this.TouchDevice.DataMode = DataMode.Raw;
            }
            else
            {
                if (!this.TouchDevice.ResetDevice())
                {
                    throw new Exception("failed to reset device");
                }

                // Every chip except Max11947 has frequency hopping turned off, which keeps
                // scanning on one frequency while sampling.
                if (TouchDevice.ChipID != ChipID.Max11947)
                {
                    this.TouchDevice.EnableFrequencyHopping(false);
                }
                
                this.TouchDevice.SetBaselineMode(BaselineMode.Off);
                // Forcing active mode and a fixed frame rate of 25 keeps frames arriving at a
                // steady rate for collection.
                this.TouchDevice.EnterForceActiveMode();
                this.TouchDevice.SetFrameRate(25);
                this.TouchDevice.DataMode = DataMode.Raw;
            }
        } 

        /// <summary>
        /// Calculates noise test result from a list of matrix samples.
        /// </summary>
        /// <param name="sampleMatrix">Samples, data = (sample count, TX, RX).</param>
        /// <param name="ignoreMatrix">Matrix represents ignored pixels.</param>
        public void CalculateNoiseTestResult(List<List<List<Int32>>> sampleMatrix, List<List<TestPixel>> ignoreMatrix)
        {
            // Dimensions are taken from the first sample, so every sample must have the same size;
            // an empty sample list throws here.
            int txCount = sampleMatrix[0].Count;
            int rxCount = sampleMatrix[0][0].Count;

            // A new matrix is built on every call, so nothing carries over from an earlier result;
            // min/max tracking starts from TestPixel's initial Max and Min.
            this.NoiseMatrix = this.CreateNoiseMatrix(txCount, rxCount);
            
            for (int sampIndex = 0; sampIndex < sampleMatrix.Count; sampIndex++)
            {
                List<List<Int32>> sample = sampleMatrix[sampIndex];
                for (int txIndex = 0; txIndex < txCount; txIndex++)
                {
                    for (int rxIndex = 0; rxIndex < rxCount; rxIndex++)
                    {
                        // A pixel whose ignoreMatrix Value is non-zero is never updated and keeps
                        // its initial Peak2Peak, which still counts toward the totals in
                        // CalculateResults.
                        if (ignoreMatrix == null || (ignoreMatrix != null && ignoreMatrix[txIndex][rxIndex].Value == 0))
                        {
                            if (NoiseMatrix[txIndex][rxIndex].Max < sample[txIndex][rxIndex])
                            {
                                NoiseMatrix[txIndex][rxIndex].Max = sample[txIndex][rxIndex];
                                // Peak2Peak is recomputed whenever either bound moves, so it
                                // always equals Max minus Min; for example, Max 104 and Min 97
                                // give 7.
                                NoiseMatrix[txIndex][rxIndex].Peak2Peak = NoiseMatrix[txIndex][rxIndex].Max - NoiseMatrix[txIndex][rxIndex].Min;
                            }                            
                            if(NoiseMatrix[txIndex][rxIndex].Min > sample[txIndex][rxIndex])
                            {
                                NoiseMatrix[txIndex][rxIndex].Min = sample[txIndex][rxIndex];
                                NoiseMatrix[txIndex][rxIndex].Peak2Peak = NoiseMatrix[txIndex][rxIndex].Max - NoiseMatrix[txIndex][rxIndex].Min;
                            }
                        }                        
                    }
                }
            }

            CalculateResults(txCount, rxCount);
        }

        /// <summary>
        /// Calculates noise test result from a matrix sample value.
        /// </summary>
        /// <param name="sampleMatrix">The noise test sample.</param>
        /// <param name="ignoreMatrix">Matrix represents ignored pixels.</param>
        public void CalculateNoiseTestResult(List<List<TestPixel>> sampleMatrix, List<List<TestPixel>> ignoreMatrix)
        {
            // This overload takes one matrix whose Values are already spreads, as returned by the
            // bridge device, and copies each Value straight into Peak2Peak.
            int txCount = sampleMatrix.Count;
            int rxCount = sampleMatrix[0].Count;
            
            this.NoiseMatrix = this.CreateNoiseMatrix(txCount, rxCount);
            for (int txIndex = 0; txIndex < txCount; txIndex++)
            {
                for (int rxIndex = 0; rxIndex < rxCount; rxIndex++)
                {
                    if (ignoreMatrix == null || (ignoreMatrix != null && ignoreMatrix[txIndex][rxIndex].Value == 0))
                    {
                        NoiseMatrix[txIndex][rxIndex].Peak2Peak = sampleMatrix[txIndex][rxIndex].Value;
                        // Max and Min are zeroed because no per-sample bounds exist on this path.
                        NoiseMatrix[txIndex][rxIndex].Max = NoiseMatrix[txIndex][rxIndex].Min = 0;
                    }
                }
            }

            CalculateResults(txCount, rxCount);
        }

        /// <summary>
        /// Calculate noise test results.
        /// </summary>
        /// <param name="txCount">TX count.</param>
        /// <param name="rxCount">RX count.</param>
        private void CalculateResults(int txCount, int rxCount)
        {
            // maxVariation starts at Int64.MinValue, so the first pixel always becomes the
            // maximum; the indexes stay -1 only when the matrix is empty.
            double totalVariation = 0;
            long maxVariation = Int64.MinValue;
            int maxVariationTxIndex = -1;
            int maxVariationRxIndex = -1;
            int failCount = 0;

            for (int txIndex = 0; txIndex < txCount; txIndex++)
            {
                for (int rxIndex = 0; rxIndex < rxCount; rxIndex++)
                {                    
                    // Check all pixels to see if they are within production requirement.
                    if (NoiseMatrix[txIndex][rxIndex].Peak2Peak > Criteria.AbsoluteThreshold)
                    {
                        // Only a spread strictly above the threshold counts as a failure; a spread
                        // equal to the threshold passes.
                        failCount++;
                        NoiseMatrix[txIndex][rxIndex].Hightlight = 1;
                    }

                    // Get maximum variation.
                    if (maxVariation < NoiseMatrix[txIndex][rxIndex].Peak2Peak)
                    {
                        maxVariation = NoiseMatrix[txIndex][rxIndex].Peak2Peak;
                        maxVariationTxIndex = txIndex;
                        maxVariationRxIndex = rxIndex;
                    }

                    // Get all min/max pixel difference.                   
                    totalVariation += NoiseMatrix[txIndex][rxIndex].Peak2Peak;
                }
            }

            this.MaxVariation = maxVariation;
            // On a rotated frame the RX index maps to RowID and the TX index to ColID. For
            // example, a maximum at TX 2, RX 5 gives X = RowID[5] and Y = ColID[2].
            if (this.TouchDevice.IsRotateFrame)
            {
                this.MaxVariationLocX = RowID[maxVariationRxIndex];
                this.MaxVariationLocY = ColID[maxVariationTxIndex];
            }
            else
            {
                this.MaxVariationLocX = RowID[maxVariationTxIndex];
                this.MaxVariationLocY = ColID[maxVariationRxIndex];
            }
            // The average divides by every pixel, including ignored ones, and Math.Round rounds
            // halves to even. For example, a total of 252 over 24 pixels is 10.5, which rounds to
            // 10.
            this.AvgVariation = (long)Math.Round(totalVariation / (this.NoiseMatrix.Count * this.NoiseMatrix[0].Count));
            string str = String.Format("Maximum noise: {0} at [{1} {2}]. Allowed noise threshold is {3}.",
                                        this.MaxVariation,
                                        this.MaxVariationLocX, this.MaxVariationLocY,
                                        Criteria.AbsoluteThreshold);
            // Pass or fail is decided by the maximum alone, which gives the same outcome as
            // failCount being above zero; only a failure adds the noise-fail bin code.
            if (this.MaxVariation > Criteria.AbsoluteThreshold)
            {
                this.State = TestState.Failed;
                this.TestResult = String.Format("Failed. {0} pixels were out of tolerance range. {1}", failCount, str);
                this.BinCode.Add(ProductionConfig.BinCodeNoiseFail);
            }
            else
            {
                this.State = TestState.Passed;
                this.TestResult = String.Format("Passed. {0}", str);
            }

        }

        /// <summary>
        /// Running noise test.
        /// </summary>
        private void RunNoiseTest()
        {
            try
            {
                // This runs on the worker thread, so the property-change notifications from here
                // on are raised on that thread.
                this.State = TestState.InProgress;

                // On a bridge device the device runs the test itself from a command string
                // carrying the sample count and returns one finished matrix. Otherwise, raw frames
                // are collected locally.
                if (this.TouchDevice.IsTormeVanBridge)
                {
                    string cmd = string.Format("productionTest 0x80 {0}", Criteria.SampleCount);
                    List<List<TestPixel>> sampleMatrix = this.TouchDevice.ITBBProductionTest(cmd, this.Criteria.TimeoutPeriod, null);
                    this.CalculateNoiseTestResult(sampleMatrix, null);
                }
                else
                {
                    DataCollector collector = new DataCollector(this.TouchDevice, this.ProductionConfig.Globals.UseCalibIDReport, 
                        this.ProductionConfig.Globals.DiscardFirstNRawFrames); 
                    this.InitChipState(collector);
                    List<List<List<Int32>>> sampleMatrix = collector.GetSampleMatrix(Criteria.SampleCount, this.Criteria.TimeoutPeriod, 300, null);
                    this.CalculateNoiseTestResult(sampleMatrix, null);
                }       
            }
            catch (ThreadAbortException tae)
            {
                // This path is reached when Check aborts the worker, so State is left for Check to
                // set. The runtime raises the exception again after this catch, but the finally
                // block still runs.
                Logger.AddError("{0}", tae.Message);
            }
            catch (Exception e)
            {
                // Any other failure, such as a failed chip reset in InitChipState, marks the test
                // Failed with the message. The finally block then lets Check's wait return 1.
                Logger.AddError("Noise test failed: {0}.", e.Message);
                this.State = TestState.Failed;
                this.TestResult = string.Format("Failed. {0}.", e.Message);
            }
            finally
            {
                // Completion is signaled on every exit path, so Check's wait always wakes once the
                // worker ends.
                this._completeEvent.Set();
            }            
        }

        /// <summary>
        /// Run noise test for continuous.
        /// </summary>
        public void RunContinuous()
        {
            try
            {
                // Reset clears the stop event, so an earlier StopTest cannot end this run at once.
                // It also clears MaxVariation, which the frame handler only ever raises.
                this.Reset();

                DataCollector collector = new DataCollector(this.TouchDevice, this.ProductionConfig.Globals.UseCalibIDReport, 
                    ProductionConfig.Globals.DiscardFirstNRawFrames); 
                this.InitChipState(collector);

                // The handler is attached only after the chip is set up, and this call blocks its
                // caller until StopTest. Removing the handler with a new delegate works because
                // delegates compare equal by target and method.
                this.TouchDevice.FrameProcessed += new EventHandler<DataFrame>(TouchDevice_FrameProcessed);
                this._stopEvent.WaitOne();
                this.TouchDevice.FrameProcessed -= new EventHandler<DataFrame>(TouchDevice_FrameProcessed);
            } 
            catch (Exception e)
            {
                Logger.AddError("Run continuous failed: {0}", e.Message);
            }
            finally
            {
                // The device is reset and returned to Raw mode even when setup or the wait throws.
                this.TouchDevice.ResetDevice();
                this.TouchDevice.DataMode = DataMode.Raw;
            }

        }       
        
        /// <summary>
        /// Stop noise test if performing test continusly.
        /// </summary>
        public void StopTest()
        {
            // Setting the stop event ends RunContinuous's wait or ends Check's WaitAny with index
            // 0. If nothing is waiting, the event stays signaled until a wait consumes it or Reset
            // clears it.
            this._stopEvent.Set();
        }

        /// <summary>
        /// Calculate noise test result.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Shared.DataFrame"/> instance containing the event data.</param>
        private void TouchDevice_FrameProcessed(object sender, DataFrame e)
        {
            // Only raw frames update the figures; all other frame types are ignored.
            if (e.FrameType == DataFrame.Type.Raw)
            {
                int txCount = 0;
                int rxCount = 0;
                XMatrix.GetMatrixSize(e.RawData.Matrix, ref txCount, ref rxCount);

                // When the frame size changes, the matrix is rebuilt and all accumulated min/max
                // history is lost.
                if (!XMatrix.IsSameDimensions(NoiseMatrix, e.RawData.Matrix))
                {
                    NoiseMatrix = CreateNoiseMatrix(txCount, rxCount);
                }

                double totalVariation = 0;
                for (int txIndex = 0; txIndex < txCount; txIndex++)
                {
                    for (int rxIndex = 0; rxIndex < rxCount; rxIndex++)
                    {
                        // Unlike the batch overload, the bounds here build up over every frame
                        // since the matrix was last built.
                        if (NoiseMatrix[txIndex][rxIndex].Max < e.RawData.Matrix[txIndex][rxIndex].Value)
                        {
                            NoiseMatrix[txIndex][rxIndex].Max = e.RawData.Matrix[txIndex][rxIndex].Value;
                            NoiseMatrix[txIndex][rxIndex].Peak2Peak = NoiseMatrix[txIndex][rxIndex].Max - NoiseMatrix[txIndex][rxIndex].Min;
                        }

                        if (NoiseMatrix[txIndex][rxIndex].Min > e.RawData.Matrix[txIndex][rxIndex].Value)
                        {
                            NoiseMatrix[txIndex][rxIndex].Min = e.RawData.Matrix[txIndex][rxIndex].Value;
                            NoiseMatrix[txIndex][rxIndex].Peak2Peak = NoiseMatrix[txIndex][rxIndex].Max - NoiseMatrix[txIndex][rxIndex].Min;
                        }
                        
                        if (NoiseMatrix[txIndex][rxIndex].Peak2Peak > this.Criteria.AbsoluteThreshold)
                        {
                            // A highlight, once set, is never cleared during a continuous run,
                            // even if the spread later drops.
                            NoiseMatrix[txIndex][rxIndex].Hightlight = 1;
                        }

                        // Max variation
                        if (this.MaxVariation < NoiseMatrix[txIndex][rxIndex].Peak2Peak)
                        {
                            this.MaxVariation = NoiseMatrix[txIndex][rxIndex].Peak2Peak;
                            if (this.TouchDevice.IsRotateFrame)
                            {
                                this.MaxVariationLocX = RowID[rxIndex];
                                this.MaxVariationLocY = ColID[txIndex];
                            }
                            else
                            {
                                this.MaxVariationLocX = RowID[txIndex];
                                this.MaxVariationLocY = ColID[rxIndex];
                            }
                        }                                               

                        totalVariation += NoiseMatrix[txIndex][rxIndex].Peak2Peak;
                    }
                }

                // The average is recomputed over all pixels on every frame, rounded, cast to int
                // and stored in the long property.
                this.AvgVariation = (int)Math.Round(totalVariation / (txCount * rxCount));
            }
        }

        /// <summary>
        /// Create noise matrix.
        /// </summary>
        /// <param name="txCount">TX count.</param>
        /// <param name="rxCount">RX count.</param>
        /// <returns></returns>
        private List<List<TestPixel>> CreateNoiseMatrix(int txCount, int rxCount)
        {
            // The result has txCount lists of rxCount new pixels each; zero counts give an empty
            // matrix.
            List<List<TestPixel>> matrix = new List<List<TestPixel>>();
            for (int txIndex = 0; txIndex < txCount; txIndex++)
            {
                List<TestPixel> rows = new List<TestPixel>();
                for (int rxIndex = 0; rxIndex < rxCount; rxIndex++)
                {
                    rows.Add(new TestPixel());
                }
                matrix.Add(rows);
            }

            return matrix;
        }

        #endregion
    }
}
