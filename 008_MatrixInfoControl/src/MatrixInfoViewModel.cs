/*
 * Stores touch-controller frames (a mutual-sensing pixel matrix plus optional self-cap strips and
 * button, self-cap button and button-noise grids) in per-source ring buffers and renders the
 * latest frame, or the ring's average, through a native DrawImage call into a BGRA buffer shown as
 * a WriteableBitmap. ProcessFrame stores a frame under lock(this), rebuilding buffers via
 * InitMatrix when sizes, averaging depth or the clear flag change, then calls GoThread. Each
 * threaded tick runs GetPixelMatrixData2 and CreatePixelViewImage2 on the dispatcher captured at
 * construction, under the same lock. _clearImage is raised by size, mode and HasData changes and
 * cleared after each native draw.
 */
namespace MatrixInfoControl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Threading;
    using TouchController;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Media.Imaging;
    using Shared;

    /// <summary>
    /// ProcessRawData, InitMatrix, GetPixelMatrixData2 and CreatePixelViewImage2 read and write the
    /// ring buffers, counters and flat arrays inside lock(this). This lets the thread calling
    /// ProcessFrame and the dispatcher thread take turns on that state.
    /// </summary>
    public class MatrixInfoViewModel : ViewModel
    {
        #region Private Data Members
        /// <summary>
        /// Native renderer imported from Bridge.dll. It takes the flattened pixel values and
        /// normalized values, the row and column ID and label arrays, optional average arrays, and
        /// every strip as height, width and flat data. Nothing else in this class writes pixel
        /// values into pixelData, so this call is what fills the buffer that CreatePixelViewImage2
        /// displays. w and h are the Width and Height that sized pixelData. Callers ignore the int
        /// result.
        /// </summary>
        [DllImport("Bridge.dll", EntryPoint = "DrawImage")]
        private static extern int DrawImage(int clearImage, int portrait, int w, int h, int txCount, int rxCount, byte[] rowID, byte[] txLabel, int[] rowAvg, byte[] colID, byte[] rxLabel, int[] colAvg, int[] rawData, double[] normalizedValue, byte[] pixelData,
            int hSelfHeight, int hSelfWidth, int[] hSelfCapData, int vSelfHeight, int vSelfWidth, int[] vSelfCapData, int buttonHeight, int buttonWidth, int[] buttonData,
            int selfCapTxButtonHeight, int selfCapTxButtonWidth, int[] selfCapTxButton, int selfCapRxButtonHeight, int selfCapRxButtonWidth, int[] selfCapRxButton,
            int buttonNoiseHeight, int buttonNoiseWidth, int[] buttonNoise);

        /// <summary>
        /// BGRA32 frame buffer of _stride * Height bytes. InitMatrix sizes it, DrawImage fills it,
        /// and CreatePixelViewImage2 copies it into the bitmap.
        /// </summary>
        private byte[] _pixelData;
        /// <summary>
        /// _rawData and _normalizedValue hold the displayed matrix flattened row-major, rows * cols
        /// long, in the layout DrawImage receives.
        /// </summary>
        private int[] _rawData;
        private double[] _normalizedValue;

        /// <summary>
        /// Flat row-major copies of each strip's displayed grid, height * width long and passed to
        /// DrawImage. InitMatrix resizes them together with _pixelData.
        /// </summary>
        private int[] _vSelfCapData;
        private int[] _hSelfCapData;
        private int[] _buttonData;
        private int[] _selfCapTxButton;
        private int[] _selfCapRxButton;
        private int[] _buttonNoise;
        /// <summary>
        /// Dispatcher of the thread that constructed this instance. OnThreadedTick marshals
        /// rendering onto it.
        /// </summary>
        private Dispatcher _viewDispatcher;
        private Device _touchDevice;
        private bool _hasInit;

        /// <summary>
        /// The GDI+ canvas used only by CreatePixelViewImage. It is recreated when Width or Height
        /// changes.
        /// </summary>
        private Bitmap _pixelViewBmp;
        private WriteableBitmap _pixelViewImageSource;
        private int _width;
        /// <summary>
        /// _stride is the byte count of one row of _pixelData, which is Width * 4 for Bgra32.
        /// </summary>
        private int _height, _stride;
        /// <summary>
        /// ID and label arrays handed to DrawImage, snapshotted from RowIDs, ColIDs, TxSeq and
        /// RxSeq near the end of InitMatrix. The label arrays are null when the device has no
        /// sequence.
        /// </summary>
        private byte[] _txLabel;
        private byte[] _rxLabel;
        private byte[] _rowID;
        private byte[] _colID;

        /// <summary>
        /// Fonts, brushes and text format serve the GDI+ drawing in CreatePixelViewImage. The
        /// finalizer disposes the fonts and brushes.
        /// </summary>
        private Font _textFont;
        private Font _labelFont;
        private SolidBrush _whiteBrush;
        private SolidBrush _blackBrush;
        private SolidBrush _yellowBrush;
        private StringFormat _textFormat;

        /// <summary>
        /// The matrix currently displayed: either a copy of the newest ring slot or the ring
        /// average. The row and column averages are filled only in average mode.
        /// </summary>
        private List<List<Pixel>> _rawMatrix;
        private List<int> _colAverages;
        private List<int> _rowAverages;
        private List<byte> _rowIDs;
        private List<byte> _colIDs;
        private List<byte> _tx;
        private List<byte> _rx;

        /// <summary>
        /// Displayed grids of the strips, each a list of rows. GetPixelMatrixData2 fills them from
        /// the ring lists by copy or average.
        /// </summary>
        private List<List<int>> _vSelfCapMatrix;
        private List<List<int>> _hSelfCapMatrix;
        private List<List<int>> _buttonMatrix;
        private List<List<int>> _selfCapTxButtonMatrix;
        private List<List<int>> _selfCapRxButtonMatrix;
        private List<List<int>> _buttonNoiseMatrix;

        /// <summary>
        /// Current strip sizes. ProcessRawData overwrites them from every frame and raises
        /// _clearImage on a change; InitMatrix uses them to shape the ring slots and flat arrays. A
        /// zero width or height turns a strip off: its loops run zero times and its ring counter
        /// does not advance.
        /// </summary>
        private int _vSelfCapDataWidth;
        private int _vSelfCapDataHeight;
        private int _hSelfCapDataWidth;
        private int _hSelfCapDataHeight;
        private int _numOfButton;
        private int _numOfButtonScan;
        private int _selfCapTxButtonWidth;
        private int _selfCapTxButtonHeight;
        private int _selfCapRxButtonWidth;
        private int _selfCapRxButtonHeight;
        private int _buttonNoiseWidth;
        private int _buttonNoiseHeight;
        private int _rawMatrixAverage;
        /// <summary>
        /// _showAverage chooses the ring average over the newest frame. _numOfFramesForAvg is the
        /// ring depth, kept at 1 or more by its setter.
        /// </summary>
        private bool _showAverage;
        private int _numOfFramesForAvg;
        private bool _hasData;
        /// <summary>
        /// An int because it is passed straight to DrawImage. A value of 1 means a size, mode or
        /// data-state change is pending. While it stays 1, ProcessRawData rebuilds the rings on
        /// every incoming frame until the next draw resets it.
        /// </summary>
        private int _clearImage;

        /// <summary>
        /// Ring buffers, one per source. InitMatrix builds each with NumOfFramesForAvg slots.
        /// </summary>
        private List<List<List<Pixel>>> _tempMatrixList;
        private List<List<List<int>>> _vSelfCapDataList;
        private List<List<List<int>>> _hSelfCapDataList;
        private List<List<List<int>>> _buttonDataList;
        private List<List<List<int>>> _selfCapTxButtonList;
        private List<List<List<int>>> _selfCapRxButtonList;
        private List<List<List<int>>> _buttonNoiseList;
        /// <summary>
        /// Ring write positions, one per source. A value of -1 means no frame has been stored since
        /// the last reset, and in latest-frame mode GetPixelMatrixData2 skips a source while its
        /// counter is negative. InitMatrix resets only _count and the two self-cap counters.
        /// </summary>
        private int _count;
        private int _vCountSelfCap;
        private int _hCountSelfCap;
        private int _buttonCount;
        private int _selfCapTxButtonCount;
        private int _selfCapRxButtonCount;
        private int _buttonNoiseCount;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the MatrixInfoViewModel.
        /// </summary>
        public MatrixInfoViewModel()
        {
            this.ID = 0;
            // CurrentDispatcher returns the dispatcher of the constructing thread, creating one if
            // needed. Rendering therefore runs on whichever thread built the instance.
            this._viewDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            this._hasInit = false;

            this._rowIDs          = new List<byte>();
            this._colIDs          = new List<byte>();
            this._rowAverages     = new List<int>();
            this._colAverages     = new List<int>();

            // Placeholder buffers of length 10. InitMatrix replaces them once it knows the matrix
            // and strip sizes.
            this._pixelData       = new byte[10];
            this._rawData         = new int[10];
            this._vSelfCapData    = new int[10];
            this._hSelfCapData    = new int[10];
            this._buttonData      = new int[10];
            this._selfCapTxButton = new int[10];
            this._selfCapRxButton = new int[10];
            this._buttonNoise     = new int[10];
            this._normalizedValue = new double[10];

            this._rawMatrix             = new List<List<Pixel>>();
            this._vSelfCapMatrix        = new List<List<int>>();
            this._hSelfCapMatrix        = new List<List<int>>();
            this._buttonMatrix          = new List<List<int>>();
            this._selfCapTxButtonMatrix = new List<List<int>>();
            this._selfCapRxButtonMatrix = new List<List<int>>();
            this._buttonNoiseMatrix     = new List<List<int>>();

            this._rawMatrixAverage  = 0;
            this._showAverage       = false;
            // The ring depth starts at 1, one slot per source.
            this._numOfFramesForAvg = 1;

            this._tempMatrixList         = new List<List<List<Pixel>>>();
            this._vSelfCapDataList       = new List<List<List<int>>>();
            this._hSelfCapDataList       = new List<List<List<int>>>();
            this._buttonDataList         = new List<List<List<int>>>();
            this._selfCapTxButtonList    = new List<List<List<int>>>();
            this._selfCapRxButtonList    = new List<List<List<int>>>();
            this._buttonNoiseList        = new List<List<List<int>>>();
            // A value of -1 marks every ring as empty, so the first stored frame advances a
            // counter to slot 0.
            this._count                  = -1;
            this._buttonCount            = -1;
            this._selfCapTxButtonCount   = -1;
            this._selfCapRxButtonCount   = -1;
            this._buttonNoiseCount       = -1;
            this._vCountSelfCap          = -1;
            this._hCountSelfCap          = -1;

            this._vSelfCapDataWidth     = 0;
            this._vSelfCapDataHeight    = 0;
            this._hSelfCapDataWidth     = 0;
            this._hSelfCapDataHeight    = 0;
            this._numOfButton           = 0;
            this._numOfButtonScan       = 0;
            this._selfCapTxButtonWidth  = 0;
            this._selfCapTxButtonHeight = 0;
            this._selfCapRxButtonWidth  = 0;
            this._selfCapRxButtonHeight = 0;
            this._buttonNoiseWidth      = 0;
            this._buttonNoiseHeight     = 0;
            // Fonts are sized in pixels to fit the 40 x 25 cells drawn by CreatePixelViewImage.
            this._textFont              = new Font("Tahoma", 12, GraphicsUnit.Pixel);
            this._labelFont             = new Font("Tahoma", 11, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel);
            this._whiteBrush            = new SolidBrush(System.Drawing.Color.White);
            this._blackBrush            = new SolidBrush(System.Drawing.Color.Black);
            this._yellowBrush           = new SolidBrush(System.Drawing.Color.Yellow);
            // Centers text both ways inside each cell rectangle.
            this._textFormat            = new StringFormat();
            this._textFormat.Alignment  = StringAlignment.Center;
            this._textFormat.LineAlignment = StringAlignment.Center;
            // Starts the base class's worker thread with 200 and normal priority. Its ticks reach
            // OnThreadedTick, and ProcessRawData calls GoThread after each stored frame.
            this.StartThread(200, ThreadPriority.Normal);
        }

        /// <summary>
        /// Finalizer that releases the GDI+ fonts and brushes created in the constructor.
        /// </summary>
        ~MatrixInfoViewModel()
        {
            if (this._textFont != null) this._textFont.Dispose();
            if (this._labelFont != null) this._labelFont.Dispose();
            if (this._whiteBrush != null) this._whiteBrush.Dispose();
            if (this._yellowBrush != null) this._yellowBrush.Dispose();
            if (this._blackBrush != null) this._blackBrush.Dispose();
        }
        #endregion

        #region Public Properties
        public int ID { get; set; }

        /// <summary>
        /// Assigning a device subscribes ChipStateChanged. If the device reports ready, every
        /// buffer is sized from its configuration at once; otherwise sizing waits for an Init state
        /// change or the first stored frame.
        /// </summary>
        public Device TouchDevice
        {
            get { return this._touchDevice; }
            set
            {
                this._touchDevice = value;
                // The value is dereferenced immediately, so assigning null throws here.
                this._touchDevice.ChipStateChanged += new EventHandler<StateChangeEventArg>(ChipStateChanged);

                if (this._touchDevice.IsDeviceReady)
                {
                    InitMatrix();
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when a different instance is assigned. In-place WritePixels
        /// updates reach the view without any notification.
        /// </summary>
        public WriteableBitmap PixelViewImageSource
        {
            get { return this._pixelViewImageSource; }
            set
            {
                if (this._pixelViewImageSource != value)
                {
                    this._pixelViewImageSource = value;
                    this.OnPropertyChanged("PixelViewImageSource");
                }
            }
        }

        /// <summary>
        /// Pixel width of the rendered image, computed by InitMatrix from the column count, strip
        /// sizes and label margins.
        /// </summary>
        public int Width
        {
            get { return this._width; }
            set
            {
                if (this._width != value)
                {
                    this._width = value;
                    this.OnPropertyChanged("Width");
                }
            }
        }

        public int Height
        {
            get { return this._height; }
            set
            {
                if (this._height != value)
                {
                    this._height = value;
                    this.OnPropertyChanged("Height");
                }
            }
        }

        /// <summary>
        /// Any change of HasData, in either direction, sets _clearImage. The next frame then
        /// rebuilds the rings and the next draw clears the image.
        /// </summary>
        public bool HasData
        {
            get { return this._hasData; }
            set
            {
                if (this._hasData != value)
                {
                    this._hasData = value;
                    this._clearImage = 1;
                    this.OnPropertyChanged("HasData");
                }
            }
        }

        /// <summary>
        /// Row electrode IDs. InitMatrix rebuilds them when their count differs from the row count.
        /// </summary>
        public List<byte> RowIDs
        {
            get { return this._rowIDs; }
            set { this._rowIDs = value; }
        }

        public List<byte> ColIDs
        {
            get { return this._colIDs; }
            set { this._colIDs = value; }
        }

        /// <summary>
        /// Tx sequence labels, padded with 255 by InitMatrix. The value is null when the device has
        /// none, which also removes the label margin from the layout.
        /// </summary>
        public List<byte> TxSeq
        {
            get { return this._tx; }
            set
            {
                this._tx = value;
                this.OnPropertyChanged("TxSeq");
            }
        }

        public List<byte> RxSeq
        {
            get { return this._rx; }
            set
            {
                this._rx = value;
                this.OnPropertyChanged("RxSeq");
            }
        }

        public List<int> RowAverages
        {
            get { return this._rowAverages; }
            set { this._rowAverages = value; }
        }

        public List<int> ColAverages
        {
            get { return this._colAverages; }
            set { this._colAverages = value; }
        }

        /// <summary>
        /// Displayed matrix. InitMatrix rebuilds it in place only when its shape changes, so the
        /// same list instance persists across frames.
        /// </summary>
        public List<List<Pixel>> RawMatrix
        {
            get { return this._rawMatrix; }
            set
            {
                this._rawMatrix = value;
                this.OnPropertyChanged("RawMatrix");
            }
        }

        /// <summary>
        /// Switching modes sets _clearImage, so the rings restart and the image is redrawn clean.
        /// </summary>
        public bool ShowRawAverage
        {
            get { return this._showAverage; }
            set
            {
                if (this._showAverage != value)
                {
                    this._clearImage = 1;
                    this._showAverage = value;
                    this.OnPropertyChanged("ShowRawAverage");
                }
            }
        }

        /// <summary>
        /// Values of zero or below are clamped to 1; for example, 0 becomes 1. A different depth
        /// makes the next ProcessRawData see a ring of the wrong length and rebuild all rings,
        /// discarding stored frames.
        /// </summary>
        public int NumOfFramesForAvg
        {
            get { return this._numOfFramesForAvg; }
            set
            {
                if (value <= 0)
                {
                    value = 1;
                }

                this._numOfFramesForAvg = value;
                this.OnPropertyChanged("NumOfFramesForAvg");
            }
        }

        /// <summary>
        /// Mean of the displayed matrix. It is refreshed by XMatrix.FindAverage only in average
        /// mode.
        /// </summary>
        public int RawMatrixAverage
        {
            get { return this._rawMatrixAverage; }
            set
            {
                if (this._rawMatrixAverage != value)
                {
                    this._rawMatrixAverage = value;
                    this.OnPropertyChanged("RawMatrixAverage");
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Entry point for one frame. A null report, or one whose min and max raw values still hold
        /// int.MaxValue and int.MinValue, is treated as empty and only clears HasData; otherwise
        /// ProcessRawData stores every array. Each flat list is row-major with the given width and
        /// height, or button count and scan count.
        /// </summary>
        public void ProcessFrame(RawReport report,                                                  // Mutual Sensing
                                 List<int> selfCapTxData, int selfCapTxDataWidth, int selfCapTxDataHeight,    // Self Cap
                                 List<int> selfCapRxData, int selfCapRxDataWidth, int selfCapRxDataHeight,    // Self Cap
                                 List<int> buttonData, int numOfButtons, int numOfButtonScan,   // Mutual Sensing for normal buttons
                                 List<int> selfCapTxButton, int lenOfTxSelfCapButton, int numOfTxScanSelfCapButton,    // Self Cap
                                 List<int> selfCapRxButton, int lenOfRxSelfCapButton, int numOfRxScanSelfCapButton,    // Self Cap
                                 List<int> buttonNoise, int lenOfButtonNoise, int numOfScanButtonNoise) // Button Noise
        {
            try
            {
                if((report == null) || (report.MinRawPixelValue == int.MaxValue && report.MaxRawPixelValue == int.MinValue))
                    this.HasData = false;
                else
                    ProcessRawData(report, selfCapTxData, selfCapTxDataWidth, selfCapTxDataHeight, selfCapRxData, selfCapRxDataWidth, selfCapRxDataHeight,
                        buttonData, numOfButtons, numOfButtonScan, selfCapTxButton, lenOfTxSelfCapButton, numOfTxScanSelfCapButton,
                        selfCapRxButton, lenOfRxSelfCapButton, numOfRxScanSelfCapButton, buttonNoise, lenOfButtonNoise, numOfScanButtonNoise);
            }
            catch (Exception exc)
            {
                // Clearing the pixel ring makes it shorter than NumOfFramesForAvg, which is at
                // least 1. The next stored frame therefore rebuilds every ring through InitMatrix.
                this._tempMatrixList.Clear();
                Logger.AddError("Process frame error: {0}", exc.Message);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Copies one frame into the current ring slots under lock(this). With IsRotateFrame set,
        /// the matrix is transposed so rows are Rx and columns Tx, and the Rx self-cap strip
        /// becomes the vertical one; otherwise rows are Tx and the Tx strip is vertical. Size
        /// changes set _clearImage before the rebuild check, so a changed frame lands in freshly
        /// sized rings.
        /// </summary>
        private void ProcessRawData(
            RawReport report,                                   // Mutual Sensing
            List<int> selfCapTxData, int selfCapTxDataWidth,  int selfCapTxDataHeight,    // Self Cap
            List<int> selfCapRxData, int selfCapRxDataWidth,  int selfCapRxDataHeight,    // Self Cap
            List<int> buttonData, int numOfButtons, int numOfButtonScan,        // Mutual Sensing for normal buttons
            List<int> selfCapTxButton, int lenOfTxSelfCapButton, int numOfTxScanSelfCapButton,    // Self Cap
            List<int> selfCapRxButton, int lenOfRxSelfCapButton, int numOfRxScanSelfCapButton,    // Self Cap
            List<int> buttonNoise, int lenOfButtonNoise, int numOfScanButtonNoise)   // Button Noise
        {
            lock (this)
            {
                int rows = 0, cols = 0;
                List<int> vData, hData;

                if (this.TouchDevice.IsRotateFrame == true)
                {
                    rows = report.RxCount;
                    cols = report.TxCount;

                    // Compare before overwriting, so a change in either strip's shape forces a
                    // rebuild and a cleared image.
                    if (this._vSelfCapDataWidth != selfCapRxDataWidth || this._vSelfCapDataHeight != selfCapRxDataHeight ||
                        this._hSelfCapDataWidth != selfCapTxDataWidth || this._hSelfCapDataHeight != selfCapTxDataHeight)
                        this._clearImage = 1;
                    this._vSelfCapDataWidth = selfCapRxDataWidth;
                    this._vSelfCapDataHeight = selfCapRxDataHeight;
                    this._hSelfCapDataWidth = selfCapTxDataWidth;
                    this._hSelfCapDataHeight = selfCapTxDataHeight;

                    vData = selfCapRxData;
                    hData = selfCapTxData;
                }
                else
                {
                    rows = report.TxCount;
                    cols = report.RxCount;

                    if (this._vSelfCapDataWidth != selfCapTxDataWidth || this._vSelfCapDataHeight != selfCapTxDataHeight ||
                        this._hSelfCapDataWidth != selfCapRxDataWidth || this._hSelfCapDataHeight != selfCapRxDataHeight)
                        this._clearImage = 1;
                    this._vSelfCapDataWidth = selfCapTxDataWidth;
                    this._vSelfCapDataHeight = selfCapTxDataHeight;
                    this._hSelfCapDataWidth = selfCapRxDataWidth;
                    this._hSelfCapDataHeight = selfCapRxDataHeight;

                    vData = selfCapTxData;
                    hData = selfCapRxData;
                }

                // The button grid, both self-cap button grids and the button-noise grid follow the
                // same compare-then-store pattern.
                if (this._numOfButton != numOfButtons || this._numOfButtonScan != numOfButtonScan)
                    this._clearImage = 1;
                this._numOfButton = numOfButtons;
                this._numOfButtonScan = numOfButtonScan;

                if (this._selfCapTxButtonWidth != lenOfTxSelfCapButton || this._selfCapTxButtonHeight != numOfTxScanSelfCapButton)
                    this._clearImage = 1;
                this._selfCapTxButtonWidth = lenOfTxSelfCapButton;
                this._selfCapTxButtonHeight = numOfTxScanSelfCapButton;

                if (this._selfCapRxButtonWidth != lenOfRxSelfCapButton || this._selfCapRxButtonHeight != numOfRxScanSelfCapButton)
                    this._clearImage = 1;
                this._selfCapRxButtonWidth = lenOfRxSelfCapButton;
                this._selfCapRxButtonHeight = numOfRxScanSelfCapButton;

                if (this._buttonNoiseWidth != lenOfButtonNoise || this._buttonNoiseHeight != numOfScanButtonNoise)
                    this._clearImage = 1;
                this._buttonNoiseWidth = lenOfButtonNoise;
                this._buttonNoiseHeight = numOfScanButtonNoise;

                // Rebuild when the ring depth or matrix shape no longer matches, or when a clear
                // is pending. The || order matters: _tempMatrixList[0] is read only after the
                // count check passed with a depth of at least 1, so an emptied ring leads to a
                // rebuild. InitMatrix receives the report's raw Tx and Rx counts and swaps them
                // itself when rotated.
                if (this._tempMatrixList.Count != this.NumOfFramesForAvg ||
                    this._tempMatrixList[0].Count != rows ||
                    this._tempMatrixList[0][0].Count != cols ||
                    this._vSelfCapDataList.Count != this.NumOfFramesForAvg ||
                    this._hSelfCapDataList.Count != this.NumOfFramesForAvg ||
                    this._buttonDataList.Count != this.NumOfFramesForAvg ||
                    this._clearImage == 1)
                    this.InitMatrix(report.TxCount, report.RxCount);

                // Advances the pixel ring slot. With depth 4 the counter runs -1, 0, 1, 2, 3, 0,
                // ..., overwriting the oldest slot.
                this._count++;
                this._count %= this.NumOfFramesForAvg;

                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        // Rotated frames read report.Matrix[j][i], transposing Tx-by-Rx data into
                        // Rx rows. The Pixel objects already in the slot are kept and Clone is
                        // called on them.
                        if (this.TouchDevice.IsRotateFrame == true)
                            this._tempMatrixList[this._count][i][j].Clone(report.Matrix[j][i]);
                        else
                            this._tempMatrixList[this._count][i][j].Clone(report.Matrix[i][j]);
                    }
                }

                // A strip advances its own counter only when it has a size. An absent strip keeps
                // its counter, and its copy loop below runs zero times.
                if (this._vSelfCapDataWidth > 0 && this._vSelfCapDataHeight > 0)
                {
                    this._vCountSelfCap++;
                    this._vCountSelfCap %= this.NumOfFramesForAvg;
                }
                // Unpacks the row-major flat list: element (i, j) is vData[width * i + j]. For
                // example, width 3 with i = 1 and j = 2 reads index 5.
                for (int i = 0; i < this._vSelfCapDataHeight; i++)
                    for (int j = 0; j < this._vSelfCapDataWidth; j++)
                        this._vSelfCapDataList[this._vCountSelfCap][i][j] = vData[this._vSelfCapDataWidth * i + j];

                if (this._hSelfCapDataWidth > 0 && this._hSelfCapDataHeight > 0)
                {
                    this._hCountSelfCap++;
                    this._hCountSelfCap %= this.NumOfFramesForAvg;
                }
                for (int i = 0; i < this._hSelfCapDataHeight; i++)
                    for (int j = 0; j < this._hSelfCapDataWidth; j++)
                        this._hSelfCapDataList[this._hCountSelfCap][i][j] = hData[this._hSelfCapDataWidth * i + j];

                if (this._numOfButtonScan > 0 && this._numOfButton > 0)
                {
                    this._buttonCount++;
                    this._buttonCount %= this.NumOfFramesForAvg;
                }
                // Button data is scan-major, with numOfButton entries per scan row.
                for (int i = 0; i < this._numOfButtonScan; i++)
                    for (int j = 0; j < this._numOfButton; j++)
                        this._buttonDataList[this._buttonCount][i][j] = buttonData[this._numOfButton * i + j];

                if (this._selfCapTxButtonWidth > 0 && this._selfCapTxButtonHeight > 0)
                {
                    this._selfCapTxButtonCount++;
                    this._selfCapTxButtonCount %= this.NumOfFramesForAvg;
                }
                for (int i = 0; i < this._selfCapTxButtonHeight; i++)
                    for (int j = 0; j < this._selfCapTxButtonWidth; j++)
                        this._selfCapTxButtonList[this._selfCapTxButtonCount][i][j] = selfCapTxButton[this._selfCapTxButtonWidth * i + j];

                if (this._selfCapRxButtonWidth > 0 && this._selfCapRxButtonHeight > 0)
                {
                    this._selfCapRxButtonCount++;
                    this._selfCapRxButtonCount %= this.NumOfFramesForAvg;
                }
                for (int i = 0; i < this._selfCapRxButtonHeight; i++)
                    for (int j = 0; j < this._selfCapRxButtonWidth; j++)
                        this._selfCapRxButtonList[this._selfCapRxButtonCount][i][j] = selfCapRxButton[this._selfCapRxButtonWidth * i + j];

                if (this._buttonNoiseWidth > 0 && this._buttonNoiseHeight > 0)
                {
                    this._buttonNoiseCount++;
                    this._buttonNoiseCount %= this.NumOfFramesForAvg;
                }
                for (int i = 0; i < this._buttonNoiseHeight; i++)
                    for (int j = 0; j < this._buttonNoiseWidth; j++)
                        this._buttonNoiseList[this._buttonNoiseCount][i][j] = buttonNoise[this._buttonNoiseWidth * i + j];

            }   // lock (this)
            // Called after the lock is released, once the frame is in its ring slots.
            this.GoThread();
        }

        /// <summary>
        /// Runs data preparation and the bitmap update through Dispatcher.Invoke at ApplicationIdle
        /// priority. This blocks the calling thread until they finish, and the WriteableBitmap is
        /// created and written on the dispatcher's thread.
        /// </summary>
        protected override void OnThreadedTick()
        {
            this._viewDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        (Action)(() =>
                        {
                            GetPixelMatrixData2();
                            CreatePixelViewImage2();
                        }));
        }

        /// <summary>
        /// Matrix-only counterpart of GetPixelMatrixData2, called by CreatePixelViewImage. It fills
        /// RawMatrix from the newest ring slot or, in average mode, from the whole ring plus row,
        /// column and overall averages. It touches neither the strips nor the native buffers.
        /// </summary>
        private void GetPixelMatrixData()
        {
            if (this._count >= 0)
            {
                lock (this)
                {
                    if (this.ShowRawAverage == true)
                    {
                        XMatrix.GetAverageMatrix(this.RawMatrix, this._tempMatrixList);
                        XMatrix.GetRowAverage(this.RowAverages, this.RawMatrix);
                        XMatrix.GetColAverage(this.ColAverages, this.RawMatrix);
                        this.RawMatrixAverage = XMatrix.FindAverage(this.RawMatrix);
                    }
                    else
                        XMatrix.Copy(this.RawMatrix, this._tempMatrixList[this._count]);
                }
            }

            // This check sits outside the _count test, so HasData becomes true as soon as
            // InitMatrix has given RawMatrix rows, even before a frame is stored.
            if (this.RawMatrix.Count > 0)
                this.HasData = true;
        }

        /// <summary>
        /// Builds the displayed grids and renders them natively. Once a frame is stored, it either
        /// averages the rings of all sized sources (average mode, which also computes row, column
        /// and overall averages) or copies each source's newest slot. It then flattens everything
        /// row-major and calls DrawImage. Any exception sets HasData to false, which also raises
        /// _clearImage if HasData was true.
        /// </summary>
        private void GetPixelMatrixData2()
        {
            try
            {
                if (this._count >= 0)
                {
                    lock (this)
                    {
                        int[] rowAverages, colAverages;

                        if (this.ShowRawAverage == true)
                        {
                            XMatrix.GetAverageMatrix(this.RawMatrix, this._tempMatrixList);
                            // Strips are averaged only when they have a size, since a zero-size
                            // ring holds empty slots.
                            if (this._vSelfCapDataWidth > 0 && this._vSelfCapDataHeight > 0) XMatrix.GetAverageMatrix(this._vSelfCapMatrix, this._vSelfCapDataList);
                            if (this._hSelfCapDataWidth > 0 && this._hSelfCapDataHeight > 0) XMatrix.GetAverageMatrix(this._hSelfCapMatrix, this._hSelfCapDataList);
                            if (this._numOfButtonScan > 0 && this._numOfButton > 0) XMatrix.GetAverageMatrix(this._buttonMatrix, this._buttonDataList);
                            if (this._selfCapTxButtonWidth > 0 && this._selfCapTxButtonHeight > 0) XMatrix.GetAverageMatrix(this._selfCapTxButtonMatrix, this._selfCapTxButtonList);
                            if (this._selfCapRxButtonWidth > 0 && this._selfCapRxButtonHeight > 0) XMatrix.GetAverageMatrix(this._selfCapRxButtonMatrix, this._selfCapRxButtonList);
                            if (this._buttonNoiseWidth > 0 && this._buttonNoiseHeight > 0) XMatrix.GetAverageMatrix(this._buttonNoiseMatrix, this._buttonNoiseList);
                            XMatrix.GetRowAverage(this.RowAverages, this.RawMatrix);
                            XMatrix.GetColAverage(this.ColAverages, this.RawMatrix);
                            this.RawMatrixAverage = XMatrix.FindAverage(this.RawMatrix);

                            // Average arrays go to DrawImage only in average mode; otherwise null
                            // is passed for both.
                            colAverages = this.ColAverages.ToArray();
                            rowAverages = this.RowAverages.ToArray();
                        }
                        else
                        {
                            XMatrix.Copy(this.RawMatrix, this._tempMatrixList[this._count]);
                            // Each source is copied only once its counter shows a stored frame,
                            // which avoids indexing with -1.
                            if(this._vCountSelfCap >= 0) XMatrix.Copy(this._vSelfCapMatrix, this._vSelfCapDataList[this._vCountSelfCap]);
                            if(this._hCountSelfCap >= 0) XMatrix.Copy(this._hSelfCapMatrix, this._hSelfCapDataList[this._hCountSelfCap]);
                            if(this._buttonCount >= 0) XMatrix.Copy(this._buttonMatrix, this._buttonDataList[this._buttonCount]);
                            if (this._selfCapTxButtonCount >= 0) XMatrix.Copy(this._selfCapTxButtonMatrix, this._selfCapTxButtonList[this._selfCapTxButtonCount]);
                            if (this._selfCapRxButtonCount >= 0) XMatrix.Copy(this._selfCapRxButtonMatrix, this._selfCapRxButtonList[this._selfCapRxButtonCount]);
                            if (this._buttonNoiseCount >= 0) XMatrix.Copy(this._buttonNoiseMatrix, this._buttonNoiseList[this._buttonNoiseCount]);

                            colAverages = null;
                            rowAverages = null;
                        }

                        // Row and column counts come from the displayed matrix, which InitMatrix
                        // shaped together with the rows * cols length of _rawData.
                        int rows = this.RawMatrix.Count();
                        int cols = this.RawMatrix[0].Count();
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < cols; j++)
                            {
                                // Row-major flattening: with 5 columns, pixel (2, 3) goes to index
                                // 2 * 5 + 3 = 13.
                                this._rawData[i * cols + j] = this.RawMatrix[i][j].Value;
                                this._normalizedValue[i * cols + j] = this.RawMatrix[i][j].NormalizedValue;
                            }
                        }
                        for (int i = 0; i < this._vSelfCapDataHeight; i++)
                        {
                            for (int j = 0; j < this._vSelfCapDataWidth; j++)
                            {
                                this._vSelfCapData[i * this._vSelfCapDataWidth + j] = this._vSelfCapMatrix[i][j];
                            }
                        }
                        for (int i = 0; i < this._hSelfCapDataHeight; i++)
                        {
                            for (int j = 0; j < this._hSelfCapDataWidth; j++)
                            {
                                this._hSelfCapData[i * this._hSelfCapDataWidth + j] = this._hSelfCapMatrix[i][j];
                            }
                        }
                        for (int i = 0; i < this._numOfButtonScan; i++)
                        {
                            for (int j = 0; j < this._numOfButton; j++)
                            {
                                this._buttonData[i * this._numOfButton + j] = this._buttonMatrix[i][j];
                            }
                        }
                        for (int i = 0; i < this._selfCapTxButtonHeight; i++)
                        {
                            for (int j = 0; j < this._selfCapTxButtonWidth; j++)
                            {
                                this._selfCapTxButton[i * this._selfCapTxButtonWidth + j] = this._selfCapTxButtonMatrix[i][j];
                            }
                        }
                        for (int i = 0; i < this._selfCapRxButtonHeight; i++)
                        {
                            for (int j = 0; j < this._selfCapRxButtonWidth; j++)
                            {
                                this._selfCapRxButton[i * this._selfCapRxButtonWidth + j] = this._selfCapRxButtonMatrix[i][j];
                            }
                        }
                        for (int i = 0; i < this._buttonNoiseHeight; i++)
                        {
                            for (int j = 0; j < this._buttonNoiseWidth; j++)
                            {
                                this._buttonNoise[i * this._buttonNoiseWidth + j] = this._buttonNoiseMatrix[i][j];
                            }
                        }

                        // Rotated frames pass portrait 0, with Rx labels for rows and Tx labels
                        // for columns. Unrotated frames pass 1, with Tx row labels and Rx column
                        // labels. This matches the orientation chosen in ProcessRawData and
                        // InitMatrix.
                        if (this.TouchDevice.IsRotateFrame == true)
                        {
                            DrawImage(this._clearImage, 0, this.Width, this.Height, rows, cols, this._rowID, this._rxLabel, rowAverages,
                                this._colID, this._txLabel, colAverages, this._rawData, this._normalizedValue, this._pixelData, this._hSelfCapDataHeight, this._hSelfCapDataWidth, this._hSelfCapData, this._vSelfCapDataHeight, this._vSelfCapDataWidth, this._vSelfCapData, this._numOfButtonScan, this._numOfButton, this._buttonData,
                                this._selfCapTxButtonHeight, this._selfCapTxButtonWidth, this._selfCapTxButton, this._selfCapRxButtonHeight, this._selfCapRxButtonWidth, this._selfCapRxButton, this._buttonNoiseHeight, this._buttonNoiseWidth, this._buttonNoise);
                        }
                        else
                        {
                            DrawImage(this._clearImage, 1, this.Width, this.Height, rows, cols, this._rowID, this._txLabel, rowAverages,
                                this._colID, this._rxLabel, colAverages, this._rawData, this._normalizedValue, this._pixelData, this._hSelfCapDataHeight, this._hSelfCapDataWidth, this._hSelfCapData, this._vSelfCapDataHeight, this._vSelfCapDataWidth, this._vSelfCapData, this._numOfButtonScan, this._numOfButton, this._buttonData,
                                this._selfCapTxButtonHeight, this._selfCapTxButtonWidth, this._selfCapTxButton, this._selfCapRxButtonHeight, this._selfCapRxButtonWidth, this._selfCapRxButton, this._buttonNoiseHeight, this._buttonNoiseWidth, this._buttonNoise);
                        }
                        // This draw consumes the clear request; later draws pass 0 until a change
                        // raises it again.
                        this._clearImage = 0;
                    }
                }

                if (this.RawMatrix.Count > 0)
                    this.HasData = true;
            }
            catch (Exception)
            {
                // Setting HasData to false here also sets _clearImage if HasData was true, so the
                // next frame rebuilds the rings.
                this.HasData = false;
            }
        }

        /// <summary>
        /// On a chip Init state, drops the data flag and rebuilds every buffer. The default
        /// arguments of zero make InitMatrix read the Tx and Rx counts from the configuration.
        /// </summary>
        private void ChipStateChanged(object sender, StateChangeEventArg e)
        {
            if (e.State == STATE.Init)
            {
                this._hasInit = false;
                this.HasData = false;
                this.InitMatrix();
            }
        }

        /// <summary>
        /// Resets the rings and reshapes every buffer; needs TouchDevice to be set. A txCount or
        /// rxCount of 0 means the count is taken from the device configuration. With IsRotateFrame
        /// set, the counts and the Tx/Rx channel arrays swap roles so rows follow Rx. Strip sizes
        /// come from the last values ProcessRawData stored, which are zero before any frame.
        /// </summary>
        private void InitMatrix(int txCount = 0, int rxCount = 0)
        {
            // _hasInit is cleared before the lock is taken and set again at the end, bracketing
            // the rebuild.
            this._hasInit = false;

            lock (this)
            {
                // Only these three counters restart. The button counters are not reset here, but
                // their next advance reduces them modulo the new depth.
                this._count = -1;
                this._vCountSelfCap = -1;
                this._hCountSelfCap = -1;
                this._tempMatrixList.Clear();
                this._vSelfCapDataList.Clear();
                this._hSelfCapDataList.Clear();
                this._buttonDataList.Clear();
                this._selfCapTxButtonList.Clear();
                this._selfCapRxButtonList.Clear();
                this._buttonNoiseList.Clear();
                // Dropping the bitmap makes CreatePixelViewImage2 build a new one of the new Width
                // and Height, instead of writing into an old-sized bitmap.
                this.PixelViewImageSource = null;

                int rows = (txCount == 0 ? this.TouchDevice.Configuration.TouchConfig.TxCount : txCount);
                int cols = (rxCount == 0 ? this.TouchDevice.Configuration.TouchConfig.RxCount : rxCount);
                List<Channels> txs = this.TouchDevice.Configuration.TouchConfig.TxArray;
                List<Channels> rxs = this.TouchDevice.Configuration.TouchConfig.RxArray;
                // When rotated, rows come from Rx and are labelled by the Rx channels.
                if (this.TouchDevice.IsRotateFrame == true)
                {
                    rows = rxCount == 0 ? this.TouchDevice.Configuration.TouchConfig.RxCount : rxCount;
                    cols = txCount == 0 ? this.TouchDevice.Configuration.TouchConfig.TxCount : txCount;
                    txs = this.TouchDevice.Configuration.TouchConfig.RxArray;
                    rxs = this.TouchDevice.Configuration.TouchConfig.TxArray;
                }

                // Builds one slot per averaged frame for every source. Pixel slots get fresh Pixel
                // objects and strip slots are zero-filled.
                for (int k = 0; k < this.NumOfFramesForAvg; k++)
                {
                    List<List<Pixel>> matrix = new List<List<Pixel>>();

                    for (int i = 0; i < rows; i++)
                    {
                        List<Pixel> row = new List<Pixel>();

                        for (int j = 0; j < cols; j++)
                        {
                            Pixel pixel = new Pixel();
                            row.Add(pixel);
                        }

                        matrix.Add(row);
                    }

                    this._tempMatrixList.Add(matrix);

                    List<List<int>> zMatrix1 = new List<List<int>>();
                    for (int i = 0; i < this._vSelfCapDataHeight; i++)
                    {
                        List<int> zRow = new List<int>();
                        for (int j = 0; j < this._vSelfCapDataWidth; j++)
                        {
                            zRow.Add(0);
                        }
                        zMatrix1.Add(zRow);
                    }
                    this._vSelfCapDataList.Add(zMatrix1);

                    List<List<int>> zMatrix2 = new List<List<int>>();
                    for (int i = 0; i < this._hSelfCapDataHeight; i++)
                    {
                        List<int> zRow = new List<int>();
                        for (int j = 0; j < this._hSelfCapDataWidth; j++)
                        {
                            zRow.Add(0);
                        }
                        zMatrix2.Add(zRow);
                    }
                    this._hSelfCapDataList.Add(zMatrix2);

                    List<List<int>> buttonMatrix = new List<List<int>>();
                    for (int i = 0; i < this._numOfButtonScan; i++)
                    {
                        List<int> buttonRow = new List<int>();
                        for (int j = 0; j < this._numOfButton; j++)
                        {
                            buttonRow.Add(0);
                        }
                        buttonMatrix.Add(buttonRow);
                    }
                    this._buttonDataList.Add(buttonMatrix);

                    List<List<int>> selfCapTxButtonMatrix = new List<List<int>>();
                    for (int i = 0; i < this._selfCapTxButtonHeight; i++)
                    {
                        List<int> buttonRow = new List<int>();
                        for (int j = 0; j < this._selfCapTxButtonWidth; j++)
                        {
                            buttonRow.Add(0);
                        }
                        selfCapTxButtonMatrix.Add(buttonRow);
                    }
                    this._selfCapTxButtonList.Add(selfCapTxButtonMatrix);

                    List<List<int>> selfCapRxButtonMatrix = new List<List<int>>();
                    for (int i = 0; i < this._selfCapRxButtonHeight; i++)
                    {
                        List<int> buttonRow = new List<int>();
                        for (int j = 0; j < this._selfCapRxButtonWidth; j++)
                        {
                            buttonRow.Add(0);
                        }
                        selfCapRxButtonMatrix.Add(buttonRow);
                    }
                    this._selfCapRxButtonList.Add(selfCapRxButtonMatrix);

                    List<List<int>> buttonNoiseMatrix = new List<List<int>>();
                    for (int i = 0; i < this._buttonNoiseHeight; i++)
                    {
                        List<int> buttonNoiseRow = new List<int>();
                        for (int j = 0; j < this._buttonNoiseWidth; j++)
                        {
                            buttonNoiseRow.Add(0);
                        }
                        buttonNoiseMatrix.Add(buttonNoiseRow);
                    }
                    this._buttonNoiseList.Add(buttonNoiseMatrix);
                }

                // init raw matrix
                if (this.RawMatrix.Count != rows || this.RawMatrix[0].Count != cols)
                {
                    // Rebuilt only when the shape changes, keeping the list instance that XMatrix
                    // calls and the view share.
                    this.RawMatrix.Clear();
                    for (int i = 0; i < rows; i++)
                    {
                        List<Pixel> row = new List<Pixel>();
                        for (int j = 0; j < cols; j++)
                        {
                            row.Add(new Pixel());
                        }
                        this.RawMatrix.Add(row);
                    }
                }

                // init rowIDs
                if (this.RowIDs.Count != rows)
                {
                    // Collects the channel numbers other than 255, pads with 255 up to the row
                    // count and sorts, so padding ends up last. For example, numbers 3, 255, 1
                    // with 3 rows give 1, 3, 255.
                    this.RowIDs.Clear();
                    for (int i = 0; i < txs.Count; i++)
                    {
                        if (txs[i].Number != 255)
                        {
                            this.RowIDs.Add((byte)txs[i].Number);   // Exclude electrodes with NC electrodes
                        }
                    }
                    int count = this.RowIDs.Count;
                    for (int i = 0; i < rows - count; i++)
                        this.RowIDs.Add(255);
                    this.RowIDs.Sort();
                }

                // init colIDs
                if (this.ColIDs.Count != cols)
                {
                    // Columns follow the same rule using the Rx channels, or the Tx channels when
                    // rotated.
                    this.ColIDs.Clear();
                    for (int i = 0; i < rxs.Count; i++)
                    {
                        if (rxs[i].Number != 255)
                        {
                            this.ColIDs.Add((byte)rxs[i].Number);   // Exclude electrodes with NC electrodes
                        }
                    }
                    int count = this.ColIDs.Count;
                    for (int i = 0; i < cols - count; i++)
                        this.ColIDs.Add(255);
                    this.ColIDs.Sort();
                }

                // Copies the device sequence and pads it with 255 up to txCount; with 12 Tx and 10
                // entries, two 255 entries are appended. After a call with txCount 0 the loop runs
                // zero times, so no padding is added.
                if (this.TouchDevice.TxSeq != null)
                {
                    this.TxSeq = new List<byte>(this.TouchDevice.TxSeq);
                    for (int i = 0; i < txCount - this.TouchDevice.TxSeq.Count; i++)
                        this.TxSeq.Add(255);
                }
                else
                    this.TxSeq = null;

                if (this.TouchDevice.RxSeq != null)
                {
                    this.RxSeq = new List<byte>(this.TouchDevice.RxSeq);
                    for (int i = 0; i < rxCount - this.TouchDevice.RxSeq.Count; i++)
                        this.RxSeq.Add(255);
                }
                else
                    this.RxSeq = null;

                // Each column takes 41 px and each row 26 px, plus fixed margins of 90 px in width
                // and 65 px in height. Each row of the vertical self-cap strip adds 41 px of
                // width; each row of the other strips adds 27 px of height. For example, 10
                // columns and 16 rows with no strips give 500 x 481.
                this.Width = cols * 41 + 40 + 50;
                this.Width += this._vSelfCapDataHeight * 41;
                this.Height = rows * 26 + 30 + 35;
                this.Height += this._hSelfCapDataHeight * 27;
                this.Height += (this._numOfButtonScan + this._selfCapTxButtonHeight + this._selfCapRxButtonHeight + this._buttonNoiseHeight) * 27;

                this._rowID = this.RowIDs.ToArray();
                this._colID = this.ColIDs.ToArray();
                // Label margins add 45 px of width for Tx labels and 27 px of height for Rx
                // labels, so the example becomes 545 x 508.
                if (this.TxSeq != null)
                {
                    this.Width += 45;
                    this._txLabel = this.TxSeq.ToArray();
                }
                else
                    this._txLabel = null;
                if (this.RxSeq != null)
                {
                    this.Height += 27;
                    this._rxLabel = this.RxSeq.ToArray();
                }
                else
                    this._rxLabel = null;

                PixelFormat format = PixelFormats.Bgra32;
                // Bytes per row for 32-bit pixels, rounded up to whole bytes. A Width of 545 gives
                // 2180, so _pixelData then needs 2180 * 508 = 1,107,440 bytes.
                this._stride = (this.Width * format.BitsPerPixel + 7) / 8;
                // All flat buffers are reallocated when the image byte size or any grid or strip
                // size no longer matches the current buffers.
                if (this._pixelData.Length != this._stride * this.Height ||
                    this._rawData.Length != rows * cols ||
                    this._normalizedValue.Length != rows * cols ||
                    this._vSelfCapData.Length != this._vSelfCapDataWidth * this._vSelfCapDataHeight ||
                    this._hSelfCapData.Length != this._hSelfCapDataWidth * this._hSelfCapDataHeight ||
                    this._buttonData.Length != this._numOfButtonScan * this._numOfButton ||
                    this._selfCapTxButton.Length != this._selfCapTxButtonHeight * this._selfCapTxButtonWidth ||
                    this._selfCapRxButton.Length != this._selfCapRxButtonHeight * this._selfCapRxButtonWidth ||
                    this._buttonNoise.Length != this._buttonNoiseHeight * this._buttonNoiseWidth)
                {
                    this._pixelData = new byte[this._stride * this.Height];
                    this._rawData = new int[rows * cols];
                    this._normalizedValue = new double[rows * cols];
                    this._vSelfCapData = new int[this._vSelfCapDataWidth * this._vSelfCapDataHeight];
                    this._hSelfCapData = new int[this._hSelfCapDataWidth * this._hSelfCapDataHeight];
                    this._buttonData = new int[this._numOfButtonScan * this._numOfButton];
                    this._selfCapTxButton = new int[this._selfCapTxButtonHeight * this._selfCapTxButtonWidth];
                    this._selfCapRxButton = new int[this._selfCapRxButtonHeight * this._selfCapRxButtonWidth];
                    this._buttonNoise = new int[this._buttonNoiseHeight * this._buttonNoiseWidth];
                }

                this.PixelViewImageSource = null;

                // Set inside the lock, after all sizes and arrays have been brought into
                // agreement.
                this._hasInit = true;
            }   // lock (this)
        }

        /// <summary>
        /// Managed GDI+ renderer of the pixel matrix alone. After GetPixelMatrixData fills
        /// RawMatrix, it draws column IDs, optional Rx and Tx labels, one colored 40 x 25 cell per
        /// pixel with its value, and yellow averages in average mode. It then wraps the result in a
        /// new WriteableBitmap. Errors are logged and not rethrown.
        /// </summary>
        private void CreatePixelViewImage()
        {
            try
            {
                this.GetPixelMatrixData();

                if (this.HasData == false)
                    return;

                lock (this)
                {
                    int rows = this.RawMatrix.Count();
                    int cols = this.RawMatrix[0].Count();

                    // Uses the same cell and margin geometry as InitMatrix, without the strip
                    // terms. offsetX and offsetY locate the first cell and grow by the label
                    // margins.
                    this.Width = cols * 41 + 40 + 50;
                    this.Height = rows * 26 + 30 + 35;

                    float offsetX = 40;
                    float offsetY = 30;

                    if (this.TxSeq != null)
                    {
                        this.Width += 45;
                        offsetX += 45;
                    }
                    if (this.RxSeq != null)
                    {
                        this.Height += 27;
                        offsetY += 27;
                    }

                    // Reuses the GDI+ bitmap until the layout size changes.
                    if (this._pixelViewBmp == null || this._pixelViewBmp.Width != this.Width || this._pixelViewBmp.Height != this.Height)
                        this._pixelViewBmp = new Bitmap(this.Width, this.Height);

                    using (Graphics g = Graphics.FromImage(_pixelViewBmp))
                    {
                        g.Clear(System.Drawing.Color.Transparent);
                        g.TextContrast = 0;

                        float loop3X = offsetX;
                        for (int j = 0; j < cols; j++)
                        {
                            float loop3Y = offsetY;
                            // Column header: the column ID in the 25 px band at the top, and the
                            // Rx label at y = 30 when sequences exist.
                            g.DrawString(this.ColIDs[j].ToString(), _labelFont, _whiteBrush, new RectangleF(loop3X, 0, 40, 25), _textFormat);
                            if (this.RxSeq != null)
                                g.DrawString(string.Format("Rx{0}", this.RxSeq[j]), _labelFont, _whiteBrush, new RectangleF(loop3X, 30, 40, 25), _textFormat);

                            for (int i = 0; i < rows; i++)
                            {
                                // Cell color comes from the normalized value. Text is black above
                                // 0.05 and white otherwise; for example, 0.03 draws white text.
                                System.Windows.Media.Color color = PseudoColor.GetColor(this.RawMatrix[i][j].NormalizedValue);
                                SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(color.R, color.G, color.B));
                                g.FillRectangle(brush, new RectangleF(loop3X, loop3Y, 40, 25));
                                if (this.RawMatrix[i][j].NormalizedValue > 0.05)
                                    g.DrawString(this.RawMatrix[i][j].Value.ToString(), _textFont, _blackBrush, new RectangleF(loop3X, loop3Y, 40, 25), _textFormat);
                                else
                                    g.DrawString(this.RawMatrix[i][j].Value.ToString(), _textFont, _whiteBrush, new RectangleF(loop3X, loop3Y, 40, 25), _textFormat);

                                loop3Y += 26;
                            }

                            // In average mode, a yellow value taken from RowAverages at the column
                            // index is drawn 10 px below the column's last cell.
                            if (this.ShowRawAverage == true)
                            {
                                loop3Y += 10;
                                g.DrawString(this.RowAverages[j].ToString(), _labelFont, _yellowBrush, new RectangleF(loop3X, loop3Y, 40, 25), _textFormat);
                            }

                            loop3X += 41;
                        }

                        // Row header pass: the row ID at x 0 in a 35 px box and the Tx label at x
                        // 40. In average mode, a yellow value from ColAverages at the row index is
                        // drawn 10 px right of the last column.
                        for (int i = 0; i < rows; i++)
                        {
                            g.DrawString(this.RowIDs[i].ToString(), _labelFont, _whiteBrush, new RectangleF(0, offsetY, 35, 25), _textFormat);
                            if (this.TxSeq != null)
                                g.DrawString(string.Format("Tx{0}", this.TxSeq[i]), _labelFont, _whiteBrush, new RectangleF(40, offsetY, 40, 25), _textFormat);

                            if (this.ShowRawAverage == true)
                                g.DrawString(this.ColAverages[i].ToString(), _labelFont, _yellowBrush, new RectangleF(loop3X + 10, offsetY, 40, 25), _textFormat);

                            offsetY += 26;
                        }
                    }   // using ()
                }   // lock (this)

                // A new WriteableBitmap is assigned on every call, so the view is notified each
                // time.
                this.PixelViewImageSource = new WriteableBitmap(Imaging.CreateBitmapSourceFromBitmap(this._pixelViewBmp));
            }
            catch (Exception exc)
            {
                Logger.AddError("Failed to create Pixel View: {0}", exc.Message);
            }
        }

        /// <summary>
        /// Publishes _pixelData. When no bitmap exists, for example after InitMatrix discards it on
        /// a rebuild, it creates a 96-dpi Bgra32 WriteableBitmap from the buffer; otherwise it
        /// writes the whole buffer into the existing bitmap in place. The in-place path depends on
        /// the bitmap matching _stride and the buffer, which holds because InitMatrix discards the
        /// bitmap whenever it resizes _pixelData.
        /// </summary>
        private void CreatePixelViewImage2()
        {
            lock (this)
            {
                if (this.PixelViewImageSource == null)
                {
                    PixelFormat format = PixelFormats.Bgra32;
                    this.PixelViewImageSource = new WriteableBitmap(
                        BitmapSource.Create(Width, Height, 96, 96, format, null, this._pixelData, this._stride));
                }
                else
                {
                    // The rectangle covers the bitmap's own full size, written with the buffer's
                    // stride at offset 0.
                    this.PixelViewImageSource.WritePixels(new System.Windows.Int32Rect(0, 0, (int)this.PixelViewImageSource.Width, (int)this.PixelViewImageSource.Height), this._pixelData, _stride, 0);
                }
            }
        }
        #endregion
    }
}
