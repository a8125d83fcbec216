/*
 * Keeps a list of watch Variable objects for one touch Device and handles that device's
 * FrameProcessed event. Setting TouchDevice detaches the handler from the previous device before
 * attaching it to the new one. As a result, this setter leaves at most one device subscribed, and
 * assigning null only detaches.
 */
using System.Collections.Generic;
using TouchController;
using Shared;

namespace LogControl
{
    /// <summary>
    /// Holds the watch variables for a touch device
    /// </summary>
    public class WatchViewModel : ViewModel
    {
        #region Private Members

        private Device _touchDevice = null;
        private List<Variable> _watchVariables = null;
        #endregion

        #region Construction

        public WatchViewModel()
        {
            _watchVariables = new List<Variable>();
        }

        #endregion

        #region Public Properties

        public Device TouchDevice
        {
            get { return _touchDevice; }
            set 
            {
                // Assigning the same device again changes nothing, so the handler is never added
                // twice to one device.
                if (_touchDevice != value)
                {
                    if (_touchDevice != null)
                    {
                        _touchDevice.FrameProcessed -= TouchDevice_FrameProcessed;
                    }
                    _touchDevice = value;
                    if (_touchDevice != null)
                    {
                        _touchDevice.FrameProcessed += TouchDevice_FrameProcessed;
                    }
                }
            }
        }

        /// <summary>
        /// The list is created once in the constructor and returned by reference. Callers change it
        /// in place, and no change notification is raised.
        /// </summary>
        public List<Variable> WatchVariables
        {
            get { return _watchVariables; }
        }

        #endregion

        #region Event Handlers

        private void TouchDevice_FrameProcessed(object sender, DataFrame e)
        {
        }
        #endregion
    }
}
