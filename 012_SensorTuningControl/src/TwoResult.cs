/*
 * Fits one pixel's readings across phases to a sine and reports its amplitude, midline and a phase
 * count. Amplitude and midline come from the extremes. Each reading between the minimum and the
 * maximum is turned into an angle with arcsine, and a straight line of angle against phase is
 * fitted by least squares; the line's intercept gives the phase count. A static helper picks,
 * where the sign changes between two samples, the key whose value lies closer to zero.
 */
using System;
using System.Collections.Generic;

namespace SensorTuningControl
{
    class TwoResult
    {
        internal float Amplitude;
        internal float PhaseCount;
        internal float YFit;
        internal float Zero;

        internal void SinFit(IList<short> phases, List<int> pixelValues)
        {
            float pixelValueAmplitude;
            float pixelValueZero;
            float phaseCount;
            SinFit(phases, pixelValues, out pixelValueAmplitude, out pixelValueZero, out phaseCount);

            Amplitude = pixelValueAmplitude;
            Zero = pixelValueZero;
            PhaseCount = phaseCount;
        }

        private static void SinFit(IList<short> phases, List<int> pixelValues, out float pixelValueAmplitude, out float pixelValueZero, out float phaseCount)
        {

            float maxValue = Single.MinValue; // Initialize maximum value to minimum float value  
            float minValue = Single.MaxValue; // Initialize minimum value to max float value  

            int minIndex = 0;
            int maxIndex = 0;
            for (int i = 0; i < pixelValues.Count; i++)
            {
                // Update maximum value  
                if (pixelValues[i] > maxValue)
                {
                    maxValue = pixelValues[i];
                    maxIndex = i;
                }

                // Update minimum value  
                if (pixelValues[i] < minValue)
                {
                    minValue = pixelValues[i];
                    minIndex = i;
                }
            }
            int inverted = 1;
            // When the minimum comes after the maximum, the range is walked from the maximum
            // forward and the result's sign flips.
            if (minIndex > maxIndex)
            {
                var temp = minIndex;
                minIndex = maxIndex;
                maxIndex = temp;
                inverted = -1;
            }

            // Example: max 300 and min 100 give amplitude 100 and midline 200.
            pixelValueAmplitude = (maxValue - minValue) / 2;
            pixelValueZero = (maxValue + minValue) / 2;

            float sumP = 0;
            float sumS = 0;
            float sumT = 0;
            float sumP2 = 0;
            for (int i = minIndex; i <= maxIndex; i++)
            {
                var p = phases[i];
                var pv = pixelValues[i];

                sumP += p;
                sumP2 += p * p;

                float sin = (pv - pixelValueZero) / pixelValueAmplitude;

                // Clamped because Math.Asin returns NaN outside [-1, 1].
                if (sin < -1)
                {
                    sin = -1;
                }
                if (sin > 1)
                {
                    sin = 1;
                }

                float phaseValue = (float)Math.Asin(sin);

                sumT += phaseValue;
                sumS += p * phaseValue;
            }

            // This is n·Σp² − (Σp)², with n the number of samples fitted; a0 is the intercept of
            // the least-squares line.
            var delta = (Math.Abs(maxIndex - minIndex) + 1) * sumP2 - sumP * sumP;
            var a0 = (sumP2 * sumT - sumP * sumS) / delta;
            // Scaled by 16/π: an intercept of 0 gives 8, or −8 when inverted.
            phaseCount = (float)(-(a0 - Math.PI / 2) * 16 / Math.PI * inverted);
        }

        internal static bool FindClosestToZero(short prevKey, short preValue, short newKey, short newValue, out short bestKey)
        {
            // Math.Sign of 0 is 0, so a zero sample counts as a sign change, and ties go to
            // newKey. Example: (3, −5) then (4, 2) gives key 4.
            if (Math.Sign(preValue) != Math.Sign(newValue))
            {
                if (Math.Abs(preValue) < Math.Abs(newValue))
                {
                    bestKey = prevKey;
                }
                else
                {
                    bestKey = newKey;
                }

                return true;
            }

            bestKey = 0;
            return false;
        }
    }
}
