/*
 * Relays log events from the tuning view model. It indents each message by three spaces per level
 * step above One and adds the indented text to the event's DetailedReport. It then raises
 * PostMessage with a new argument that carries only the message and its color.
 */
using System;
using Shared;

namespace SensorTuningControl
{
    public class SensorTuningLogViewModel
    {
        public SensorTuningViewModel SensorTuningVM { get; set; }

        #region Events
        public event EventHandler<CommandLogEventArg> PostMessage;
        #endregion Events


        #region Constructor

        public SensorTuningLogViewModel(SensorTuningViewModel stVM)
        {
            this.SensorTuningVM = stVM;
            stVM.LogEvent += new EventHandler<CommandLogEventArg>(this.LogEventHandler);
        }

        #endregion Constructor

        #region Events

        private void LogEventHandler(object sender, CommandLogEventArg e)
        {
            // The indent is three spaces times the numeric distance of Level from One, and One
            // itself gets none.
            string indent = (e.Level == LogLevels.One) ? "" : new string(' ', (int)(e.Level - LogLevels.One) * 3);
            string message = indent + e.Message;

            // Assumes DetailedReport is non-null. The report stores the indented form.
            e.DetailedReport.Add(message);

            if (PostMessage != null)
            {
                PostMessage(this, new CommandLogEventArg() { Message = message, MessageColor = e.MessageColor });
            }
        }

        #endregion Events
    }
}
