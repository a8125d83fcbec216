using System;
using System.Collections.Generic;
using TouchController;
using Shared;

namespace SensorTuningControl
{
    /// <summary>
    /// One sensor tuning step. The host sweeps a setting, reads an averaged matrix after each
    /// value and keeps the best one in Params. Every setter below sends the current Params to the
    /// chip; the forms with a calibration ID run the command through the data collector and hand
    /// back the ID of the first frame scanned with the new setting.
    /// </summary>
    public abstract class SensorTuningStepBase : Model
    {
        private StepState _state = StepState.None;
        private int _progressValue;
        private string _result = string.Empty;
        private string _resultsTip = string.Empty;
        private DataCollector _dataCollector;

        public event EventHandler<CommandLogEventArg> LogEvent;

        protected SensorTuningStepBase()
        {
            Params = new SensorTuningParams();
            SampleCount = 16;
        }

        public Device TouchDevice { get; set; }

        public int StepID { get; set; }

        public string StepName { get; set; }

        /// <summary>
        /// Parameters the step sends to the chip and the values it finds.
        /// </summary>
        public SensorTuningParams Params { get; set; }

        /// <summary>
        /// Frames averaged for each reading.
        /// </summary>
        public int SampleCount { get; set; }

        public StepState State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged("State");
                }
            }
        }

        public int ProgressValue
        {
            get { return _progressValue; }
            set
            {
                if (_progressValue != value)
                {
                    _progressValue = value;
                    OnPropertyChanged("ProgressValue");
                }
            }
        }

        public string Result
        {
            get { return _result; }
            set
            {
                if (_result != value)
                {
                    _result = value;
                    OnPropertyChanged("Result");
                }
            }
        }

        public string ResultsTip
        {
            get { return _resultsTip; }
            set
            {
                if (_resultsTip != value)
                {
                    _resultsTip = value;
                    OnPropertyChanged("ResultsTip");
                }
            }
        }

        /// <summary>
        /// FP35 chips (protocol P8) have three drive phase delays, two offset phase delays and a
        /// correlator byte of four 2-bit fields.
        /// </summary>
        protected bool IsFP35
        {
            get { return TouchDevice.ProtocolVersion == ProtocolVersion.P8; }
        }

        /// <summary>
        /// HI01 parts are opened as MAX11925; they scan four groups of lines.
        /// </summary>
        protected bool IsHI01
        {
            get { return TouchDevice.ChipID == ChipID.MAX11925; }
        }

        /// <summary>
        /// Created on first use, after the device is known; calibration ID reports are used when
        /// the open project asks for them.
        /// </summary>
        protected DataCollector DataCollector
        {
            get
            {
                if (_dataCollector == null)
                {
                    bool useCalibIDReport = TouchDevice.AlravikProject != null && TouchDevice.AlravikProject.Production.Globals.UseCalibIDReport;
                    _dataCollector = new DataCollector(TouchDevice, useCalibIDReport, 0);
                }
                return _dataCollector;
            }
        }

        public abstract void InitAutoTuningParams();

        public abstract void GetTuningResult(SensorTuningParams results);

        public abstract void Tune(bool isAuto);

        protected void PostInBlue(LogLevels level, string format, params object[] args)
        {
            Post(level, LogColors.Blue, format, args);
        }

        protected void PostInBlack(LogLevels level, string format, params object[] args)
        {
            Post(level, LogColors.Black, format, args);
        }

        private void Post(LogLevels level, LogColors color, string format, object[] args)
        {
            if (LogEvent != null)
            {
                string message = args.Length > 0 ? string.Format(format, args) : format;
                LogEvent(this, new CommandLogEventArg() { Message = message, Level = level, MessageColor = color, DetailedReport = new List<string>() });
            }
        }

        /// <summary>
        /// Puts the chip in a fixed state for the sweep: reset, baseline off, force active at 25
        /// frames per second, scanning at Params.ScanFrequency, raw data.
        /// </summary>
        protected void InitChipState()
        {
            if (!TouchDevice.ResetDevice())
                throw new Exception("failed to reset device");

            TouchDevice.SetBaselineMode(BaselineMode.Off);
            TouchDevice.EnterForceActiveMode();
            TouchDevice.SetFrameRate(25);
            TouchDevice.SetScanFreq(Params.ScanFrequency);
            TouchDevice.DataMode = DataMode.Raw;
        }

        /// <summary>
        /// HI01 state before a manual sweep; the same fixed state as the other chips.
        /// </summary>
        protected void InitHi01State()
        {
            InitChipState();
        }

        protected bool SetChannelOffset()
        {
            return TouchDevice.SetChannelOffset(Params.ChannelOffsetValue);
        }

        protected bool SetOffsetPhaseDelay()
        {
            return SendOffsetPhaseDelay(Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2);
        }

        protected bool SetOffsetPhaseDelay(ref uint calibID)
        {
            return Execute(() => SendOffsetPhaseDelay(Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2), "Set offset phase delay", ref calibID);
        }

        /// <summary>
        /// Sends two offset phase delays and two offset amplitudes.
        /// </summary>
        protected bool SetOffsetPhaseDelay(short delay1, short delay2, short amplitude1, short amplitude2)
        {
            return SendOffsetPhaseDelay(delay1, delay2) && SendOffsetAmplitude(amplitude1, amplitude2);
        }

        protected bool SetOffsetPhaseDelay(short delay1, short delay2, short amplitude1, short amplitude2, ref uint calibID)
        {
            return Execute(() => { SendOffsetPhaseDelay(delay1, delay2); SendOffsetAmplitude(amplitude1, amplitude2); }, "Set offset phase delay", ref calibID);
        }

        protected bool SetOffsetAmplitude()
        {
            return SendOffsetAmplitude(Params.OffsetAmplitude1, Params.OffsetAmplitude2);
        }

        /// <summary>
        /// FP35 takes three drive phase delays, HI01 four.
        /// </summary>
        protected bool SetDrivePhaseDelay()
        {
            return TouchDevice.SendCmd((int)MTPCommandID.SetDrivePhaseDelay, DrivePhaseDelays(), 2000);
        }

        protected bool SetDrivePhaseDelay(ref uint calibID)
        {
            return Execute(() => TouchDevice.SendCmd((int)MTPCommandID.SetDrivePhaseDelay, DrivePhaseDelays(), 2000), "Set drive phase delay", ref calibID);
        }

        protected bool SetCorrelatorDelay()
        {
            return TouchDevice.SendCmd((int)MTPCommandID.SetCorrelatorDelay, new List<short>() { Params.CorrelatorDelay }, 2000);
        }

        protected bool SetCorrelatorDelay(ref uint calibID)
        {
            return Execute(() => TouchDevice.SendCmd((int)MTPCommandID.SetCorrelatorDelay, new List<short>() { Params.CorrelatorDelay }, 2000), "Set correlator delay", ref calibID);
        }

        /// <summary>
        /// HI01 has one correlator delay per group.
        /// </summary>
        protected bool SetCorrelatorDelayHi01()
        {
            return TouchDevice.SendCmd((int)MTPCommandID.SetCorrelatorDelay, CorrelatorDelaysHi01(), 2000);
        }

        protected bool SetCorrelatorDelayHi01(ref uint calibID)
        {
            return Execute(() => TouchDevice.SendCmd((int)MTPCommandID.SetCorrelatorDelay, CorrelatorDelaysHi01(), 2000), "Set correlator delay", ref calibID);
        }

        /// <summary>
        /// Chips with a single drive and offset phase delay take both, with the offset amplitude
        /// and G-select, in one command.
        /// </summary>
        protected bool SetPhaseDelay()
        {
            return TouchDevice.SendCmd((int)MTPCommandID.SetPhaseDelay, PhaseDelay(), 2000);
        }

        protected bool SetPhaseDelay(ref uint calibID)
        {
            return Execute(() => TouchDevice.SendCmd((int)MTPCommandID.SetPhaseDelay, PhaseDelay(), 2000), "Set phase delay", ref calibID);
        }

        private bool SendOffsetPhaseDelay(short delay1, short delay2)
        {
            return TouchDevice.SendCmd((int)MTPCommandID.SetOffsetPhaseDelay, new List<short>() { delay1, delay2 }, 2000);
        }

        private bool SendOffsetAmplitude(short amplitude1, short amplitude2)
        {
            return TouchDevice.SendCmd((int)MTPCommandID.SetOffsetAmplitude, new List<short>() { amplitude1, amplitude2 }, 2000);
        }

        private List<short> DrivePhaseDelays()
        {
            List<short> data = new List<short>() { Params.DrivePhaseDelay1, Params.DrivePhaseDelay2, Params.DrivePhaseDelay3 };
            if (IsHI01)
            {
                data.Add(Params.DrivePhaseDelay4);
            }
            return data;
        }

        private List<short> CorrelatorDelaysHi01()
        {
            return new List<short>() { Params.CorrelatorDelay1, Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4 };
        }

        private List<short> PhaseDelay()
        {
            return new List<short>() { Params.DrivePhaseDelay, Params.OffsetPhaseDelay, Params.OffsetAmplitude, Params.GSelect };
        }

        /// <summary>
        /// Runs the command through the data collector, which waits for the calibration ID to
        /// change; a command the chip does not take fails the step.
        /// </summary>
        private bool Execute(Action action, string actionName, ref uint calibID)
        {
            try
            {
                calibID = DataCollector.ExecuteCommand(action, actionName, 4000, 3);
                return true;
            }
            catch (Exception ex)
            {
                Logger.AddError("{0}: {1}", StepName, ex.Message);
                return false;
            }
        }
    }
}
