/*
 * Keeps a ring buffer holding the last SampleCount raw frames and computes a signal-to-noise value
 * in dB each time the buffer completes a lap while SNR display is on. Every accepted frame also
 * sets the heat map Min and Max, taken either from the frame or from fixed device settings. The
 * buffers are rebuilt, and the ring restarted, whenever SampleCount or the frame dimensions
 * change. AddFrame drops frames that arrive within 100 ms of Init or of the last computation and
 * takes its signal from the averaged matrix. AddFrame_org has no throttle and takes its signal
 * from the cell that most often held the frame peak. SNRType chooses how signal and noise are
 * measured.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TouchController;

namespace NoiseScanControl
{
	public class SNR : Model
	{
		/// <summary>
		/// Ring buffer of SampleCount frames, each indexed [x][y]; _pos is the slot written last.
		/// </summary>
		List<List<List<int>>> _frameList; //{ matrix[][][] }
		/// <summary>
		/// Per-cell count of frames in which the cell held the frame peak above the threshold; only
		/// AddFrame_org uses it.
		/// </summary>
		List<List<int>> _peakSignalMap;
		List<List<double>> _avgMatrix;
		List<List<double>> _stdMap;
		/// <summary>
		/// Largest max-minus-min of any single cell across the buffered frames, used for P2P.
		/// </summary>
		long _maxPeak2Peak;
		bool _showSNR;
		double _snrValue;
		/// <summary>
		/// Set by AddFrame_org once any cell has reached the frame peak above the threshold since
		/// the last computation.
		/// </summary>
		bool _hasSignal;
		int _min;
		int _max;
		/// <summary>
		/// Starts at -1 so the first increment writes slot 0.
		/// </summary>
		int _pos = -1;
		/// <summary>
		/// Throttles AddFrame; it is restarted only after a computation.
		/// </summary>
		Stopwatch _sw;

		public SNR()
		{
			Init();
			SNRType = SNRTYPE.RMS;
		}

		public TouchController.Device TouchDevice { get; set; }
		/// <summary>
		/// Read from the device on every use, so a changed setting triggers a rebuild on the next
		/// frame.
		/// </summary>
		public int SampleCount { get { return TouchDevice.SNRSampleCount; } }
		public SNRTYPE SNRType { get; set; }
		public int SignalThreshold { get { return TouchDevice.SNRSignalThreshold; } }

		public bool IsSNRVisible
		{
			get { return _showSNR; }
			set
			{
				if(_showSNR != value)
				{
					_showSNR = value;
					OnPropertyChanged("IsSNRVisible");
				}
			}
		}

		public int Min
		{
			get { return _min; }
			set
			{
				if(_min != value)
				{
					_min = value;
					OnPropertyChanged("Min");
				}
			}
		}

		public int Max
		{
			get { return _max; }
			set
			{
				if(_max != value)
				{
					_max = value;
					OnPropertyChanged("Max");
				}
			}
		}

		public double SNRValue
		{
			get { return _snrValue; }
			set
			{
				if(_snrValue != value)
				{
					_snrValue = value;
					OnPropertyChanged("SNRValue");
				}
			}
		}

		/// <summary>
		/// Drops the buffered frames so the next frame rebuilds the buffers. Backing fields are set
		/// directly, so no change notification is raised for SNRValue, Min or Max.
		/// </summary>
		public void Init()
		{
			_frameList = new List<List<List<int>>>();
			_peakSignalMap = new List<List<int>>();
			_avgMatrix = new List<List<double>>();
			_stdMap = new List<List<double>>();
			_maxPeak2Peak = 0;

			_pos = -1;
			_snrValue = 0;
			_hasSignal = false;
			_min = 0;
			_max = 0;
			// A new stopwatch makes AddFrame ignore frames for the first 100 ms after Init.
			_sw = new Stopwatch();
			_sw.Start();
		}

		public void AddFrame_org(DataFrame frame)
		{
			int width = 0;
			int height = 0;
			XMatrix.GetMatrixSize(frame.RawData.Matrix, ref width, ref height);
			// Rebuild when the size no longer matches SampleCount or the dimensions change. The
			// Count test runs first, so _frameList[0] is never read from an empty list.
			if(_frameList.Count != SampleCount ||
			   !XMatrix.IsSameDimensions(_frameList[0], frame.RawData.Matrix))
			{
				_frameList.Clear();
				_peakSignalMap.Clear();
				_avgMatrix.Clear();
				_stdMap.Clear();
				_pos = -1;
				for (int x = 0; x < width; x++)
				{
					List<int> temp = new List<int>();
					List<double> temp2 = new List<double>();
					List<double> temp3 = new List<double>();
					for (int y = 0; y < height; y++)
					{
						temp.Add(0);
						temp2.Add(0);
						temp3.Add(0);
					}
					_peakSignalMap.Add(temp);
					_avgMatrix.Add(temp2);
					_stdMap.Add(temp3);
				}

				for (int z = 0; z < SampleCount; z++)
				{
					List<List<int>> cell = new List<List<int>>();
					for (int x = 0; x < width; x++)
					{
						List<int> rows = new List<int>();
						for (int y = 0; y < height; y++)
						{
							rows.Add(0);
						}
						cell.Add(rows);
					}
					_frameList.Add(cell);
				}
			}
			_pos++;
			// Wraps the slot. With SampleCount 4, _pos runs 0, 1, 2, 3, 0, and so on.
			_pos %= SampleCount;
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					// A cell is counted only when it equals the frame peak and exceeds the
					// threshold, so every tied cell counts.
					if (frame.RawData.Matrix[x][y].Value == frame.RawData.MaxRawPixelValue &&
						frame.RawData.Matrix[x][y].Value > SignalThreshold)
					{
						_hasSignal = true;
						_peakSignalMap[x][y]++;
					}

					_frameList[_pos][x][y] = frame.RawData.Matrix[x][y].Value;
				}
			}

			if(TouchDevice.HeatMapDynamicRange)
			{
				Max = frame.RawData.MaxRawPixelValue;
				Min = frame.RawData.MinRawPixelValue;
			}
			else
			{
				Max = TouchDevice.HeatMapMax;
				Min = TouchDevice.HeatMapMin;
			}

			// Computes once per lap, when the last slot has just been written. With SampleCount 8,
			// that happens on the 8th, 16th, 24th frame and so on after a rebuild.
			if (IsSNRVisible && _pos == SampleCount - 1)
			{
				// With a NORVAVAN protocol only these frame types are measured; other frame types
				// skip the computation and the reset.
				if(TouchDevice.IsNORVAVANProtocol == false ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_TOUCH ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_RAW_INFO ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_TRANSITIVE_NOISE_INFO ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_REPORT_INFO ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_CONTACT_COUNT)
				{
					if (_hasSignal == false)
					{
						SNRValue = 0;
					}
					else
					{
						_hasSignal = false;
						XMatrix.GetAverageMatrixDouble(_avgMatrix, _frameList);
						int row = 0;
						int col = 0;
						int maxFrq = 0;
						for (int x = 0; x < width; x++)
						{
							for (int y = 0; y < height; y++)
							{
								// The strict comparison keeps the first cell with the highest
								// count in x-then-y order; if no count is positive, row and col
								// stay 0.
								if (_peakSignalMap[x][y] > maxFrq)
								{
									row = x;
									col = y;
									maxFrq = _peakSignalMap[x][y];
								}
							}
						}

						double aveSignal = 0;
						int counts = 0;
						double avgSample = 0;
						for (int z = 0; z < SampleCount; z++)
						{
							// The chosen cell is averaged only over the frames in which it
							// exceeded the threshold.
							if (_frameList[z][row][col] > SignalThreshold)
							{
								aveSignal += _frameList[z][row][col];
								counts++;
							}
						}
						avgSample = aveSignal / counts;

						if(SNRType == SNRTYPE.P2P)
						{
							_maxPeak2Peak = long.MinValue;
							for (int x = 0; x < width; x++)
							{
								for (int y = 0; y < height; y++)
								{
									long min = long.MaxValue;
									long max = long.MinValue;
									for (int z = 0; z < SampleCount; z++)
									{
										if (min > _frameList[z][x][y])
										{
											min = _frameList[z][x][y];
										}
										if (max < _frameList[z][x][y])
										{
											max = _frameList[z][x][y];
										}
									}
									if (_maxPeak2Peak < max - min)
									{
										_maxPeak2Peak = max - min;
									}
								}
							}
							// For example, avgSample 1000 and a peak-to-peak of 10 give
							// 20*log10(100) = 40 dB.
							SNRValue = 20 * Math.Log10(avgSample / _maxPeak2Peak);
						}
						else
						{
							for (int x = 0; x < width; x++)
							{
								for (int y = 0; y < height; y++)
								{
									double variance = 0;
									for (int z = 0; z < SampleCount; z++)
									{
										variance += (_frameList[z][x][y] - _avgMatrix[x][y]) *
											 (_frameList[z][x][y] - _avgMatrix[x][y]);
									}
									// Population standard deviation, dividing by SampleCount
									// rather than SampleCount - 1.
									_stdMap[x][y] = Math.Sqrt(variance / SampleCount);
								}
							}
							double aveStd = XMatrix.FindAverage(_stdMap);
							if(SNRType == SNRTYPE.RMS)
							{
								SNRValue = 20 * Math.Log10(avgSample / aveStd);
							}
							else
							{
								// DIFF uses the spread between the highest and lowest cell
								// averages as the signal, instead of avgSample.
								double min = double.MaxValue;
								double max = double.MinValue;
								for (int x = 0; x < width; x++)
								{
									for (int y = 0; y < height; y++)
									{
										if (min > _avgMatrix[x][y])
										{
											min = _avgMatrix[x][y];
										}
										if (max < _avgMatrix[x][y])
										{
											max = _avgMatrix[x][y];
										}
									}
								}
								SNRValue = 20 * Math.Log10((max - min) / aveStd);
							}
						}
					}
					// Resets the peak counts, averages and deviations for the next lap; the
					// buffered frames stay.
					ClearAll();
				}
			}
		}

		/// <summary>
		/// Shares the buffer and range handling of AddFrame_org but counts no peaks; its signal is
		/// the highest cell average, or the highest minus the lowest for DIFF.
		/// </summary>
		public void AddFrame(DataFrame frame)
		{
			int width = 0;
			int height = 0;
			// Frames that arrive during the throttle window are dropped entirely, not buffered.
			if(_sw.ElapsedMilliseconds < 100)
			{
				return;
			}
			XMatrix.GetMatrixSize(frame.RawData.Matrix, ref width, ref height);
			if (_frameList.Count != SampleCount ||
				!XMatrix.IsSameDimensions(_frameList[0], frame.RawData.Matrix))
			{
				_frameList.Clear();
				_avgMatrix.Clear();
				_stdMap.Clear();
				_pos = -1;
				for (int x = 0; x < width; x++)
				{
					List<double> temp2 = new List<double>();
					List<double> temp3 = new List<double>();
					for (int y = 0; y < height; y++)
					{
						temp2.Add(0);
						temp3.Add(0);
					}
					_avgMatrix.Add(temp2);
					_stdMap.Add(temp3);
				}

				for (int z = 0; z < SampleCount; z++)
				{
					List<List<int>> cell = new List<List<int>>();
					for (int x = 0; x < width; x++)
					{
						List<int> rows = new List<int>();
						for (int y = 0; y < height; y++)
						{
							rows.Add(0);
						}
						cell.Add(rows);
					}
					_frameList.Add(cell);
				}
			}

			_pos++;
			_pos %= SampleCount;
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					_frameList[_pos][x][y] = frame.RawData.Matrix[x][y].Value;
				}
			}

			if (TouchDevice.HeatMapDynamicRange)
			{
				Max = frame.RawData.MaxRawPixelValue;
				Min = frame.RawData.MinRawPixelValue;
			}
			else
			{
				Max = TouchDevice.HeatMapMax;
				Min = TouchDevice.HeatMapMin;
			}

			if (IsSNRVisible && _pos == SampleCount - 1)
			{
				// This set also accepts pen and hover frame types, which AddFrame_org does not.
				if (TouchDevice.IsNORVAVANProtocol == false ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_TOUCH ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_RAW_INFO ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_TRANSITIVE_NOISE_INFO ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FLAG_PEN ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_HOVER_TOUCH ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_CONTACT_COUNT ||
				   TouchDevice.TormeVanFrameType == TormeVanFrameType.FRAME_TYPE_REPORT_INFO)
				{
					XMatrix.GetAverageMatrixDouble(_avgMatrix, _frameList);
					double minAvg = double.MaxValue;
					double maxAvg = double.MinValue;
					for (int x = 0; x < width; x++)
					{
						for (int y = 0; y < height; y++)
						{
							if (maxAvg < _avgMatrix[x][y])
							{
								maxAvg = _avgMatrix[x][y];
							}
							if (minAvg > _avgMatrix[x][y])
							{
								minAvg = _avgMatrix[x][y];
							}
						}
					}

					double PeakSignal;
					if (SNRType == SNRTYPE.DIFF)
					{
						PeakSignal = maxAvg - minAvg;
					}
					else
					{
						PeakSignal = maxAvg;
					}

					// A weak signal reports 0 instead of a logarithm. With a threshold of 50, a
					// PeakSignal of 50 gives 0.
					if (PeakSignal <= SignalThreshold)
					{
						SNRValue = 0;
					}
					else
					{
						if (SNRType == SNRTYPE.P2P)
						{
							_maxPeak2Peak = long.MinValue;
							for (int x = 0; x < width; x++)
							{
								for (int y = 0; y < height; y++)
								{
									long min = long.MaxValue;
									long max = long.MinValue;
									for (int z = 0; z < SampleCount; z++)
									{
										if (min > _frameList[z][x][y])
										{
											min = _frameList[z][x][y];
										}
										if (max < _frameList[z][x][y])
										{
											max = _frameList[z][x][y];
										}
									}
									if (_maxPeak2Peak < max - min)
									{
										_maxPeak2Peak = max - min;
									}
								}
							}
							// For example, a PeakSignal of 800 and a worst peak-to-peak of 8 give
							// 40 dB.
							SNRValue = 20 * Math.Log10(PeakSignal / _maxPeak2Peak);
						}
						else
						{
							for (int x = 0; x < width; x++)
							{
								for (int y = 0; y < height; y++)
								{
									double variance = 0;
									for (int z = 0; z < SampleCount; z++)
									{
										variance += (_frameList[z][x][y] - _avgMatrix[x][y]) *
											 (_frameList[z][x][y] - _avgMatrix[x][y]);
									}
									_stdMap[x][y] = Math.Sqrt(variance / SampleCount);
								}
							}
							double aveStd = XMatrix.FindAverage(_stdMap);
							// RMS and DIFF both divide the signal by the mean per-cell deviation;
							// for example, 500 / 5 gives 40 dB.
							SNRValue = 20 * Math.Log10(PeakSignal / aveStd);
						}
					}
					// Only a finished computation restarts the throttle, so frames are then
					// skipped for 100 ms while _pos keeps its place.
					_sw.Restart();
				}
			}
		}

		/// <summary>
		/// Zeroes the per-cell maps in place without resizing them. Every column uses the first
		/// column's length, since all columns were built with the same height.
		/// </summary>
		private void ClearAll()
		{
			for (int x = 0; x < _stdMap.Count; x++)
			{
				for (int y = 0; y < _stdMap[0].Count; y++)
				{
					_peakSignalMap[x][y] = 0;
					_stdMap[x][y] = 0;
					_avgMatrix[x][y] = 0;
				}
			}
		}

		/// <summary>
		/// RMS and DIFF measure noise as the average standard deviation and P2P as the largest
		/// per-cell peak-to-peak; DIFF also takes a max-minus-min spread as its signal.
		/// </summary>
		public enum SNRTYPE
		{
			RMS,
			P2P,
			DIFF
		}
	}
}
