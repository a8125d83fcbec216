/*
 * Tracks twenty touch slots, each a SingleTouchInfoViewModel bound to its own SingleTouchInfo
 * control. ProcessTouch writes event touches straight into the view models. ProcessFrame copies a
 * touch frame into the _touchList buffer under lock(this) and then calls GoThread. OnThreadedTick
 * later copies that buffer into the view models under the same lock and builds their Info text and
 * the NoiseLevel. UpdateTouchList chooses which slots are shown, and a Disconnected chip state
 * clears the Touching flags. TouchDevice must be set before touch data arrives, because both paths
 * read it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using Shared;
using TouchController;

namespace TouchInfoControl
{
    public class TouchInfoViewModel : ViewModel
    {
        /// <summary>
        /// Index i in this list, in _touchList and in _singleTouchList refers to the same touch
        /// slot.
        /// </summary>
        private readonly List<SingleTouchInfoViewModel> _touchVMList;

        /// <summary>
        /// ProcessTouchData writes this buffer and OnThreadedTick reads it. Both hold lock(this),
        /// so a tick never reads a frame that is only partly copied.
        /// </summary>
        private Touch[] _touchList;

        private Device _touchDevice;
        private uint _noiseLevel;
        private List<SingleTouchInfo> _singleTouchList;
          
        public TouchInfoViewModel()
        {
            _touchVMList = new List<SingleTouchInfoViewModel>(20);
            _touchList = new Touch[20];
            _singleTouchList = new List<SingleTouchInfo>();

            for (int i = 0; i < 20; i++)
            {
                SingleTouchInfoViewModel touch = new SingleTouchInfoViewModel();

                touch.ID = i;
                // Name counts from 1 while ID counts from 0, so slot 0 is shown as "1".
                touch.Name = string.Format("{0}", i + 1);
                touch.TouchType = TOUCHTYPE.Finger;
                touch.Touching = false;
                Color color = (Color)ColorConverter.ConvertFromString(Model.GetColor(i));
                // Keeps the palette color's RGB values but sets alpha to 200 of 255, which makes
                // the color partly transparent.
                touch.Color = Color.FromArgb(200, color.R, color.G, color.B);
                _touchVMList.Add(touch);

                SingleTouchInfo singleTouch = new SingleTouchInfo();
                singleTouch.DataContext = touch;
                _singleTouchList.Add(singleTouch);
            }
            // At this point no slot is touching, so this first pass shows slots 0 to 9.
            UpdateTouchList();
            StartThread(30, System.Threading.ThreadPriority.Normal);
        }

        #region Publics

        public Device TouchDevice
        {
            get { return _touchDevice; }
            set
            {
                _touchDevice = value;
                // Subscribes so that a Disconnected state from the device clears the Touching flag
                // of every slot.
                _touchDevice.ChipStateChanged += ChipStateChanged;
            }
        }

        public List<SingleTouchInfo> SingleTouchList
        {
            get { return _singleTouchList; }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// Makes sure at least ten slots are visible. The first pass shows exactly the touching
        /// slots and counts them.
        /// </summary>
        private void UpdateTouchList()
        {
            Support.BeginInvoke(() =>
            {
                int index = 0;
                uint count = 0;
                for (int i = 0; i < 20; i++)
                {
                    var touch = _singleTouchList[i].DataContext as SingleTouchInfoViewModel;
                    if (touch.Touching)
                    {
                        count++;
                    }
                    touch.IsShow = touch.Touching;
                }

                // Idle slots are added from index 0 upward until ten are shown. With slots 4, 7
                // and 12 touching, count starts at 3 and slots 0, 1, 2, 3, 5, 6 and 8 are added to
                // reach 10. With twelve slots touching, no idle slot is shown.
                while (count < 10 && index < 20)
                {
                    var touch = _singleTouchList[index].DataContext as SingleTouchInfoViewModel;
                    if (!touch.Touching)
                    {
                        touch.IsShow = true;
                        count++;
                    }
                    index++;
                }
            });
        }

        private void ChipStateChanged(object sender, StateChangeEventArg e)
        {
            if (e.State == STATE.Disconnected)
            {
                ClearScreen();
            }
        }
        #endregion
        #region Public Properties
        public List<SingleTouchInfoViewModel> TouchList { get { return _touchVMList; } }

        public uint NoiseLevel
        {
            get { return _noiseLevel; }
            set
            {
                if (_noiseLevel != value)
                {
                    _noiseLevel = value;
                    OnPropertyChanged(("NoiseLevel"));
                }
            }
        }
        #endregion
        #region Functions
        /// <summary>
        /// Event path: each touch is written to the view model at the same index, so e.Touches must
        /// have no more entries than the twenty view models. A Z above 0 marks a touch. This path
        /// leaves Info, NoiseLevel and slot visibility unchanged.
        /// </summary>
        public void ProcessTouch(TouchEventArg e)
        {
            for (int i = 0; i < e.Touches.Length; i++)
            {
                if (e.Touches[i].Z > 0)
                {
                    _touchVMList[i].Touching = true;
                }
                else
                {
                    _touchVMList[i].Touching = false;
                }

                if (TouchDevice.IsSwapXY)
                {
                    _touchVMList[i].X = e.Touches[i].Y;
                    _touchVMList[i].Y = e.Touches[i].X;
                }
                else
                {
                    _touchVMList[i].X = e.Touches[i].X;
                    _touchVMList[i].Y = e.Touches[i].Y;
                }
                    
                _touchVMList[i].Z = e.Touches[i].Z;
                _touchVMList[i].TouchType = e.Touches[i].TouchType;
            }
        }

        public void ProcessFrame(DataFrame frame)
        {
            // Frames of other types are ignored.
            if (frame.FrameType == DataFrame.Type.Touch)
            {
                ProcessTouchData(frame);
                UpdateTouchList();
            }
        }

        private void ProcessTouchData(DataFrame frame)
        {
            // Slots at or beyond frame.TouchList.Count keep the values from earlier frames.
            lock (this)
            {
                for (int i = 0; i < frame.TouchList.Count; i++)
                {
                    // The axes are swapped at copy time, so _touchList already holds display
                    // coordinates and OnThreadedTick copies X and Y as they are.
                    if (TouchDevice.IsSwapXY)
                    {
                        _touchList[i].X = frame.TouchList[i].Y;
                        _touchList[i].Y = frame.TouchList[i].X;
                    }
                    else
                    {
                        _touchList[i].X = frame.TouchList[i].X;
                        _touchList[i].Y = frame.TouchList[i].Y;
                    }
                    _touchList[i].Z = frame.TouchList[i].Z;
                    _touchList[i].TouchType = frame.TouchList[i].TouchType;
                    _touchList[i].TouchStatus = frame.TouchList[i].TouchStatus;
                    _touchList[i].InterPoints = frame.TouchList[i].InterPoints;
                    _touchList[i].HasOrientation = frame.TouchList[i].HasOrientation;
                    _touchList[i].Orientation = frame.TouchList[i].Orientation;
                    _touchList[i].Major = frame.TouchList[i].Major;
                    _touchList[i].Minor = frame.TouchList[i].Minor;
                }
            }
            GoThread();
        }

        private void ClearScreen()
        {

            // Only the Touching flags are cleared. The _touchList buffer keeps its values, so a
            // later tick sets Touching again for any slot whose buffered Z is above 0.
            for (int i = 0; i < _touchList.Length; i++)
            {
                _touchVMList[i].Touching = false;
            }
        }
       
        #endregion

        #region OnThreadedTick

        protected override void OnThreadedTick()
        {
            lock (this)
            {
                // Records whether any slot is touching, so that NoiseLevel falls back to 0 when
                // none is.
                bool exist = false;
                for (int i = 0; i < _touchList.Length; i++)
                {
                    if (_touchList[i].Z > 0)
                    {
                        _touchVMList[i].Touching = true;
                        // When several slots are touching, the highest index wins. With slots 2
                        // and 5 touching, NoiseLevel ends as slot 5's TouchStatus.
                        NoiseLevel = _touchList[i].TouchStatus;
                        exist = true;
                    }
                    else
                    {
                        _touchVMList[i].Touching = false;
                    }
                    _touchVMList[i].X = _touchList[i].X;
                    _touchVMList[i].Y = _touchList[i].Y;
                    _touchVMList[i].Z = _touchList[i].Z;
                    _touchVMList[i].TouchType = _touchList[i].TouchType;

                    if (_touchList[i].Z > 0)
                    {
                        // Detail text is built only for SDTTP1 and SDTTP2 devices. Other protocols
                        // and idle slots get null Info.
                        if (TouchDevice.ProtocolVersion == ProtocolVersion.SDTTP1
                            || TouchDevice.ProtocolVersion == ProtocolVersion.SDTTP2
                           )
                        {
                            // A HasOrientation of 1 adds the orientation and both axis lengths on
                            // separate lines. Any other value shows InterPoints only.
                            if (_touchList[i].HasOrientation == 1)
                            {
                                _touchVMList[i].Info = string.Format("InterPoints: \t{0}\nOrientation: \t{1}\nMajor Axis: \t{2}\nMinor Axis: \t{3}",
                                    _touchList[i].InterPoints, _touchList[i].Orientation, _touchList[i].Major, _touchList[i].Minor);
                            }
                            else
                            {
                                _touchVMList[i].Info = string.Format("InterPoints: \t{0}\n", _touchList[i].InterPoints);
                            }
                        }
                        else
                        {
                            _touchVMList[i].Info = null;
                        }
                    }
                    else
                    {
                        _touchVMList[i].Info = null;
                    }
                }
                if (!exist)
                {
                    NoiseLevel = 0;
                }
            }
        }
        #endregion
    }

}
