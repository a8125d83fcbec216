/*
 * Runs a noise scan over a range of touch-controller scan frequencies on a background thread and
 * reports the quietest and noisiest frequency. Start resets the result fields and picks one of two
 * worker methods. MTPFrequencyScan sends a single noiseScan command and parses the firmware's
 * table. PerformFrequencyScan steps the frequency itself and measures raw frames at each step
 * through ProcessFrequency. Both workers fill _scanResults and the one chart channel in
 * NoiseDataList, then publish best and worst values through notifying properties. Stop and device
 * state changes end a scan by aborting _worker, and the worker's catch block reports why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.IO;
using System.Threading;
using TouchController;
using ChartControl;
using Shared;

namespace NoiseScanControl
{
    /// <summary>
    /// Sweeps the scan frequency on a background thread and keeps the quietest and noisiest
    /// frequency. Devices using the NORVAVAN protocol run the sweep in firmware with one command. Other
    /// devices are stepped from here, one frequency at a time.
    /// </summary>
    class NoiseScanViewModel : ViewModel
    {
        /// <summary>
        /// Number of frames sampled at each frequency in the stepped sweep; it is also the last
        /// argument of the firmware noiseScan command. The setter silently ignores values of 1 or
        /// less.
        /// </summary>
        private int _sampleCount = 10;            
        private Device _touchDevice;
        /// <summary>
        /// Passed to DataCollector.GetSampleMatrix as its timeout argument for each frequency.
        /// </summary>
        private int _timeout = 10 * 1000;
        /// <summary>
        /// Sweep settings in the same frequency units the UI shows. The setters round them to one
        /// decimal, and the firmware command receives them multiplied by ten.
        /// </summary>
        private double _startFrequency = 25, _stopFrequency = 400, _frequencyStep = 1;
        private bool _isRunning;
        private ICommand _startCommand, _stopCommand, _saveCommand, _exitCommand;
        /// <summary>
        /// The only background scan thread. Stop and ChipStateChanged abort it, so it must be
        /// assigned before any scan can be cancelled.
        /// </summary>
        private Thread _worker = null;
        /// <summary>
        /// Reason text set by ChipStateChanged just before an abort, so the worker's catch block
        /// can report the cause; Start clears it.
        /// </summary>
        private string _errMsg = string.Empty;
        private long _curPeakToPeak, _maxPeakToPeak, _minPeakToPeak;
        private long _maxSTDEV, _minSTDEV;
        private double _bestFrequency, _worstFrequency, _currentFrequency;
        /// <summary>
        /// One entry per scanned frequency, appended by whichever worker runs. CanSave and
        /// SaveToCsvFile read it, and Start clears it.
        /// </summary>
        private List<NoiseScanData> _scanResults = new List<NoiseScanData>();
        private int _dataRange = 1000;
        private bool _updateRendering;
        private List<DataChannel> _noiseDataList = new List<DataChannel>();
        private List<string> _freqList;
        private int _currentProductionFreq;

        public Device TouchDevice
        {
            get { return _touchDevice; }
            // Moves the ChipStateChanged subscription from the old device to the new one, so an
            // abort is only triggered by the current device. The value must be non-null, because
            // it is dereferenced right after assignment.
            set
            {
                if (_touchDevice != null)
                {
                    _touchDevice.ChipStateChanged -= ChipStateChanged;
                }
                _touchDevice = value;
                _touchDevice.ChipStateChanged += ChipStateChanged;

                // Only NORVAVAN devices load a cloned configuration, the frequency list and the
                // production frequency. The production value is stored in tenths and
                // integer-divided, so "1255" becomes 125.
                if (_touchDevice.IsNORVAVANProtocol)
                {
                    Configuration = new ConfigSetSDTTP1();
                    Configuration.CloneConfigList(_touchDevice.MemoryConfiguration.ConfigList, true);
                    ConfigParser.GetTouchConfig(Configuration);
                    FreqList = ConfigParser.GetFreqList(Configuration);
                    ConfigEntry productionFreq = ConfigParser.GetProductionFreq(Configuration);
                    if (productionFreq != null)
                        CurrentProductionFreq = int.Parse(productionFreq.Value) / 10;
                }
            }
        }

        public IConfiguration Configuration { get; set; }

        public List<string> FreqList
        {
            get { return _freqList; }
            set
            {
                if (_freqList != value)
                {
                    _freqList = value;
                    OnPropertyChanged("FreqList");
                }
            }
        }

        public int CurrentProductionFreq
        {
            get { return _currentProductionFreq; }
            set
            {
                if (_currentProductionFreq != value)
                {
                    _currentProductionFreq = value;
                    OnPropertyChanged("CurrentProductionFreq");
                }
            }
        }

        public bool IsDirty { get; set; }

        /// <summary>
        /// Each assignment flips the value and raises PropertyChanged. The bound chart treats the
        /// change itself as a redraw signal, so the value carries no meaning on its own.
        /// </summary>
        public bool UpdateRendering
        {
            get { return _updateRendering; }
            set
            {
                _updateRendering = value;
                OnPropertyChanged("UpdateRendering");
            }
        }

        public List<DataChannel> NoiseDataList
        {
            get { return _noiseDataList; }
            set
            {
                if (_noiseDataList != value)
                {
                    _noiseDataList = value;
                    OnPropertyChanged("NoiseDataList");
                }
            }
        }

        /// <summary>
        /// Number of points the chart should expect for the current sweep; CreateNoiseDataList sets
        /// it.
        /// </summary>
        public int DataRange
        {
            get { return _dataRange; }
            set
            {
                _dataRange = value;
                OnPropertyChanged("DataRange");
            }
        }

        public int SampleCount
        {
            get { return _sampleCount; }
            set
            {
                if (value > 1)
                {
                    _sampleCount = value;
                    OnPropertyChanged("SampleCount");
                }
            }
        }

        /// <summary>
        /// Values of zero or less are dropped without notice; others are rounded to one decimal, so
        /// 25.36 becomes 25.4.
        /// </summary>
        public double StartFrequency
        {
            get { return _startFrequency; }
            set
            {
                if (value > 0)
                {
                    _startFrequency = Math.Round(value, 1);
                    OnPropertyChanged("StartFrequency");
                }
            }
        }

        public double StopFrequency
        {
            get { return _stopFrequency; }
            set
            {
                if (value > 0)
                {
                    _stopFrequency = Math.Round(value, 1);
                    OnPropertyChanged("StopFrequency");
                }
            }
        }

        public double FrequencyStep
        {
            get { return _frequencyStep; }
            set
            {
                if (value > 0)
                {
                    _frequencyStep = Math.Round(value, 1);
                    OnPropertyChanged("FrequencyStep");
                }
            }
        }

        /// <summary>
        /// The comparison uses the unrounded value while the stored value is rounded, so a value
        /// that differs only past one decimal still raises a notification.
        /// </summary>
        public double CurrentFrequency
        {
            get { return _currentFrequency; }
            set
            {
                if (_currentFrequency != value)
                {
                    _currentFrequency = Math.Round(value, 1);
                    OnPropertyChanged("CurrentFrequency");
                }
            }
        }

        public double BestFrequency
        {
            get { return _bestFrequency; }
            set
            {
                if (_bestFrequency != value)
                {
                    _bestFrequency = Math.Round(value, 1);
                    OnPropertyChanged("BestFrequency");
                }
            }
        }

        public double WorstFrequency
        {
            get { return _worstFrequency; }
            set
            {
                if (_worstFrequency != value)
                {
                    _worstFrequency = Math.Round(value, 1);
                    OnPropertyChanged("WorstFrequency");
                }
            }
        }

        public long CurPeakToPeak
        {
            get { return _curPeakToPeak; }
            set
            {
                if (_curPeakToPeak != value)
                {
                    _curPeakToPeak = value;
                    OnPropertyChanged("CurPeakToPeak");
                }
            }
        }

        public long MinPeakToPeak
        {
            get { return _minPeakToPeak; }
            set
            {
                if (_minPeakToPeak != value)
                {
                    _minPeakToPeak = value;
                    OnPropertyChanged("MinPeakToPeak");
                }
            }
        }

        public long MaxPeakToPeak
        {
            get { return _maxPeakToPeak; }
            set
            {
                if (_maxPeakToPeak != value)
                {
                    _maxPeakToPeak = value;
                    OnPropertyChanged("MaxPeakToPeak");
                }
            }
        }

        public long MinSTDEV
        {
            get { return _minSTDEV; }
            set
            {
                if (_minSTDEV != value)
                {
                    _minSTDEV = value;
                    OnPropertyChanged("MinSTDEV");
                }
            }
        }

        public long MaxSTDEV
        {
            get { return _maxSTDEV; }
            set
            {
                if (_maxSTDEV != value)
                {
                    _maxSTDEV = value;
                    OnPropertyChanged("MaxSTDEV");
                }
            }
        }

        /// <summary>
        /// Mirrors the running state into TouchDevice.InTesting, which Start checks to refuse a
        /// second scan. It also refreshes the three Can* properties. Workers set it from their own
        /// thread.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                if (_isRunning != value)
                {
                    _isRunning = value;
                    TouchDevice.InTesting = value;
                    OnPropertyChanged("IsRunning");
                    OnPropertyChanged("CanStart");
                    OnPropertyChanged("CanStop");
                    OnPropertyChanged("CanSave");
                }
            }
        }

        /// <summary>
        /// Needs TouchDevice to be set, since it reads IsDeviceReady.
        /// </summary>
        public bool CanStart
        {
            get
            {
                return (!IsRunning && TouchDevice.IsDeviceReady);
            }
        }

        public bool CanStop
        {
            get
            {
                return (IsRunning && TouchDevice.IsDeviceReady);
            }
        }

        public bool CanSave
        {
            get
            {
                return (!IsRunning && _scanResults.Count > 0);
            }
        }

        public ICommand StartCommand
        {
            get
            {
                if (_startCommand == null)
                {
                    _startCommand = new RelayCommand(param => Start(), param => CanStart);
                }
                return _startCommand;
            }
        }

        public ICommand StopCommand
        {
            get
            {
                if (_stopCommand == null)
                {
                    _stopCommand = new RelayCommand(param => Stop(), param => CanStop);
                }
                return _stopCommand;
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Saving is only possible in wizard mode and only after a scan has produced
                    // results.
                    _saveCommand = new RelayCommand(param => Save(), param => CanSave && TouchDevice.IsInWizardMode);
                }
                return _saveCommand;
            }
        }

        public ICommand ExitCommand
        {
            get
            {
                if (_exitCommand == null)
                {
                    _exitCommand = new RelayCommand(param => TouchDevice.CloseToggleWindow(ToggleWindowID.NoiseScanWindow), param => true);
                }
                return _exitCommand;
            }
        }

        /// <summary>
        /// Hands the best frequency to the device. Start resets it to 0 so a later scan does not
        /// leave a stale value there.
        /// </summary>
        private void Save()
        {
            TouchDevice.FreqFromNoiseScan = BestFrequency;
        }

        /// <summary>
        /// Refuses to run while the device is already testing or in production mode, and rejects a
        /// start equal to or above the stop. It then clears all results from the last scan and
        /// starts the worker that matches the protocol.
        /// </summary>
        private void Start()
        {
            if (TouchDevice.InTesting || TouchDevice.IsInProductionMode)
            {
                Support.ShowMessageBox("Please wait while the device is running the test.");
                return;
            }

            if (StartFrequency >= StopFrequency)
            {
                Support.ShowErrorMessageBox("Invalid noise scan settings: start frequency must be smaller than stop frequency.");
                return;
            }

            TouchDevice.FreqFromNoiseScan = 0;
            CurrentFrequency = StartFrequency;
            BestFrequency = 0;
            WorstFrequency = 0;

            MinPeakToPeak = 0;
            MaxPeakToPeak = 0;

            MinSTDEV = 0;
            MaxSTDEV = 0;

            _scanResults.Clear();
            
            _errMsg = string.Empty;

            if (TouchDevice.IsNORVAVANProtocol)
            {
                _worker = new Thread(new ThreadStart(MTPFrequencyScan));
            }
            else
            {
                _worker = new Thread(new ThreadStart(PerformFrequencyScan));
            }
            // A background thread does not keep the process alive if the window closes mid-scan.
            _worker.IsBackground = true;
            _worker.Start();
        }

        /// <summary>
        /// Writes the NoiseScanData header, then one line per result in scan order. Nothing is
        /// written when there are no results. Firmware scans never set P2P, so that column keeps
        /// its default there.
        /// </summary>
        public void SaveToCsvFile(string filename)
        {
            if (_scanResults.Count == 0)
            {
                return;
            }

            using (StreamWriter writer = new StreamWriter(filename))
            {
                writer.WriteLine(NoiseScanData.FieldNames);
                for (int i = 0; i < _scanResults.Count; i++)
                {
                    writer.WriteLine(string.Format("{0},{1},{2}",
                        _scanResults[i].Frequency.ToString(),
                        _scanResults[i].P2P.ToString(),
                        _scanResults[i].AverageStandardDeviation.ToString()
                        ));
                }
            }
        }

        /// <summary>
        /// Sizes the chart from the settings: with 25 to 400 at step 1, (400 - 25) / 1 + 1 = 376
        /// points. A fresh list with one named channel replaces the old one, so the bound chart
        /// switches to the new data.
        /// </summary>
        void CreateNoiseDataList(string name)
        {
            DataRange = (int)Math.Round((StopFrequency - StartFrequency) / FrequencyStep + 1);

            NoiseDataList = new List<DataChannel>();
            lock (NoiseDataList)
            {
                DataChannel dc = new DataChannel();
                dc.Data = new List<double>();
                dc.Name = name;
                NoiseDataList.Add(dc);
            }
        }
        private void MTPFrequencyScan()
        {
            // Start values chosen so the first parsed line always becomes both min and max. If no
            // data line follows the header, MinSTDEV ends at Int64.MaxValue and BestFrequency at
            // 0.
            long maxStdev = Int64.MinValue,
                    minStdev = Int64.MaxValue;
            double bestFrequency = 0,
                    worstFrequency = 0;
            try
            {
                IsRunning = true;
                // Power mode 2 is set before the scan and mode 1 is set after it. Both are skipped
                // on the TormeVan bridge, which is reset in finally instead.
                if (!TouchDevice.IsTormeVanBridge)
                {
                    string response = TouchDevice.SendMTPCmdAndWait("setAfePowerMode 2", 2000);
                    if (response.Contains("error code"))
                    {
                        throw new Exception("command [setAfePowerMode 2] failed");
                    }
                }
                // The firmware takes frequencies in tenths. Defaults of 25, 400, 1 and 10 samples
                // give "noiseScan 250 4000 10 10".
                string cmd = string.Format("noiseScan {0} {1} {2} {3}",
                    StartFrequency * 10,
                    StopFrequency * 10,
                    FrequencyStep * 10,
                    SampleCount
                    );
                // The whole result table comes back in this one response. Any text containing
                // "error code" aborts the scan with that text as the message.
                string wholeResponse = TouchDevice.SendMTPCmdAndWait(cmd, 2000).Trim();
                if (wholeResponse.Contains("error code"))
                {
                    throw new Exception(wholeResponse);
                }
                if (!TouchDevice.IsTormeVanBridge)
                {
                    TouchDevice.SendMTPCmdAndWait("setAfePowerMode 1", 2000);
                }
                // The chart channel is created only once the firmware has answered, so a failed
                // command leaves the previous chart in place.
                CreateNoiseDataList("STDEV(^2)");

                // The first line is skipped as a header. Every other line must split into exactly
                // three comma fields, with the frequency in tenths first and the deviation third;
                // the middle field is not read. A line "1250,a,37" gives frequency 125 and
                // deviation 37.
                string[] lines = wholeResponse.Split(new string[] {"\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    string[] fields = line.Split(new string[]{","}, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length != 3)
                    {
                        throw new Exception("Corrupted results");
                    }
                    NoiseScanData data = new NoiseScanData()
                    {
                        AverageStandardDeviation = Int64.Parse(fields[2]),
                        Frequency = double.Parse(fields[0]) / 10
                    };
                    _scanResults.Add(data);

                    lock (NoiseDataList)
                    {
                        NoiseDataList[0].Data.Add(data.AverageStandardDeviation);
                    }
                    long averageStdev = data.AverageStandardDeviation;
                    // Strict comparisons keep the first frequency in response order when values
                    // tie.
                    if (averageStdev < minStdev)
                    {
                        minStdev = averageStdev;
                        bestFrequency = data.Frequency;
                    }
                    if (averageStdev > maxStdev)
                    {
                        maxStdev = averageStdev;
                        worstFrequency = data.Frequency;
                    }
                }
                BestFrequency = bestFrequency;
                WorstFrequency = worstFrequency;
                MinSTDEV = minStdev;
                MaxSTDEV = maxStdev;
                // The firmware path redraws once, after all points are added, unlike the stepped
                // path, which redraws per frequency.
                UpdateRendering = !UpdateRendering;
                IsDirty = true;

                Support.ShowMessageBox("Noise scan completed successfully.");
            }
            catch (Exception e)
            {
                // A ThreadAbortException comes from Stop or ChipStateChanged. After Stop, _errMsg
                // is empty, so the message has no reason text.
                if (!(e is ThreadAbortException))
                {
                    if (!String.IsNullOrEmpty(_errMsg))
                    {
                        Support.ShowErrorMessageBox(string.Format("Noise scan failed: {0}.", _errMsg));
                    }
                    else
                    {
                        Support.ShowErrorMessageBox(string.Format("Noise scan failed: {0}.", e.Message));
                    }
                }
                else
                {
                    Support.ShowErrorMessageBox(string.Format("Noise scan aborted: {0}!", _errMsg));
                }
            }
            finally
            {
                // On the TormeVan bridge the power-mode commands were skipped, so a device reset
                // takes their place. It runs on failure as well.
                if (TouchDevice.IsTormeVanBridge)
                {
                    TouchDevice.ResetDevice();
                }
                IsRunning = false;

                // Command availability depends on IsRunning, so WPF is asked on the UI thread to
                // requery CanExecute.
                Support.BeginInvoke((Action)(
                    () =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                    }
                ));
            }
        }

        /// <summary>
        /// Prepares the device for raw sampling: reset, raw data mode, force-active, frame rate 10
        /// and baseline off. Any refusal throws before the sweep begins. It then measures each
        /// frequency and picks the lowest and highest peak-to-peak from all results.
        /// </summary>
        private void PerformFrequencyScan()
        {
            long maxP2P = Int64.MinValue,
                    minP2P = Int64.MaxValue;
            double bestFrequency = 0,
                    worstFrequency = 0;
            try
            {
                IsRunning = true;
                TouchDevice.ResetDevice();
                TouchDevice.DataMode = DataMode.Raw;
                if (!TouchDevice.EnterForceActiveMode())
                {
                    throw new Exception("failed to enter force active");
                }
                if (!TouchDevice.SetFrameRate(10))
                {
                    throw new Exception("failed to set frame rate to 10");
                }
                if (!TouchDevice.SetBaselineMode(BaselineMode.Off))
                {
                    throw new Exception("failed to set baseline off");
                }
                CreateNoiseDataList("Peak-Peak");

                // Both ends are included. The loop variable builds up by adding FrequencyStep
                // repeatedly, rounded to one decimal like the sweep settings.
                for (double freq = StartFrequency; freq <= StopFrequency; freq = Math.Round(freq + FrequencyStep, 1))
                {
                    // An exception here ends the sweep; results gathered so far stay in
                    // _scanResults, but best and worst are not computed. With 25 to 26 at step 0.5
                    // this runs for 25, 25.5 and 26, matching DataRange 3.
                    ProcessFrequency(freq);
                }

                // Ties keep the earliest frequency, because the comparisons are strict.
                foreach (NoiseScanData result in _scanResults)
                {
                    long p2p = result.P2P;
                    if (p2p < minP2P)
                    {
                        minP2P = p2p;
                        bestFrequency = result.Frequency;
                    }
                    if (p2p > maxP2P)
                    {
                        maxP2P = p2p;
                        worstFrequency = result.Frequency;
                    }
                }
                BestFrequency = bestFrequency;
                WorstFrequency = worstFrequency;
                MinPeakToPeak = minP2P;
                MaxPeakToPeak = maxP2P;
                IsDirty = true;
            }
            catch (Exception e)
            {
                if (!(e is ThreadAbortException))
                {
                    if (!String.IsNullOrEmpty(_errMsg))
                    {
                        Support.ShowErrorMessageBox(string.Format("Noise scan failed: {0}.", _errMsg));
                    }
                    else
                    {
                        Support.ShowErrorMessageBox(string.Format("Noise scan failed: {0}.", e.Message));
                    }
                }
                else
                {
                    Support.ShowErrorMessageBox(string.Format("Noise scan aborted: {0}!", _errMsg));
                }
            }
            finally
            {
                IsRunning = false;
                Support.BeginInvoke((Action)(
                    () =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                    }
                ));

                // The device is restored to a plain reset in raw mode only if it is still ready;
                // after a disconnect this is skipped.
                if (TouchDevice.IsDeviceReady)
                {
                    TouchDevice.ResetDevice();
                    TouchDevice.DataMode = DataMode.Raw;
                }
            }
        }

        /// <summary>
        /// Sets the scan frequency and reads it back, trying up to three times until the readback
        /// equals the request exactly. It then samples SampleCount frames and stores the largest
        /// per-cell peak-to-peak and the squared average deviation as one result.
        /// </summary>
        private void ProcessFrequency(double frequency)
        {
            int retry = 3;
            while (retry > 0)
            {
                TouchDevice.SetScanFreq(frequency);
                if (frequency == TouchDevice.GetScanFreq())
                {
                    break;
                }
                retry--;
            }
            // retry reaches 0 only when all three attempts failed; success on the third try leaves
            // it at 1.
            if (retry == 0)
            {
                throw new Exception(string.Format("failed to set frequency to {0}", frequency));
            }

            CurrentFrequency = frequency;
            DataCollector collector = new DataCollector(TouchDevice, false, 0);
            // Get the raw data matrix from the touch device.
            List<List<List<int>>> sampleMatrix = collector.GetSampleMatrix(SampleCount, _timeout, 300, null);

            long p2p;
            // Assumes at least one frame with at least one row, since the dimensions are read from
            // sampleMatrix[0] and sampleMatrix[0][0].
            int frames = sampleMatrix.Count;
            int rows = sampleMatrix[0].Count;
            int columns = sampleMatrix[0][0].Count;
            long maxP2P = Int64.MinValue;
            // Calculate the peak-to-peak.
            for (int col = 0; col < rows; col++)
            {
                for (int row = 0; row < columns; row++)
                {
                    long max = Int64.MinValue,
                        min = Int64.MaxValue;
                    for (int frame = 0; frame < frames; frame++)
                    {
                        long value = (long)sampleMatrix[frame][col][row];
                        if (min > value)
                        {
                            min = value;
                        }
                        if (max < value)
                        {
                            max = value;
                        }
                    }
                    // A cell's peak-to-peak is its max minus its min across all frames; values
                    // 100, 104 and 98 give 6. Only the largest of these over the whole matrix is
                    // kept.
                    if (maxP2P < max - min)
                    {
                        maxP2P = max - min;
                    }
                }
            }
            CurPeakToPeak = maxP2P;

            // Create an average matrix which holds the average of all frames given.
            // For example: avgMatrix[0][0] = (sum of all matrix[x][0][0] / xTotal.
            List<List<double>> averageMatrix = XMatrix.CreateAverageMatrix(sampleMatrix);

            // Create a standard deviation matrix.
            List<List<double>> standardDeviationMatrix = XMatrix.CreateStandardDeviationMatrix(averageMatrix, sampleMatrix);

            // The mean of all per-cell deviations, squared and rounded before storage. A mean of
            // 2.5 gives 6.25, stored as 6.
            double averageStdev = XMatrix.FindAverage(standardDeviationMatrix);

            NoiseScanData results = new NoiseScanData()
            {
                Frequency = CurrentFrequency,
                P2P = maxP2P,
                AverageStandardDeviation = (long)Math.Round(averageStdev * averageStdev)
            };

            _scanResults.Add(results);
            lock (NoiseDataList)
            {
                // In stepped mode the chart plots peak-to-peak; in firmware mode it plots the
                // squared deviation. The lock matches the one taken where the channel is created.
                NoiseDataList[0].Data.Add(maxP2P);
            }
            UpdateRendering = !UpdateRendering;
        }

        /// <summary>
        /// Aborting raises ThreadAbortException in the worker. Its catch reports the abort, and its
        /// finally clears IsRunning and restores the device.
        /// </summary>
        private void Stop()
        {
            if (IsRunning && _worker != null)
            {
                _worker.Abort();
            }
        }

        /// <summary>
        /// Runs on whatever thread raises the device event. _errMsg is set before Abort so the
        /// worker's catch block can include the cause, such as "unexpected reset". States other
        /// than Init and Disconnected, or any state while idle, are ignored.
        /// </summary>
        private void ChipStateChanged(object sender, StateChangeEventArg e)
        {
            if (e.State == STATE.Init && IsRunning)
            {
                if (_worker != null)
                {
                    _errMsg = "unexpected reset";
                    _worker.Abort();
                }
            }
            else if (e.State == STATE.Disconnected && IsRunning)
            {
                if (_worker != null)
                {
                    _errMsg = "USB lost connection";
                    _worker.Abort();
                }
            }
        }
    }
}
