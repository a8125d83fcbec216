/*
 * Event arguments that carry a single settable StepState value.
 */
using System;
using Shared;

namespace SensorTuningControl
{
    public class SensorTuningStateChangeEventArg : EventArgs
    {
        public StepState State
        {
            get;
            set;
        }
    }
}
