/*
 * Turns touch-controller data into a live WPF view: finger icons on a canvas, a stroke bitmap that
 * keeps what has been drawn, button and force-sensor states, self-cap charts with an SNR estimate,
 * and a sensitivity matrix. ProcessTouch and ProcessFrame take incoming data, convert it to panel
 * coordinates and queue points per touch slot under a lock on this object, then call GoThread.
 * OnThreadedTick then runs UpdateScreen on the captured dispatcher. UpdateScreen moves the icons,
 * draws the queued points into a DrawingVisual and renders that onto the RenderTargetBitmap.
 * ChangeSize must run with a positive size and an attached TouchDevice before anything is drawn,
 * because it creates the bitmap that UpdateScreen and ClearScreen render into. Device events reset
 * charts, button values and the screen when the chip state, the button count or the data type
 * changes.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Win32;
using System.IO;

using Shared;
using ChartControl;
using TouchController;
using System.Diagnostics;

namespace TouchGraphicsControl
{
    /// <summary>
    /// Keeps a trace and a point queue for each of MAX_TOUCH_COUNT touch slots. The point lists are
    /// shared between the frame-processing methods and the UI-thread redraw, and they are guarded
    /// by lock(this).
    /// </summary>
    public class TouchGraphicsViewModel : ViewModel
    {
        #region Members
        /// <summary>
        /// Number of touch slots. Every touch report and touch frame is read at indices 0 to 19, so
        /// incoming touch lists must hold at least this many entries.
        /// </summary>
        private const int MAX_TOUCH_COUNT = 20;
        /// <summary>
        /// Size of the legacy ButtonList built in the constructor; ProcessFrame indexes it by the
        /// frame's button count.
        /// </summary>
        private const int MAX_BUTTON_COUNT = 4;
        /// <summary>
        /// Default divisor that turns a touch's Z into an icon size in pixels, used when the device
        /// gives no positive FingerIconSizeFactor. Example: a Z of 9000 gives 9000 / 300 + 0.5 =
        /// 30.5, stored as 30.
        /// </summary>
        private const int FINGER_ICON_SIZE_FACTOR = 300;
        /// <summary>
        /// A Z equal to this value marks a touch whose icon is sized from MAX_FINGER_ICON_SIZE
        /// instead of from Z.
        /// </summary>
        private const int Z_INFINITE = int.MaxValue;
        private const double MAX_FINGER_ICON_SIZE = 1500;
        /// <summary>
        /// Lower bound on icon size. With the default factor, the Z_INFINITE size of 1500 / 300 = 5
        /// is raised to 18.
        /// </summary>
        private const int MIN_FINGER_ICON_SIZE = 18;

        /// <summary>
        /// Set through TouchDevice. Most methods read it without a null check; only ChangeSize
        /// returns early when it is missing.
        /// </summary>
        private Device _touchDevice;

        /// <summary>
        /// Size of the stroke bitmap in pixels. ChangeSize keeps it at the device panel's aspect
        /// ratio, and TransformCoordinates scales device coordinates into it.
        /// </summary>
        private int _drawingPanelHeight;
        private int _drawingPanelWidth;

        /// <summary>
        /// Size for the 3D view. ChangeSize updates it on every valid call, even when the drawing
        /// panel is kept.
        /// </summary>
        private int _threeDHeight;
        private int _threeDWidth;

        /// <summary>
        /// Rounded 70 percent of the drawing panel size.
        /// </summary>
        private int _threeDMapHeight;
        private int _threeDMapWidth;

        /// <summary>
        /// Last size passed to ChangeSize; ReszieDrawing replays it with force set.
        /// </summary>
        private int _resizeHeight;
        private int _resizeWidth;

        /// <summary>
        /// Dispatcher of the thread that ran the constructor. OnThreadedTick invokes UpdateScreen
        /// on it, so the view model has to be created on the view's thread.
        /// </summary>
        private Dispatcher _viewDispatcher;
        private Canvas _canvas;
        /// <summary>
        /// _visual holds only the content of one redraw, because RenderOpen replaces its content
        /// each time. _bitmap keeps everything drawn so far, because RenderTargetBitmap.Render
        /// paints over what the bitmap already holds.
        /// </summary>
        private DrawingVisual _visual;
        private RenderTargetBitmap _bitmap;

        /// <summary>
        /// Index i of these three arrays belongs to touch slot i. _drawingPointsList holds points
        /// not yet drawn, plus the last drawn point so a line can continue from it.
        /// _gesturePointsList holds the whole current gesture, for the auto-clear Lines mode.
        /// </summary>
        private Trace[] _traces;
        private List<DrawingPoint>[] _drawingPointsList;
        private List<DrawingPoint>[] _gesturePointsList;
        private Action _updateScreenAction;

        private DrawingOption _option;
        /// <summary>
        /// True once any stroke or dot has reached the bitmap. While it is set, a ChangeSize call
        /// without force keeps the panel size. ClearScreen resets it.
        /// </summary>
        private bool _bHasDrawing;

        /// <summary>
        /// Set by ProcessFrame when a new gesture starts in auto-clear mode. The next UpdateScreen
        /// consumes it and paints the background before drawing strokes.
        /// </summary>
        private bool _gestureClear;

        private RawReport _sourceMatrix;
        /// <summary>
        /// Flipped on every tick outside tracking mode, only to raise a change notification.
        /// </summary>
        private bool _updateRendering;

        /// <summary>
        /// ButtonList carries the legacy per-button values, ButtonList2 is sized from each NORVAVAN
        /// frame, and _forceSensorList holds five fixed entries.
        /// </summary>
        private List<ButtonVisual> _buttonList;
        private List<ButtonVisual> _buttonList2;
        private List<ButtonVisual> _forceSensorList;

        private ObservableCollection<ObservableCollection<TestPixel>> _sensitivityMatrix;

        /// <summary>
        /// Maximum number of samples kept per button graph channel; once a channel exceeds it, the
        /// oldest sample is dropped.
        /// </summary>
        private const int MAX_BUTTON_GRAPH_LEN = 1200;
        private List<DataChannel> _selfCapRxData;
        private List<DataChannel> _selfCapTxData;
        private List<DataChannel> _buttonGraphData;

        /// <summary>
        /// Next slot to fill in the matching SNR sample ring. It wraps to 0 after SNRSampleCount
        /// samples and is reset whenever the ring is rebuilt or charts are discarded.
        /// </summary>
        private int _selfCapTxSNRDataIndex;
        private int _selfCapRxSNRDataIndex;

        private double _selfCapTxSNR;
        private double _selfCapRxSNR;

        /// <summary>
        /// Raised by ToggleTestPixel with the pixel in device row and column order.
        /// </summary>
        public event EventHandler<SensitivityViewEventArg> SensitivityViewEvent;
        #endregion

        #region constructors
        public TouchGraphicsViewModel( Canvas canvas )
        {
            if ( canvas == null )
            {
                throw new ArgumentNullException();
            }
            else
            {
                _canvas = canvas;
                _viewDispatcher = Dispatcher.CurrentDispatcher;
                // The delegate is cached so that each tracking tick passes the same Action to
                // Invoke.
                _updateScreenAction = UpdateScreen;

                _traces = new Trace[ MAX_TOUCH_COUNT ];
                _drawingPointsList = new List<DrawingPoint>[ MAX_TOUCH_COUNT ];
                _gesturePointsList = new List<DrawingPoint>[ MAX_TOUCH_COUNT ];

                // Each slot gets a hidden icon on the canvas and a drawing list seeded with a
                // point at Z 0. UpdateScreen treats Z 0 as lifted, so nothing is shown or drawn
                // for a slot until real data arrives.
                for ( int i = 0; i < MAX_TOUCH_COUNT; ++i )
                {
                    _traces[ i ] = new Trace( i );
                    canvas.Children.Add( _traces[ i ].TouchIcon );
                    _traces[ i ].TouchIcon.Visibility = Visibility.Hidden;

                    _drawingPointsList[ i ] = new List<DrawingPoint>();
                    _gesturePointsList[ i ] = new List<DrawingPoint>();
                    DrawingPoint point = new DrawingPoint();
                    point.X = 0;
                    point.Y = 0;
                    point.Z = 0;
                    _drawingPointsList[ i ].Add( point );
                }

                _visual = new DrawingVisual();
                _option = DrawingOption.Clear;
                _sourceMatrix = new RawReport();
                _updateRendering = false;

                _selfCapTxSNRDataIndex = 0;
                _selfCapRxSNRDataIndex = 0;

                // Buttons and force sensors are numbered from 1.
                ButtonList = new List<ButtonVisual>();
                for ( int i = 0; i < MAX_BUTTON_COUNT; ++i )
                {
                    ButtonList.Add( new ButtonVisual( i + 1 ) );
                }
                ForceSensorList = new List<ButtonVisual>();
                ForceSensorList.Add(new ButtonVisual(1));
                ForceSensorList.Add(new ButtonVisual(2));
                ForceSensorList.Add(new ButtonVisual(3));
                ForceSensorList.Add(new ButtonVisual(4));
                ForceSensorList.Add(new ButtonVisual(5));

                // The first argument is the same 30 that ProcessFrame assigns to RefreshPeriod for
                // touch frames.
                StartThread( 30, ThreadPriority.Highest );
            }
        }
        #endregion

        #region properties

        #region UI

        public Device TouchDevice
        {
            get
            {
                return _touchDevice;
            }
            set
            {
                // Assigning a device subscribes four handlers to it. The value must not be null,
                // and every assignment adds the handlers to whichever device is given.
                _touchDevice = value;
                _touchDevice.NumOfButtonChanged += NumOfButtonChanged;
                _touchDevice.ChipStateChanged += ChipStateChanged;
                _touchDevice.DataBridgePlayStarted += TouchDevice_DataBridgePlayStarted;
                _touchDevice.DataTypeChanged += TouchDevice_DataTypeChanged;
                OnPropertyChanged( "TouchDevice" );
            }
        }

        public bool ShowForceSensor
        {
            get
            {
                // Counts down from the five entries the constructor adds, so the result is true
                // when at least one force sensor is enabled.
                int enableNum = 5;
                foreach (ButtonVisual btnVisual in ForceSensorList)
                {
                    if (btnVisual.Enabled == false)
                        --enableNum;
                }

                return enableNum != 0;
            }
        }
        /// <summary>
        /// These three flags are plain properties without notification. ProcessFrame raises their
        /// change events itself at the end of each frame.
        /// </summary>
        public bool ShowSelfCapTxData
        {
            get;
            set;
        }

        public bool ShowButtonGraphData
        {
            get;
            set;
        }
        public bool ShowSelfCapRxData
        {
            get;
            set;
        }

        void ChipStateChanged(object sender, StateChangeEventArg e)
        {
            if (e.State == STATE.Ready)
            {
                // Only the Ready state triggers a reset: ClearScreen is handed to
                // Support.BeginInvoke, and other states are ignored.
                Support.BeginInvoke(() =>
                {
                    ClearScreen();
                });
            }
        }
        /// <summary>
        /// A raw-frame button value must exceed this fixed level to count as pressed: 151 is on,
        /// 150 is off.
        /// </summary>
        public int ButtonThreshold
        {
            get
            {
                return 150;
            }
        }

        public ObservableCollection<ObservableCollection<TestPixel>> SensitivityMatrix
        {
            get { return _sensitivityMatrix; }
            set
            {
                if (_sensitivityMatrix != value)
                {
                    _sensitivityMatrix = value;
                    OnPropertyChanged("SensitivityMatrix");
                }
            }
        }

        public List<ButtonVisual> ButtonList
        {
            get { return _buttonList; }
            set
            {
                if (_buttonList != value)
                {
                    _buttonList = value;
                    OnPropertyChanged("ButtonList");
                }
            }
        }
        public List<ButtonVisual> ButtonList2
        {
            get { return _buttonList2; }
            set
            {
                if (_buttonList2 != value)
                {
                    _buttonList2 = value;
                    OnPropertyChanged("ButtonList2");
                }
            }
        }

        public List<DataChannel> SelfCapTxData
        {
            get { return _selfCapTxData; }
            set
            {
                if (_selfCapTxData != value)
                {
                    _selfCapTxData = value;
                    OnPropertyChanged("SelfCapTxData");
                }
            }
        }

        public List<DataChannel> SelfCapRxData
        {
            get { return _selfCapRxData; }
            set
            {
                if (_selfCapRxData != value)
                {
                    _selfCapRxData = value;
                    OnPropertyChanged("SelfCapRxData");
                }
            }
        }

        /// <summary>
        /// Rings of SNRSampleCount averaged self-cap lines, with one list per sample. ProcessFrame
        /// rebuilds them when the sample count setting changes.
        /// </summary>
        private List<List<int>> SelfCapTxSNRDataList
        {
            get;
            set;
        }

        private List<List<int>> SelfCapRxSNRDataList
        {
            get;
            set;
        }

        public double SelfCapTxSNR
        {
            get
            {
                return _selfCapTxSNR;
            }
            set
            {
                if (_selfCapTxSNR != value)
                {
                    _selfCapTxSNR = value;
                    OnPropertyChanged("SelfCapTxSNR");
                }
            }
        }

        public double SelfCapRxSNR
        {
            get
            {
                return _selfCapRxSNR;
            }
            set
            {
                if (_selfCapRxSNR != value)
                {
                    _selfCapRxSNR = value;
                    OnPropertyChanged("SelfCapRxSNR");
                }
            }
        }
        public List<DataChannel> ButtonGraphData
        {
            get { return _buttonGraphData; }
            set
            {
                if (_buttonGraphData != value)
                {
                    _buttonGraphData = value;
                    OnPropertyChanged("ButtonGraphData");
                }
            }
        }
        public List<ButtonVisual> ForceSensorList
        {
            get { return _forceSensorList; }
            set
            {
                if (_forceSensorList != value)
                {
                    _forceSensorList = value;
                    OnPropertyChanged("ForceSensorList");
                }
            }
        }

        public int ThreeDHeight
        {
            get
            {
                return _threeDHeight;
            }
            set
            {
                if (_threeDHeight != value)
                {
                    _threeDHeight = value;
                    OnPropertyChanged("ThreeDHeight");
                }
            }
        }
        public int ThreeDWidth
        {
            get
            {
                return _threeDWidth;
            }
            set
            {
                if (_threeDWidth != value)
                {
                    _threeDWidth = value;
                    OnPropertyChanged("ThreeDWidth");                    
                }
            }
        }

        public int ThreeDMapHeight
        {
            get
            {
                return _threeDMapHeight;
            }
            set
            {
                if (_threeDMapHeight != value)
                {
                    _threeDMapHeight = value;
                    OnPropertyChanged("ThreeDMapHeight");
                }
            }
        }
        public int ThreeDMapWidth
        {
            get
            {
                return _threeDMapWidth;
            }
            set
            {
                if (_threeDMapWidth != value)
                {
                    _threeDMapWidth = value;
                    OnPropertyChanged("ThreeDMapWidth");
                }
            }
        }

        public int DrawingPanelHeight
        {
            get
            {
                return _drawingPanelHeight;
            }
            set
            {
                if ( _drawingPanelHeight != value )
                {
                    _drawingPanelHeight = value;
                    OnPropertyChanged( "DrawingPanelHeight" );
                }
            }
        }
        public int DrawingPanelWidth
        {
            get
            {
                return _drawingPanelWidth;
            }
            set
            {
                if ( _drawingPanelWidth != value )
                {
                    _drawingPanelWidth = value;
                    OnPropertyChanged( "DrawingPanelWidth" );
                }
            }
        }
        public DrawingOption Option
        {
            get
            {
                return _option;
            }
            set
            {
                if ( _option != value )
                {
                    _option = value;
                    // Changing the drawing mode clears the screen, so the new mode does not draw
                    // over strokes of the old one.
                    ClearScreen();
                }
            }
        }
        public bool AutoClearOption
        {
            get
            {
                return TouchGraphicsControl.Properties.Settings.Default.AutoClearOption;
            }
            set
            {
                // Stored in the application settings and saved at once, so the choice persists
                // between runs.
                TouchGraphicsControl.Properties.Settings.Default.AutoClearOption = value;
                TouchGraphicsControl.Properties.Settings.Default.Save();
                OnPropertyChanged("AutoClearOption");
            }
        }
        public bool IsDeviceTrackingMode
        {
            get
            {
                return _touchDevice.DataMode == DataMode.Tracking;
            }
        }
        public RenderTargetBitmap Bitmap
        {
            get
            {
                return _bitmap;
            }
        }
        public RawReport SourceMatrix
        {
            get
            {
                return _sourceMatrix;
            }
            set
            {
                // The setter keeps the same RawReport instance and passes the new value to its
                // Clone. The reference never changes, which ProcessFrame relies on when it locks
                // SourceMatrix.
                _sourceMatrix.Clone( value );
                OnPropertyChanged( "SourceMatrix" );
            }
        }
        public bool UpdateRendering
        {
            get
            {
                return _updateRendering;
            }
            set
            {
                _updateRendering = value;
                OnPropertyChanged("UpdateRendering");
            }
        }
        #endregion

        #endregion

        #region methods
        void TouchDevice_DataBridgePlayStarted(object sender, EventArgs e)
        {
            // A new data bridge playback drops the button graph, so the next frame builds it
            // empty. Both SNR rings also restart at their first slot.
            if (ButtonGraphData != null)
                ButtonGraphData = null;

            _selfCapTxSNRDataIndex = 0;
            _selfCapRxSNRDataIndex = 0;
        }

        void TouchDevice_DataTypeChanged(object sender, EventArgs e)
        {
            // Zeroes the legacy button values, so a value read under the previous data type is not
            // shown under the new one.
            for (int i = 0; i < ButtonList.Count; ++i)
            { 
                ButtonList[i].PixelValue = 0;
            }
        }

        /// <summary>
        /// Sizes the 3D view from the available area first, then fits the drawing panel to the
        /// panel ratio and rebuilds the bitmap if needed. The panel and bitmap change only when
        /// force is set, or when nothing has been drawn and no icon is visible. This keeps existing
        /// strokes from being rescaled.
        /// </summary>
        public void ChangeSize( int height, int width, bool force = false )
        {
            if ( height <= 0 || width <= 0 || TouchDevice == null ) return;           

            _resizeHeight = height;
            _resizeWidth = width;

            // Width-to-height ratio of the touch panel: the project kit's PanelRatio when it is
            // positive, otherwise the device panel size, otherwise 0.6.
            double widthHeightRatio = 0.6;
            if (TouchDevice.AlravikProject != null && TouchDevice.AlravikProject.Kit != null && TouchDevice.AlravikProject.Kit.PanelRatio > 0)
                widthHeightRatio = TouchDevice.AlravikProject.Kit.PanelRatio;
            else if (TouchDevice.DevicePanelHeight > 0 && TouchDevice.DevicePanelWidth > 0)
                widthHeightRatio = (double)TouchDevice.DevicePanelWidth / (double)TouchDevice.DevicePanelHeight;

            // Example: a height of 500 gives 500 / 1.3 + 50 = 434.6, stored as 434.
            int tempHeight = (int)(height / 1.3 + 50);
            // Width follows from the new 3D height at a 32:23 aspect. Example: a height of 230
            // gives 230 / (23/32) = 320.
            int tempWidth = (int)(tempHeight / (23.0 / 32));
            // When that width does not fit, the available width is used and the height follows
            // from it. Example: a width of 400 gives a height of 400 × 23 / 32 = 287.5, stored as
            // 287.
            if (tempWidth > width)
            {
                ThreeDWidth = width;
                ThreeDHeight = (int)(ThreeDWidth * (23.0 / 32));
            }
            else
            {
                ThreeDWidth = tempWidth;
                ThreeDHeight = tempHeight;
            }

            // don't change size if it has any item has been drawn
            if ( !force )
            {
                if ( _bHasDrawing ) return;
                for ( int i = 0; i < MAX_TOUCH_COUNT; ++i )
                {
                    if ( _traces[ i ].TouchIcon.IsVisible ) return;
                }
            }

            // Fits the panel inside the area at the given ratio. Example: at ratio 0.6 and an area
            // of 500 × 1000, 300 < 1000, so the panel is 500 high and 300 wide. With a width of
            // 200 instead, the panel is 200 wide and 200 / 0.6 = 333 high.
            if ( height * widthHeightRatio < width )
            {
                DrawingPanelHeight = height;
                DrawingPanelWidth = (int)( DrawingPanelHeight * widthHeightRatio );
            }
            else
            {
                DrawingPanelWidth = width;
                DrawingPanelHeight = (int)( DrawingPanelWidth / widthHeightRatio );
            }

            // Guards tiny areas that truncate to zero. Example: height 1 and width 1 at ratio 0.6
            // give a width of 0, so the panel becomes 100 × 200.
            if (DrawingPanelWidth <= 0 || DrawingPanelHeight <= 0)
            {
                DrawingPanelWidth = 100;
                DrawingPanelHeight = 200;
            }

            // Example: a 333 × 200 panel gives a 233 × 140 map, since 333 × 0.7 + 0.5 = 233.6 and
            // 200 × 0.7 + 0.5 = 140.5.
            ThreeDMapHeight = (int)(DrawingPanelHeight * 0.7 + 0.5);
            ThreeDMapWidth = (int)(DrawingPanelWidth * 0.7 + 0.5);

            // A new bitmap is cleared to the background at once. A bitmap of the same size is kept
            // together with its strokes.
            if ( _bitmap == null || DrawingPanelHeight != _bitmap.Height || DrawingPanelWidth != _bitmap.Width )
            {
                _bitmap = new RenderTargetBitmap( DrawingPanelWidth, DrawingPanelHeight, 96, 96, PixelFormats.Pbgra32 );
                ClearScreen();
            }
        }

        /// <summary>
        /// Queues one transformed point per slot for the next redraw, holding the same lock as
        /// UpdateScreen and ClearScreen. e.Touches must hold at least MAX_TOUCH_COUNT entries.
        /// Unlike ProcessFrame, this method never restarts gestures.
        /// </summary>
        public void ProcessTouch( TouchEventArg e )
        {
            lock ( this )
            {
                for ( int i = 0; i < MAX_TOUCH_COUNT; ++i )
                {
                    DrawingPoint point = new DrawingPoint();
                    
                    point.X = e.Touches[ i ].X;
                    point.Y = e.Touches[ i ].Y;
                    point.Z = e.Touches[ i ].Z;

                    TransformCoordinates( ref point.X, ref point.Y );
                    _drawingPointsList[ i ].Add( point );
                }
            }
            GoThread();
        }

        /// <summary>
        /// Applies one data frame. Touch frames queue points per slot and raw frames update
        /// SourceMatrix. Then buttons, the NORVAVAN button graph and self-cap charts, and the force
        /// sensors are refreshed. Finally, visibility notifications are raised and GoThread is
        /// called. RefreshPeriod becomes 30 for touch frames and 60 for raw frames. Frames of other
        /// types skip both data branches but still update buttons and sensors.
        /// </summary>
        public void ProcessFrame( DataFrame frame )
        {
            // A dropped touch frame adds no points, but the button, sensor and notification steps
            // below still run.
            if ( frame.FrameType == DataFrame.Type.Touch && !frame.DropFrame )
            {
                RefreshPeriod = 30;
                lock ( this )
                {
                    for ( int i = 0; i < MAX_TOUCH_COUNT; ++i )
                    {
                        DrawingPoint point = new DrawingPoint();

                        point.X = frame.TouchList[ i ].X;
                        point.Y = frame.TouchList[ i ].Y;
                        point.Z = frame.TouchList[ i ].Z;
                        
                        TransformCoordinates( ref point.X, ref point.Y );

                        if ( AutoClearOption && Option == DrawingOption.Lines )
                        {
                            // A new stroke starts in slot i when the slot is pressed now and its
                            // last gesture point was lifted. That slot's gesture restarts at this
                            // point, and every slot's drawing queue is replaced by its current
                            // gesture. After the background wipe, only the ongoing gestures are
                            // redrawn.
                            if ( point.Z > 0 && _gesturePointsList[ i ].Count > 0 && _gesturePointsList[ i ][ _gesturePointsList[ i ].Count - 1 ].Z == 0 )
                            {
                                _gesturePointsList[ i ].Clear();
                                _gesturePointsList[ i ].Add( point );
                                for ( int j = 0; j < MAX_TOUCH_COUNT; ++j )
                                {
                                    _drawingPointsList[ j ].Clear();
                                    _drawingPointsList[ j ].AddRange( _gesturePointsList[ j ] );
                                }
                                _gestureClear = true;
                            }
                            else
                            {
                                _gesturePointsList[ i ].Add( point );
                                _drawingPointsList[ i ].Add( point );
                            }
                        }
                        else
                        {
                            _drawingPointsList[ i ].Add( point );
                        }
                    }
                }
            }
            else if ( frame.FrameType == DataFrame.Type.Raw )
            {
                // A raw frame with any other report ID ends the call here, which skips the button,
                // force sensor and notification updates as well. The IDs are compared as given.
                if ( (int)frame.ReportID != 0x800 && (int)frame.ReportID != 0x803 + TouchDevice.RawStage ) return;

                RefreshPeriod = 60;
                // The lock is taken on SourceMatrix, whose reference never changes, so every
                // reader can lock the same object. Rotated devices store the data through
                // CloneRotate.
                lock ( SourceMatrix )
                {
                    if(TouchDevice.IsRotateFrame)
                        SourceMatrix.CloneRotate(frame.RawData);
                    else
                        SourceMatrix.Clone( frame.RawData );
                }
            }

            // update button
            if (!TouchDevice.IsNORVAVANProtocol || frame.ButtonList.Count > 0)
            {
                // Legacy path, taken unless the protocol is NORVAVAN and the frame has no legacy
                // buttons. Raw values count as pressed above ButtonThreshold and touch values
                // above 0. Buttons beyond the frame's count are reset to 0 and off.
                for (int i = 0; i < frame.ButtonList.Count; ++i)
                {
                    ButtonList[i].PixelValue = frame.ButtonList[i];
                    if (frame.FrameType == DataFrame.Type.Raw)
                        ButtonList[i].IsOn = (ButtonList[i].PixelValue > ButtonThreshold);
                    else
                        ButtonList[i].IsOn = (ButtonList[i].PixelValue > 0);
                }
                for (int i = frame.ButtonList.Count; i < ButtonList.Count; ++i)
                {
                    ButtonList[i].PixelValue = 0;
                    ButtonList[i].IsOn = false;
                }
            }
            else
            {
                // NORVAVAN path with no ButtonList2 data: the graph is hidden and the buttons are
                // disabled, with their values left as they were.
                if (frame.LenOfButtonList2 == 0)
                {
                    ShowButtonGraphData = false;
                    if (ButtonList2 != null)
                    {
                        foreach (ButtonVisual btnVisual in ButtonList2)
                        {
                            btnVisual.Enabled = false;
                        }
                    }
                }
                else
                {
                    // The graph is shown inline unless its own toggle window is the selected one.
                    if (TouchDevice.ToggleWindowID != ToggleWindowID.ButtonGraphWindow)
                        ShowButtonGraphData = true;
                    else
                        ShowButtonGraphData = false;

                    bool needRebuild = false;
                    // The button visuals are rebuilt only when the count changes, so bound views
                    // keep the same objects from one frame to the next.
                    if (ButtonList2 == null || ButtonList2.Count != frame.LenOfButtonList2)
                    {
                        ButtonList2 = new System.Collections.Generic.List<Shared.ButtonVisual>();
                        for (int i = 0; i < frame.LenOfButtonList2; ++i)
                        {
                            ButtonVisual btnVisual = new ButtonVisual(i + 1);
                            btnVisual.Enabled = true;
                            ButtonList2.Add(btnVisual);
                        }
                    }
                    // Samples are stored scan by scan, so button i of scan j sits at j ×
                    // LenOfButtonList2 + i. Example: with 2 buttons and 3 scans, button #1 reads
                    // indices 0, 2 and 4. Values 10, 11 and 13 average to 11.33, stored as 11.
                    for (int i = 0; i < frame.LenOfButtonList2; ++i)
                    {
                        double buttonValueSum = 0;
                        for (int j = 0; j < frame.NumOfButtonScan; ++j)
                        {
                            buttonValueSum += frame.ButtonList2[j * frame.LenOfButtonList2 + i];
                        }
                        ButtonList2[i].PixelValue = (int)Math.Round(buttonValueSum / frame.NumOfButtonScan);
                        ButtonList2[i].Enabled = true;
                    }

                    // A new channel list is built when the button count changes. Names such as #1
                    // are set only when there is more than one button.
                    if (ButtonGraphData == null || ButtonGraphData.Count != frame.LenOfButtonList2)
                    {
                        needRebuild = true;
                        ButtonGraphData = new System.Collections.Generic.List<ChartControl.DataChannel>();
                        for (int i = 0; i < frame.LenOfButtonList2; ++i)
                        {
                            ChartControl.DataChannel dataChannel = new ChartControl.DataChannel();
                            if (frame.LenOfButtonList2 > 1)
                                dataChannel.Name = string.Format("#{0}", i + 1);
                            dataChannel.Data = new System.Collections.Generic.List<double>();
                            ButtonGraphData.Add(dataChannel);
                        }
                    }
                    // Samples are appended while data is live or while a data bridge plays. When a
                    // data bridge is stopped, a sample is appended only to a freshly built list,
                    // so repeated calls while stopped do not extend the graph.
                    if (!TouchDevice.IsDataBridge || !TouchDevice.IsDataBridgeStopped || needRebuild)
                    {
                        // Holding the list lock keeps each append and the trim to
                        // MAX_BUTTON_GRAPH_LEN together.
                        lock(this.ButtonGraphData)
                        { 
                            for(int i = 0; i < frame.LenOfButtonList2; ++i)
                            {
                                ButtonGraphData[i].Data.Add(ButtonList2[i].PixelValue);
                                if (ButtonGraphData[i].Data.Count > MAX_BUTTON_GRAPH_LEN)
                                    ButtonGraphData[i].Data.RemoveAt(0);
                            }
                        }
                    }
                }

                // Tx self-cap data is shown only when its scan count, length and data are all
                // present. A data count that differs from scans × length is logged, and the
                // frame's Tx data is skipped, leaving ShowSelfCapTxData as it was.
                if (frame.NumOfTxScanSelfCap <= 0 || frame.LenOfTxSelfCap <= 0 || frame.SelfCapTxData == null || frame.SelfCapTxData.Count <= 0)
                {
                    ShowSelfCapTxData = false;
                }
                else if (frame.SelfCapTxData.Count != frame.NumOfTxScanSelfCap * frame.LenOfTxSelfCap) 
                {
                    Logger.AddError("Corrupted self cap Tx data");
                }
                else
                {
                    ShowSelfCapTxData = true;
                    // The chart holds exactly one channel.
                    if (SelfCapTxData == null || SelfCapTxData.Count != 1)
                    {
                        SelfCapTxData = new System.Collections.Generic.List<ChartControl.DataChannel>();
                        InitSelfCapData(SelfCapTxData);
                    }
                    // The SNR ring is rebuilt whenever the sample count setting changes, and the
                    // sample index restarts at 0.
                    if(SelfCapTxSNRDataList == null || SelfCapTxSNRDataList.Count != TouchDevice.SNRSampleCount)
                    {
                        SelfCapTxSNRDataList = new List<List<int>>();
                        _selfCapTxSNRDataIndex = 0;
                        for (int i = 0; i < TouchDevice.SNRSampleCount; ++i)
                        {
                            List<int> snrOneSampleList = new List<int>();
                            SelfCapTxSNRDataList.Add(snrOneSampleList);
                        }
                    }
                    // The returned value replaces SelfCapTxSNR; CopySelfCapData decides whether it
                    // is kept, recomputed or 0.
                    SelfCapTxSNR = this.CopySelfCapData(this.SelfCapTxData, this.SelfCapTxSNRDataList, ref this._selfCapTxSNRDataIndex, frame.SelfCapTxData, frame.NumOfTxScanSelfCap,
                        frame.LenOfTxSelfCap, this.SelfCapTxSNR);                        
                }

                // Same checks and ring handling as the Tx block, applied to the Rx fields.
                if (frame.NumOfRxScanSelfCap <= 0 || frame.LenOfRxSelfCap <= 0 || frame.SelfCapRxData == null || frame.SelfCapRxData.Count <= 0)
                {
                    ShowSelfCapRxData = false;
                }
                else if (frame.SelfCapRxData.Count != frame.NumOfRxScanSelfCap * frame.LenOfRxSelfCap)
                {

                    Logger.AddError("Corrupted self cap Rx data");
                }
                else
                {
                    ShowSelfCapRxData = true;
                    if (SelfCapRxData == null || SelfCapRxData.Count != 1)
                    {
                        SelfCapRxData = new System.Collections.Generic.List<ChartControl.DataChannel>();
                        InitSelfCapData(SelfCapRxData);
                    }
                    if(SelfCapRxSNRDataList == null || SelfCapRxSNRDataList.Count != TouchDevice.SNRSampleCount)
                    {
                        SelfCapRxSNRDataList = new List<List<int>>();
                        _selfCapRxSNRDataIndex = 0;
                        for (int i = 0; i < TouchDevice.SNRSampleCount; ++i)
                        {
                            List<int> snrOneSampleList = new List<int>();
                            SelfCapRxSNRDataList.Add(snrOneSampleList);
                        }
                    }
                    SelfCapRxSNR = this.CopySelfCapData(this.SelfCapRxData, this.SelfCapRxSNRDataList, ref this._selfCapRxSNRDataIndex, frame.SelfCapRxData, frame.NumOfRxScanSelfCap,
                        frame.LenOfRxSelfCap, this.SelfCapRxSNR);                        
                }


            }

            // Copies the frame's sensors into the fixed entries. A negative value disables an
            // entry, and entries beyond the frame's count are disabled.
            lock (ForceSensorList)
            {
                
                for (int cnt = 0; cnt < frame.ForceSensorList.Count; ++cnt)
                {
                    ForceSensorList[cnt].Name = frame.ForceSensorList[cnt].Name;
                    ForceSensorList[cnt].Min = frame.ForceSensorList[cnt].Min;
                    ForceSensorList[cnt].Max = frame.ForceSensorList[cnt].Max;
                    ForceSensorList[cnt].PixelValue= frame.ForceSensorList[cnt].PixelValue;
                    ForceSensorList[cnt].Enabled = !(ForceSensorList[cnt].PixelValue < 0);
                }
                for (int cnt = frame.ForceSensorList.Count; cnt < ForceSensorList.Count; ++cnt)
                {
                    ForceSensorList[cnt].Enabled = false;
                }
            }

            {
                // These notifications are raised after every frame that reaches this point,
                // including dropped touch frames, and the redraw is requested last.
                OnPropertyChanged("ShowSelfCapTxData");
                OnPropertyChanged("ShowSelfCapRxData");
                OnPropertyChanged("ShowButtonGraphData");
                OnPropertyChanged("ShowForceSensor");
                GoThread();
            }
            
        }

        /// <summary>
        /// Adds the single empty channel that the self-cap charts use; CopySelfCapData reads it as
        /// index 0.
        /// </summary>
        private void InitSelfCapData(List<DataChannel> selfCapData)
        {
            DataChannel channel = new DataChannel();
            channel.Data = new System.Collections.Generic.List<double>();
            selfCapData.Add(channel);
        }
        /// <summary>
        /// Averages a scan-major frame buffer into the single chart channel. For SNR frame types,
        /// it also stores the averaged line in the ring slot at snrSampleIndex and advances the
        /// index. The ring must hold SNRSampleCount lists, which ProcessFrame ensures before the
        /// call.
        /// </summary>
        private double CopySelfCapData(List<DataChannel> selfCapData, List<List<int>> snrDataList, ref int snrSampleIndex, List<int> frameData, int numOfScan, int lenOfScan, double oldSNR)
        {
            double SNR = 0;
            if (selfCapData != null)
            {
                lock (selfCapData)
                {
                    // A change of length clears the channel, and the loop below refills it with
                    // Add. Otherwise values are overwritten in place, so the chart keeps the same
                    // list.
                    if (selfCapData[0].Data.Count != lenOfScan)
                        selfCapData[0].Data.Clear();

                    for (int i = 0; i < lenOfScan; ++i)
                    {
                        double tempValue = 0;
                        // Same scan-major layout as the button data: element i of scan j is at j ×
                        // lenOfScan + i.
                        for (int j = 0; j < numOfScan; ++j)
                        {
                            tempValue += frameData[j * lenOfScan + i];
                        }
                        if (selfCapData[0].Data.Count != lenOfScan)
                            selfCapData[0].Data.Add((int)Math.Round(tempValue / numOfScan));
                        else
                            selfCapData[0].Data[i] = (int)Math.Round(tempValue / numOfScan);
                    }
                    // Only these frame types feed the SNR ring. For any other type, and when
                    // selfCapData is null, the method returns 0, which then replaces the displayed
                    // SNR.
                    if (TouchDevice.TormeVanFrameType == TormeVanFrameType.BaselineOffFrame ||
                        TouchDevice.TormeVanFrameType == TormeVanFrameType.Hybrid ||
                        TouchDevice.TormeVanFrameType == TormeVanFrameType.Noise ||
                        TouchDevice.TormeVanFrameType == TormeVanFrameType.IdleBaseline ||
                        TouchDevice.TormeVanFrameType == TormeVanFrameType.IdleBaselineUpdate)
                    {
                        //copy data from self cap data to SNR data
                        snrDataList[snrSampleIndex].Clear();
                        for (int i = 0; i < lenOfScan; ++i)
                        {
                            snrDataList[snrSampleIndex].Add((int)(selfCapData[0].Data[i]));
                        }
                        //if this is the last sample, we can calculate the SNR
                        if (snrSampleIndex == TouchDevice.SNRSampleCount - 1)
                        {
                            SNR = CalculateSNR(snrDataList);
                        }
                        else
                        {
                            SNR = oldSNR;
                        }

                        // Example with SNRSampleCount 4: slots 0 to 2 return the old SNR, slot 3
                        // recomputes it, and the index then wraps from 3 to 0.
                        snrSampleIndex = (snrSampleIndex + 1) % (TouchDevice.SNRSampleCount);
                    }
                }
            }
            return SNR;
        }

        /// <summary>
        /// Computes an SNR in decibels over the ring. For each column it takes the mean and
        /// standard deviation across samples; noise is the average deviation and signal is the
        /// largest mean. Example: samples [100, 10] and [104, 10] give means 102 and 10, deviations
        /// 2 and 0, noise 1 and signal 102. If 102 exceeds SNRSignalThreshold, the result is 20 ×
        /// log10(102) ≈ 40.2 dB.
        /// </summary>
        private double CalculateSNR(List<List<int>> scanlines)
        {
            List<double> mean = new List<double>();
            // Every sample is taken to have the length of the first one.
            int length = scanlines[0].Count;
            double snr = 0.0;
            for (int j = 0; j < length; ++j)
            {
                double temp = 0;
                for (int i = 0; i < scanlines.Count; ++i)
                {
                    temp += scanlines[i][j];
                }
                temp /= scanlines.Count;
                mean.Add(temp);
            }

            double ns = 0.0;//noise
            // Starting the signal at double.MinValue lets any column mean replace it.
            double np = double.MinValue;//signal
            for (int j = 0; j < length; ++j)
            {
                double std = 0.0;
                for (int i = 0; i < scanlines.Count; ++i)
                {
                    // Population variance per column: the sum is divided by the sample count, not
                    // by one less.
                    std += (scanlines[i][j] - mean[j]) * (scanlines[i][j] - mean[j]);
                }
                std /= scanlines.Count;
                ns += Math.Sqrt(std);
                if (np < mean[j])
                    np = mean[j];
            }
            ns /= length;
            // Below the device's signal threshold, the SNR is reported as 0 instead of as a ratio.
            if (np > TouchDevice.SNRSignalThreshold)
            {
                snr = 20 * Math.Log10(np / ns);
            }
            else
            {
                snr = 0.0;
            }
            return snr;
        }


        /// <summary>
        /// Maps indices 0 to 3 to fixed colors; any other index gets the same color as index 0.
        /// </summary>
        Color GetColorFromIndex(int index)
        {
            switch ( index )
            {
                case 0:
                    return Colors.SkyBlue;
                case 1:
                    return Colors.Red;
                case 2:
                    return Colors.Orange;
                case 3:
                    return Colors.Green;
                default:
                    return Colors.SkyBlue;
            }
        }
        /// <summary>
        /// Maps a device coordinate into bitmap pixels in four steps: an optional axis swap,
        /// scaling from the device panel size to the drawing panel, a clamp at the upper edge, and
        /// mirroring for the panel origin.
        /// </summary>
        private void TransformCoordinates( ref int drawingX, ref int drawingY )
        {
            // The swap setting is inverted when orientation and resolution disagree: landscape
            // with a larger Y resolution, or portrait with a larger X resolution.
            bool bSwapXY = TouchDevice.IsSwapXY;
            if (TouchDevice.IsLandscape)
            {
                if (TouchDevice.GetYResolution() > TouchDevice.GetXResolution())
                {
                    bSwapXY = !bSwapXY;
                }
            }
            else
            {
                if (TouchDevice.GetYResolution() < TouchDevice.GetXResolution())
                {
                    bSwapXY = !bSwapXY;
                }
            }

            if (bSwapXY)
            {
                int temp = drawingY;
                drawingY = drawingX;
                drawingX = temp;
            }

            // Values are scaled and rounded by adding 0.5. Example: x = 500 on a 1000-wide device
            // panel and a 300-wide drawing panel gives 500 / 1000 × 300 + 0.5 = 150.5, stored as
            // 150.
            drawingX = (int)( (double)drawingX / (double)TouchDevice.DevicePanelWidth * DrawingPanelWidth + 0.5 );
            drawingY = (int)( (double)drawingY / (double)TouchDevice.DevicePanelHeight * DrawingPanelHeight + 0.5 );
            // Only the upper bound is clamped; a negative input stays negative.
            drawingX = drawingX > DrawingPanelWidth ? DrawingPanelWidth : drawingX;
            drawingY = drawingY > DrawingPanelHeight ? DrawingPanelHeight : drawingY;

            // Mirrors axes so that a touch at the device origin is drawn in the named corner;
            // Top_Left needs no change. Example: with Bottom_Right on a 300 × 500 panel, (150,
            // 100) becomes (150, 400).
            if ( _touchDevice.PanelOrigin == Origin.Bottom_Right )
            {
                drawingY = DrawingPanelHeight - drawingY;
                drawingX = DrawingPanelWidth - drawingX;
            }
            else if ( _touchDevice.PanelOrigin == Origin.Bottom_Left )
            {
                drawingY = DrawingPanelHeight - drawingY;
            }
            else if (_touchDevice.PanelOrigin == Origin.Top_Right)
            {
                drawingX = DrawingPanelWidth - drawingX;
            }
        }

        /// <summary>
        /// In tracking mode, UpdateScreen runs synchronously on the view's dispatcher, so the tick
        /// waits for the redraw. In other modes only UpdateRendering is flipped for bindings to
        /// react. The empty Invoke at Render priority is synchronous and returns after the
        /// dispatcher has handled work queued at higher priority.
        /// </summary>
        protected override void OnThreadedTick()
        {
            if (TouchDevice.DataType == DataMode.Tracking)
            {
                _viewDispatcher.Invoke( DispatcherPriority.Normal, _updateScreenAction );
            }
            else
            {
                UpdateRendering = !UpdateRendering;
                _viewDispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
            }
        }
        /// <summary>
        /// Runs on the UI thread under lock(this). It moves each slot's icon to the slot's newest
        /// point, then, unless the mode is Clear, draws the queued points of every slot into
        /// _visual and consumes them, so each point is drawn once. The bitmap is rendered
        /// afterwards, outside the lock.
        /// </summary>
        private void UpdateScreen()
        {
            bool bNeedRender = false;

            lock ( this )
            {
                for ( int i = 0; i < MAX_TOUCH_COUNT; ++i )
                {
                    if ( _drawingPointsList[ i ].Count > 0 )
                    {
                        TouchPoint icon = _traces[ i ].TouchIcon;
                        // Only the newest queued point positions the icon.
                        DrawingPoint point = _drawingPointsList[ i ][ _drawingPointsList[ i ].Count - 1 ];

                        if ( point.Z > 0 )
                        {
                            int sizeFactor = FINGER_ICON_SIZE_FACTOR;
                            if ( TouchDevice.FingerIconSizeFactor > 0 )
                            {
                                sizeFactor = TouchDevice.FingerIconSizeFactor;
                            }

                            int iconSize;
                            // Example with the default factor 300: a Z of 9000 gives 30, while
                            // Z_INFINITE gives 5 and is raised to MIN_FINGER_ICON_SIZE.
                            if ( point.Z == Z_INFINITE )
                            {
                                iconSize = (int)( MAX_FINGER_ICON_SIZE / sizeFactor + 0.5d );
                            }
                            else
                            {
                                iconSize = (int)( (double)point.Z / (double)sizeFactor + 0.5d );
                            }

                            if ( iconSize < MIN_FINGER_ICON_SIZE ) iconSize = MIN_FINGER_ICON_SIZE;

                            // Centers the icon by subtracting half its size (iconSize >> 1).
                            // Example: size 30 at (150, 200) puts the icon's corner at (135, 185).
                            Canvas.SetLeft( icon, point.X - ( iconSize >> 1 ) );
                            Canvas.SetTop( icon, point.Y - ( iconSize >> 1 ) );
                            _traces[ i ].IconHeight = iconSize;
                            _traces[ i ].IconWidth = iconSize;
                            icon.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            icon.Visibility = Visibility.Hidden;
                        }
                    }
                }

                // In Clear mode only the icons move, and nothing is drawn.
                if ( Option != DrawingOption.Clear )
                {
                    DrawingContext dc = _visual.RenderOpen();
                    try
                    {
                        // The background wipe for a new auto-clear gesture goes into the same
                        // visual before the strokes, so the strokes land on top of it.
                        if ( _gestureClear )
                        {
                            Color c = (Color)ColorConverter.ConvertFromString( "#FF242424" );
                            dc.DrawRectangle( new SolidColorBrush( c ), null, new Rect( 0, 0, DrawingPanelWidth, DrawingPanelHeight ) );
                            _gestureClear = false;
                            bNeedRender = true;
                            _bHasDrawing = true;
                        }

                        for ( int traceIndex = 0; traceIndex < MAX_TOUCH_COUNT; ++traceIndex )
                        {
                            List<DrawingPoint> pointList = _drawingPointsList[ traceIndex ];

                            if ( Option == DrawingOption.Lines || Option == DrawingOption.Trace )
                            {
                                for ( int pointIndex = 1; pointIndex < pointList.Count; ++pointIndex )
                                {
                                    // A segment is drawn only between two pressed points, so a
                                    // lift breaks the line. Consecutive identical positions are
                                    // skipped.
                                    if ( pointList[ pointIndex - 1 ].Z > 0 && pointList[ pointIndex ].Z > 0 )
                                    {
                                        if ( pointList[ pointIndex - 1 ].X != pointList[ pointIndex ].X || pointList[ pointIndex - 1 ].Y != pointList[ pointIndex ].Y )
                                        {
                                            dc.DrawLine( _traces[ traceIndex ].DrawingPen, new System.Windows.Point( pointList[ pointIndex - 1 ].X, pointList[ pointIndex - 1 ].Y ), new System.Windows.Point( pointList[ pointIndex ].X, pointList[ pointIndex ].Y ) );
                                            bNeedRender = true;
                                            _bHasDrawing = true;
                                        }
                                    }
                                }
                                if ( pointList.Count > 0 )
                                {
                                    // The last point is kept, so the next redraw continues the
                                    // line from it.
                                    pointList.RemoveRange( 0, pointList.Count - 1 );
                                }
                            }
                            else if ( Option == DrawingOption.Points )
                            {
                                for ( int pointIndex = 0; pointIndex < pointList.Count; ++pointIndex )
                                {
                                    if ( pointList[ pointIndex ].Z > 0 )
                                    {
                                        // Each pressed point becomes a circle of radius 3. The
                                        // list is then emptied, because a dot needs no
                                        // predecessor.
                                        dc.DrawEllipse( null, _traces[ traceIndex ].FineDrawingPen, new System.Windows.Point( pointList[ pointIndex ].X, pointList[ pointIndex ].Y ), 3, 3 );
                                        bNeedRender = true;
                                        _bHasDrawing = true;
                                    }
                                }
                                pointList.Clear();
                            }
                        }
                    }
                    finally
                    {
                        // Closing the context commits the content to _visual, which has to happen
                        // before the Render call below.
                        if ( dc != null ) dc.Close();
                    }
                }
            }

            // An idle tick neither renders nor raises a Bitmap notification.
            if ( bNeedRender )
            {
                // Render paints over the existing bitmap, so earlier strokes remain visible.
                _bitmap.Render( _visual );

                OnPropertyChanged( "Bitmap" );
            }
        }
        /// <summary>
        /// Resets the bitmap to the background, drops every queued and gesture point, hides all
        /// icons and clears _bHasDrawing. All of this runs under lock(this), so a redraw cannot
        /// interleave.
        /// </summary>
        private void ClearScreen()
        {
            lock ( this )
            {
                // Before the first ChangeSize there is no bitmap, so the call does nothing and the
                // queued points stay in place.
                if ( Bitmap == null ) return;

                // Clear leaves the bitmap transparent; the rectangle drawn below gives it the
                // background color.
                Bitmap.Clear();

                DrawingContext dc = _visual.RenderOpen();
                try
                {
                    Color c = (Color)ColorConverter.ConvertFromString( "#FF242424" );
                    dc.DrawRectangle( new SolidColorBrush( c ), null, new Rect( 0, 0, DrawingPanelWidth, DrawingPanelHeight ) );
                }
                finally
                {
                    if ( dc != null ) dc.Close();
                }

                _bitmap.Render( _visual );

                for ( int i = 0; i < MAX_TOUCH_COUNT; ++i )
                {
                    _drawingPointsList[ i ].Clear();
                    _gesturePointsList[ i ].Clear();
                }
                _bHasDrawing = false;

                for ( int i = 0; i < MAX_TOUCH_COUNT; ++i )
                {
                    TouchPoint icon = _traces[ i ].TouchIcon;
                    icon.Visibility = Visibility.Hidden;
                }

                // Outside a data bridge, the charts and force sensors are hidden until a later
                // frame shows them again. During a data bridge, the frame index is set to -1
                // instead.
                if (!TouchDevice.IsDataBridge)
                {
                    ShowButtonGraphData = false;
                    ShowSelfCapRxData = false;
                    ShowSelfCapTxData = false;
                    foreach (ButtonVisual btnVisual in ForceSensorList)
                    {
                        btnVisual.Enabled = false;
                    }
                    OnPropertyChanged("ShowForceSensor");
                }
                else
                {
                    TouchDevice.DataBridgeFrameIndex = -1;
                }

                OnPropertyChanged("Bitmap");
            }
        }

        /// <summary>
        /// A button count change discards every NORVAVAN chart and SNR index so that the next frame
        /// rebuilds them at the new sizes. Legacy button enables are applied only when the counts
        /// match.
        /// </summary>
        private void NumOfButtonChanged(object sender, ButtonEnableArgs e)
        {
            // Nulling through the properties raises change notifications, so bound views drop the
            // old collections at once; ProcessFrame recreates them at the new sizes.
            ButtonList2 = null;
            SelfCapRxData = null;
            SelfCapTxData = null;
            ButtonGraphData = null;
            _selfCapTxSNRDataIndex = 0;
            _selfCapRxSNRDataIndex = 0;
            if (!TouchDevice.IsNORVAVANProtocol && ButtonList.Count == e.ButtonEnables.Count)
            {
                for (int index = 0; index < e.ButtonEnables.Count; ++index)
                {
                    this.ButtonList[index].Enabled = e.ButtonEnables[index];
                }
            }
        }
        #endregion

        #region commands
        /// <summary>
        /// Reapplies the last requested size with force, so the panel follows the area even when
        /// strokes exist. The bitmap, and with it the strokes, is replaced only if the panel size
        /// changes.
        /// </summary>
        public void ReszieDrawing()
        {
            ChangeSize( _resizeHeight, _resizeWidth, true );
        }
        public void ClearDrawing()
        {
            ClearScreen();
        }
        /// <summary>
        /// The PNG frame is built from _bitmap before the save dialog is shown.
        /// </summary>
        public void Snapshot()
        {
            PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add( BitmapFrame.Create( _bitmap ) );

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.AddExtension = true;
            sfd.DefaultExt = "*.png";
            sfd.Filter = "PNG (*.png)|*.png";
            sfd.OverwritePrompt = true;
            // Writes only after a confirmed dialog with a non-blank name. File.Create replaces an
            // existing file, which OverwritePrompt has the user confirm.
            if ( sfd.ShowDialog() == true && !String.IsNullOrWhiteSpace( sfd.FileName ) )
            {
                using ( Stream fstream = File.Create( sfd.FileName ) )
                {
                    pngEncoder.Save( fstream );
                }
            }
        }

        /// <summary>
        /// UpdateMatrix changes bound collections. It runs directly when already on the
        /// application's UI thread and otherwise goes through Support.Invoke.
        /// </summary>
        public void SensitivityTestEvent_Handler(object sender, SensitivityTestEventArg e)
        {
            if (System.Windows.Application.Current.Dispatcher.Thread == Thread.CurrentThread)
            {
                UpdateMatrix(e);
            }
            else
            {
                Support.Invoke(() =>
                {
                    UpdateMatrix(e);
                });
            }
        }

        /// <summary>
        /// Acts only when a handler is attached. For rotated frames, the pixel's Row and Col are
        /// swapped in place to undo the transpose that UpdateMatrix applies, and the event is then
        /// raised with the same object.
        /// </summary>
        public void ToggleTestPixel(TestPixel pix)
        {
            if (SensitivityViewEvent != null)
            {
                if (TouchDevice.IsRotateFrame)
                {
                    int temp = pix.Row;
                    pix.Row = pix.Col;
                    pix.Col = temp;
                }
                SensitivityViewEvent(this, new SensitivityViewEventArg() { Pixel = pix });
            }
        }


        /// <summary>
        /// Copies a sensitivity result into SensitivityMatrix and transposes it for rotated
        /// devices; a null matrix clears the property.
        /// </summary>
        private void UpdateMatrix(SensitivityTestEventArg e)
        {
            int rowCount = 0;
            int columnCount = 0;

            if (e.Matrix == null)
            {
                SensitivityMatrix = null;
            }
            else
            {
                int newTxCount = TouchDevice.Configuration.TouchConfig.TxCount;
                int newRxCount = TouchDevice.Configuration.TouchConfig.RxCount;

                // Before the device is ready, the counts come from the project's configuration
                // when a project exists.
                if (!TouchDevice.IsDeviceReady && TouchDevice.AlravikProject != null)
                {
                    newTxCount = TouchDevice.AlravikProject.Configuration.TouchConfig.TxCount;
                    newRxCount = TouchDevice.AlravikProject.Configuration.TouchConfig.RxCount;
                }

                // Rotated devices show Rx as rows and Tx as columns.
                if (!TouchDevice.IsRotateFrame)
                {
                    rowCount = newTxCount;
                    columnCount = newRxCount;
                }
                else
                {
                    columnCount = newTxCount;
                    rowCount = newRxCount;
                }
                // The grid is rebuilt only when its shape changes; otherwise the bound cells are
                // updated in place.
                if (SensitivityMatrix == null || SensitivityMatrix.Count != rowCount || SensitivityMatrix[0].Count != columnCount)
                {
                    SensitivityMatrix = new ObservableCollection<ObservableCollection<TestPixel>>();
                    for (int i = 0; i < rowCount; ++i)
                    {
                        ObservableCollection<TestPixel> rowList = new ObservableCollection<TestPixel>();
                        for (int j = 0; j < columnCount; ++j)
                        {
                            rowList.Add(new TestPixel());
                        }
                        SensitivityMatrix.Add(rowList);
                    }
                }

                // The loops run over the device's Tx and Rx counts. In the rotated case,
                // e.Matrix[i][j] lands at SensitivityMatrix[j][i], with Row and Col swapped to
                // match. Example: Tx 3 and Rx 5, rotated, gives 5 rows of 3, and e.Matrix[2][4]
                // goes to row 4, column 2.
                for(int i = 0; i < newTxCount;++i)
                {
                    for (int j = 0; j < newRxCount; ++j)
                    {
                        if (!TouchDevice.IsRotateFrame)
                        {
                            SensitivityMatrix[i][j].Value = e.Matrix[i][j].Value;
                            SensitivityMatrix[i][j].Hightlight = e.Matrix[i][j].Hightlight;

                            SensitivityMatrix[i][j].Row = i;
                            SensitivityMatrix[i][j].Col = j;
                            SensitivityMatrix[i][j].Info = e.Matrix[i][j].Info;

                            // Tx and Rx numbers come from the device's sequences when both exist,
                            // indexed by the device Tx and Rx positions in either orientation.
                            if(TouchDevice.TxSeq != null && TouchDevice.RxSeq != null)
                            {
                                SensitivityMatrix[i][j].Tx = (int)TouchDevice.TxSeq[i];
                                SensitivityMatrix[i][j].Rx = (int)TouchDevice.RxSeq[j];
                            }
                        }
                        else
                        {
                            SensitivityMatrix[j][i].Value = e.Matrix[i][j].Value;
                            SensitivityMatrix[j][i].Hightlight = e.Matrix[i][j].Hightlight;

                            SensitivityMatrix[j][i].Row = j;
                            SensitivityMatrix[j][i].Col = i;
                            SensitivityMatrix[j][i].Info = e.Matrix[i][j].Info;

                            if (TouchDevice.TxSeq != null && TouchDevice.RxSeq != null)
                            {
                                SensitivityMatrix[j][i].Tx = (int)TouchDevice.TxSeq[i];
                                SensitivityMatrix[j][i].Rx = (int)TouchDevice.RxSeq[j];
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region interior
        /// <summary>
        /// A point in panel pixels after TransformCoordinates. A Z above 0 means pressed, 0 means
        /// lifted, and Z_INFINITE means a touch drawn at the maximum size. The fields are public so
        /// that TransformCoordinates can take X and Y by ref.
        /// </summary>
        private struct DrawingPoint
        {
            public int X;
            public int Y;
            public int Z;
        }

        #endregion


    }
}
