/*
 * Finds the correlator delay, a byte holding four 2-bit fields, one for each of four bands of
 * receive columns. It first writes offset phase delay, offset amplitude, channel offset and drive
 * phase delay from Params. If any of those writes fails, the step is marked Failed and stops. It
 * then tries field values 0 to 3 in all four fields at once, samples an averaged matrix each time,
 * and keeps the value with the smallest band average for each band. InitAutoTuningParams sets the
 * offsets and the delay to 0 before an automatic run, and GetTuningResult copies out only the
 * packed delay.
 */
using TouchController;
using Shared;
using System.Collections.Generic;

namespace SensorTuningControl
{
    class CorrelatorDelayStep : SensorTuningStepBase
    {
        public CorrelatorDelayStep(Device touchDevice, int id)
        {
            TouchDevice = touchDevice;
            StepID = id;
            StepName = "Correlator Phase Delay";
        }

        public override void InitAutoTuningParams()
        {
            this.Params.OffsetPhaseDelay1 = 0;
            this.Params.OffsetPhaseDelay2 = 0;
            this.Params.OffsetAmplitude1 = 0;
            this.Params.OffsetAmplitude2 = 0;
            this.Params.CorrelatorDelay = 0;
        }

        public override void GetTuningResult(SensorTuningParams results)
        {
            results.CorrelatorDelay = Params.CorrelatorDelay;
        }

        public override void Tune(bool isAuto)
        {
            int progress = 0;
            // Passed by ref to SetCorrelatorDelay, so whatever the setter leaves here is the count
            // handed to GetAverageMatrix.
            uint count = 300;

            PostInBlue(LogLevels.One, "Finding Correlator Delay ...");
            this.State = StepState.Running;

            InitChipState();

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

            if (!SetChannelOffset())
            {
                this.State = StepState.Failed;
                return;
            }

            if (!SetDrivePhaseDelay())
            {
                this.State = StepState.Failed;
                return;
            }

            Dictionary<byte, short> wav1Sense = new Dictionary<byte, short>();
            Dictionary<byte, short> wav2Sense = new Dictionary<byte, short>();
            Dictionary<byte, short> wav3Sense = new Dictionary<byte, short>();
            Dictionary<byte, short> wav4Sense = new Dictionary<byte, short>();

            List<Channels> rxChannels = TouchDevice.Configuration.TouchConfig.RxArray;

            List<Channels> rxValidChannels = new List<Channels>();
            // On HI01 only the first 20 receive channels are used, so the configuration must list
            // at least 20 or the indexing below throws.
            int rxCount =  IsHI01 ? 20 : rxChannels.Count;
            for (int i = 0; i < rxCount; i++)
            {
                Channels channel = new Channels();
                channel.Clone(rxChannels[i]);
                rxValidChannels.Add(channel);
            }
            
            int num = 4;
            int rxChCountSize = rxValidChannels.Count;
            // Splits the columns into four bands of rxCount/4, and the last band takes any
            // remainder. With 20 columns the bands are 0-4, 5-9, 10-14 and 15-19. With 22 columns
            // the last band becomes 15-21.
            int wav1Col = rxChCountSize / num - 1;
            int wav2Col = rxChCountSize / num + wav1Col;
            int wav3Col = rxChCountSize / num + wav2Col;
            int wav4Col = rxChCountSize - 1;

            for (byte index = 0; index <= 3; index++)
            {
                progress++;
                // Four passes give 25, 50, 75 and 100.
                ProgressValue = (int)((progress * 100.0) / 4.0 + 0.5);

                // Puts the same index in every 2-bit field. Index 1 gives 0b01010101 = 85, index 2
                // gives 170 and index 3 gives 255.
                Params.CorrelatorDelay = (short)((byte)((index << 6) | (index << 4)
                    | (index << 2) | (index << 0)));

                if (!SetCorrelatorDelay(ref count))
                {
                    this.State = StepState.Failed;
                    return;
                }

                Result = Params.CorrelatorDelay.ToString();
                List<List<int>> matrix = XMatrix.GetValueMatrix(DataCollector.GetAverageMatrix(SampleCount, 10000, count, null));
                short wav1Average = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, 0, wav1Col);
                short wav2Average = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, wav1Col + 1, wav2Col);
                short wav3Average = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, wav2Col + 1, wav3Col);
                short wav4Average = (short)XMatrix.FindColAverageForConnectedChannels(matrix, rxValidChannels, wav3Col + 1, wav4Col);
                
                // Each key 0 to 3 is added exactly once per run, so Add never meets a duplicate.
                wav1Sense.Add(index, wav1Average);
                wav2Sense.Add(index, wav2Average);
                wav3Sense.Add(index, wav3Average);
                wav4Sense.Add(index, wav4Average);

                string info = string.Format("SetCorrelatorDelay({0}), Sense(0-{1})={2}, Sense({3}-{4})={5}, Sense({6}-{7})={8}, Sense({9}-{10})={11}",
                    index, wav1Col, wav1Average,
                    wav1Col + 1, wav2Col, wav2Average,
                    wav2Col + 1, wav3Col, wav3Average,
                    wav3Col + 1, wav4Col, wav4Average);

                PostInBlack(LogLevels.Two, info);
            }

            // Each band picks, on its own, the index whose average was lowest.
            byte wav1KeyMinum = XList.FindMinumKey(wav1Sense);
            byte wav2KeyMinum = XList.FindMinumKey(wav2Sense);
            byte wav3KeyMinum = XList.FindMinumKey(wav3Sense);
            byte wav4KeyMinum = XList.FindMinumKey(wav4Sense);
            // Band 4 goes in the top two bits and band 1 in the bottom two. Picks of 2, 0, 3 and 1
            // for bands 1 to 4 pack to 64 + 48 + 0 + 2 = 114.
            Params.CorrelatorDelay = (short)((byte)((wav4KeyMinum << 6) | (wav3KeyMinum << 4)
                    | (wav2KeyMinum << 2) | (wav1KeyMinum << 0)));

            Result = Params.CorrelatorDelay.ToString();
            PostInBlue(LogLevels.Two, "Found Best CGD = {0}, {1}, {2}, {3}", 
                wav1KeyMinum, wav2KeyMinum, wav3KeyMinum, wav4KeyMinum);

            // Reached only if every device write above succeeded.
            this.State = StepState.Passed;
        }
    }
}
