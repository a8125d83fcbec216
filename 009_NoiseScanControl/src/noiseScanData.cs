/*
 * Holds one row of noise scan results (frequency in kHz, peak-to-peak value and average standard
 * deviation), plus a header string naming the same three fields.
 */
using Shared;

namespace NoiseScanControl
{
	class NoiseScanData
	{
		public NoiseScanData()
		{
		}

		internal double Frequency { get; set; }
		internal long P2P { get; set; }
		internal long AverageStandardDeviation { get; set; }

		internal static string FieldNames = "Frequency(kHz), P2P, Average STDV(^2)";
	}
}
