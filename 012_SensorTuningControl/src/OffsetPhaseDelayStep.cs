/*
 * Finds the offset phase delay by sweeping -16 to 15 and keeping the value with the largest
 * sampled average. On FP35 or HI01 it first writes channel offset, drive phase delay, correlator
 * delay and offset amplitude. It then tunes two slots from the receive columns, split into four
 * bands that are averaged in pairs. On other chips only channel offset is written, then a single
 * OffsetPhaseDelay is swept through SetPhaseDelay against the whole-matrix average. A failed write
 * sets State to Failed, and Tune turns any other outcome into Passed.
 */
using System;
using TouchController;
using Shared;
using System.Collections.Generic;

namespace SensorTuningControl
{
    class OffsetPhaseDelayStep : SensorTuningStepBase
    {
        public OffsetPhaseDelayStep(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Offset Phase Delay";
        }

        public override void InitAutoTuningParams()
        {
            // Sets all three amplitude fields to 255. The phase delays being tuned are not seeded
            // here.
            this.Params.OffsetAmplitude1 = 255;
            this.Params.OffsetAmplitude2 = 255;
            this.Params.OffsetAmplitude = 255;
        }

        public override void GetTuningResult(SensorTuningParams results)
        {
            results.OffsetPhaseDelay = Params.OffsetPhaseDelay;
            results.OffsetPhaseDelay1 = Params.OffsetPhaseDelay1;
            results.OffsetPhaseDelay2 = Params.OffsetPhaseDelay2;
        }

        public override void Tune(bool isAuto)
        {
            PostInBlue(LogLevels.One, "Finding Offset Phase Delay ...");
            this.State = StepState.Running;

            InitChipState();

            if (!SetChannelOffset())
            {
                this.State = StepState.Failed;
                return;
            }

            if (IsFP35 || IsHI01)
            {
                if (!SetDrivePhaseDelay())
                {
                    this.State = StepState.Failed;
                    return;
                }

                if (!SetCorrelatorDelay())
                {
                    this.State = StepState.Failed;
                    return;
                }

                if (!SetOffsetAmplitude())
                {
                    this.State = StepState.Failed;
                    return;
                }

                FindingOffsetPhaseDelayFP35();
            }
            else
            {
                // On this path only channel offset has been written before the sweep.
                FindingOffsetPhaseDelayFP31();
            }

            if (this.State != StepState.Failed)
            {
                this.State = StepState.Passed;
            }
        }

        private void FindingOffsetPhaseDelayFP35()
        {
            int i = 0;
            uint count = 300;

            Dictionary<short, short> wav12Average = new Dictionary<short, short>();
            Dictionary<short, short> wav34Average = new Dictionary<short, short>();

            List<Channels> rxChannels = TouchDevice.Configuration.TouchConfig.RxArray;
            List<Channels> rxValidChannels = new List<Channels>();
            // On HI01 only the first 20 receive channels are used, as in the correlator step.
            int rxCount =  IsHI01 ? 20 : rxChannels.Count;
            for (int j = 0; j < rxCount; j++)
            {
                Channels channel = new Channels();
                channel.Clone(rxChannels[j]);
                rxValidChannels.Add(channel);
            }

            // Same four-band split as the correlator step. With 20 columns the bands are 0-4, 5-9,
            // 10-14 and 15-19.
            int num = 4;
            int rxChCountSize = rxValidChannels.Count;
            int wav1Col = rxChCountSize / num - 1;
            int wav2Col = rxChCountSize / num + wav1Col;
            int wav3Col = rxChCountSize / num + wav2Col;
            int wav4Col = rxChCountSize - 1;

            for (short val = -16; val <= 15; val++)
            {
                i++;
                ProgressValue = (int)((i * 100.0) / 32.0 + 0.5);
                Params.OffsetPhaseDelay1 = val;
                Params.OffsetPhaseDelay2 = val;

                Result = string.Format("{0}, {1}", val, val);

                // count is passed by ref and then used as the sample count for GetAverageMatrix.
                if (!SetOffsetPhaseDelay(ref count))
                {
                    this.State = StepState.Failed;
                    return;
                }
                List<List<int>> matrix = XMatrix.GetValueMatrix(DataCollector.GetAverageMatrix(SampleCount, 10000, count, null));

                short wav12 = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, 0, wav1Col);
                short wav34 = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, wav1Col + 1, wav2Col);
                short wav56 = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, wav2Col + 1, wav3Col);
                short wav78 = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, wav3Col + 1, wav4Col);

                // Slot 1 combines bands 1 and 3, and slot 2 combines bands 2 and 4. Math.Round
                // rounds halves to even, so 100.5 becomes 100 and 101.5 becomes 102.
                wav12 = (short)Math.Round((wav12 + wav56) / 2.0);
                wav34 = (short)Math.Round((wav34 + wav78) / 2.0);

                wav12Average.Add(val, wav12);
                wav34Average.Add(val, wav34);

                string info = string.Format("SetOffsetPhaseDealy({0}), Sense(0-{1})={2}, Sense({3}-{4})={5} ",
                    val, wav1Col, wav12, wav1Col + 1, wav2Col, wav34);

                PostInBlack(LogLevels.Two, info);
            }

            // Unlike the drive and correlator searches, the largest average wins here.
            Params.OffsetPhaseDelay1 = XList.FindMaximKey(wav12Average);
            Params.OffsetPhaseDelay2 = XList.FindMaximKey(wav34Average);

            Result = string.Format("{0}, {1}", Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2);
            PostInBlue(LogLevels.Two, "Found Best Offset Phase Delay = {0}, {1}", Params.OffsetPhaseDelay1, Params.OffsetPhaseDelay2);
        }

        private void FindingOffsetPhaseDelayFP31()
        {
            int i = 0;
            uint count = 300;
            Dictionary<short, short> avgValue = new Dictionary<short, short>();

            // Thirty-two values, with progress computed the same way as in the multi-band sweep.
            for (short val = -16; val <= 15; val++)
            {
                i++;
                ProgressValue = (int)((i * 100.0) / 32.0 + 0.5);
                Params.OffsetPhaseDelay = val;
                Result = Params.OffsetPhaseDelay.ToString();
                if (!SetPhaseDelay(ref count))
                {
                    this.State = StepState.Failed;
                    return;
                }

                List<List<TestPixel>> matrix = DataCollector.GetAverageMatrix(SampleCount, 10000, count, null);
                short averageValue = (short)XMatrix.FindAverage(matrix);
                avgValue.Add(val, averageValue);
                PostInBlack(LogLevels.Two, "SetPhaseDelay({0,3}, {1,3}, {2,3}, {3,3}), AverageValue ={4}",
                                    Params.DrivePhaseDelay, Params.OffsetPhaseDelay, Params.OffsetAmplitude, Params.GSelect,
                                    averageValue);
            }

            // Largest whole-matrix average wins.
            Params.OffsetPhaseDelay = XList.FindMaximKey(avgValue);
            Result = Params.OffsetPhaseDelay.ToString();
            PostInBlue(LogLevels.Two, "Found Best Offset Phase Delay = {0}", Params.OffsetPhaseDelay);
        }
    }
}
