/*
 * Keeps the chip's tuning steps, the selectable scan frequencies and the run state behind the
 * tuning view. Init rebuilds the step list from the device's protocol or chip ID and relays each
 * step's log events outward. The two commands hand a list of steps to Run, which works on a
 * background thread. All steps share one SensorTuningParams field: a run fills it from the device,
 * gives each step a copy to start from, and merges each passing step's result back in before the
 * next step. State changes drive command availability and the StateChanged event, which fires on
 * the worker thread at the end of a run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Input;
using TouchController;
using Shared;

namespace SensorTuningControl
{
    /// <summary>
    /// Sensor tuning for the connected chip. Init picks the steps that fit the chip; a run goes
    /// through the chosen steps on a worker thread, each step starting from the results of the
    /// ones before it, and ends by writing the results where the options ask.
    /// </summary>
    public class SensorTuningViewModel : ViewModel
    {
        private Device _touchDevice;
        private StepState _state = StepState.None;
        private bool _isDirty;
        private double _currentScanFreq;
        private List<string> _scanFreqList = new List<string>();
        private ObservableCollection<SensorTuningStepBase> _steps = new ObservableCollection<SensorTuningStepBase>();
        private SensorTuningConfig _options = new SensorTuningConfig();
        /// <summary>
        /// Holds the accumulated tuning values of the current run; the field is reused across runs,
        /// and each run reads the device into it first.
        /// </summary>
        private SensorTuningParams _results = new SensorTuningParams();
        private RelayCommand _autoTuneCmd;
        private RelayCommand _tuneStepCmd;

        public event EventHandler<CommandLogEventArg> LogEvent;

        public event EventHandler<SensorTuningStateChangeEventArg> StateChanged;

        public SensorTuningViewModel(Device device)
        {
            _touchDevice = device;
            Init();
        }

        public ObservableCollection<SensorTuningStepBase> Steps
        {
            get { return _steps; }
        }

        /// <summary>
        /// Operating frequencies of the configuration, shown as "[NNkHz]".
        /// </summary>
        public List<string> ScanFreqList
        {
            get { return _scanFreqList; }
            set
            {
                _scanFreqList = value;
                OnPropertyChanged("ScanFreqList");
            }
        }

        /// <summary>
        /// Frequency to tune at in kHz; 0 tunes at the configuration's default frequency.
        /// </summary>
        public double CurrentScanFreq
        {
            get { return _currentScanFreq; }
            set
            {
                if (_currentScanFreq != value)
                {
                    _currentScanFreq = value;
                    OnPropertyChanged("CurrentScanFreq");
                }
            }
        }

        /// <summary>
        /// The options of the open project, or options of this session when no project is open.
        /// </summary>
        public SensorTuningConfig Options
        {
            get { return _touchDevice.AlravikProject != null ? _touchDevice.AlravikProject.SensorTuning : _options; }
        }

        public StepState State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged("State");
                    // State is set from the worker thread at the end of a run as well as from the
                    // UI; requerying makes the commands pick up CanTune, which depends on State.
                    Support.BeginInvoke(delegate { CommandManager.InvalidateRequerySuggested(); });

                    if (StateChanged != null)
                    {
                        // Handlers run on whichever thread set the state, which is the worker
                        // thread when a run ends.
                        StateChanged(this, new SensorTuningStateChangeEventArg() { State = value });
                    }
                }
            }
        }

        /// <summary>
        /// Set when a run found results that were written neither to the chip nor to the project.
        /// </summary>
        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        public ICommand AutoTuneCmd
        {
            get
            {
                if (_autoTuneCmd == null)
                    _autoTuneCmd = new RelayCommand(param => Run(new List<SensorTuningStepBase>(Steps), true), param => CanTune);

                return _autoTuneCmd;
            }
        }

        /// <summary>
        /// Tunes the step given as parameter alone, from the chip's present settings.
        /// </summary>
        public ICommand TuneStepCmd
        {
            get
            {
                if (_tuneStepCmd == null)
                    _tuneStepCmd = new RelayCommand(param => Run(new List<SensorTuningStepBase>() { (SensorTuningStepBase)param }, false), param => CanTune && param is SensorTuningStepBase);

                return _tuneStepCmd;
            }
        }

        private bool CanTune
        {
            // The Running check also blocks a second run, since Run sets Running before its thread
            // starts.
            get { return _touchDevice.IsDeviceReady && State != StepState.Running; }
        }

        /// <summary>
        /// Reads the options again, for a project that was opened or closed.
        /// </summary>
        public void LoadOptions()
        {
            // Raising the change makes bindings call the getter again, which picks the project's
            // or the session's options afresh.
            OnPropertyChanged("Options");
        }

        /// <summary>
        /// Builds the steps for the connected chip: chips that sweep on their own (P12, P13), HI01,
        /// FP35 (P8) with its correlator delay, and the single-delay chips.
        /// </summary>
        public void Init()
        {
            foreach (SensorTuningStepBase step in _steps)
            {
                // Detaching first stops the old steps from forwarding logs and keeps a repeated
                // Init from subscribing twice.
                step.LogEvent -= Step_LogEvent;
            }
            _steps.Clear();

            ProtocolVersion protocol = _touchDevice.ProtocolVersion;
            // Protocol is checked before chip ID, so a MAX11925 on P12 or P13 gets the imager
            // steps.
            if (protocol == ProtocolVersion.P12 || protocol == ProtocolVersion.P13)
            {
                _steps.Add(new DrivePhaseDelayStepImager(_touchDevice, 0));
                _steps.Add(new CorrelatorDelayStepImager(_touchDevice, 1));
            }
            else if (_touchDevice.ChipID == ChipID.MAX11925)
            {
                _steps.Add(new DrivePhaseDelayStepHi01(_touchDevice, 0));
                _steps.Add(new CorrelatorDelayStepHi01(_touchDevice, 1));
                _steps.Add(new OffsetPhaseDelayStepHi01(_touchDevice, 2));
            }
            else if (protocol == ProtocolVersion.P8)
            {
                _steps.Add(new DrivePhaseDelayStep(_touchDevice, 0));
                _steps.Add(new CorrelatorDelayStep(_touchDevice, 1));
                _steps.Add(new OffsetPhaseDelayStep(_touchDevice, 2));
            }
            else
            {
                _steps.Add(new DrivePhaseDelayStep(_touchDevice, 0));
                _steps.Add(new OffsetPhaseDelayStep(_touchDevice, 1));
            }

            foreach (SensorTuningStepBase step in _steps)
            {
                step.LogEvent += Step_LogEvent;
            }

            ScanFreqList = GetScanFreqList();
            // A value of 0 makes Run use the configuration's default frequency.
            CurrentScanFreq = 0;
            IsDirty = false;
        }

        private List<string> GetScanFreqList()
        {
            IConfiguration config = _touchDevice.Configuration;
            // With a configuration list, the parser supplies the entries. Otherwise there is one
            // entry per MAX11925 P11 calibration table, and other table kinds are skipped. A
            // DefaultScanDiv10 of 25 gives "[25kHz]", the format the control's regex reads back.
            if (config.ConfigList != null)
            {
                return ConfigParser.GetFreqList(config);
            }

            List<string> list = new List<string>();
            foreach (CalibrationTableBase table in config.CalibrationTableList)
            {
                CalibrationTableMax11925P11 tableP11 = table as CalibrationTableMax11925P11;
                if (tableP11 != null)
                {
                    list.Add(string.Format("[{0}kHz]", tableP11.Frequency.DefaultScanDiv10));
                }
            }
            return list;
        }

        private void Step_LogEvent(object sender, CommandLogEventArg e)
        {
            if (LogEvent != null)
            {
                LogEvent(this, e);
            }
        }

        /// <summary>
        /// Runs the steps in order on a worker thread and stops at the first step that does not
        /// pass. The chip's present settings are the starting point; auto tuning also resets what
        /// each step sweeps.
        /// </summary>
        private void Run(List<SensorTuningStepBase> steps, bool isAuto)
        {
            // Set on the calling thread before the worker starts, so CanTune turns false at once.
            State = StepState.Running;

            Thread thread = new Thread(() =>
            {
                bool passed = true;
                // Cleared in finally, so the flag drops even when a read, a write or a step
                // throws.
                _touchDevice.IsInSensorTuning = true;
                try
                {
                    if (Options.BeforeTuningPcToChip)
                    {
                        _touchDevice.WriteConfigAll(_touchDevice.MemoryConfiguration, false, true);
                    }

                    // Set before the device read and again after it when positive, so a chosen
                    // frequency wins; with 0, whatever the read leaves in ScanFrequency stands.
                    _results.ScanFrequency = CurrentScanFreq;
                    _touchDevice.GetSensorTuningParams(_results);
                    if (CurrentScanFreq > 0)
                    {
                        _results.ScanFrequency = CurrentScanFreq;
                    }

                    foreach (SensorTuningStepBase step in steps)
                    {
                        // Each step starts from the values accumulated so far; for auto tuning,
                        // its sweep settings are then reset on top of them.
                        step.Params.Clone(_results);
                        if (isAuto)
                        {
                            step.InitAutoTuningParams();
                        }

                        try
                        {
                            step.Tune(isAuto);
                        }
                        catch (Exception ex)
                        {
                            // A step that throws is logged and marked Failed, so the check below
                            // stops the run as with any other failure.
                            Logger.AddError("{0}: {1}", step.StepName, ex.Message);
                            step.State = StepState.Failed;
                        }

                        // After a failed step, its result is not merged, later steps do not run,
                        // nothing is written and IsDirty keeps its value.
                        if (step.State != StepState.Passed)
                        {
                            passed = false;
                            break;
                        }
                        // Merges this step's outcome so the next step starts from it.
                        step.GetTuningResult(_results);
                    }

                    if (passed)
                    {
                        if (Options.AfterTuningResultToChip)
                        {
                            _touchDevice.WriteSensorTuningResult2Device(_results);
                        }
                        if (Options.AfterTuningResultsToPc)
                        {
                            _touchDevice.WriteSensorTuningResult2ALRAVIK(_results);
                        }
                        // Example: with both the chip and the project writes off this gives true;
                        // with either write on it gives false.
                        IsDirty = !Options.AfterTuningResultToChip && !Options.AfterTuningResultsToPc;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the configuration write, the device read or the result writes
                    // land here and count as a failed run.
                    Logger.AddError("Sensor tuning failed: {0}", ex.Message);
                    passed = false;
                }
                finally
                {
                    _touchDevice.IsInSensorTuning = false;
                }

                // Set after finally, on the worker thread.
                State = passed ? StepState.Passed : StepState.Failed;
            });
            // A background thread does not keep the process alive if the application closes
            // mid-run.
            thread.IsBackground = true;
            thread.Start();
        }
    }

    public enum ReportSource
    {
        AlravikFile,
        Device,
        Tuning_Results
    }

    public enum SensorTuningTypes
    {
        Gain,
        Offset,
        CorrelatorDelay,
        DrivePhaseDelay,
        OffsetPhaseDelay,
        DriveSignalAmplitude,
        CalculatePhases,
        CalculateGain,
        FrequencyOptimization,
        DigitalGainUpper,
        DigitalGainBottom,
        DigitalGainLeft,
        DigitalGainRight,
        DigitalGainBottomLeft,
        DigitalGainBottomRight,
        DigitalGainUpperLeft,
        DigitalGainUpperRight,
        DigitalGainCenter,
    }

    public enum Status
    {
        Succeeded,
        Failed,
        Unknown
    }

    public enum StepState
    {
        None,
        Running,
        Passed,
        Canceled,
        Failed,
    }

    public enum TestState
    {
        Passed,
        Failed,
        Canceled,
        Before_ST,
    }
}
