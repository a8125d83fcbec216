using System.Threading;
using TouchController;
using Shared;

namespace SensorTuningControl
{
    /// <summary>
    /// A tuning step whose sweep runs on the chip. The host sends the scan configuration, waits
    /// for the chip to accept it, starts the sweep and then follows the progress and result
    /// reports until the best values arrive.
    /// </summary>
    public abstract class TouchFusionSensorTuningStepBase : SensorTuningStepBase
    {
        /// <summary>
        /// Longest wait for the result of one sweep on the chip.
        /// </summary>
        private const int ResultTimeout = 60000;

        /// <summary>
        /// Set by the derived step when the report with the best values arrives.
        /// </summary>
        protected AutoResetEvent _resultEvent = new AutoResetEvent(false);

        /// <summary>
        /// Set by the derived step when the chip has accepted the scan configuration.
        /// </summary>
        protected AutoResetEvent _setParamsDoneEvent = new AutoResetEvent(false);

        protected int RxCount
        {
            get { return TouchDevice.Configuration.TouchConfig.RxCount; }
        }

        /// <summary>
        /// Handles every frame while a sweep runs; the step picks out its own reports.
        /// </summary>
        protected abstract void ProcessSensorTuningReport(object sender, DataFrame frame);

        /// <summary>
        /// Sends the scan configuration and waits until the chip has accepted it.
        /// </summary>
        protected abstract bool InitTuning(bool isAuto);

        /// <summary>
        /// Runs one sweep with the given tuning command and waits for its result report.
        /// </summary>
        protected void TuningFunc(bool isAuto, MTPCommandID cmd)
        {
            State = StepState.Running;
            ProgressValue = 0;

            _resultEvent.Reset();
            _setParamsDoneEvent.Reset();
            TouchDevice.FrameProcessed += ProcessSensorTuningReport;
            try
            {
                TouchDevice.EnterSensorTuningMode(true);

                if (!InitTuning(isAuto))
                {
                    Logger.AddError("{0}: the scan configuration was not accepted.", StepName);
                    State = StepState.Failed;
                    return;
                }

                if (!TouchDevice.SendSensorTuningCmd(cmd))
                {
                    Logger.AddError("{0}: the tuning command was not accepted.", StepName);
                    State = StepState.Failed;
                    return;
                }

                if (!_resultEvent.WaitOne(ResultTimeout))
                {
                    Logger.AddError("{0}: no result from the chip.", StepName);
                    State = StepState.Failed;
                    return;
                }

                State = StepState.Passed;
            }
            finally
            {
                TouchDevice.FrameProcessed -= ProcessSensorTuningReport;
                TouchDevice.EnterSensorTuningMode(false);
            }
        }
    }
}
