/*
 * Tunes phase and correlator delays on Mediatek touch controllers and collects the found values
 * into a shared SensorTuningParams through GetTuningResult. The imager steps let the firmware do
 * the sweep. InitTuning sends a TuneSetParams block and waits for SetTuningParamsDone, Tune starts
 * the sweep command through TuningFunc, and ProcessSensorTuningReport turns progress and result
 * frames into Params, Result and ProgressValue and signals _resultEvent. The Hi01 steps sweep on
 * the host instead: for each candidate delay they write it to the device, average a scan matrix
 * over channel quarters, and keep the key that XList picks per quarter. When isAuto is false, each
 * Hi01 step first calls InitHi01State and re-applies the other stored settings before it sweeps.
 */
using System;
using System.Collections.Generic;
using TouchController;
using Shared;
using System.Threading;

namespace SensorTuningControl
{
    #region Mediatek imager
    /// <summary>
    /// Correlator phase delay step for imager chips, where the firmware runs the sweep. On
    /// Mediatek_A4V a second sweep, B, follows the first, and both sets of four delays are kept.
    /// </summary>
    class CorrelatorDelayStepImager : TouchFusionSensorTuningStepBase
    {
         /// <summary>
         /// Leaves TouchDevice, StepID and StepName unassigned, and adds no channel offsets.
         /// </summary>
         public CorrelatorDelayStepImager()
        {
        }

        public CorrelatorDelayStepImager(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Correlator Phase Delay";
            // Adds one zero offset per RxCount so that InitTuning sends RxCount offset words after
            // the count word, matching the 21 + RxCount length it announces.
            for (int i = 0; i < RxCount; i++)
            {
                Params.ChannelOffsetList.Add(0);
            }
        }

        /// <summary>
        /// Fills the display strings from the current Params before tuning. A4V shows the four A
        /// delays with a trailing ellipsis and puts all eight A and B delays in the tip. Hi04,
        /// Hi05, Hi06 and F04 show four delays. Any other chip leaves Result and ResultsTip
        /// untouched.
        /// </summary>
        public override void InitAutoTuningParams()
        {
            if (TouchDevice.ChipID == ChipID.Mediatek_A4V)
            {
                Result = string.Format("{0}, {1}, {2}, {3}...", Params.CorrelatorDelay1,
                    Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4);

                ResultsTip = string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}", Params.CorrelatorDelay1,
                    Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4, Params.CorrelatorDelayB1,
                    Params.CorrelatorDelayB2, Params.CorrelatorDelayB3, Params.CorrelatorDelayB4);

            }
            else if (TouchDevice.ChipID == ChipID.Mediatek_Hi04 || TouchDevice.ChipID == ChipID.Mediatek_Hi05
                || TouchDevice.ChipID == ChipID.Mediatek_Hi06 || TouchDevice.ChipID == ChipID.Mediatek_F04)
            {
                Result = string.Format("{0}, {1}, {2}, {3}", Params.CorrelatorDelay1,
                    Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4);
                ResultsTip = "Scan results";
            }
        }

        public override void GetTuningResult(SensorTuningParams results)
        {
            // Copying onto the same instance would change nothing, so the method returns early.
            if (ReferenceEquals(Params, results))
                return;
            results.CorrelatorDelay = Params.CorrelatorDelay;
            results.CorrelatorDelay1 = Params.CorrelatorDelay1;
            results.CorrelatorDelay2 = Params.CorrelatorDelay2;
            results.CorrelatorDelay3 = Params.CorrelatorDelay3;
            results.CorrelatorDelay4 = Params.CorrelatorDelay4;
            results.CorrelatorDelayB1 = Params.CorrelatorDelayB1;
            results.CorrelatorDelayB2 = Params.CorrelatorDelayB2;
            results.CorrelatorDelayB3 = Params.CorrelatorDelayB3;
            results.CorrelatorDelayB4 = Params.CorrelatorDelayB4;
        }

        public override void Tune(bool isAuto)
        {
            PostInBlue(LogLevels.One, "Finding Correlator Delay ...");

            // The first sweep fills CorrelatorDelay1..4 through the CorrelationPhaseDelayResult
            // report.
            TuningFunc(isAuto, MTPCommandID.TuneCorrelationPhaseDelay);

            // Only A4V runs the B sweep, after a 100 ms pause. The B sweep fills
            // CorrelatorDelayB1..4 through CorrelationPhaseDelayResultB.
            if (TouchDevice.ChipID == ChipID.Mediatek_A4V)
            {
                Thread.Sleep(100);
                PostInBlue(LogLevels.One, "Finding Correlator Delay B ...");
                TuningFunc(isAuto, MTPCommandID.TuneCorrelationPhaseDelayB);
            }
        }

        protected override void ProcessSensorTuningReport(object sender, DataFrame frame)
        {
            // Handles each device frame. The report id decides which branch runs, and frames with
            // other ids are ignored.
            MTPReportID reportID = TouchDevice.GetReportID(frame.Bytes);
            if (reportID == MTPReportID.CorrelationPhaseDelayReportB
                || reportID == MTPReportID.CorrelationPhaseDelayReport)
            {
                // Progress frames carry the delay under test as an Int16 at byte 8. Progress
                // scales it over 0..127 with rounding, so delay 64 gives 64 * 100 / 127 + 0.5 =
                // 50.9, which truncates to 50.
                short delay = BytesConverter.ToInt16(frame.Bytes, 8);
                Result = string.Format("{0}, {1}, {2}, {3}", delay, delay, delay, delay);
                ProgressValue = (int)(delay * 100.0 / 127.0 + 0.5);

                // The Int16 at byte 6 is a count of words to skip past byte 8. A count of 1 gives
                // index 10, so the five words read next sit at bytes 10, 12, 14, 16 and 18.
                int index = 8 + 2 * BytesConverter.ToInt16(frame.Bytes, 6);
                var cgd = BytesConverter.ToInt16(frame.Bytes, index);
                var res0 = BytesConverter.ToInt16(frame.Bytes, index + 2);
                var res1 = BytesConverter.ToInt16(frame.Bytes, index + 4);
                var res2 = BytesConverter.ToInt16(frame.Bytes, index + 6);
                var res3 = BytesConverter.ToInt16(frame.Bytes, index + 8);

                // The same delay is printed four times because progress frames report a single
                // delay for all four slots. The log shows the four values read after the skipped
                // words.
                var msg = string.Format("SetCorrelatorDelay({0,3}, {1,3}, {2,3}, {3,3}): {4,5}, {5,5}, {6,5}, {7,5}",
                    delay, delay, delay, delay, res0, res1, res2, res3);
                PostInBlack(LogLevels.Two, msg);
            }
            else if (reportID == MTPReportID.CorrelationPhaseDelayResult)
            {
                ProgressValue = 100;
                // The result frame holds the four best delays as consecutive Int16 values at bytes
                // 6, 8, 10 and 12.
                Params.CorrelatorDelay1 = BytesConverter.ToInt16(frame.Bytes, 6);
                Params.CorrelatorDelay2 = BytesConverter.ToInt16(frame.Bytes, 8);
                Params.CorrelatorDelay3 = BytesConverter.ToInt16(frame.Bytes, 10);
                Params.CorrelatorDelay4 = BytesConverter.ToInt16(frame.Bytes, 12);
                PostInBlue(LogLevels.Two, "Found Best CGD = {0}, {1}, {2}, {3}",
                    Params.CorrelatorDelay1, Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4);
                // Only Hi04, Hi05 and Hi06 refresh Result here. A4V waits for the B result so it
                // can show all eight values.
                if (TouchDevice.ChipID == ChipID.Mediatek_Hi04 || TouchDevice.ChipID == ChipID.Mediatek_Hi05
                    || TouchDevice.ChipID == ChipID.Mediatek_Hi06)
                {
                    Result = string.Format("{0}, {1}, {2}, {3}", Params.CorrelatorDelay1,
                        Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4);
                    ResultsTip = "Scan results";
                }
                // Signals that the sweep's final values are stored in Params.
                _resultEvent.Set();
            }
            else if (reportID == MTPReportID.CorrelationPhaseDelayResultB)
            {
                ProgressValue = 100;
                Params.CorrelatorDelayB1 = BytesConverter.ToInt16(frame.Bytes, 6);
                Params.CorrelatorDelayB2 = BytesConverter.ToInt16(frame.Bytes, 8);
                Params.CorrelatorDelayB3 = BytesConverter.ToInt16(frame.Bytes, 10);
                Params.CorrelatorDelayB4 = BytesConverter.ToInt16(frame.Bytes, 12);
                PostInBlue(LogLevels.Two, "Found Best CGD (B) = {0}, {1}, {2}, {3}",
                    Params.CorrelatorDelayB1, Params.CorrelatorDelayB2, Params.CorrelatorDelayB3, Params.CorrelatorDelayB4);
                if (TouchDevice.ChipID == ChipID.Mediatek_A4V)
                {
                    // The A delays shown here are the ones stored by the earlier
                    // CorrelationPhaseDelayResult frame, now combined with the B delays just read.
                    Result = string.Format("{0}, {1}, {2}, {3}...", Params.CorrelatorDelay1,
                        Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4);
                    ResultsTip = string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}", Params.CorrelatorDelay1,
                         Params.CorrelatorDelay2, Params.CorrelatorDelay3, Params.CorrelatorDelay4, Params.CorrelatorDelayB1,
                         Params.CorrelatorDelayB2, Params.CorrelatorDelayB3, Params.CorrelatorDelayB4);
                }
                _resultEvent.Set();
            }
            else if (reportID == MTPReportID.SetTuningParamsDone)
            {
                // Releases the wait in InitTuning.
                _setParamsDoneEvent.Set();
            }
        }

        /// <summary>
        /// Builds the TuneSetParams word list. It is a length word, the command id, a four-word
        /// header, then counted groups: channel offsets, four drive phase delays, four correlator
        /// delays, two offset phase delays and one split delay. The length word is 21 + RxCount,
        /// which is the number of words after it when ChannelOffsetList holds RxCount entries: the
        /// four header words plus 1 + RxCount + 5 + 5 + 3 + 2.
        /// </summary>
        protected override bool InitTuning(bool isAuto)
        {
            List<short> cmdArgs = new List<short>();
            cmdArgs.Add((short)(21 + RxCount));
            cmdArgs.Add((short)MTPCommandID.TuneSetParams);
            // ScanFrequency is scaled by ten and cast to short.
            cmdArgs.Add((short)(Params.ScanFrequency * 10));
            cmdArgs.Add(Params.ScanCycle);
            cmdArgs.Add(Params.GSelect);
            cmdArgs.Add((short)SampleCount);

            if (isAuto)
            {
                cmdArgs.Add((short)RxCount);
                cmdArgs.AddRange(Params.ChannelOffsetList);

                cmdArgs.Add((short)4);
                cmdArgs.Add(Params.DrivePhaseDelay1);
                cmdArgs.Add(Params.DrivePhaseDelay2);
                cmdArgs.Add(Params.DrivePhaseDelay3);
                cmdArgs.Add(Params.DrivePhaseDelay4);

                // In auto mode the correlator group is four zeros, since the firmware sweeps those
                // values itself.
                cmdArgs.Add(4);
                for (int i = 0; i < 4; i++)
                {
                    cmdArgs.Add(0);
                }

                cmdArgs.Add(2);
                // Auto mode uses fixed offset phase delays of -16 and 0 on Hi05 and Hi06, and -16
                // and -16 on other chips. The split delay is 0.
                if (TouchDevice.ChipID == ChipID.Mediatek_Hi05 || TouchDevice.ChipID == ChipID.Mediatek_Hi06)
                {
                    cmdArgs.Add(-16);
                    cmdArgs.Add(0);
                }
                else
                {
                    cmdArgs.Add(-16);
                    cmdArgs.Add(-16);
                }

                cmdArgs.Add(1);
                cmdArgs.Add(0);
            }
            else
            {
                cmdArgs.Add((short)RxCount);
                cmdArgs.AddRange(Params.ChannelOffsetList);

                cmdArgs.Add((short)4);
                cmdArgs.Add(Params.DrivePhaseDelay1);
                cmdArgs.Add(Params.DrivePhaseDelay2);
                cmdArgs.Add(Params.DrivePhaseDelay3);
                cmdArgs.Add(Params.DrivePhaseDelay4);

                // Manual mode also sends zeros for the correlator group, but takes the offset
                // phase delays and the split delay from Params.
                cmdArgs.Add((short)4);
                for (int i = 0; i < 4; i++)
                {
                    cmdArgs.Add(0);
                }

                cmdArgs.Add((short)2);
                cmdArgs.Add(Params.OffsetPhaseDelay1);
                cmdArgs.Add(Params.OffsetPhaseDelay2);
                cmdArgs.Add((short)1);
                cmdArgs.Add(Params.MutualOffsetSplitPhaseDelay);
            }

            // Returns false if the send fails. Otherwise it waits up to 5000 ms for
            // SetTuningParamsDone and returns false on timeout.
            if (TouchDevice.SendSensorTuningCmd(MTPCommandID.TuneSetParams, cmdArgs))
            {
                return _setParamsDoneEvent.WaitOne(5000);
            }
            return false;
        }
    }

    /// <summary>
    /// Drive phase delay step for imager chips. The firmware sweeps the delay and reports progress
    /// and four best values, one per waveform.
    /// </summary>
    class DrivePhaseDelayStepImager : TouchFusionSensorTuningStepBase
    {
         /// <summary>
         /// Leaves TouchDevice, StepID and StepName unassigned, and adds no channel offsets.
         /// </summary>
         public DrivePhaseDelayStepImager()
        {
        }

        public DrivePhaseDelayStepImager(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Drive Phase Delay";
            // Adds one zero offset per RxCount, keeping the 21 + RxCount length word in InitTuning
            // correct.
            for (int i = 0; i < RxCount; i++)
            {
                Params.ChannelOffsetList.Add(0);
            }
        }

        /// <summary>
        /// Shows the stored four drive delays before tuning, on every chip.
        /// </summary>
        public override void InitAutoTuningParams()
        {
            Result = string.Format("{0}, {1}, {2}, {3}", Params.DrivePhaseDelay1,
                Params.DrivePhaseDelay2, Params.DrivePhaseDelay3, Params.DrivePhaseDelay4);
            ResultsTip = "Scan results";
        }

        public override void GetTuningResult(SensorTuningParams results)
        {
            // Copying onto the same instance would change nothing, so the method returns early.
            if (ReferenceEquals(Params, results))
                return;
            results.DrivePhaseDelay = Params.DrivePhaseDelay;
            results.DrivePhaseDelay1 = Params.DrivePhaseDelay1;
            results.DrivePhaseDelay2 = Params.DrivePhaseDelay2;
            results.DrivePhaseDelay3 = Params.DrivePhaseDelay3;
            results.DrivePhaseDelay4 = Params.DrivePhaseDelay4;
        }

        public override void Tune(bool isAuto)
        {
            PostInBlue(LogLevels.One, "Finding Drive Phase Delay ...");

            TuningFunc(isAuto, MTPCommandID.TuneDrivePhaseDelay);
        }

        protected override void ProcessSensorTuningReport(object sender, DataFrame frame)
        {
            MTPReportID reportID = TouchDevice.GetReportID(frame.Bytes);
            if (reportID == MTPReportID.DrivePhaseDelayReport)
            {
                short delay = BytesConverter.ToInt16(frame.Bytes, 8);
                Result = string.Format("{0}, {1}, {2}, {3}", delay, delay, delay, delay);
                // Progress scales the delay under test over 0..31, so delay 16 gives 16 * 100 / 31
                // + 0.5 = 52.1, which truncates to 52.
                ProgressValue = (int)(delay * 100.0 / 31.0 + 0.5);

                // Same layout as the correlator report: the Int16 at byte 6 gives the number of
                // words to skip past byte 8 before the five values. The last four are logged as
                // Wav1..Wav4.
                int index = 8 + 2 * BytesConverter.ToInt16(frame.Bytes, 6);
                var val = BytesConverter.ToInt16(frame.Bytes, index);
                var res0 = BytesConverter.ToInt16(frame.Bytes, index + 2);
                var res1 = BytesConverter.ToInt16(frame.Bytes, index + 4);
                var res2 = BytesConverter.ToInt16(frame.Bytes, index + 6);
                var res3 = BytesConverter.ToInt16(frame.Bytes, index + 8);

                var msg = string.Format("SetDrivePhaseDelay({0,3}): Wav1={1,6}, Wav2={2,6}, Wav3={3,6}, Wav4={4,6}",
                    delay, res0, res1, res2, res3);
                PostInBlack(LogLevels.Two, msg);
            }
            else if (reportID == MTPReportID.DrivePhaseDelayResult)
            {
                ProgressValue = 100;
                // The four best delays are read from bytes 6, 8, 10 and 12. Result is refreshed
                // here on every chip, then _resultEvent is signalled.
                Params.DrivePhaseDelay1 = BytesConverter.ToInt16(frame.Bytes, 6);
                Params.DrivePhaseDelay2 = BytesConverter.ToInt16(frame.Bytes, 8);
                Params.DrivePhaseDelay3 = BytesConverter.ToInt16(frame.Bytes, 10);
                Params.DrivePhaseDelay4 = BytesConverter.ToInt16(frame.Bytes, 12);
                PostInBlue(LogLevels.Two, "Found Best Drive Phase Delay = {0}, {1}, {2}, {3}",
                    Params.DrivePhaseDelay1, Params.DrivePhaseDelay2, Params.DrivePhaseDelay3, Params.DrivePhaseDelay4);
                Result = string.Format("{0}, {1}, {2}, {3}", Params.DrivePhaseDelay1,
                    Params.DrivePhaseDelay2, Params.DrivePhaseDelay3, Params.DrivePhaseDelay4);
                ResultsTip = "Scan results";
                _resultEvent.Set();
            }
            else if (reportID == MTPReportID.SetTuningParamsDone)
            {
                _setParamsDoneEvent.Set();
            }
        }

        /// <summary>
        /// Has the same word layout and 21 + RxCount length rule as the correlator step's
        /// InitTuning. Here the drive group is the one being tuned.
        /// </summary>
        protected override bool InitTuning(bool isAuto)
        {
            List<short> cmdArgs = new List<short>();
            cmdArgs.Add((short)(21 + RxCount));
            cmdArgs.Add((short)MTPCommandID.TuneSetParams);
            cmdArgs.Add((short)(Params.ScanFrequency * 10));
            cmdArgs.Add(Params.ScanCycle);
            cmdArgs.Add(Params.GSelect);
            cmdArgs.Add((short)SampleCount);

            if (isAuto)
            {
                cmdArgs.Add((short)RxCount);
                cmdArgs.AddRange(Params.ChannelOffsetList);

                // Auto mode zeroes both the drive and correlator groups and uses the same
                // chip-dependent fixed offset phase delays as the correlator step.
                cmdArgs.Add((short)4);
                for (int i = 0; i < 4; i++)
                {
                    cmdArgs.Add(0);
                }

                cmdArgs.Add((short)4);
                for (int i = 0; i < 4; i++)
                {
                    cmdArgs.Add(0);
                }

                cmdArgs.Add((short)2);
                if (TouchDevice.ChipID == ChipID.Mediatek_Hi05 || TouchDevice.ChipID == ChipID.Mediatek_Hi06)
                {
                    cmdArgs.Add(-16);
                    cmdArgs.Add(0);
                }
                else
                {
                    cmdArgs.Add(-16);
                    cmdArgs.Add(-16);
                }

                cmdArgs.Add(1);
                for (int i = 0; i < 1; i++)
                {
                    cmdArgs.Add(0);
                }
            }
            else
            {
                cmdArgs.Add((short)RxCount);
                cmdArgs.AddRange(Params.ChannelOffsetList);

                // Manual mode zeroes the drive group and sends the stored correlator delays.
                cmdArgs.Add((short)4);
                for (int i = 0; i < 4; i++)
                {
                    cmdArgs.Add(0);
                }

                cmdArgs.Add((short)4);
                // Each correlator word packs the A delay in the low byte and the B delay in the
                // high byte. A = 20 and B = 3 give 20 + 768 = 788.
                cmdArgs.Add((short)(Params.CorrelatorDelay1 + (Params.CorrelatorDelayB1 << 8)));
                cmdArgs.Add((short)(Params.CorrelatorDelay2 + (Params.CorrelatorDelayB2 << 8)));
                cmdArgs.Add((short)(Params.CorrelatorDelay3 + (Params.CorrelatorDelayB3 << 8)));
                cmdArgs.Add((short)(Params.CorrelatorDelay4 + (Params.CorrelatorDelayB4 << 8)));

                cmdArgs.Add((short)2);
                cmdArgs.Add(Params.OffsetPhaseDelay1);
                cmdArgs.Add(Params.OffsetPhaseDelay2);
                cmdArgs.Add((short)1);
                cmdArgs.Add(Params.MutualOffsetSplitPhaseDelay);
            }

            // Returns false if the send fails, or if SetTuningParamsDone does not arrive within
            // 5000 ms.
            if (TouchDevice.SendSensorTuningCmd(MTPCommandID.TuneSetParams, cmdArgs))
            {
                return _setParamsDoneEvent.WaitOne(5000);
            }
            return false;
        }
    }
    #endregion

    #region Mediatek non-imager
    /// <summary>
    /// Offset phase delay step for Hi01 that sweeps on the host. It finds two delays, one from the
    /// first and third receive quarters and one from the second and fourth.
    /// </summary>
    class OffsetPhaseDelayStepHi01 : SensorTuningStepBase
    {
        public OffsetPhaseDelayStepHi01(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Offset Phase Delay";
        }

        public override void InitAutoTuningParams()
        {
        }

        public override void GetTuningResult(Shared.SensorTuningParams results)
        {
            // Copies unconditionally. Unlike the imager steps, there is no same-instance check.
            results.OffsetPhaseDelay = Params.OffsetPhaseDelay;
            results.OffsetPhaseDelay1 = Params.OffsetPhaseDelay1;
            results.OffsetPhaseDelay2 = Params.OffsetPhaseDelay2;
        }

        public override void Tune(bool isAuto)
        {
            PostInBlue(LogLevels.One, "Finding Offset Phase Delay ...");
            State = StepState.Running;

            // Manual runs restore the device state and re-apply the stored channel offsets, drive
            // phase delay and correlator delays before sweeping. The first failure marks the step
            // Failed and stops.
            if (!isAuto)
            {
                InitHi01State();

                if (!SetChannelOffset())
                {
                    State = StepState.Failed;
                    return;
                }

                if (!SetDrivePhaseDelay())
                {
                    State = StepState.Failed;
                    return;
                }

                if (!SetCorrelatorDelayHi01())
                {
                    State = StepState.Failed;
                    return;
                }
            }

            // The sweep sets State to Failed itself when a write fails, so the state is checked
            // here.
            FindingOffsetPhaseDelayHi01();
            if (State == StepState.Failed)
            {
                return;
            }

            // Writes the two chosen delays, with 255 for the remaining two arguments, and marks
            // the step Passed only if this write succeeds.
            if (!SetOffsetPhaseDelay(Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2, (short)255, (short)255))
            {
                State = StepState.Failed;
                return;
            }
            State = StepState.Passed;
        }

        private void FindingOffsetPhaseDelayHi01()
        {
            // txOption starts at 300 and is passed by ref to the setter. Whatever value the setter
            // leaves in it is then used to read the averaged matrix.
            var numberOfSteps = 0;
            uint txOption = 300;

            Dictionary<short, short> diffL = new Dictionary<short, short>();
            Dictionary<short, short> diffH = new Dictionary<short, short>();
           
            List<Channels> channels = TouchDevice.Configuration.TouchConfig.RxArray;
            int rxCount = channels.Count;
            // Splits the receive channels into four ranges, with the last range absorbing any
            // remainder. rxCount 16 gives 0-3, 4-7, 8-11 and 12-15. rxCount 18 gives 0-3, 4-7,
            // 8-11 and 12-17.
            int rxQuarter1 = rxCount / 4 - 1;  
            int rxQuarter2 = rxCount / 4 + rxQuarter1;
            int rxQuarter3 = rxCount / 4 + rxQuarter2;
            int rxQuarter4 = rxCount - 1;

            // Sweeps 32 values from -16 to 15. Progress goes from 3 at the first step (1 * 100 /
            // 32 + 0.5 = 3.6) to 100 at the last.
            for (short index = -16; index <= 15; index++)
            {
                numberOfSteps++;
                ProgressValue = (int)(numberOfSteps * 100.0 / 32 + 0.5);
                Params.OffsetPhaseDelay1 = index;
                Params.OffsetPhaseDelay2 = index;
                Result = string.Format("{0}, {1}", index, index);
                // Both delays are set to the same candidate each step, and 255 is passed for the
                // other two arguments, as in the final write in Tune.
                if (!SetOffsetPhaseDelay(Params.OffsetPhaseDelay1,Params.OffsetPhaseDelay2, (short)255, (short)255, ref txOption))
                {
                    State = StepState.Failed;
                    return;
                }
                List<List<int>> scanData = XMatrix.GetValueMatrix(DataCollector.GetAverageMatrix(SampleCount, 10000, txOption, null));
                short sumRxQ1 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels(scanData, channels, 0, rxQuarter1));
                short sumRxQ2 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels(scanData, channels, rxQuarter1 + 1, rxQuarter2));
                short sumRxQ3 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels(scanData, channels, rxQuarter2 + 1, rxQuarter3));
                short sumRxQ4 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels(scanData, channels, rxQuarter3 + 1, rxQuarter4));

                // The first and third quarter averages are combined into the L value, and the
                // second and fourth into the H value. Averages of 100 and 103 give 101.5, which
                // rounds to 102. The log therefore shows these combined values under the first two
                // ranges.
                sumRxQ1 = (short)Math.Round((sumRxQ1 + sumRxQ3) / 2.0);
                sumRxQ2 = (short)Math.Round((sumRxQ2 + sumRxQ4) / 2.0);

                // Keys are unique because index increases every pass, so Dictionary.Add does not
                // throw.
                diffL.Add(index, sumRxQ1);
                diffH.Add(index, sumRxQ2);

                var message = string.Format("SetOffsetPhaseDealy({0}), " +
                    "Sense(0-{1})={2}, Sense({3}-{4})={5} ",
                    index, rxQuarter1, sumRxQ1, rxQuarter1 + 1, rxQuarter2, sumRxQ2);
                PostInBlack(LogLevels.Two, message);
            }

            // Each delay is the key XList.FindMaximKey picks from its table of combined averages.
            Params.OffsetPhaseDelay1 = XList.FindMaximKey(diffL);
            Params.OffsetPhaseDelay2 = XList.FindMaximKey(diffH);

            Result = string.Format("{0}, {1}", Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2);
            PostInBlue(LogLevels.Two, "Found Best Offset Phase Delay = {0}, {1}",
                Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2);
        }
    }

    /// <summary>
    /// Drive phase delay step for Hi01. It sweeps one shared delay on the host, then keeps a
    /// separate best value for each of four transmit quarters.
    /// </summary>
    class DrivePhaseDelayStepHi01 : SensorTuningStepBase
    {
        public DrivePhaseDelayStepHi01(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Drive Phase Delay";
        }

        public override void InitAutoTuningParams()
        {
        }

        public override void GetTuningResult(Shared.SensorTuningParams results)
        {
            results.DrivePhaseDelay = Params.DrivePhaseDelay;
            results.DrivePhaseDelay1 = Params.DrivePhaseDelay1;
            results.DrivePhaseDelay2 = Params.DrivePhaseDelay2;
            results.DrivePhaseDelay3 = Params.DrivePhaseDelay3;
            results.DrivePhaseDelay4 = Params.DrivePhaseDelay4;
        }

        public override void Tune(bool isAuto)
        {
            PostInBlue(LogLevels.One, "Finding Drive Phase Delay ...");
            State = StepState.Running;

            // Manual runs restore state and re-apply the channel offsets, stored offset phase
            // delays and correlator delays. Auto runs zero all four offset phase delay arguments
            // before sweeping.
            if (!isAuto)
            {
                InitHi01State();
                if (!SetChannelOffset())
                {
                    State = StepState.Failed;
                    return;
                }
                if (!SetOffsetPhaseDelay(Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2, (short)0, (short)0))
                {
                    State = StepState.Failed;
                    return;
                }

                if (!SetCorrelatorDelayHi01())
                {
                    State = StepState.Failed;
                    return;
                }
                
            }
            else if (!SetOffsetPhaseDelay((short)0, (short)0, (short)0, (short)0))
            {
                State = StepState.Failed;
                return;
            }
            
            // The sweep sets State to Failed on a write error, so the state is checked before the
            // chosen delays are applied.
            FindingDrivePhaseDelayHi01();
            if (State == StepState.Failed)
            {
                return;
            }

            // Applies the four chosen drive delays. The step is Passed only if this write
            // succeeds.
            if (!SetDrivePhaseDelay())
            {
                State = StepState.Failed;
                return;
            }
            State = StepState.Passed;
        }
        
        private void FindingDrivePhaseDelayHi01()
        {
            var numberOfSteps = 0;
            uint txOption = 300;

            Dictionary<short, short> diff0 = new Dictionary<short, short>();
            Dictionary<short, short> diff1 = new Dictionary<short, short>();
            Dictionary<short, short> diff2 = new Dictionary<short, short>();
            Dictionary<short, short> diff3 = new Dictionary<short, short>();

            // Splits the transmit channels into quarters the same way the receive split works,
            // with the remainder going to the last range. txCount 12 gives 0-2, 3-5, 6-8 and 9-11.
            var txCount = TouchDevice.Configuration.TouchConfig.TxArray.Count;
            int txQuarter1 = txCount / 4 - 1;  
            int txQuarter2 = txCount / 4 + txQuarter1;
            int txQuarter3 = txCount / 4 + txQuarter2;
            int txQuarter4 = txCount - 1;

            // Sweeps 0 to 31, 32 steps in all. All four drive delays get the same candidate each
            // step, because the quarters are measured separately from the same scan.
            for (short index = 0; index <= 31; index++)
            {
                numberOfSteps++;
                ProgressValue = (int)(numberOfSteps * 100.0 / 32 + 0.5);
                Params.DrivePhaseDelay1 = index;
                Params.DrivePhaseDelay2 = index;
                Params.DrivePhaseDelay3 = index;
                Params.DrivePhaseDelay4 = index;
                Result = string.Format("{0}, {1}, {2}, {3}", index, index, index, index);
                if (!SetDrivePhaseDelay(ref txOption))
                {
                    State = StepState.Failed;
                    return;
                }
                List<List<int>> scanData = XMatrix.GetValueMatrix(DataCollector.GetAverageMatrix(SampleCount, 10000, txOption, null));
                // Transmit quarters are averaged over matrix rows, while the receive-based steps
                // average columns.
                short sumTxQ1 = (short)Math.Round(XMatrix.FindRowAverageForConnectedChannels(scanData,
                    TouchDevice.Configuration.TouchConfig.TxArray, 0, txQuarter1));
                short sumTxQ2 = (short)Math.Round(XMatrix.FindRowAverageForConnectedChannels(scanData,
                    TouchDevice.Configuration.TouchConfig.TxArray, txQuarter1 + 1, txQuarter2));
                short sumTxQ3 = (short)Math.Round(XMatrix.FindRowAverageForConnectedChannels(scanData,
                    TouchDevice.Configuration.TouchConfig.TxArray, txQuarter2 + 1, txQuarter3));
                short sumTxQ4 = (short)Math.Round(XMatrix.FindRowAverageForConnectedChannels(scanData,
                    TouchDevice.Configuration.TouchConfig.TxArray, txQuarter3 + 1, txQuarter4));

                diff0.Add(index, sumTxQ1);
                diff1.Add(index, sumTxQ2);
                diff2.Add(index, sumTxQ3);
                diff3.Add(index, sumTxQ4);

                var message = string.Format("SetDrivePhaseDelay({0}): Wav1={1}, Wav2={2}, Wav3={3}, Wav4={4}", index,
                    sumTxQ1, sumTxQ2, sumTxQ3, sumTxQ4);
                PostInBlack(LogLevels.Two, message);
            }

            // Each quarter's delay is the key XList.FindMinumKey picks from its own table, so the
            // four final delays can differ.
            Params.DrivePhaseDelay1 = XList.FindMinumKey(diff0);
            Params.DrivePhaseDelay2 = XList.FindMinumKey(diff1);
            Params.DrivePhaseDelay3 = XList.FindMinumKey(diff2);
            Params.DrivePhaseDelay4 = XList.FindMinumKey(diff3);
            PostInBlue(LogLevels.Two, "Found Best Drive Phase Delay = {0}, {1}, {2}, {3}",
                Params.DrivePhaseDelay1, Params.DrivePhaseDelay2, Params.DrivePhaseDelay3, Params.DrivePhaseDelay4);
            Result = string.Format("{0}, {1}, {2}, {3}", Params.DrivePhaseDelay1, Params.DrivePhaseDelay2,
                Params.DrivePhaseDelay3, Params.DrivePhaseDelay4);
        }
    }

    /// <summary>
    /// Correlator delay step for Hi01 that sweeps on the host. Each of the four receive quarters
    /// yields its own correlator delay.
    /// </summary>
    class CorrelatorDelayStepHi01 : SensorTuningStepBase
    {
        public CorrelatorDelayStepHi01(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Correlator Phase Delay";
        }

        public override void InitAutoTuningParams()
        {
        }

        public override void GetTuningResult(Shared.SensorTuningParams results)
        {
            results.CorrelatorDelay = Params.CorrelatorDelay;
            results.CorrelatorDelay1 = Params.CorrelatorDelay1;
            results.CorrelatorDelay2 = Params.CorrelatorDelay2;
            results.CorrelatorDelay3 = Params.CorrelatorDelay3;
            results.CorrelatorDelay4 = Params.CorrelatorDelay4;
        }

        public override void Tune(bool isAuto)
        {
            var numberOfSteps = 0;
            uint txOption = 300;
            PostInBlue(LogLevels.One, "Finding Correlator Delay ...");
            State = StepState.Running;
            // Manual runs restore state and re-apply the channel offsets, stored offset phase
            // delays and drive delays. Auto runs only zero the offset phase delays.
            if (!isAuto)
            {
                InitHi01State();

                if (!SetChannelOffset())
                {
                    State = StepState.Failed;
                    return;
                }

                if (!SetOffsetPhaseDelay(Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2, (short)0, (short)0))
                {
                    State = StepState.Failed;
                    return;
                }

                if (!SetDrivePhaseDelay())
                {
                    State = StepState.Failed;
                    return;
                }
            }
            else if (!SetOffsetPhaseDelay((short)0, (short)0, (short)0, (short)0))
            {
                State = StepState.Failed;
                return;
            }

            // Keys are bytes because the candidate delays run from 0 to 127.
            Dictionary<byte, short> diff0L = new Dictionary<byte, short>();
            Dictionary<byte, short> diff0H = new Dictionary<byte, short>();
            Dictionary<byte, short> diff1L = new Dictionary<byte, short>();
            Dictionary<byte, short> diff1H = new Dictionary<byte, short>();
            List<Channels> channels = TouchDevice.Configuration.TouchConfig.RxArray;
            int rxCount = channels.Count;
            int rxQuarter1 = rxCount / 4 - 1;  
            int rxQuarter2 = rxCount / 4 + rxQuarter1;
            int rxQuarter3 = rxCount / 4 + rxQuarter2;
            int rxQuarter4 = rxCount - 1;

            // Uses 128 steps, so progress is step * 100 / 128 + 0.5. Step 64 gives exactly 50.5,
            // which truncates to 50. The byte loop ends when index reaches 128.
            for (byte index = 0; index <= 127; index++)
            {
                numberOfSteps++;
                ProgressValue = (int)(numberOfSteps * 100.0 / 128 + 0.5);
                Params.CorrelatorDelay1 = index;
                Params.CorrelatorDelay2 = index;
                Params.CorrelatorDelay3 = index;
                Params.CorrelatorDelay4 = index;

                // All four correlator delays are written with the same candidate. As in the other
                // sweeps, txOption is passed by ref to the setter before the matrix is read.
                if (!SetCorrelatorDelayHi01(ref txOption))
                {
                    State = StepState.Failed;
                    return;
                }
                Result = string.Format("{0}, {1}, {2}, {3}", index, index, index, index);
                List<List<int>> scanData = XMatrix.GetValueMatrix(DataCollector.GetAverageMatrix(SampleCount, 10000, txOption, null));
                short sumRxQ1 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels(scanData, channels, 0, rxQuarter1));
                short sumRxQ2 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels
                    (scanData, channels, rxQuarter1 + 1, rxQuarter2));
                short sumRxQ3 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels
                    (scanData, channels, rxQuarter2 + 1, rxQuarter3));
                short sumRxQ4 = (short)Math.Round(XMatrix.FindColAverageForConnectedChannels(scanData, channels, rxQuarter3 + 1, rxQuarter4));

                // The quarters map in order onto the four delays: the first range to
                // CorrelatorDelay1, through the last range to CorrelatorDelay4.
                diff0L.Add(index, sumRxQ1);
                diff0H.Add(index, sumRxQ2);
                diff1L.Add(index, sumRxQ3);
                diff1H.Add(index, sumRxQ4);

                var message = string.Format("SetCorrelatorDelay({0}, {1}, {2}, {3}), " +
                    "Sense(0-{4})={5}, Sense({6}-{7})={8}, " +
                    "Sense({9}-{10})={11}, Sense({12}-{13})={14}", index, index, index, index,
                    rxQuarter1, sumRxQ1, rxQuarter1 + 1, rxQuarter2, sumRxQ2, rxQuarter2 + 1, rxQuarter3,
                    sumRxQ3, rxQuarter3 + 1, rxQuarter4, sumRxQ4);

                PostInBlack(LogLevels.Two, message);
            }
            // Each delay is the key XList.FindMinumKey picks from its quarter's table.
            byte fCGDL1 = XList.FindMinumKey(diff0L);
            byte fCGDH1 = XList.FindMinumKey(diff0H);
            byte fCGDL2 = XList.FindMinumKey(diff1L);
            byte fCGDH2 = XList.FindMinumKey(diff1H);
            Params.CorrelatorDelay1 = fCGDL1;
            Params.CorrelatorDelay2 = fCGDH1;
            Params.CorrelatorDelay3 = fCGDL2;
            Params.CorrelatorDelay4 = fCGDH2;
            Result = string.Format("{0}, {1}, {2}, {3}", fCGDL1, fCGDH1, fCGDL2, fCGDH2);
            PostInBlue(LogLevels.Two, "Found Best CGD = {0}", Result);

            // Writes the four chosen delays. The step is Passed only if this write succeeds.
            if (!SetCorrelatorDelayHi01())
            {
                State = StepState.Failed;
                return;
            }

            State = StepState.Passed;
        }
    }
    #endregion
}
