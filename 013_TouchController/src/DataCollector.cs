/*
 * Gathers raw touch frames from a Device and turns them into either one averaged matrix or a list
 * of per-frame sample matrices, and runs commands while watching for the calibration ID they
 * produce. Each public method takes the object's lock, resets shared counters and the single
 * AutoResetEvent, and subscribes one handler to the device's FrameProcessed event. It then blocks
 * on that event until the handler signals or the timeout expires, and the finally block
 * unsubscribes. The handlers filter frames by type and expected calibration ID, skip a set number
 * of leading frames, and fill the shared fields that the waiting method then reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Shared;

namespace TouchController
{
	public class DataCollector : Shared.Model
	{
		/// <summary>
		/// Holds per-cell running sums while averaging. They are divided in place by _sampleCount
		/// once enough frames arrive, so this holds averages only after the event is signalled.
		/// </summary>
		List<List<double>> _matrix = null;
        /// <summary>
        /// Button values summed across frames in both collection modes, then divided by
        /// _sampleCount at completion.
        /// </summary>
        List<double> _buttonList = null;
        List<List<List<int>>> _sampleMatrixList;

        string _matrixText = null;
        public string MatrixText 
        {
            get { return _matrixText; }
            set 
            {
                // Equal values return early, so no change notification is raised.
                if (_matrixText == value) return;
                _matrixText = value;
                OnPropertyChanged("MatrixText");
            }
        }

        string _averageMatrixText = null;
        public string AverageMatrixText
        {
            get { return _averageMatrixText; }
            set
            {
                if (_averageMatrixText == value) return;

                _averageMatrixText = value;
                OnPropertyChanged("AverageMatrixText");
            }
        }

		/// <summary>
		/// Counts frames added to the sums in averaging mode, while _sampleCount is the target for
		/// both modes and is at least 1.
		/// </summary>
		int _count = 0;
		int _sampleCount;

		/// <summary>
		/// Gate for the collection handlers: frames are ignored while it is false. It is cleared
		/// when the target is reached, so frames arriving before the handler is unsubscribed leave
		/// the result unchanged.
		/// </summary>
		bool _bCollectingData = false;

		/// <summary>
		/// One event shared by every wait in this class: the currently subscribed handler sets it,
		/// and the waiting method resets it first.
		/// </summary>
		AutoResetEvent _dataEvent = null;
		Device _touchDevice = null;

        uint _calibID;
        public uint CalibrationId 
        {
            get { return _calibID; }
            set
            {
                if (_calibID == value) return;
                _calibID = value;
                OnPropertyChanged("CalibrationId");
            }
        }

        /// <summary>
        /// Frames with a different calibration ID are ignored unless this is 300, which turns the
        /// filter off. _discardNFrames matching frames are skipped at the start of each collection
        /// and counted in _discardedFrames.
        /// </summary>
        uint _waitedCalibID;
        bool _useCalibIDReport;
        uint _discardNFrames;
        uint _discardedFrames;


		public DataCollector(Device touchDevice, bool useCalibIDReport, uint discardNFrames)
		{
			if (touchDevice == null) throw new ArgumentNullException();

			_matrix = new List<List<double>>();
            _buttonList = new List<double>();
			_dataEvent = new AutoResetEvent(false);
			_touchDevice = touchDevice;
            _useCalibIDReport = useCalibIDReport;
            _discardNFrames = discardNFrames;
		}

        /// <summary>
        /// Averages num raw frames into a matrix of rounded integers and writes averaged button
        /// values into buttonList when it is not null. Throws on timeout, and timeout follows
        /// WaitOne, so -1 waits indefinitely.
        /// </summary>
        public List<List<TestPixel>> GetAverageMatrix(int num, int timeout, uint calibID, List<TestPixel>buttonList)
		{
			lock (this)
			{
                _count = 0;
                _discardedFrames = 0;

                // A num of 0 or less is treated as 1, so num = -3 collects one frame.
                _sampleCount = num > 0 ? num : 1;

                _waitedCalibID = calibID;

				_bCollectingData = true;
				_matrix.Clear();
                _buttonList.Clear();
				// Clears any signal left from an earlier run, so WaitOne returns only for this
				// one.
				_dataEvent.Reset();

				try
				{
					_touchDevice.FrameProcessed += AveragingFrame;

					// Blocks while holding the lock until AveragingFrame has divided the sums and
					// set the event.
					if (_dataEvent.WaitOne(timeout))
					{
						List<List<TestPixel>> matrix = new List<List<TestPixel>>();
						for (int r = 0; r < _matrix.Count; r++)
						{
							List<TestPixel> cols = new List<TestPixel>();
							// The column count comes from the first row. When _matrix is empty the
							// outer loop does not run and an empty list is returned.
							for (int c = 0; c < _matrix[0].Count; ++c)
							{
								TestPixel p = new TestPixel();
								// Math.Round uses banker's rounding by default, so an average of
								// 100.5 becomes 100 and 101.5 becomes 102.
								p.Value = (int)(Math.Round(_matrix[r][c]));
								cols.Add(p);
							}
							matrix.Add(cols);
						}

                        if (buttonList != null)
                        {
                            buttonList.Clear();
                            for (int r = 0; r < _buttonList.Count; r++)
                            {
                                TestPixel p = new TestPixel();
                                p.Value = (int)(Math.Round(_buttonList[r]));
                                buttonList.Add(p);
                            }
                        }

                        return matrix;
					}
					else
					{
						throw new Exception(String.Format("Timeout in data collection({0}ms)", timeout));
					}
				}
				finally
				{
					_touchDevice.FrameProcessed -= AveragingFrame;
				}
			}
		}

        /// <summary>
        /// Same flow as GetAverageMatrix, but it returns every accepted frame as its own integer
        /// matrix and averages only the button values.
        /// </summary>
        public List<List<List<int>>> GetSampleMatrix(int num, int timeout, uint calibID, List<TestPixel> buttonList)
        {
            lock (this)
            {
                _discardedFrames = 0;
                _sampleMatrixList = new List<List<List<int>>>();
                _buttonList.Clear();
                _sampleCount = num > 0 ? num : 1;

                _waitedCalibID = calibID;
                _bCollectingData = true;
                _dataEvent.Reset();

                try
                {
                    _touchDevice.FrameProcessed += CollectingFrame;

                    if (_dataEvent.WaitOne(timeout))
                    {
                        if (buttonList != null)
                        {
                            buttonList.Clear();
                            for (int r = 0; r < _buttonList.Count; r++)
                            {
                                TestPixel p = new TestPixel();
                                p.Value = (int)(Math.Round(_buttonList[r]));
                                buttonList.Add(p);
                            }
                        }

                        // Returns the field itself. The next call assigns a new list rather than
                        // clearing this one.
                        return _sampleMatrixList;
                    }
                    else
                    {
                        throw new Exception(String.Format("Timeout in data collection({0}ms)", timeout));
                    }
                }
                finally
                {
                    _touchDevice.FrameProcessed -= CollectingFrame;
                }
            }
        }

        /// <summary>
        /// Command path used when the device reports calibration IDs. For each attempt it resets
        /// the event, runs action and waits for a decoded ID other than 300. It is called only from
        /// ExecuteCommand, which already holds the lock.
        /// </summary>
        uint ExecuteCommand2(Action action, string actionName, int timeout, int retry = 3)
        {
            try
            {
                _touchDevice.FrameProcessed += WaitForCalibIDReport;

                // Post-decrement: retry = 3 gives three attempts, and retry = 0 gives none and
                // goes straight to the exception.
                while (retry-- > 0)
                {
                    _dataEvent.Reset();    // wait for the incoming calibID report

                    action();

                    if (_dataEvent.WaitOne(timeout))
                    {
                        return CalibrationId;
                    }

                    Logger.AddError(actionName + ": calibration ID did not change. Retry...");
                }
            }
            finally
            {
                _touchDevice.FrameProcessed -= WaitForCalibIDReport;
            }

            throw new Exception(actionName + " failed in data collector.");
        }

        /// <summary>
        /// Runs action and returns the calibration ID that appears afterwards, retrying up to retry
        /// times.
        /// </summary>
        public uint ExecuteCommand(Action action, string actionName, int timeout, int retry = 3)
        {
            lock (this)
            {
                if (_useCalibIDReport)
                    return ExecuteCommand2(action, actionName, timeout, retry);

                try
                {
                    // WatchCalibIDChanging ignores non-raw frames, so raw mode is forced before
                    // watching.
                    if (_touchDevice.DataMode != DataMode.Raw) _touchDevice.DataMode = DataMode.Raw;
                    _touchDevice.FrameProcessed += WatchCalibIDChanging;

                    while (retry-- > 0)
                    {
                        // Setting the ID to 300 makes the first raw frame with any other ID count
                        // as a change and set the event, which confirms frames are arriving before
                        // the command is sent.
                        CalibrationId = 300;

                        if (_dataEvent.WaitOne(timeout))
                        {
                            _dataEvent.Reset();    // wait for the incoming calibID report

                            action();

                            // Succeeds only when a frame's ID differs from the one recorded by the
                            // first wait.
                            if (_dataEvent.WaitOne(timeout))
                            {
                                return CalibrationId;
                            }

                            Logger.AddError(actionName + ": calibration ID did not change. Retry...");
                        }
                        else
                        {
                            Logger.AddError(actionName + ": calibration ID is not initialized. Retry...");
                        }
                    }
                }
                finally
                {
                    _touchDevice.FrameProcessed -= WatchCalibIDChanging;
                }
            }

            // The lock is released when the loop ends, and the failure is reported after that.
            throw new Exception(actionName + " failed in data collector.");
        }

        /// <summary>
        /// Adds each accepted frame into the sums. On the _sampleCount-th frame it divides in place
        /// and signals. With num = 4 and cell values 100, 102, 98 and 104, the sum is 404 and the
        /// average is 101.
        /// </summary>
        void AveragingFrame(object sender, DataFrame frame)
        {
            if (!_bCollectingData || frame.FrameType != DataFrame.Type.Raw) return;
            if (_waitedCalibID != 300 && frame.RawData.CalibrationID != _waitedCalibID) return;

            // With _discardNFrames = 2, the first two matching frames are dropped and the third is
            // the first one summed.
            if (_discardedFrames < _discardNFrames)
            {
                _discardedFrames++;
                return;
            }

            int rows = 0, cols = 0;

            StringBuilder builder = new StringBuilder();

            XMatrix.GetMatrixSize(frame.RawData.Matrix, ref rows, ref cols);

            // A frame whose matrix or button count differs from the sums resizes them with 0 fill,
            // zeroes the buttons and restarts the count. The average then covers only frames of
            // the new shape.
            if (!XMatrix.IsSameDimensions(_matrix, frame.RawData.Matrix) || _buttonList.Count != frame.ButtonList.Count)
            {
                XMatrix.Resize(_matrix, rows, cols, 0d);
                _buttonList.Clear();
                for (int i = 0; i < frame.ButtonList.Count; i++)
                {
                    _buttonList.Add(0);
                }

                _count = 0;
            }

            for (int r = 0; r < rows; ++r)
            {
                for (int c = 0; c < cols; ++c)
                {
                    _matrix[r][c] += frame.RawData.Matrix[r][c].Value;

                    if (Logger.RecordType == Record_Type.Production)
                    {
                        builder.AppendFormat("{0},", frame.RawData.Matrix[r][c].Value);
                    }
                }
            }

            for (int i = 0; i < frame.ButtonList.Count; i++)
            {
                _buttonList[i] += frame.ButtonList[i];

                if (Logger.RecordType == Record_Type.Production)
                {
                    builder.AppendFormat("{0},", frame.ButtonList[i]);
                }
            }

            if (Logger.RecordType == Record_Type.Production)
            {
                string id = frame.RawData.CalibrationID.ToString();
                Logger.AddDataCollectorData(id, builder.ToString());
            }

            _count++;

            // Set before division, so this text shows running sums, not averages.
            MatrixText = XMatrix.GetText(_matrix, "{0,5}", ',', true);

            // _count rises by one per accepted frame and is reset on a shape change, so it reaches
            // _sampleCount once per run.
            if (_sampleCount == _count)
            {
                _bCollectingData = false;

                builder.Clear();

                for (int r = 0; r < rows; ++r)
                {
                    for (int c = 0; c < cols; ++c)
                    {
                        _matrix[r][c] = _matrix[r][c] / _sampleCount;

                        // Averaged cells are appended in every record type, but the text is logged
                        // only in production mode.
                        builder.AppendFormat("{0},", _matrix[r][c]);
                    }
                }

                for (int i = 0; i < frame.ButtonList.Count; i++)
                {
                    _buttonList[i] = _buttonList[i] / _sampleCount;

                    if (Logger.RecordType == Record_Type.Production)
                    {
                        builder.AppendFormat("{0},", _buttonList[i]);
                    }
                }

                if (Logger.RecordType == Record_Type.Production)
                {
                    Logger.AddDataCollectorData("Average", builder.ToString());
                }

                AverageMatrixText = XMatrix.GetText(_matrix, "{0,5}", ',', true);

                _dataEvent.Set();
            }
        }

        /// <summary>
        /// Copies each accepted frame into a new integer matrix, appends it to _sampleMatrixList
        /// and sums the button values. It completes when the list holds _sampleCount matrices.
        /// </summary>
        void CollectingFrame(object sender, DataFrame frame)
        {
            if (!_bCollectingData || frame.FrameType != DataFrame.Type.Raw) return;
            if (_waitedCalibID != 300 && frame.RawData.CalibrationID != _waitedCalibID) return;

            if (_discardedFrames < _discardNFrames)
            {
                _discardedFrames++;
                return;
            }

            int rows = 0, cols = 0;

            StringBuilder builder = new StringBuilder();

            XMatrix.GetMatrixSize(frame.RawData.Matrix, ref rows, ref cols);

            // Compares the frame with the first stored sample. A shape mismatch or a different
            // button count drops all stored samples and restarts the button sums at 0. On the
            // first frame that has buttons, this branch sets up the zeroed button list.
            if ((_sampleMatrixList.Count > 0 && !XMatrix.IsSameDimensions(_sampleMatrixList[0], frame.RawData.Matrix))
                || _buttonList.Count != frame.ButtonList.Count)
            {
                _sampleMatrixList.Clear();

                _buttonList.Clear();
                for (int i = 0; i < frame.ButtonList.Count; i++)
                {
                    _buttonList.Add(0);
                }
            }

            List<List<int>> matrix = new List<List<int>>();
            for (int r = 0; r < rows; ++r)
            {
                List<int> cols_ = new List<int>();

                for (int c = 0; c < cols; ++c)
                {
                    cols_.Add(frame.RawData.Matrix[r][c].Value);

                    if (Logger.RecordType == Record_Type.Production)
                    {
                        builder.AppendFormat("{0},", frame.RawData.Matrix[r][c].Value);
                    }
                }

                matrix.Add(cols_);
            }

            // Shows only the latest frame, unlike averaging mode.
            MatrixText = XMatrix.GetText(matrix, "{0,5}", ',', true);

            _sampleMatrixList.Add(matrix);

            for (int i = 0; i < frame.ButtonList.Count; i++)
            {
                _buttonList[i] += frame.ButtonList[i];

                if (Logger.RecordType == Record_Type.Production)
                {
                    builder.AppendFormat("{0},", frame.ButtonList[i]);
                }
            }

            if (Logger.RecordType == Record_Type.Production)
            {
                string id = frame.RawData.CalibrationID.ToString();
                Logger.AddDataCollectorData(id, builder.ToString());
            }


            // Completion depends on the list size, so samples dropped after a shape change are
            // made up by later frames.
            if (_sampleMatrixList.Count == _sampleCount)
            {
                _bCollectingData = false;

                for (int i = 0; i < frame.ButtonList.Count; i++)
                {
                    // Only the buttons are averaged; the stored matrices stay raw integers.
                    _buttonList[i] = _buttonList[i] / _sampleCount;
                }

                _dataEvent.Set();
            }
        }

        /// <summary>
        /// Signals on each raw frame whose ID differs from CalibrationId. It stores the new ID
        /// first, so the next signal needs a further change.
        /// </summary>
        void WatchCalibIDChanging(object sender, DataFrame frame)
        {
            if (frame.FrameType != DataFrame.Type.Raw) return;

            if (CalibrationId != frame.RawData.CalibrationID)
            {
                CalibrationId = frame.RawData.CalibrationID;
                _dataEvent.Set();
            }
        }

        /// <summary>
        /// Decodes an ID from every frame of any type and treats a decoded 300 as no report. Any
        /// other value is stored and wakes the waiting loop.
        /// </summary>
        void WaitForCalibIDReport(object sender, DataFrame frame)
        {
            uint cID = _touchDevice.DecodeCalibrationID(frame);

            if (cID != 300)
            {
                CalibrationId = cID;
                _dataEvent.Set();
            }
        }
	}
}
