/*
 * Finds the drive phase delay by writing each value from -16 to 15 to the device, sampling an
 * averaged matrix and keeping the value with the smallest average. On FP35 or HI01 it first writes
 * channel offset, offset phase delay, offset amplitude and correlator delay. It then searches
 * separate slots for bands of transmit rows: three bands on FP35 and four on HI01. On other chips
 * it writes channel offset and phase delay, then searches a single DrivePhaseDelay against the
 * whole-matrix average. The search helpers report a write failure only by setting State to Failed,
 * and Tune turns any other outcome into Passed.
 */
using TouchController;
using Shared;
using System.Collections.Generic;

namespace SensorTuningControl
{
    class DrivePhaseDelayStep : SensorTuningStepBase
    {
        public DrivePhaseDelayStep(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Drive Phase Delay";
        }

        public override void InitAutoTuningParams()
        {
            this.Params.OffsetPhaseDelay1 = 0;
            this.Params.OffsetPhaseDelay2 = 0;
            this.Params.OffsetAmplitude1 = 0;
            this.Params.OffsetAmplitude2 = 0;
            // 85 is 0b01010101, the packing CorrelatorDelayStep produces for field value 1 in all
            // four fields.
            this.Params.CorrelatorDelay = 85;
            // -16 is the low end of the range the search sweeps.
            this.Params.DrivePhaseDelay = -16;

            this.Params.OffsetPhaseDelay = 0;
            this.Params.OffsetAmplitude = 0;
        }

        public override void GetTuningResult(SensorTuningParams results)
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
            this.State = StepState.Running;

            InitChipState();

            // Channel offset is written on both chip paths before the branch.
            if (!SetChannelOffset())
            {
                this.State = StepState.Failed;
                return;
            }

            if (IsFP35 || IsHI01)
            {
                if (!SetOffsetPhaseDelay())
                {
                    this.State = StepState.Failed;
                    return;
                }

                if (!SetOffsetAmplitude())
                {
                    this.State = StepState.Failed;
                    return;
                }

                if (!SetCorrelatorDelay())
                {
                    this.State = StepState.Failed;
                    return;
                }

                FindingDrivePhaseDelayFP35();

            }
            else
            {
                if (!SetPhaseDelay())
                {
                    this.State = StepState.Failed;
                    return;
                }

                FindingDrivePhaseDelayFP31();
            }

            // The helpers return nothing, so this check keeps a failed search from being
            // overwritten with Passed.
            if (this.State != StepState.Failed)
            {
                this.State = StepState.Passed;
            }
        }

        private void FindingDrivePhaseDelayFP35()
        {
            int i = 0;
            uint count = 300;

            Dictionary<short, short> wav1Average = new Dictionary<short, short>();
            Dictionary<short, short> wav2Average = new Dictionary<short, short>();
            Dictionary<short, short> wav3Average = new Dictionary<short, short>();
            Dictionary<short, short> wav4Average = new Dictionary<short, short>();

            int txCount = TouchDevice.Configuration.TouchConfig.TxArray.Count;
            // The transmit rows are cut into three bands on FP35 and four on HI01. With 30 rows on
            // HI01, 30/4 = 7 gives bands 0-6, 7-13, 14-20 and 21-29.
            int num = IsFP35 ? 3 : 4;
            int wav1Row = txCount / num - 1;
            int wav2Row = txCount / num + wav1Row;
            int wav3Row = txCount / num + wav2Row;
            int wav4Row =0;
            if(IsHI01)
            {
                wav4Row = txCount - 1;
            }
            else
            {
                // On FP35 the third band is stretched to the last row so the remainder rows still
                // count. With 32 rows, 32/3 = 10 first gives 9, 19 and 29, and the third band then
                // becomes 20-31.
                wav3Row = txCount - 1;
            }
            
            // Thirty-two values, so progress runs from (100/32 + 0.5) truncated to 3 up to exactly
            // 100.
            for (short val = -16; val <= 15; val++)
            {
                i++;
                ProgressValue = (int)((i * 100.0) / 32.0 + 0.5);
                // Every slot gets the same trial value, and each band's best value is chosen
                // independently afterwards.
                Params.DrivePhaseDelay1 = val;
                Params.DrivePhaseDelay2 = val;
                Params.DrivePhaseDelay3 = val;
                Params.DrivePhaseDelay4 = val;

                if(IsHI01)
                {
                    Result = string.Format("{0}, {1}, {2}, {3}", val, val, val, val);
                }
                else
                {
                    Result = string.Format("{0}, {1}, {2}", val, val, val);
                }

                // count is passed by ref and then used as the sample count for GetAverageMatrix.
                if (!SetDrivePhaseDelay(ref count))
                {
                    this.State = StepState.Failed;
                    return;
                }

                List<List<int>> matrix = XMatrix.GetValueMatrix(DataCollector.GetAverageMatrix(SampleCount, 10000, count, null));
                short wav1 = (short)XMatrix.FindRowAverageForConnectedChannels(matrix, TouchDevice.Configuration.TouchConfig.TxArray, 0, wav1Row);
                short wav2 = (short)XMatrix.FindRowAverageForConnectedChannels(matrix, TouchDevice.Configuration.TouchConfig.TxArray, wav1Row + 1, wav2Row);
                short wav3 = (short)XMatrix.FindRowAverageForConnectedChannels(matrix, TouchDevice.Configuration.TouchConfig.TxArray, wav2Row + 1, wav3Row);
                // On FP35 wav4 stays 0 and is never recorded.
                short wav4 = (short)0;
                if( IsHI01)
                {
                    wav4 = (short)XMatrix.FindRowAverageForConnectedChannels(matrix, TouchDevice.Configuration.TouchConfig.TxArray, wav3Row + 1, wav4Row);
                }
                
                // Keys -16 to 15 are each added once, so Add cannot collide.
                wav1Average.Add(val, wav1);
                wav2Average.Add(val, wav2);
                wav3Average.Add(val, wav3);
                if (IsHI01)
                {
                    wav4Average.Add(val, wav4);
                }

                if(IsHI01)
                {
                    PostInBlack(LogLevels.Two, "SetDrivePhaseDelay({0}): Wav1={1}, Wav2={2}, Wav3={3}, Wav4={4}", val, wav1, wav2, wav3, wav4);
                }
                else
                {
                    PostInBlack(LogLevels.Two, "SetDrivePhaseDelay({0}): Wav1={1}, Wav2={2}, Wav3={3}", val, wav1, wav2, wav3);
                }
                
            }

            Params.DrivePhaseDelay1 = XList.FindMinumKey(wav1Average);
            Params.DrivePhaseDelay2 = XList.FindMinumKey(wav2Average);
            Params.DrivePhaseDelay3 = XList.FindMinumKey(wav3Average);
            // On FP35 the fourth slot ends at 0 rather than at the last swept value, 15.
            Params.DrivePhaseDelay4 = 0;
            if ( IsHI01)
            {
                Params.DrivePhaseDelay4 = XList.FindMinumKey(wav4Average);
            }
            
            if( IsHI01)
            {
                PostInBlue(LogLevels.Two, "Found Best Drive Phase Delay = {0}, {1}, {2}, {3}", Params.DrivePhaseDelay1, Params.DrivePhaseDelay2, Params.DrivePhaseDelay3, Params.DrivePhaseDelay4);
                Result = string.Format("{0}, {1}, {2}, {3}", Params.DrivePhaseDelay1, Params.DrivePhaseDelay2, Params.DrivePhaseDelay3, Params.DrivePhaseDelay4);
            }
            else
            {
                PostInBlue(LogLevels.Two, "Found Best Drive Phase Delay = {0}, {1}, {2}", Params.DrivePhaseDelay1, Params.DrivePhaseDelay2, Params.DrivePhaseDelay3);
                Result = string.Format("{0}, {1}, {2}", Params.DrivePhaseDelay1, Params.DrivePhaseDelay2, Params.DrivePhaseDelay3);
            }
            
        }

        /// <summary>
        /// Sweeps the single DrivePhaseDelay from -16 to 15 through SetPhaseDelay and averages the
        /// whole pixel matrix for each value. It keeps the value with the smallest average, or
        /// stops with State set to Failed if a write fails. The log line also shows the offset
        /// phase delay, offset amplitude and GSelect held in Params.
        /// </summary>
        private void FindingDrivePhaseDelayFP31()
        {
            uint count = 300;
            int i = 0;
            Dictionary<short, short> avgValue = new Dictionary<short, short>();

            for (short val = -16; val <= 15; val++)
            {
                i++;
                ProgressValue = (int)((i * 100.0) / 32.0 + 0.5);
                Params.DrivePhaseDelay = val;
                Result = Params.DrivePhaseDelay.ToString();
                if (!SetPhaseDelay(ref count))
                {
                    this.State = StepState.Failed;
                    return;
                }

                List<List<TestPixel>> matrix = DataCollector.GetAverageMatrix(SampleCount, 10000, count, null);
                short averageValue = (short)XMatrix.FindAverage(matrix);
                avgValue.Add(val, averageValue);
                PostInBlack(LogLevels.Two, "SetPhaseDelay({0,3}, {1,3}, {2,3}, {3,3}), AverageValue={4}",
                                    Params.DrivePhaseDelay, Params.OffsetPhaseDelay, Params.OffsetAmplitude, Params.GSelect,
                                    averageValue);
            }

            // Lowest average wins, as in the multi-band path.
            Params.DrivePhaseDelay = XList.FindMinumKey(avgValue);

            Result = Params.DrivePhaseDelay.ToString();
            PostInBlue(LogLevels.Two, "Found Best Drive Phase Delay = {0}", Params.DrivePhaseDelay);
        }
    }
}
