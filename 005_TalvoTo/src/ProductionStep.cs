using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    /// <summary>
    /// Base of the production steps. A step wraps one test of the Test library, runs it on the
    /// device and keeps its state, result text and bin codes for the summary and the logs.
    /// </summary>
    public abstract class ProductionStep : Model
    {
        private TestState _state = TestState.NotPerformed;
        private string _testResult = string.Empty;
        private string _pixelMatrixText = "...";
        private List<int> _binCode = new List<int>();

        /// <summary>
        /// Device the step runs on
        /// </summary>
        public Device TouchDevice { get; set; }

        public ProductionStepID ID { get; set; }

        public string Name { get; set; }

        public TestState State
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

        public string TestResult
        {
            get { return _testResult; }
            set
            {
                if (_testResult != value)
                {
                    _testResult = value;
                    OnPropertyChanged("TestResult");
                }
            }
        }

        /// <summary>
        /// Progress text of the step: "..." after a reset, then the count of the last frame the
        /// device processed while the step listened.
        /// </summary>
        public string PixelMatrixText
        {
            get { return _pixelMatrixText; }
            set
            {
                if (_pixelMatrixText != value)
                {
                    _pixelMatrixText = value;
                    OnPropertyChanged("PixelMatrixText");
                }
            }
        }

        public List<int> BinCode
        {
            get { return _binCode; }
        }

        /// <summary>
        /// Production configuration (test limits) of the device
        /// </summary>
        public ProductionConfig Production
        {
            get { return TouchDevice.ProductionConfig; }
        }

        public abstract int SequenceNumber { get; }

        public abstract bool Enabled { get; }

        /// <summary>
        /// Steps call this first; a true result would end the step at once as a success. The base
        /// runs no check of its own and never ends a step early.
        /// </summary>
        public virtual bool Run()
        {
            return false;
        }

        public abstract void Reset(bool needResetChipForTest = true);

        public abstract void Stop();

        protected void TouchDevice_FrameProcessed(object sender, DataFrame e)
        {
            PixelMatrixText = string.Format("Frame {0}", e.FrameCount);
        }
    }
}
