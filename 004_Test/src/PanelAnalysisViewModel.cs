/*
 * Loads folders of panel data files of three kinds, told apart by the Drive-, Sense- and Pixel-
 * markers in their file names. Each file is parsed into a matrix with optional button values, and
 * each kind keeps an available list and a selected list of file paths. A file counts as selected
 * when a copy of it sits in a Selection subfolder beside it, and every move between the lists
 * creates or deletes that copy. Loading computes each file's mean, a histogram of those means, and
 * per-cell average and standard-deviation matrices, then runs the enabled filters, which move
 * files between the lists. After a selection changes, the golden panel is recomputed as the
 * averaged matrix and buttons of the selected files, and the text properties that format it raise
 * DataChangedEvent when read with new content. TouchDevice must be set before loading, because
 * parsing checks rows and columns against its Tx and Rx sequences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using TouchController;
using Shared;

namespace Test
{
    /// <summary>
    /// Holds three parallel sets of state, one per kind, that differ only in field names and in one
    /// respect: the pixel path treats its matrices as raw difference values, while drive and sense
    /// values are taken relative to the file mean.
    /// </summary>
    class PanelAnalysisViewModel : ViewModel
    {
        /// <summary>
        /// Set from AlravikProject.CloneProductionConfig in the TouchDevice setter.
        /// EnableIgnoreMatrix and OpenShortsIgnoreMatrix read and write through it, and they report
        /// false or null while it is null.
        /// </summary>
        public ProductionConfig Production
        {
            get;
            set;
        }

        /// <summary>
        /// Filter switches, one set per kind. The Enable... flags turn on filters that can move
        /// files both ways between the lists. The Exclude... flags only remove selected files whose
        /// cells break the warning range.
        /// </summary>
        private bool _enableDriveRangeFilter = false;
        private bool _enableSenseRangeFilter = false;
        private bool _enablePixelRangeFilter = false;
        private bool _enableDriveStdFilter = false;
        private bool _enableSenseStdFilter = false;
        private bool _enablePixelStdFilter = false;
        private bool _enableDriveButtonRangeFilter = false;
        private bool _enableSenseButtonRangeFilter = false;
        private bool _enablePixelButtonRangeFilter = false;
        private bool _excludeDriveRangeWarning = false;
        private bool _excludeSenseRangeWarning = false;
        private bool _excludePixelRangeWarning = false;

        /// <summary>
        /// Available, unselected file paths per kind. The filter methods replace these collections
        /// through ref parameters rather than editing them, so their callers raise the property
        /// notifications afterwards.
        /// </summary>
        private ObservableCollection<string> _driveSamples = new ObservableCollection<string>();
        private ObservableCollection<string> _senseSamples = new ObservableCollection<string>();
        private ObservableCollection<string> _pixelSamples = new ObservableCollection<string>();
        /// <summary>
        /// Selected file paths per kind. These are the only input to CalculateGoldenPanel, and they
        /// mirror the files present in each folder's Selection subfolder.
        /// </summary>
        private ObservableCollection<string> _selectedDriveSamples = new ObservableCollection<string>();
        private ObservableCollection<string> _selectedSenseSamples = new ObservableCollection<string>();
        private ObservableCollection<string> _selectedPixelSamples = new ObservableCollection<string>();
        /// <summary>
        /// Keyed by the full file path of each successfully parsed file. For pixel files the mean
        /// is the plain average of all cells. For drive and sense files it leaves out cells flagged
        /// in the ignore matrix while that matrix is enabled.
        /// </summary>
        private Dictionary<string, double> _meanMap = new Dictionary<string, double>();
        /// <summary>
        /// Holds the byte frame that CreateFrame built for each parsed file; GetFrame returns it by
        /// path.
        /// </summary>
        private Dictionary<string, byte[]> _frameMap = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds each parsed integer matrix as read from its file. All three kinds share this map
        /// and are told apart only by file name, which is why GetStdMatrix filters it by name.
        /// </summary>
        private Dictionary<string, List<List<int>>> _matrixMap = new Dictionary<string, List<List<int>>>();
        /// <summary>
        /// Gets an entry only for files read while the device uses the NORVAVAN protocol and whose
        /// file carried button values.
        /// </summary>
        private Dictionary<string, List<int>> _buttonMap = new Dictionary<string, List<int>>();
        /// <summary>
        /// Average and sample standard deviation of the per-file means of all loaded drive files.
        /// The range filter uses them to turn its multipliers into absolute limits.
        /// </summary>
        private double _driveMean = 0;
        private double _driveStdev = 0;
        /// <summary>
        /// Average over the selected drive files of each cell's deviation relative to its own file
        /// mean. For example, a cell of 510 in a file with mean 500 contributes 0.02.
        /// </summary>
        private List<List<double>> _driveUniformity = null;
        /// <summary>
        /// Per-cell standard deviation and average of raw values over all loaded drive files, used
        /// by the std filter. Both stay null while fewer than two matrices are loaded in total.
        /// </summary>
        private List<List<double>> _driveUniformityStd = null;
        private List<List<double>> _driveUniformityAvgAll = null;
        /// <summary>
        /// Per-button average over the selected drive files. It is null when the device has no
        /// buttons or when no selected file has button data.
        /// </summary>
        private List<double> _driveButton = null;
        /// <summary>
        /// Sense counterparts of the drive results above, computed the same way from the sense
        /// files.
        /// </summary>
        private double _senseMean = 0;
        private double _senseStdev = 0;
        private List<List<double>> _senseUniformity = null;
        private List<List<double>> _senseUniformityStd = null;
        private List<List<double>> _senseUniformityAvgAll = null;
        private List<double> _senseButton = null;
        /// <summary>
        /// Pixel counterparts. Unlike drive and sense, _pixelDiffAvg averages the raw cell values
        /// of the selected files, with no division by the file mean.
        /// </summary>
        private double _pixelMean = 0;
        private double _pixelStdev = 0;
        private List<List<double>> _pixelDiffAvg = null;
        private List<List<double>> _pixelDiffAvgAll = null;
        private List<List<double>> _pixelDiffStd = null;
        private List<double> _pixelButton = null;

        /// <summary>
        /// Row and column channel numbers, sorted, plus the Tx/Rx labels of both axes.
        /// UpdateRowColMappingInfo refills all four collections.
        /// </summary>
        private ObservableCollection<int> _colID = new ObservableCollection<int>();
        private ObservableCollection<int> _rowID = new ObservableCollection<int>();
        private ObservableCollection<string> _vSeq = new ObservableCollection<string>();
        private ObservableCollection<string> _hSeq = new ObservableCollection<string>();

        /// <summary>
        /// Range-filter multipliers are in units of the standard deviation of the per-file means.
        /// With a mean of 1000 and a stdev of 50, the defaults -3 and 3 keep files whose mean lies
        /// in [850, 1150).
        /// </summary>
        private double _driveRangeFilter1 = -3;
        private double _driveRangeFilter2 = 3;
        private double _driveStdFilter1 = -3;
        private double _driveStdFilter2 = 3;
        /// <summary>
        /// Button range limits are raw button values and are inclusive at both ends.
        /// </summary>
        private double _driveButtonRangeMin = 1000;
        private double _driveButtonRangeMax = 2000;
        /// <summary>
        /// PanelHasWarning compares these limits with each cell's deviation relative to its file
        /// mean, rounded to two decimals.
        /// </summary>
        private double _driveRangeMin = -10;
        private double _driveRangeMax = 10;
        /// <summary>
        /// Each field holds the last text produced by the matching String getter. The uniformity
        /// and button getters compare new text with it to decide whether to raise DataChangedEvent.
        /// </summary>
        private string _driveUniformityString = string.Empty;
        private string _driveUniformityStdString = string.Empty;
        private string _driveButtonString = string.Empty;

        private double _senseRangeFilter1 = -3;
        private double _senseRangeFilter2 = 3;
        private double _senseStdFilter1 = -3;
        private double _senseStdFilter2 = 3;
        private double _senseButtonRangeMin = 1000;
        private double _senseButtonRangeMax = 2000;
        private double _senseRangeMin = -10;
        private double _senseRangeMax = 10;
        private string _senseUniformityString = string.Empty;
        private string _senseUniformityStdString = string.Empty;
        private string _senseButtonString = string.Empty;

        private double _pixelRangeFilter1 = -3;
        private double _pixelRangeFilter2 = 3;
        private double _pixelStdFilter1 = -3;
        private double _pixelStdFilter2 = 3;
        private double _pixelButtonRangeMin = 1000;
        private double _pixelButtonRangeMax = 2000;
        /// <summary>
        /// Pixel warning limits are compared with raw cell values, not relative ones, so their
        /// defaults are larger than the drive and sense limits.
        /// </summary>
        private double _pixelRangeMin = -100;
        private double _pixelRangeMax = 100;
        private string _pixelDiffString = string.Empty;
        private string _pixelDiffStdString = string.Empty;
        private string _pixelButtonString = string.Empty;

        private TouchController.Device _touchDevice;

        /// <summary>
        /// Declared as a public delegate field. It is raised from the production-config handler and
        /// from the uniformity and button text getters, with a PanelAnalysisDataID naming what
        /// changed.
        /// </summary>
        public EventHandler<PanelAnalysisEventArg> DataChangedEvent;

        public TouchController.Device TouchDevice
        {
            get
            {
                return _touchDevice;
            }
            set
            {
                // Production is replaced only when the device has a project; otherwise the
                // previous Production stays in place.
                _touchDevice = value;
                if (_touchDevice.AlravikProject != null)
                {
                    Production = AlravikProject.CloneProductionConfig(_touchDevice.AlravikProject.Configuration.Production);
                    if (Production != null)
                    {
                        // This subscription forwards later test-setting changes on the cloned
                        // configuration to DataChangedEvent.
                        Production.TestSettingChanged += ProductionConfig_TestSettingChanged;
                    }
                }
                // Both ignore-matrix properties read through Production, so they are re-notified
                // whenever the device changes.
                OnPropertyChanged("TouchDevice");
                OnPropertyChanged("OpenShortsIgnoreMatrix");
                OnPropertyChanged("EnableIgnoreMatrix");
            }
        }

        /// <summary>
        /// Any change to the test settings is reported to listeners as a ProductionConfig change.
        /// </summary>
        private void ProductionConfig_TestSettingChanged(object sender, EventArgs e)
        {
            if (DataChangedEvent != null)
            {
                DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.ProductionConfig });
            }
        }
      
        /// <summary>
        /// Switches the drive range filter, which moves files by their mean against limits derived
        /// from the mean distribution.
        /// </summary>
        public bool EnableDriveRangeFilter
        {
            get 
            { 
                return _enableDriveRangeFilter; 
            }
            set 
            { 
                if (_enableDriveRangeFilter != value)
                {
                    _enableDriveRangeFilter = value;
                    OnPropertyChanged("EnableDriveRangeFilter");
                    // The selection-button state depends on this flag, so it is re-notified as
                    // well.
                    OnPropertyChanged("EnableDriveSelectionButtons");
                    // Turning the filter on runs just this filter over the current lists. Turning
                    // it off moves nothing back by itself: ApplyDriveFilters only reruns the
                    // filters still enabled over the current lists and recomputes the golden
                    // panel.
                    if (_enableDriveRangeFilter)
                    {
                        FilterDriveSamples();
                    }
                    else
                    {
                        ApplyDriveFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Switches the per-cell std filter for drive files. It only acts once the all-sample
        /// matrices exist, which needs at least two loaded matrices.
        /// </summary>
        public bool EnableDriveStdFilter
        {
            get
            {
                return _enableDriveStdFilter;
            }
            set
            {
                if (_enableDriveStdFilter != value)
                {
                    _enableDriveStdFilter = value;
                    OnPropertyChanged("EnableDriveStdFilter");
                    OnPropertyChanged("EnableDriveSelectionButtons");
                    if (_enableDriveStdFilter)
                    {
                        FilterDriveStdSamples();
                    }
                    else
                    {
                        ApplyDriveFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Switches the drive button filter, which tests every button value of a file against
        /// DriveButtonRangeMin..DriveButtonRangeMax.
        /// </summary>
        public bool EnableDriveButtonRangeFilter
        {
            get
            {
                return _enableDriveButtonRangeFilter;
            }
            set
            {
                if (_enableDriveButtonRangeFilter != value)
                {
                    _enableDriveButtonRangeFilter = value;
                    OnPropertyChanged("EnableDriveButtonRangeFilter");
                    OnPropertyChanged("EnableDriveSelectionButtons");
                    if (EnableDriveButtonRangeFilter)
                    {
                        FilterDriveButtonSamples();
                    }
                    else
                    {
                        ApplyDriveFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Switches removal of selected drive files that have any cell outside
        /// DriveRangeMin..DriveRangeMax.
        /// </summary>
        public bool ExcludeDriveRangeWarning
        {
            get
            {
                return _excludeDriveRangeWarning;
            }
            set
            {
                if (_excludeDriveRangeWarning != value)
                {
                    _excludeDriveRangeWarning = value;
                    OnPropertyChanged("ExcludeDriveRangeWarning");
                    // This flag is not part of EnableDriveSelectionButtons, but the notification
                    // is raised here as well.
                    OnPropertyChanged("EnableDriveSelectionButtons");
                    // Enabling removes the offending files from the selection. Disabling does not
                    // restore them; it only reruns whichever moving filters are still on.
                    if (_excludeDriveRangeWarning)
                    {
                        ExcludeDriveWarningSamples();
                    }
                    else
                    {
                        ApplyDriveFilters();
                    }
                }
            }
        }

        /// <summary>
        /// True only while none of the range, button and std filters is on; the warning exclusion
        /// does not count.
        /// </summary>
        public bool EnableDriveSelectionButtons
        {
            get
            {
                return (!EnableDriveRangeFilter &&
                       !EnableDriveButtonRangeFilter &&
                       !EnableDriveStdFilter);
            }
        }

        /// <summary>
        /// Same behaviour as EnableDriveRangeFilter, applied to the sense lists and
        /// ApplySenseFilters.
        /// </summary>
        public bool EnableSenseRangeFilter
        {
            get
            {
                return _enableSenseRangeFilter;
            }
            set
            {
                if (_enableSenseRangeFilter != value)
                {
                    _enableSenseRangeFilter = value;
                    OnPropertyChanged("EnableSenseRangeFilter");
                    OnPropertyChanged("EnableSenseSelectionButtons");
                    if (_enableSenseRangeFilter)
                    {
                        FilterSenseSamples();
                    }
                    else
                    {
                        ApplySenseFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Sense std filter; it does nothing while the sense all-sample matrices are null.
        /// </summary>
        public bool EnableSenseStdFilter
        {
            get
            {
                return _enableSenseStdFilter;
            }
            set
            {
                if (_enableSenseStdFilter != value)
                {
                    _enableSenseStdFilter = value;
                    OnPropertyChanged("EnableSenseStdFilter");
                    OnPropertyChanged("EnableSenseSelectionButtons");
                    if (_enableSenseStdFilter)
                    {
                        FilterSenseStdSamples();
                    }
                    else
                    {
                        ApplySenseFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Sense button filter, tested against SenseButtonRangeMin..SenseButtonRangeMax with both
        /// bounds allowed.
        /// </summary>
        public bool EnableSenseButtonRangeFilter
        {
            get
            {
                return _enableSenseButtonRangeFilter;
            }
            set
            {
                if (_enableSenseButtonRangeFilter != value)
                {
                    _enableSenseButtonRangeFilter = value;
                    OnPropertyChanged("EnableSenseButtonRangeFilter");
                    OnPropertyChanged("EnableSenseSelectionButtons");
                    if (EnableSenseButtonRangeFilter)
                    {
                        FilterSenseButtonSamples();
                    }
                    else
                    {
                        ApplySenseFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Sense warning exclusion, tested against relative deviations with
        /// SenseRangeMin..SenseRangeMax.
        /// </summary>
        public bool ExcludeSenseRangeWarning
        {
            get
            {
                return _excludeSenseRangeWarning;
            }
            set
            {
                if (_excludeSenseRangeWarning != value)
                {
                    _excludeSenseRangeWarning = value;
                    OnPropertyChanged("ExcludeSenseRangeWarning");
                    OnPropertyChanged("EnableSenseSelectionButtons");
                    if (_excludeSenseRangeWarning)
                    {
                        ExcludeSenseWarningSamples();
                    }
                    else
                    {
                        ApplySenseFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as EnableDriveSelectionButtons, applied to the sense filters.
        /// </summary>
        public bool EnableSenseSelectionButtons
        {
            get
            {
                return (!EnableSenseRangeFilter &&
                       !EnableSenseButtonRangeFilter &&
                       !EnableSenseStdFilter);
            }
        }

        /// <summary>
        /// Pixel range filter. The pixel mean is the plain average of the difference matrix, so its
        /// distribution is unrelated to the drive and sense means.
        /// </summary>
        public bool EnablePixelRangeFilter
        {
            get 
            { 
                return _enablePixelRangeFilter; 
            }
            set 
            { 
                if (_enablePixelRangeFilter != value)
                {
                    _enablePixelRangeFilter = value;
                    OnPropertyChanged("EnablePixelRangeFilter");
                    OnPropertyChanged("EnablePixelSelectionButtons");
                    if (_enablePixelRangeFilter)
                    {
                        FilterPixelSamples();
                    }
                    else
                    {
                        ApplyPixelFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Pixel std filter, built on _pixelDiffAvgAll and _pixelDiffStd.
        /// </summary>
        public bool EnablePixelStdFilter
        {
            get
            {
                return _enablePixelStdFilter;
            }
            set
            {
                if (_enablePixelStdFilter != value)
                {
                    _enablePixelStdFilter = value;
                    OnPropertyChanged("EnablePixelStdFilter");
                    OnPropertyChanged("EnablePixelSelectionButtons");
                    if (_enablePixelStdFilter)
                    {
                        FilterPixelStdSamples();
                    }
                    else
                    {
                        ApplyPixelFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Pixel button filter, tested against PixelButtonRangeMin..PixelButtonRangeMax.
        /// </summary>
        public bool EnablePixelButtonRangeFilter
        {
            get
            {
                return _enablePixelButtonRangeFilter;
            }
            set
            {
                if (_enablePixelButtonRangeFilter != value)
                {
                    _enablePixelButtonRangeFilter = value;
                    OnPropertyChanged("EnablePixelButtonRangeFilter");
                    OnPropertyChanged("EnablePixelSelectionButtons");
                    if (_enablePixelButtonRangeFilter)
                    {
                        FilterPixelButtonSamples();
                    }
                    else
                    {
                        ApplyPixelFilters();
                    }
                }
            }
        }

        /// <summary>
        /// Pixel warning exclusion, which compares raw difference values with
        /// PixelRangeMin..PixelRangeMax.
        /// </summary>
        public bool ExcludePixelRangeWarning
        {
            get
            {
                return _excludePixelRangeWarning;
            }
            set
            {
                if (_excludePixelRangeWarning != value)
                {
                    _excludePixelRangeWarning = value;
                    OnPropertyChanged("ExcludePixelRangeWarning");
                    OnPropertyChanged("EnablePixelSelectionButtons");
                    if (_excludePixelRangeWarning)
                    {
                        ExcludePixelWarningSamples();
                    }
                    else
                    {
                        ApplyPixelFilters();
                    }
                }
            }
        }

        public bool EnablePixelSelectionButtons
        {
            get
            {
                return (!EnablePixelRangeFilter &&
                       !EnablePixelButtonRangeFilter &&
                       !EnablePixelStdFilter);
            }
        }

        /// <summary>
        /// Replacing a collection through this setter raises PropertyChanged. The filter methods
        /// assign the backing field directly through ref, and their callers raise this notification
        /// themselves.
        /// </summary>
        public ObservableCollection<string> DriveSamples 
        {
            get 
            { 
                return _driveSamples; 
            } 
            set 
            { 
                _driveSamples = value;
                OnPropertyChanged("DriveSamples");
            }
        }

        public ObservableCollection<string> SenseSamples 
        {
            get 
            { 
                return _senseSamples; 
            } 
            set 
            { 
                _senseSamples = value;
                OnPropertyChanged("SenseSamples");
            }
        }

        public ObservableCollection<string> PixelSamples 
        {
            get 
            { 
                return _pixelSamples; 
            } 
            set 
            { 
                _pixelSamples = value;
                OnPropertyChanged("PixelSamples");
            }
        }

        /// <summary>
        /// Selection and SelectionAll return a new collection that the public selection methods
        /// assign here, so the notification reaches the binding.
        /// </summary>
        public ObservableCollection<string> SelectedDriveSamples
        {
            get 
            { 
                return _selectedDriveSamples; 
            } 
            set 
            { 
                _selectedDriveSamples = value;
                OnPropertyChanged("SelectedDriveSamples");
            }
        }

        public ObservableCollection<string> SelectedSenseSamples
        {
            get 
            { 
                return _selectedSenseSamples; 
            } 
            set 
            { 
                _selectedSenseSamples = value;
                OnPropertyChanged("SelectedSenseSamples");
            }
        }

        public ObservableCollection<string> SelectedPixelSamples
        {
            get 
            { 
                return _selectedPixelSamples; 
            } 
            set 
            { 
                _selectedPixelSamples = value;
                OnPropertyChanged("SelectedPixelSamples");
            }
        }

        /// <summary>
        /// Lower multiplier of the drive range filter; min = mean + stdev * DriveRangeFilter1.
        /// </summary>
        public double DriveRangeFilter1
        {
            get
            {
                return _driveRangeFilter1;
            }
            set
            {
                if (_driveRangeFilter1 != value)
                {
                    _driveRangeFilter1 = value;
                    // The filter reruns only while it is enabled, and it runs before the property
                    // notification, so the bound lists are already updated when the new value is
                    // announced.
                    if (EnableDriveRangeFilter)
                    {
                        FilterDriveSamples();
                    }
                    OnPropertyChanged("DriveRangeFilter1");
                }
            }
        }

        /// <summary>
        /// Upper multiplier of the drive range filter. A file whose mean equals the resulting max
        /// is treated as out of range.
        /// </summary>
        public double DriveRangeFilter2
        {
            get
            {
                return _driveRangeFilter2;
            }
            set
            {
                if (_driveRangeFilter2 != value)
                {
                    _driveRangeFilter2 = value;
                    if (EnableDriveRangeFilter)
                    {
                        FilterDriveSamples();
                    }
                    OnPropertyChanged("DriveRangeFilter2");
                }
            }
        }

        /// <summary>
        /// Lower multiplier of the drive std filter, applied to each cell's standard deviation.
        /// </summary>
        public double DriveStdFilter1
        {
            get
            {
                return _driveStdFilter1;
            }
            set
            {
                if (_driveStdFilter1 != value)
                {
                    _driveStdFilter1 = value;
                    if (EnableDriveStdFilter)
                    {
                        FilterDriveStdSamples();
                    }
                    OnPropertyChanged("DriveStdFilter1");
                }
            }
        }

        public double DriveStdFilter2
        {
            get
            {
                return _driveStdFilter2;
            }
            set
            {
                if (_driveStdFilter2 != value)
                {
                    _driveStdFilter2 = value;
                    if (EnableDriveStdFilter)
                    {
                        FilterDriveStdSamples();
                    }
                    OnPropertyChanged("DriveStdFilter2");
                }
            }
        }

        /// <summary>
        /// Changing a button limit reruns only the button filter, and only while that filter is
        /// enabled.
        /// </summary>
        public double DriveButtonRangeMin
        {
            get
            {
                return _driveButtonRangeMin;
            }
            set
            {
                if (_driveButtonRangeMin != value)
                {
                    _driveButtonRangeMin = value;
                    if (EnableDriveButtonRangeFilter)
                    {
                        FilterDriveButtonSamples();
                    }
                    OnPropertyChanged("DriveButtonRangeMin");
                }
            }
        }

        public double DriveButtonRangeMax
        {
            get
            {
                return _driveButtonRangeMax;
            }
            set
            {
                if (_driveButtonRangeMax != value)
                {
                    _driveButtonRangeMax = value;
                    if (EnableDriveButtonRangeFilter)
                    {
                        FilterDriveButtonSamples();
                    }
                    OnPropertyChanged("DriveButtonRangeMax");
                }
            }
        }

        /// <summary>
        /// While exclusion is on, moving a limit reruns the exclusion. A wider range does not bring
        /// back files that were already excluded.
        /// </summary>
        public double DriveRangeMax
        {
            get
            {
                return _driveRangeMax;
            }
            set
            {
                if (_driveRangeMax != value)
                {
                    _driveRangeMax = value;
                    if (ExcludeDriveRangeWarning)
                    {
                        ExcludeDriveWarningSamples();
                    }
                    OnPropertyChanged("DriveRangeMax");
                }
            }
        }

        public double DriveRangeMin
        {
            get
            {
                return _driveRangeMin;
            }
            set
            {
                if (_driveRangeMin != value)
                {
                    _driveRangeMin = value;
                    if (ExcludeDriveRangeWarning)
                    {
                        ExcludeDriveWarningSamples();
                    }
                    OnPropertyChanged("DriveRangeMin");
                }
            }
        }

        /// <summary>
        /// Sense counterpart of DriveRangeFilter1, rerun only while EnableSenseRangeFilter is on.
        /// </summary>
        public double SenseRangeFilter1
        {
            get
            {
                return _senseRangeFilter1;
            }
            set
            {
                if (_senseRangeFilter1 != value)
                {
                    _senseRangeFilter1 = value;
                    if (EnableSenseRangeFilter)
                    {
                        FilterSenseSamples();
                    }
                    OnPropertyChanged("SenseRangeFilter1");
                }
            }
        }

        public double SenseRangeFilter2
        {
            get
            {
                return _senseRangeFilter2;
            }
            set
            {
                if (_senseRangeFilter2 != value)
                {
                    _senseRangeFilter2 = value;
                    if (EnableSenseRangeFilter)
                    {
                        FilterSenseSamples();
                    }
                    OnPropertyChanged("SenseRangeFilter2");
                }
            }
        }

        public double SenseStdFilter1
        {
            get
            {
                return _senseStdFilter1;
            }
            set
            {
                if (_senseStdFilter1 != value)
                {
                    _senseStdFilter1 = value;
                    if (EnableSenseStdFilter)
                    {
                        FilterSenseStdSamples();
                    }
                    OnPropertyChanged("SenseStdFilter1");
                }
            }
        }

        public double SenseStdFilter2
        {
            get
            {
                return _senseStdFilter2;
            }
            set
            {
                if (_senseStdFilter2 != value)
                {
                    _senseStdFilter2 = value;
                    if (EnableSenseStdFilter)
                    {
                        FilterSenseStdSamples();
                    }
                    OnPropertyChanged("SenseStdFilter2");
                }
            }
        }

        /// <summary>
        /// Sense button limits follow the same rules as the drive ones.
        /// </summary>
        public double SenseButtonRangeMin
        {
            get
            {
                return _senseButtonRangeMin;
            }
            set
            {
                if (_senseButtonRangeMin != value)
                {
                    _senseButtonRangeMin = value;
                    if (EnableSenseButtonRangeFilter)
                    {
                        FilterSenseButtonSamples();
                    }
                    OnPropertyChanged("SenseButtonRangeMin");
                }
            }
        }

        public double SenseButtonRangeMax
        {
            get
            {
                return _senseButtonRangeMax;
            }
            set
            {
                if (_senseButtonRangeMax != value)
                {
                    _senseButtonRangeMax = value;
                    if (EnableSenseButtonRangeFilter)
                    {
                        FilterSenseButtonSamples();
                    }
                    OnPropertyChanged("SenseButtonRangeMax");
                }
            }
        }

        /// <summary>
        /// Sense warning limit; with exclusion on, each change reruns ExcludeSenseWarningSamples.
        /// </summary>
        public double SenseRangeMax
        {
            get
            {
                return _senseRangeMax;
            }
            set
            {
                if (_senseRangeMax != value)
                {
                    _senseRangeMax = value;
                    if (ExcludeSenseRangeWarning)
                    {
                        ExcludeSenseWarningSamples();
                    }
                    OnPropertyChanged("SenseRangeMax");
                }
            }
        }

        public double SenseRangeMin
        {
            get
            {
                return _senseRangeMin;
            }
            set
            {
                if (_senseRangeMin != value)
                {
                    _senseRangeMin = value;
                    if (ExcludeSenseRangeWarning)
                    {
                        ExcludeSenseWarningSamples();
                    }
                    OnPropertyChanged("SenseRangeMin");
                }
            }
        }

        /// <summary>
        /// Pixel counterpart of DriveRangeFilter1, built on the pixel mean and stdev.
        /// </summary>
        public double PixelRangeFilter1
        {
            get
            {
                return _pixelRangeFilter1;
            }
            set
            {
                if (_pixelRangeFilter1 != value)
                {
                    _pixelRangeFilter1 = value;
                    if (EnablePixelRangeFilter)
                    {
                        FilterPixelSamples();
                    }
                    OnPropertyChanged("PixelRangeFilter1");
                }
            }
        }

        public double PixelRangeFilter2
        {
            get
            {
                return _pixelRangeFilter2;
            }
            set
            {
                if (_pixelRangeFilter2 != value)
                {
                    _pixelRangeFilter2 = value;
                    if (EnablePixelRangeFilter)
                    {
                        FilterPixelSamples();
                    }
                    OnPropertyChanged("PixelRangeFilter2");
                }
            }
        }

        public double PixelStdFilter1
        {
            get
            {
                return _pixelStdFilter1;
            }
            set
            {
                if (_pixelStdFilter1 != value)
                {
                    _pixelStdFilter1 = value;
                    if (EnablePixelStdFilter)
                    {
                        FilterPixelStdSamples();
                    }
                    OnPropertyChanged("PixelStdFilter1");
                }
            }
        }

        public double PixelStdFilter2
        {
            get
            {
                return _pixelStdFilter2;
            }
            set
            {
                if (_pixelStdFilter2 != value)
                {
                    _pixelStdFilter2 = value;
                    if (EnablePixelStdFilter)
                    {
                        FilterPixelStdSamples();
                    }
                    OnPropertyChanged("PixelStdFilter2");
                }
            }
        }

        /// <summary>
        /// Pixel button limits follow the same rules as the drive ones.
        /// </summary>
        public double PixelButtonRangeMin
        {
            get
            {
                return _pixelButtonRangeMin;
            }
            set
            {
                if (_pixelButtonRangeMin != value)
                {
                    _pixelButtonRangeMin = value;
                    if (EnablePixelButtonRangeFilter)
                    {
                        FilterPixelButtonSamples();
                    }
                    OnPropertyChanged("PixelButtonRangeMin");
                }
            }
        }

        public double PixelButtonRangeMax
        {
            get
            {
                return _pixelButtonRangeMax;
            }
            set
            {
                if (_pixelButtonRangeMax != value)
                {
                    _pixelButtonRangeMax = value;
                    if (EnablePixelButtonRangeFilter)
                    {
                        FilterPixelButtonSamples();
                    }
                    OnPropertyChanged("PixelButtonRangeMax");
                }
            }
        }

        /// <summary>
        /// Pixel warning limit, compared with raw difference values.
        /// </summary>
        public double PixelRangeMax
        {
            get
            {
                return _pixelRangeMax;
            }
            set
            {
                if (_pixelRangeMax != value)
                {
                    _pixelRangeMax = value;
                    if (ExcludePixelRangeWarning)
                    {
                        ExcludePixelWarningSamples();
                    }
                    OnPropertyChanged("pixelRangeMax");
                }
            }
        }

        public double PixelRangeMin
        {
            get
            {
                return _pixelRangeMin;
            }
            set
            {
                if (_pixelRangeMin != value)
                {
                    _pixelRangeMin = value;
                    if (ExcludePixelRangeWarning)
                    {
                        ExcludePixelWarningSamples();
                    }
                    OnPropertyChanged("pixelRangeMin");
                }
            }
        }

        /// <summary>
        /// Expose the computed golden-panel results directly; each is null until a load or a
        /// selection has computed it.
        /// </summary>
        public List<List<double>> DriveUniformity 
        {
            get { return _driveUniformity; }
        }

        public List<List<double>> SenseUniformity 
        {
            get { return _senseUniformity; }
        }

        public List<List<double>> PixelUniformity 
        {
            get { return _pixelDiffAvg; }
        }

        public List<double> DriveButton
        {
            get { return _driveButton; }
        }

        public List<double> SenseButton
        {
            get { return _senseButton; }
        }

        public List<double> PixelButton
        {
            get { return _pixelButton; }
        }

        /// <summary>
        /// Reads and writes the open/short test setting on Production. While Production is null,
        /// reads give false and writes are dropped. GetMeanValue consults this setting to leave
        /// flagged cells out of drive and sense means.
        /// </summary>
        public bool EnableIgnoreMatrix
        {
            get
            {
                return Production != null && Production.OpenShortsTestConfig.EnableIgnoreMatrix;
            }
            set
            {
                if (Production != null)
                {
                    Production.OpenShortsTestConfig.EnableIgnoreMatrix = value;
                }
            }
        }

        /// <summary>
        /// GetMeanValue indexes this matrix [row][col], and a non-zero Value marks a cell to leave
        /// out. While the ignore matrix is enabled, it must be at least as large as every parsed
        /// drive and sense matrix.
        /// </summary>
        public List<List<TestPixel>> OpenShortsIgnoreMatrix
        {
            get
            {
                if (Production != null)
                {
                    return Production.OpenShortsTestConfig.IgnoreMatrix;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reading this text is what raises DataChangedEvent, and only when the text differs from
        /// the last text read. A non-empty result reports the data ID (Drive), and an empty result
        /// reports the No... ID (NoDrive).
        /// </summary>
        public string DriveUniformityString
        {
            get
            {
                // Formats the matrix with width 8, up to two decimals and commas between values.
                // Because the comparison happens on read, the OnPropertyChanged calls elsewhere
                // lead to the event only if something reads this text.
                string content = XMatrix.GetText<double>(_driveUniformity, "{0,8:0.##}", ',', true);
                if (content != _driveUniformityString)
                {
                    _driveUniformityString = content;
                    if (DataChangedEvent != null)
                    {
                        if (!string.IsNullOrEmpty(_driveUniformityString))
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.Drive });
                        }
                        else
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.NoDrive });
                        }
                    }
                }

                return _driveUniformityString;
            }
        }

        /// <summary>
        /// Recomputed on every read, and never raises DataChangedEvent. The std matrix covers all
        /// loaded drive files, not only the selected ones.
        /// </summary>
        public string DriveUniformityStdString
        {
            get
            {
                _driveUniformityStdString = XMatrix.GetText<double>(_driveUniformityStd, "{0,8:0.##}", ',', true);
                return _driveUniformityStdString;
            }
        }

        /// <summary>
        /// Raises the same Drive and NoDrive IDs as DriveUniformityString, so a listener cannot
        /// tell which of the two texts changed.
        /// </summary>
        public string DriveButtonString
        {
            get
            {
                // Button text is a single comma-separated line, with no row breaks.
                string content = XList.GetText<double>(_driveButton, "{0,8:0.##}", ',');
                if (content != _driveButtonString)
                {
                    _driveButtonString = content;
                    if (DataChangedEvent != null)
                    {
                        if (!string.IsNullOrEmpty(_driveButtonString))
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.Drive });
                        }
                        else
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.NoDrive });
                        }
                    }
                }
                return _driveButtonString;
            }
        }

        /// <summary>
        /// Sense counterpart of DriveUniformityString, raising Sense or NoSense when its text
        /// changes.
        /// </summary>
        public string SenseUniformityString
        {
            get
            {
                string content = XMatrix.GetText<double>(_senseUniformity, "{0,8:0.##}", ',', true);
                if (content != _senseUniformityString)
                {
                    _senseUniformityString = content;
                    if (DataChangedEvent != null)
                    {
                        if (!string.IsNullOrEmpty(_senseUniformityString))
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.Sense });
                        }
                        else
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.NoSense });
                        }
                    }
                }
                return _senseUniformityString;
            }
        }

        /// <summary>
        /// Like the drive std text, rebuilt on every read with no event.
        /// </summary>
        public string SenseUniformityStdString
        {
            get
            {
                _senseUniformityStdString = XMatrix.GetText<double>(_senseUniformityStd, "{0,8:0.##}", ',', true);
                return _senseUniformityStdString;
            }
        }

        /// <summary>
        /// Shares the Sense and NoSense IDs with SenseUniformityString.
        /// </summary>
        public string SenseButtonString
        {
            get
            {
                string content = XList.GetText<double>(_senseButton, "{0,8:0.##}", ',');
                if (content != _senseButtonString)
                {
                    _senseButtonString = content;
                    if (DataChangedEvent != null)
                    {
                        if (!string.IsNullOrEmpty(_senseButtonString))
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.Sense });
                        }
                        else
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.NoSense });
                        }
                    }
                }
                return _senseButtonString;
            }
        }

        /// <summary>
        /// Formats the raw averaged difference matrix and raises Pixel or NoPixel when its text
        /// changes.
        /// </summary>
        public string PixelUniformityString
        {
            get
            {
                string content = XMatrix.GetText<double>(_pixelDiffAvg, "{0,8:0.##}", ',', true);
                if (content != _pixelDiffString)
                {
                    _pixelDiffString = content;
                    if (DataChangedEvent != null)
                    {
                        if (!string.IsNullOrEmpty(_pixelDiffString))
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.Pixel });
                        }
                        else
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.NoPixel });
                        }
                    }
                }

                return _pixelDiffString;
            }
        }

        public string PixelUniformityStdString
        {
            get
            {
                _pixelDiffStdString = XMatrix.GetText<double>(_pixelDiffStd, "{0,8:0.##}", ',', true);
                return _pixelDiffStdString;
            }
        }

        /// <summary>
        /// Shares the Pixel and NoPixel IDs with PixelUniformityString.
        /// </summary>
        public string PixelButtonString
        {
            get
            {
                string content = XList.GetText<double>(_pixelButton, "{0,8:0.##}", ',');
                if (content != _pixelButtonString)
                {
                    _pixelButtonString = content;
                    if (DataChangedEvent != null)
                    {
                        if (!string.IsNullOrEmpty(_pixelButtonString))
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.Pixel });
                        }
                        else
                        {
                            DataChangedEvent(this, new PanelAnalysisEventArg() { ID = PanelAnalysisDataID.NoPixel });
                        }
                    }
                }

                return _pixelButtonString;
            }
        }

        /// <summary>
        /// Channel numbers for the columns, filled from RxArray, or from TxArray when the frame is
        /// rotated.
        /// </summary>
        public ObservableCollection<int> ColID
        {
            get
            {
                return _colID;
            }
            set
            {
                _colID = value;
                OnPropertyChanged("ColID");
            }
        }

        public ObservableCollection<int> RowID
        {
            get
            {
                return _rowID;
            }
            set
            {
                _rowID = value;
                OnPropertyChanged("RowID");
            }
        }

        /// <summary>
        /// Column labels built from the device sequences, such as "Rx3", or "Tx3" when rotated.
        /// </summary>
        public ObservableCollection<string> HSeq
        {
            get
            {
                return _hSeq;
            }
            set
            {
                _hSeq = value;
                OnPropertyChanged("HSeq");
            }
        }

        public ObservableCollection<string> VSeq
        {
            get
            {
                return _vSeq;
            }
            set
            {
                _vSeq = value;
                OnPropertyChanged("VSeq");
            }
        }

        /// <summary>
        /// Empties all sample lists, caches and selected-panel results, then notifies the text
        /// properties. Means, standard deviations, all-sample matrices and filter settings are left
        /// as they were, and files on disk, including Selection copies, are not touched.
        /// </summary>
        public void Clear()
        {
            DriveSamples.Clear();
            SenseSamples.Clear();
            PixelSamples.Clear();
            SelectedDriveSamples.Clear();
            SelectedSenseSamples.Clear();
            SelectedPixelSamples.Clear();
            _meanMap.Clear();
            _frameMap.Clear();
            _matrixMap.Clear();
            _buttonMap.Clear();
            _driveUniformity = null;
            _senseUniformity = null;
            _pixelDiffAvg = null;
            _driveUniformityStd = null;
            _senseUniformityStd = null;
            _pixelDiffStd = null;
            _driveButton = null;
            _senseButton = null;
            _pixelButton = null;
            // Re-notifying lets readers reformat the cleared results, so the text getters can
            // report a change in what they show.
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("DriveUniformityStdString");
            OnPropertyChanged("SenseUniformityStdString");
            OnPropertyChanged("PixelUniformityStdString");
            OnPropertyChanged("DriveButtonString");
            OnPropertyChanged("SenseButtonString");
            OnPropertyChanged("PixelButtonString");
        }

        /// <summary>
        /// Each setter that actually flips from true reruns its kind's Apply method, so one call
        /// can recompute a golden panel several times per kind. Flags that are already false do
        /// nothing.
        /// </summary>
        public void DisableAllFilters()
        {
            EnableDriveRangeFilter = false;
            EnableDriveButtonRangeFilter = false;
            EnableDriveStdFilter = false;
            ExcludeDriveRangeWarning = false;
            EnableSenseRangeFilter = false;
            EnableSenseButtonRangeFilter = false;
            EnableSenseStdFilter = false;
            ExcludeSenseRangeWarning = false;
            EnablePixelRangeFilter = false;
            EnablePixelButtonRangeFilter = false;
            EnablePixelStdFilter = false;
            ExcludePixelRangeWarning = false;
        }

        /// <summary>
        /// Reruns every enabled drive filter in a fixed order (range, button, std, then warning
        /// exclusion), each over the lists left by the step before. It then recomputes the golden
        /// panel from what remains selected, and runs on load and whenever a drive filter is turned
        /// off.
        /// </summary>
        public void ApplyDriveFilters()
        {
            if (_enableDriveRangeFilter)
            {
                // Example: a mean of 1000, a stdev of 50 and multipliers -3 and 3 give min 850 and
                // max 1150.
                double min = _driveMean + _driveStdev * _driveRangeFilter1;
                double max = _driveMean + _driveStdev * _driveRangeFilter2;
                FilterSamples(ref _driveSamples, ref _selectedDriveSamples, min, max, false);
            }

            if (_enableDriveButtonRangeFilter)
            {
                FilterSamples(ref _driveSamples, ref _selectedDriveSamples, _driveButtonRangeMin, _driveButtonRangeMax, true);
            }

            // The std step is skipped while the all-sample matrix is null, which is the case when
            // fewer than two matrices are loaded.
            if (_enableDriveStdFilter && _driveUniformityAvgAll != null)
            {
                List<List<double>> minMatrix = new List<List<double>>();
                List<List<double>> maxMatrix = new List<List<double>>();
                // Each cell's limits are avg + std * k. With an avg of 500, a std of 10 and the
                // default multipliers, a cell must lie in [470, 530]. The code reads its width
                // from row 0, which ParseMatrix makes equal for every row.
                XMatrix.Resize<double>(minMatrix, _driveUniformityAvgAll.Count, _driveUniformityAvgAll[0].Count, 0);
                XMatrix.Resize<double>(maxMatrix, _driveUniformityAvgAll.Count, _driveUniformityAvgAll[0].Count, 0);

                for (int row = 0; row < _driveUniformityAvgAll.Count; row++)
                {
                    for (int col = 0; col < _driveUniformityAvgAll[0].Count; col++)
                    {
                        minMatrix[row][col] = _driveUniformityAvgAll[row][col] + _driveUniformityStd[row][col] * _driveStdFilter1;
                        maxMatrix[row][col] = _driveUniformityAvgAll[row][col] + _driveUniformityStd[row][col] * _driveStdFilter2;
                    }
                }
                FilterSamples(ref _driveSamples, ref _selectedDriveSamples, minMatrix, maxMatrix);
            }

            // Exclusion runs last and only removes files from the selection, so it can undo
            // additions made by the steps before it.
            if (_excludeDriveRangeWarning)
            {
                ExcludeWarningSamples(ref _driveSamples, ref _selectedDriveSamples, DriveRangeMin, DriveRangeMax, false, false);
            }

            OnPropertyChanged("DriveSamples");
            OnPropertyChanged("SelectedDriveSamples");
            // isDiffMatrix is false here, so the drive uniformity is relative to each file's mean.
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton, false);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Sense counterpart of ApplyDriveFilters, with the same order of steps.
        /// </summary>
        public void ApplySenseFilters()
        {
            if (_enableSenseRangeFilter)
            {
                double min = _senseMean + _senseStdev * _senseRangeFilter1;
                double max = _senseMean + _senseStdev * _senseRangeFilter2;
                FilterSamples(ref _senseSamples, ref _selectedSenseSamples, min, max, false);
            }

            if (_enableSenseButtonRangeFilter)
            {
                FilterSamples(ref _senseSamples, ref _selectedSenseSamples, _senseButtonRangeMin, _senseButtonRangeMax, true);
            }

            // As for drive, the std step needs the sense all-sample matrix, which requires two or
            // more loaded matrices.
            if (_enableSenseStdFilter && _senseUniformityAvgAll != null)
            {
                List<List<double>> minMatrix = new List<List<double>>();
                List<List<double>> maxMatrix = new List<List<double>>();
                XMatrix.Resize<double>(minMatrix, _senseUniformityAvgAll.Count, _senseUniformityAvgAll[0].Count, 0);
                XMatrix.Resize<double>(maxMatrix, _senseUniformityAvgAll.Count, _senseUniformityAvgAll[0].Count, 0);

                for (int row = 0; row < _senseUniformityAvgAll.Count; row++)
                {
                    for (int col = 0; col < _senseUniformityAvgAll[0].Count; col++)
                    {
                        minMatrix[row][col] = _senseUniformityAvgAll[row][col] + _senseUniformityStd[row][col] * _senseStdFilter1;
                        maxMatrix[row][col] = _senseUniformityAvgAll[row][col] + _senseUniformityStd[row][col] * _senseStdFilter2;
                    }
                }

                FilterSamples(ref _senseSamples, ref _selectedSenseSamples, minMatrix, maxMatrix);
            }

            if (_excludeSenseRangeWarning)
            {
                ExcludeWarningSamples(ref _senseSamples, ref _selectedSenseSamples, SenseRangeMin, SenseRangeMax, false, false);
            }

            OnPropertyChanged("SenseSamples");
            OnPropertyChanged("SelectedSenseSamples");
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton, false);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        }

        /// <summary>
        /// Pixel counterpart of ApplyDriveFilters; its warnings and golden panel use raw difference
        /// values.
        /// </summary>
        public void ApplyPixelFilters()
        {
            if (_enablePixelRangeFilter)
            {
                double min = _pixelMean + _pixelStdev * _pixelRangeFilter1;
                double max = _pixelMean + _pixelStdev * _pixelRangeFilter2;
                FilterSamples(ref _pixelSamples, ref _selectedPixelSamples, min, max, false);
            }

            if (_enablePixelButtonRangeFilter)
            {
                FilterSamples(ref _pixelSamples, ref _selectedPixelSamples, _pixelButtonRangeMin, _pixelButtonRangeMax, true);
            }

            if (_enablePixelStdFilter && _pixelDiffAvgAll != null)
            {
                List<List<double>> minMatrix = new List<List<double>>();
                List<List<double>> maxMatrix = new List<List<double>>();
                XMatrix.Resize<double>(minMatrix, _pixelDiffAvgAll.Count, _pixelDiffAvgAll[0].Count, 0);
                XMatrix.Resize<double>(maxMatrix, _pixelDiffAvgAll.Count, _pixelDiffAvgAll[0].Count, 0);

                for (int row = 0; row < _pixelDiffAvgAll.Count; row++)
                {
                    for (int col = 0; col < _pixelDiffAvgAll[0].Count; col++)
                    {
                        minMatrix[row][col] = _pixelDiffAvgAll[row][col] + _pixelDiffStd[row][col] * _pixelStdFilter1;
                        maxMatrix[row][col] = _pixelDiffAvgAll[row][col] + _pixelDiffStd[row][col] * _pixelStdFilter2;
                    }
                }

                FilterSamples(ref _pixelSamples, ref _selectedPixelSamples, minMatrix, maxMatrix);
            }

            if (_excludePixelRangeWarning)
            {
                // The last argument is true, so pixel warnings compare raw cell values instead of
                // relative deviations.
                ExcludeWarningSamples(ref _pixelSamples, ref _selectedPixelSamples, PixelRangeMin, PixelRangeMax, false, true);
            }

            OnPropertyChanged("PixelSamples");
            OnPropertyChanged("SelectedPixelSamples");
            // true keeps the pixel golden panel in raw values rather than relative to the file
            // mean.
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        /// <summary>
        /// Rebuilds the axis labels and the sorted channel numbers from the device, so TouchDevice
        /// must be set. With a rotated frame the Tx and Rx roles swap: vertical labels list Rx
        /// channels, and rows come from RxArray.
        /// </summary>
        public void UpdateRowColMappingInfo()
        {
            VSeq.Clear();
            HSeq.Clear();
            RowID.Clear();
            ColID.Clear();

            List<int> list = new List<int>();
            List<Channels> TxArray = TouchDevice.Configuration.TouchConfig.TxArray;
            List<Channels> RxArray = TouchDevice.Configuration.TouchConfig.RxArray;
         
            // The rotation check picks both the label prefixes and which channel array feeds the
            // rows and which feeds the columns.
            if (TouchDevice.IsRotateFrame)
            {
                TxArray = TouchDevice.Configuration.TouchConfig.RxArray;
                RxArray = TouchDevice.Configuration.TouchConfig.TxArray;
                // A null sequence leaves its label list empty; the ID lists below are still built.
                if (TouchDevice.RxSeq != null)
                {
                    for (int i = 0; i < TouchDevice.RxSeq.Count; i++)
                    {
                        VSeq.Add(string.Format("Rx{0}", TouchDevice.RxSeq[i]));
                    }
                }

                if (TouchDevice.TxSeq != null)
                {
                    for (int i = 0; i < TouchDevice.TxSeq.Count; i++)
                    {
                        HSeq.Add(string.Format("Tx{0}", TouchDevice.TxSeq[i]));
                    }
                }
            }
            else
            {
                if (TouchDevice.TxSeq != null)
                {
                    for (int i = 0; i < TouchDevice.TxSeq.Count; i++)
                    {
                        VSeq.Add(string.Format("Tx{0}", TouchDevice.TxSeq[i]));
                    }
                }

                if (TouchDevice.RxSeq != null)
                {
                    for (int i = 0; i < TouchDevice.RxSeq.Count; i++)
                    {
                        HSeq.Add(string.Format("Rx{0}", TouchDevice.RxSeq[i]));
                    }
                }
            }

            // The same scratch list serves both ID lists, so it is cleared before each use.
            list.Clear();
            for (int i = 0; i < TxArray.Count; i++)
            {
                // Channels numbered 255 are left out. For example, numbers 3, 255 and 1 give RowID
                // 1, 3.
                if (TxArray[i].Number != 255)
                {
                    list.Add(TxArray[i].Number);
                }
            }
            list.Sort();
            for (int i = 0; i < list.Count; i++)
            {
                RowID.Add(list[i]);
            }

            list.Clear();
            for (int i = 0; i < RxArray.Count; i++)
            {
                if (RxArray[i].Number != 255)
                {
                    list.Add(RxArray[i].Number);
                }
            }
            list.Sort();
            for (int i = 0; i < list.Count; i++)
            {
                ColID.Add(list[i]);
            }
        }

        /// <summary>
        /// Returns the frame built when the file was parsed, or null for a path that never parsed
        /// successfully. The lookup uses the exact path string from loading.
        /// </summary>
        public byte[] GetFrame(string file)
        {
            byte[] bytes;

            if (_frameMap.TryGetValue(file, out bytes))
            {
                return bytes;
            }

            return null;
        }

        /// <summary>
        /// Adds every data file in the folder to the lists and caches, then recomputes statistics
        /// over all files loaded so far, not just this folder. It returns a 14-bin histogram and
        /// the stdev of the per-file means for each kind. A missing folder is logged and leaves
        /// null arrays and zero stdevs.
        /// </summary>
        public void CalculateGoldenPanelDistribution(string folder, out double[] drive, out double[] sense, out double[] pixel, out double driveStd, out double senseStd, out double pixelStd)
        {
            string err = string.Empty;
            drive = null;
            sense = null;
            pixel = null;
            driveStd = 0;
            senseStd = 0;
            pixelStd = 0;

            if (!Directory.Exists(folder))
            {
                Logger.AddError("{0} does not exist!", folder);
                return;
            }
            
            // The Selection subfolder is created up front, because the selection and filter steps
            // copy files into it.
            string selectionFolder = Path.Combine(folder, "Selection");
            if (!Directory.Exists(selectionFolder))
            {
                Directory.CreateDirectory(selectionFolder);
            }

            // Only the top folder is scanned. Files inside Selection only decide the starting list
            // of each file.
            string[] files = Directory.GetFiles(folder);
            foreach (string file in files)
            {
                double mean;
                string fileName = Path.GetFileNameWithoutExtension(file);
                // Kinds are tested in the order Drive-, Sense-, Pixel- against the file name
                // without extension. A name matching none of them is skipped without any error.
                if (fileName.Contains("Drive-"))
                {
                    // Loading the same file twice without Clear fails here, because GetMeanValue's
                    // Dictionary.Add throws on the duplicate key and reports false.
                    if (GetMeanValue(file, out mean))
                    {
                        // A copy with the same name in Selection puts the file straight into the
                        // selected list.
                        if (File.Exists(Path.Combine(selectionFolder, Path.GetFileName(file))))
                        {
                            SelectedDriveSamples.Add(file);
                        }
                        else
                        {
                            DriveSamples.Add(file);
                        }
                        _meanMap.Add(file, mean);
                    }
                    else
                    {
                        // Only the last error text is kept, but any error leads to the same
                        // message box at the end.
                        err = "invalid drive data";
                    }
                }
                else if (fileName.Contains("Sense-"))
                {
                    if (GetMeanValue(file, out mean))
                    {
                        if (File.Exists(Path.Combine(selectionFolder, Path.GetFileName(file))))
                        {
                            SelectedSenseSamples.Add(file);
                        }
                        else
                        {
                            SenseSamples.Add(file);
                        }
                        _meanMap.Add(file, mean);
                    }
                    else
                    {
                        err = "invalid sense data";
                    }
                }
                else if (fileName.Contains("Pixel-"))
                {
                    // Pixel files are parsed as difference matrices, one row and one column
                    // smaller than the Tx and Rx sequences.
                    if (GetMeanValue(file, out mean, true))
                    {
                        if (File.Exists(Path.Combine(selectionFolder, Path.GetFileName(file))))
                        {
                            SelectedPixelSamples.Add(file);
                        }
                        else
                        {
                            PixelSamples.Add(file);
                        }
                        _meanMap.Add(file, mean);
                    }
                    else
                    {
                        err = "invalid pixel data";
                    }
                }
            }
            
            // GetMeanValueList matches "Drive" without the dash, across every file in _meanMap.
            List<double> driveMeanList = GetMeanValueList("Drive");
            List<double> senseMeanList = GetMeanValueList("Sense");
            List<double> pixelMeanList = GetMeanValueList("Pixel");
            // The std matrices are recomputed before the filters run, because the std filter
            // builds its limits from them.
            GetStdMatrix("Drive", out _driveUniformityStd, out _driveUniformityAvgAll);
            GetStdMatrix("Sense", out _senseUniformityStd, out _senseUniformityAvgAll);
            GetStdMatrix("Pixel", out _pixelDiffStd, out _pixelDiffAvgAll);
            // The mean and stdev must be current before ApplyDriveFilters, because the range
            // limits are derived from them.
            GenerateDistributionArray(driveMeanList, out drive, out _driveMean, out _driveStdev);
            GenerateDistributionArray(senseMeanList, out sense, out _senseMean, out _senseStdev);
            GenerateDistributionArray(pixelMeanList, out pixel, out _pixelMean, out _pixelStdev);
            driveStd = _driveStdev;
            senseStd = _senseStdev;
            pixelStd = _pixelStdev;
            // The filters run over the freshly loaded lists and also recompute each golden panel.
            ApplyDriveFilters();
            ApplySenseFilters();
            ApplyPixelFilters();
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("DriveUniformityStdString");
            OnPropertyChanged("SenseUniformityStdString");
            OnPropertyChanged("PixelUniformityStdString");
            OnPropertyChanged("DriveButtonString");
            OnPropertyChanged("SenseButtonString");
            OnPropertyChanged("PixelButtonString");

            if (!string.IsNullOrEmpty(err))
            {
                Support.ShowMessageBox(string.Format("There are some invalid data files in {0}. Please make sure the panel data is collected using the opened configuration file.", folder));
            }
        }

        /// <summary>
        /// Removes every file path found in the folder from all caches and lists, then recomputes
        /// statistics and golden panels from what remains. The Selection copies stay on disk.
        /// Unlike loading, it recomputes the golden panels directly without rerunning the filters.
        /// </summary>
        public void RemoveFiles(string folder, out double[] drive, out double[] sense, out double[] pixel, out double driveStd, out double senseStd, out double pixelStd)
        {
            string err = string.Empty;
            drive = null;
            sense = null;
            pixel = null;
            driveStd = 0;
            senseStd = 0;
            pixelStd = 0;

            if (!Directory.Exists(folder))
            {
                Logger.AddError("{0} does not exist!", folder);
                return;
            }

            // Paths are matched exactly, so they must be built the same way as when the folder was
            // loaded.
            string[] files = Directory.GetFiles(folder);
            foreach (string file in files)
            {
                _meanMap.Remove(file);
                _frameMap.Remove(file);
                _matrixMap.Remove(file);
                _buttonMap.Remove(file);
                SelectedDriveSamples.Remove(file);
                DriveSamples.Remove(file);
                SelectedSenseSamples.Remove(file);
                SenseSamples.Remove(file);
                SelectedPixelSamples.Remove(file);
                PixelSamples.Remove(file);
            }

            List<double> driveMeanList = GetMeanValueList("Drive");
            List<double> senseMeanList = GetMeanValueList("Sense");
            List<double> pixelMeanList = GetMeanValueList("Pixel");
            GetStdMatrix("Drive", out _driveUniformityStd, out _driveUniformityAvgAll);
            GetStdMatrix("Sense", out _senseUniformityStd, out _senseUniformityAvgAll);
            GetStdMatrix("Pixel", out _pixelDiffStd, out _pixelDiffAvgAll);
            GenerateDistributionArray(driveMeanList, out drive, out _driveMean, out _driveStdev);
            GenerateDistributionArray(senseMeanList, out sense, out _senseMean, out _senseStdev);
            GenerateDistributionArray(pixelMeanList, out pixel, out _pixelMean, out _pixelStdev);
            driveStd = _driveStdev;
            senseStd = _senseStdev;
            pixelStd = _pixelStdev;
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton, false);
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton, false);
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("DriveUniformityStdString");
            OnPropertyChanged("SenseUniformityStdString");
            OnPropertyChanged("PixelUniformityStdString");
            OnPropertyChanged("DriveButtonString");
            OnPropertyChanged("SenseButtonString");
            OnPropertyChanged("PixelButtonString");

            if (!string.IsNullOrEmpty(err))
            {
                Support.ShowMessageBox("There are some invalid data files in the folder. Please make sure the panel data is collected with the opened ALRAVIK file.");
            }
        }

        /// <summary>
        /// Reads a text matrix file. Blank lines are skipped, and a line containing BUTTON in any
        /// case supplies the button values. The last remaining line holds the Rx labels and the
        /// first one is dropped. Each line in between is a row whose first field is skipped, whose
        /// middle fields are cells and whose last field is its Tx label. It returns null with err
        /// set when labels or shape do not match the device; malformed numbers throw and
        /// GetMeanValue catches them.
        /// </summary>
        private List<List<int>> ParseMatrix(string file, int txCount, int rxCount, ref string err, ref List<int> buttonList)
        {
            List<List<int>> data = new List<List<int>>();
            List<int> lenList = new List<int>();
            List<string> lines = new List<string>();
            string[] strs;
            List<byte> txList = new List<byte>();
            List<byte> rxList = new List<byte>();

            // Both device sequences are needed for the label checks below.
            if (TouchDevice.RxSeq == null || TouchDevice.TxSeq == null)
            {
                err = "invalid alravik file";
                return null;
            }

            using (StreamReader reader = new StreamReader(file))
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    if (!string.IsNullOrEmpty(line.Trim()))
                    {
                        if (line.ToUpper().Contains("BUTTON"))
                        {
                            buttonList = new List<int>();
                            // Takes the text between the first "[" and the last "]" and splits it
                            // on spaces, so "[1020 998]" gives 1020 and 998. A later BUTTON line
                            // replaces the values of an earlier one.
                            string[] temp = Regex.Match(line, "\\[.*\\]").Value.Replace("[", "").Replace("]", "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < temp.Length; i++)
                            {
                                int val = 0;
                                if (int.TryParse(temp[i], out val))
                                {
                                    buttonList.Add(val);
                                }
                                else
                                {
                                    err = "invalid button data";
                                    return null;
                                }
                            }
                        }
                        else
                        {
                            lines.Add(line);
                        }
                    }
                }
            }

            //Rx sequence
            string last = lines[lines.Count-1].Trim();
            // An empty file leaves no lines, so the index above throws and GetMeanValue catches
            // it. The Rx labels are comma separated, such as "RX0,RX1", and must match
            // TouchDevice.RxSeq in count and order.
            strs = last.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (strs.Length != rxCount)
            {
                err = "invalid Rx sequence";
                return null;
            }
            for (int i = 0; i < rxCount; i++)
            {
                // "RX" is stripped after upper-casing, so "rx4" and "RX4" both read as 4.
                rxList.Add(byte.Parse(strs[i].ToUpper().Replace("RX", "")));

                if (TouchDevice.RxSeq[i] != rxList[i])
                {
                    err = "invalid Rx sequence";
                    return null;
                }
            }

            // Dropping the first line and then the last leaves only the row lines. The order is
            // safe because removing index 0 does not change which element is last.
            lines.RemoveAt(0);
            lines.RemoveAt(lines.Count-1);

            //Matrix and Tx sequence
            foreach (string line in lines)
            {
                strs = line.Trim().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                List<int> list = new List<int>();
                // For a row "5,512,530,TX2" this keeps 512 and 530, and the next line reads Tx
                // label 2. Index 0 and the last field are never treated as cells.
                for (int i = 1; i < strs.Length - 1; i++)
                {
                    list.Add(int.Parse(strs[i]));
                }
                txList.Add(byte.Parse(strs[strs.Length - 1].ToUpper().Replace("TX", "")));
                // A row with no cell values still adds its Tx label but no matrix row, so it later
                // fails the data.Count check.
                if (list.Count > 0)
                {
                    data.Add(list);
                    lenList.Add(list.Count);
                }
            }

            // The Tx labels must match TouchDevice.TxSeq position by position, in number and
            // order.
            if (txList.Count != txCount)
            {
                err = "invalid Tx sequence";
                return null;
            }

            for (int i = 0; i < txCount; i++)
            {
                if (TouchDevice.TxSeq[i] != txList[i])
                {
                    err = "invalid Tx sequence";
                    return null;
                }
            }

            // Every row must have the same length, and there must be exactly txCount rows of
            // rxCount cells.
            if (lenList.Count == 0 || lenList.Max() != lenList.Min() || data.Count != txCount || data[0].Count != rxCount)
            {
                err = "invalid matrix";
                return null;
            }

            return data;
        }

        /// <summary>
        /// Collects the means of every cached file whose name without extension contains name, in
        /// the dictionary's enumeration order.
        /// </summary>
        private List<double> GetMeanValueList(string name)
        {
            List<double> meanValues = new List<double>();
            string fileName;
            foreach (KeyValuePair<string, double> myKVP in _meanMap)
            {
                fileName = Path.GetFileNameWithoutExtension(myKVP.Key);
                if (fileName.Contains(name))
                {
                    meanValues.Add(myKVP.Value);
                }
            }

            return meanValues;
        }

        /// <summary>
        /// Computes the per-cell average of raw values over all cached matrices of one kind, then
        /// hands that average and the matrices to XMatrix.CreateStandardDeviationMatrix.
        /// </summary>
        private void GetStdMatrix(string name, out List<List<double>> stdMatrix, out List<List<double>> avgMatrix)
        {
            List<List<List<int>>> list = new List<List<List<int>>>();
            string fileName = string.Empty;
            int count = 0;
            stdMatrix = null;
            avgMatrix = null;

            // This count covers matrices of every kind, so one drive file and one sense file pass
            // it even though each kind then has only one matrix.
            if (_matrixMap.Count < 2)
            {
                return;
            }

            foreach (KeyValuePair<string, List<List<int>>> myKVP in _matrixMap)
            {
                fileName = Path.GetFileNameWithoutExtension(myKVP.Key);
                if (fileName.Contains(name))
                {
                    list.Add(myKVP.Value);
                    if (avgMatrix == null)
                    {
                        avgMatrix = new List<List<double>>();
                        // The average is sized from the first matching matrix. The other matrices
                        // of the kind have the same size whenever ParseMatrix checked them against
                        // the same device.
                        XMatrix.Resize<double>(avgMatrix, myKVP.Value.Count, myKVP.Value[0].Count, 0);
                    }

                    for (int row = 0; row < myKVP.Value.Count; row++)
                    {
                        for (int col = 0; col < myKVP.Value[0].Count; col++)
                        {
                            avgMatrix[row][col] += myKVP.Value[row][col];
                        }
                    }
                    count++;
                }
            }

            // With no matching file, both outputs stay null, and the std filter of that kind is
            // skipped.
            if (list.Count > 0)
            {
                for (int row = 0; row < avgMatrix.Count; row++)
                {
                    for (int col = 0; col < avgMatrix[0].Count; col++)
                    {
                        // Example: cell values 500, 510 and 520 across three files give 510.
                        avgMatrix[row][col] = avgMatrix[row][col] / count;
                    }
                }

                stdMatrix = XMatrix.CreateStandardDeviationMatrix(avgMatrix, list);
            }
        }

        /// <summary>
        /// Turns per-file means into their average, their sample standard deviation with an n - 1
        /// divisor, and a 14-bin histogram of each mean's distance from the average in half-stdev
        /// steps.
        /// </summary>
        private void GenerateDistributionArray(List<double> meanValues, out double[] array, out double mean, out double stdev)
        {
            // An empty kind gives a null histogram and a zero mean and stdev.
            if (meanValues == null || meanValues.Count == 0)
            {
                array = null;
                mean = stdev = 0;
                return;
            }

            double avg = meanValues.Average();
            double sumOfSquaresOfDifferences = meanValues.Sum(d => Math.Pow(d - avg, 2));
            mean = avg;
            // With a single value the divisor is zero and stdev comes out NaN. Every comparison
            // below is then false, so that value lands in the last bin.
            stdev = Math.Sqrt(sumOfSquaresOfDifferences / (meanValues.Count() - 1));
            // Bin 0 counts values below -3 stdev and bin 13 counts values at +3 stdev or above.
            // Bins 1 to 12 each span half a stdev, with the upper bound excluded, and bin 6 ends
            // just below the mean.
            array = new double[14];

            double val;
            // Example: means 10, 12 and 14 give an average of 12 and a stdev of 2, so 10 falls in
            // bin 5, 12 in bin 7 and 14 in bin 9.
            foreach (double d in meanValues)
            {
                val = (double)d;
                if (val - mean < -3 * stdev)
                {
                    array[0]++;
                }
                else if (val - mean < -2.5 * stdev)
                {
                    array[1]++;
                }
                else if (val - mean < -2 * stdev)
                {
                    array[2]++;
                }
                else if (val - mean < -1.5 * stdev)
                {
                    array[3]++;
                }
                else if (val - mean < -1 * stdev)
                {
                    array[4]++;
                }
                else if (val - mean < -0.5 * stdev)
                {
                    array[5]++;
                }
                else if (val - mean < -0)
                {
                    array[6]++;
                }
                else if (val - mean < 0.5 * stdev)
                {
                    array[7]++;
                }
                else if (val - mean < 1 * stdev)
                {
                    array[8]++;
                }
                else if (val - mean < 1.5 * stdev)
                {
                    array[9]++;
                }
                else if (val - mean < 2 * stdev)
                {
                    array[10]++;
                }
                else if (val - mean < 2.5 * stdev)
                {
                    array[11]++;
                }
                else if (val - mean < 3 * stdev)
                {
                    array[12]++;
                }
                else
                {
                    array[13]++;
                }
            }
        }

        /// <summary>
        /// Parses one file, computes its mean and caches its frame, matrix and buttons. It returns
        /// false after logging on a parse error, a shape or label mismatch, a duplicate path, or a
        /// button-count mismatch.
        /// </summary>
        private bool GetMeanValue(string file, out double mean, bool isDiffMatrix = false)
        {
            mean = 0;
            int txCount = 0;
            int rxCount = 0;

            // Difference matrices have one fewer row and column than the channel sequences; for
            // example, 16 Tx and 10 Rx channels expect a 15 x 9 matrix.
            if (isDiffMatrix)
            {
                txCount = TouchDevice.TxSeq.Count - 1;
                rxCount = TouchDevice.RxSeq.Count - 1;
            }
            else
            {
                txCount = TouchDevice.TxSeq.Count;
                rxCount = TouchDevice.RxSeq.Count;
            }

            try
            {
                string err = string.Empty;
                List<int> buttonList = null;
                List<List<int>> matrix = ParseMatrix(file, txCount, rxCount, ref err, ref buttonList);

                if (matrix == null)
                {
                    Logger.AddError("Parse golden panel data file failed: {0}", err);
                    return false;
                }

                int count = 0;
                for (int row = 0; row < matrix.Count; row++)
                {
                    for (int col = 0; col < matrix[0].Count; col++)
                    {
                        // Pixel means include every cell. Drive and sense means skip cells whose
                        // ignore-matrix Value is non-zero while the ignore matrix is enabled, so
                        // cells 500, 520 and an ignored 0 give 510.
                        if (isDiffMatrix)
                        {
                            mean += matrix[row][col];
                            count++;
                        }
                        else if (!EnableIgnoreMatrix || OpenShortsIgnoreMatrix[row][col].Value == 0)
                        {
                            mean += matrix[row][col];
                            count++;
                        }
                    }
                }

                // If every cell is ignored, count stays zero and the mean stays 0.
                if (count > 0)
                {
                    mean = mean / count;
                }

                int frameCount = 0;
                // The frame number is the last "-" separated part of the name, so "Drive-12" gives
                // 12. A non-numeric part leaves it at 0.
                string[] split = Path.GetFileNameWithoutExtension(file).Split(new string[]{"-"}, StringSplitOptions.RemoveEmptyEntries);
                int.TryParse(split[split.Length - 1], out frameCount);

                // These entries are stored before the button check below, so a file rejected for
                // its buttons keeps its frame and matrix in the caches but never gets a mean.
                _frameMap.Add(file, CreateFrame(matrix, frameCount, isDiffMatrix, buttonList));
                _matrixMap.Add(file, matrix);

                // Only under the NORVAVAN protocol must the button count match NumOfButtons. Under
                // other protocols, parsed buttons go into the frame but not into _buttonMap.
                if (TouchDevice.IsNORVAVANProtocol)
                {
                    int buttonCount = (buttonList == null) ? 0 : buttonList.Count;
                    if (buttonCount != TouchDevice.NumOfButtons)
                    {
                        Logger.AddError("Parse golden panel data file failed: incorrect button data");
                        return false;
                    }

                    if (buttonList != null)
                    {
                        _buttonMap.Add(file, buttonList);
                    }
                }

                return true;
            }
            catch (Exception err)
            {
                Logger.AddError("Parse golden panel data file failed: {0}", err.Message);
            }

            return false;
        }

        /// <summary>
        /// Packs a matrix and optional buttons into a byte array: a 10-byte header, then every cell
        /// row by row, then every button, each as a 16-bit little-endian value. Values outside
        /// 0..65535 keep only their low 16 bits.
        /// </summary>
        private byte[] CreateFrame(List<List<int>> matrix, int frameCount, bool isDiffMatrix, List<int> buttonList)
        {
            int matrixRow = matrix.Count;
            int matrixCol = matrix[0].Count;
            int buttonCount = 0;
            if (buttonList != null)
            {
                buttonCount = buttonList.Count;
            }

            // The size field counts 16-bit values (cells plus buttons plus two), while the array
            // length counts bytes. For example, a 2 x 3 matrix with one button gives a datasize of
            // 9 and a 24-byte frame.
            int datasize = matrixRow * matrixCol + 2 + buttonCount;
            byte[] frame = new byte[matrixRow * matrixCol * 2 + 10 + buttonCount * 2];
            frame[0] = 0x00;
            frame[1] = 0x01;

            // Byte 2 is the only header byte that differs between difference matrices and the
            // other kinds.
            if (isDiffMatrix)
            {
                frame[2] = 0x0f;
                frame[3] = 0x08;
            }
            else
            {
                frame[2] = 0;
                frame[3] = 0x08;
            } 

            // Size and frame number are stored low byte first, so frame number 300 becomes bytes
            // 0x2C and 0x01.
            frame[4] = (byte)(datasize & 0xff);
            frame[5] = (byte)((datasize >> 8) & 0xff);
            frame[6] = 0x00;
            frame[7] = 0x00;
            frame[8] = (byte)(frameCount & 0xff);
            frame[9] = (byte)((frameCount >> 8) & 0xff);
            int index = 10;
            for (int row = 0; row < matrixRow; row++)
            {
                for (int col = 0; col < matrixCol; col++)
                {
                    frame[index++] = (byte)(matrix[row][col] & 0xff);
                    frame[index++] = (byte)((matrix[row][col] >> 8) & 0xff);
                }
            }

            if (buttonList != null)
            {
                for (int i = 0; i < buttonList.Count; i++)
                {
                    frame[index++] = (byte)(buttonList[i] & 0xff);
                    frame[index++] = (byte)((buttonList[i] >> 8) & 0xff);
                }
            }

            return frame;
        }

        /// <summary>
        /// Averages the selected files' matrices into one golden-panel matrix, then averages their
        /// buttons. Drive and sense matrices are first turned into relative deviations from their
        /// file mean, while difference matrices are averaged raw. Files missing from _matrixMap are
        /// skipped, and an empty selection gives null.
        /// </summary>
        private void CalculateGoldenPanel(ObservableCollection<string> selected, out List<List<double>> uniformity, out List<double> buttonList, bool isDiffMatrix = false)
        {
            double mean;
            List<List<List<double>>> matrixList = new List<List<List<double>>>();
            List<List<double>> tmpMatrix;

            foreach (string file in selected)
            {
                tmpMatrix = new List<List<double>>();
                List<List<int>> matrix;
                // Only files parsed by GetMeanValue have a matrix, so stale paths in the selection
                // add nothing.
                if (_matrixMap.TryGetValue(file, out matrix))
                {
                    if (_meanMap.TryGetValue(file, out mean))
                    {
                        for (int row = 0; row < matrix.Count; row++)
                        {
                            List<double> list = new List<double>();
                            for (int col = 0; col < matrix[0].Count; col++)
                            {
                                if (isDiffMatrix)
                                {
                                    list.Add(matrix[row][col]);
                                }
                                else
                                {
                                    // Example: a mean of 500 and a cell of 480 give -0.04. The
                                    // division is done in double because mean is a double.
                                    list.Add((matrix[row][col] - mean) / mean);
                                }
                            }
                            tmpMatrix.Add(list);
                        }
                    }
                    matrixList.Add(tmpMatrix);
                }
            }
            
            if (matrixList.Count > 0)
            {
                // The per-file matrices are combined by XMatrix.CreateAverageMatrix.
                uniformity = XMatrix.CreateAverageMatrix(matrixList);
            }
            else
            {
                uniformity = null;
            }

            // Buttons are averaged from the same selection, independently of whether any matrix
            // was found.
            CalculateGoldenButton(selected, out buttonList);
        }

        /// <summary>
        /// Averages button values index by index over the selected files that have an entry in
        /// _buttonMap; for example, [1000, 1200] and [1100, 1400] give [1050, 1300].
        /// </summary>
        private void CalculateGoldenButton(ObservableCollection<string> selected, out List<double> avgButtonList)
        {
            // A device without buttons gets a null result before any file is looked at.
            if (TouchDevice.NumOfButtons == 0)
            {
                avgButtonList = null;
                return;
            }

            int cnt = 0;
            avgButtonList = new List<double>();
            for (int i = 0; i < TouchDevice.NumOfButtons; i++)
            {
                avgButtonList.Add(0);
            }

            List<int> buttonList;
            foreach (string file in selected)
            {
                if (_buttonMap.TryGetValue(file, out buttonList))
                {
                    // This indexes by the file's own button count, which GetMeanValue matched to
                    // NumOfButtons only under the NORVAVAN protocol.
                    for (int i = 0; i < buttonList.Count; i++)
                    {
                        avgButtonList[i] += buttonList[i];
                    }
                    cnt++;
                }
            }

            // When no selected file had button data, the result is null, not a list of zeros.
            if (cnt > 0)
            {
                for (int i = 0; i < avgButtonList.Count; i++)
                {
                    avgButtonList[i] = avgButtonList[i] / cnt;
                }
            }
            else
            {
                avgButtonList = null;
            }
        }

        /// <summary>
        /// Runs only the drive range filter, with limits from the current distribution, and then
        /// recomputes the drive golden panel; the other drive filters are not rerun.
        /// </summary>
        private void FilterDriveSamples()
        {
            double min = _driveMean + _driveStdev * _driveRangeFilter1;
            double max = _driveMean + _driveStdev * _driveRangeFilter2;

            FilterSamples(ref _driveSamples, ref _selectedDriveSamples, min, max, false);
            OnPropertyChanged("DriveSamples");
            OnPropertyChanged("SelectedDriveSamples");
            // Uses CalculateGoldenPanel's default isDiffMatrix of false, as ApplyDriveFilters
            // does.
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Runs only the drive button filter. Files without button data count as in range, so
        /// unselected ones move into the selection.
        /// </summary>
        private void FilterDriveButtonSamples()
        {
            FilterSamples(ref _driveSamples, ref _selectedDriveSamples, _driveButtonRangeMin, _driveButtonRangeMax, true);
            OnPropertyChanged("DriveSamples");
            OnPropertyChanged("SelectedDriveSamples");
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Runs only the drive std filter. While the all-sample matrices are null it does nothing,
        /// not even a golden-panel update.
        /// </summary>
        private void FilterDriveStdSamples()
        {
            if (_driveUniformityAvgAll == null)
            {
                return;
            }

            List<List<double>> minMatrix = new List<List<double>>();
            List<List<double>> maxMatrix = new List<List<double>>();
            XMatrix.Resize<double>(minMatrix, _driveUniformityAvgAll.Count, _driveUniformityAvgAll[0].Count, 0);
            XMatrix.Resize<double>(maxMatrix, _driveUniformityAvgAll.Count, _driveUniformityAvgAll[0].Count, 0);

            for (int row = 0; row < _driveUniformityAvgAll.Count; row++)
            {
                for (int col = 0; col < _driveUniformityAvgAll[0].Count; col++)
                {
                    // The same limit construction as in ApplyDriveFilters, rebuilt from the
                    // current multipliers on every call.
                    minMatrix[row][col] = _driveUniformityAvgAll[row][col] + _driveUniformityStd[row][col] * _driveStdFilter1;
                    maxMatrix[row][col] = _driveUniformityAvgAll[row][col] + _driveUniformityStd[row][col] * _driveStdFilter2;
                }
            }

            FilterSamples(ref _driveSamples, ref _selectedDriveSamples, minMatrix, maxMatrix);
            OnPropertyChanged("DriveSamples");
            OnPropertyChanged("SelectedDriveSamples");
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Sense counterpart of FilterDriveSamples, using the sense mean, stdev and multipliers.
        /// </summary>
        private void FilterSenseSamples()
        {
            double min = _senseMean + _senseStdev * _senseRangeFilter1;
            double max = _senseMean + _senseStdev * _senseRangeFilter2;

            FilterSamples(ref _senseSamples, ref _selectedSenseSamples, min, max, false);
            OnPropertyChanged("SenseSamples");
            OnPropertyChanged("SelectedSenseSamples");
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        }

        /// <summary>
        /// Sense counterpart of FilterDriveButtonSamples.
        /// </summary>
        private void FilterSenseButtonSamples()
        {
            FilterSamples(ref _senseSamples, ref _selectedSenseSamples, _senseButtonRangeMin, _senseButtonRangeMax, true);
            OnPropertyChanged("SenseSamples");
            OnPropertyChanged("SelectedSenseSamples");
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        }

        /// <summary>
        /// Sense counterpart of FilterDriveStdSamples; it returns early while the sense all-sample
        /// matrix is null.
        /// </summary>
        private void FilterSenseStdSamples()
        {
            if (_senseUniformityAvgAll == null)
            {
                return;
            }

            List<List<double>> minMatrix = new List<List<double>>();
            List<List<double>> maxMatrix = new List<List<double>>();
            XMatrix.Resize<double>(minMatrix, _senseUniformityAvgAll.Count, _senseUniformityAvgAll[0].Count, 0);
            XMatrix.Resize<double>(maxMatrix, _senseUniformityAvgAll.Count, _senseUniformityAvgAll[0].Count, 0);

            for (int row = 0; row < _senseUniformityAvgAll.Count; row++)
            {
                for (int col = 0; col < _senseUniformityAvgAll[0].Count; col++)
                {
                    minMatrix[row][col] = _senseUniformityAvgAll[row][col] + _senseUniformityStd[row][col] * _senseStdFilter1;
                    maxMatrix[row][col] = _senseUniformityAvgAll[row][col] + _senseUniformityStd[row][col] * _senseStdFilter2;
                }
            }
            FilterSamples(ref _senseSamples, ref _selectedSenseSamples, minMatrix, maxMatrix);
            OnPropertyChanged("SenseSamples");
            OnPropertyChanged("SelectedSenseSamples");
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        }

        /// <summary>
        /// Pixel range filter. The pixel paths always pass true, so the pixel golden panel stays in
        /// raw values.
        /// </summary>
        private void FilterPixelSamples()
        {
            double min = _pixelMean + _pixelStdev * _pixelRangeFilter1;
            double max = _pixelMean + _pixelStdev * _pixelRangeFilter2;

            FilterSamples(ref _pixelSamples, ref _selectedPixelSamples, min, max, false);
            OnPropertyChanged("PixelSamples");
            OnPropertyChanged("SelectedPixelSamples");
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        /// <summary>
        /// Pixel counterpart of FilterDriveButtonSamples.
        /// </summary>
        private void FilterPixelButtonSamples()
        {
            FilterSamples(ref _pixelSamples, ref _selectedPixelSamples, _pixelButtonRangeMin, _pixelButtonRangeMax, true);
            OnPropertyChanged("PixelSamples");
            OnPropertyChanged("SelectedPixelSamples");
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        /// <summary>
        /// Pixel counterpart of FilterDriveStdSamples, with limits built from the raw difference
        /// averages.
        /// </summary>
        private void FilterPixelStdSamples()
        {
            if (_pixelDiffAvgAll == null)
            {
                return;
            }

            List<List<double>> minMatrix = new List<List<double>>();
            List<List<double>> maxMatrix = new List<List<double>>();
            XMatrix.Resize<double>(minMatrix, _pixelDiffAvgAll.Count, _pixelDiffAvgAll[0].Count, 0);
            XMatrix.Resize<double>(maxMatrix, _pixelDiffAvgAll.Count, _pixelDiffAvgAll[0].Count, 0);

            for (int row = 0; row < _pixelDiffAvgAll.Count; row++)
            {
                for (int col = 0; col < _pixelDiffAvgAll[0].Count; col++)
                {
                    minMatrix[row][col] = _pixelDiffAvgAll[row][col] + _pixelDiffStd[row][col] * _pixelStdFilter1;
                    maxMatrix[row][col] = _pixelDiffAvgAll[row][col] + _pixelDiffStd[row][col] * _pixelStdFilter2;
                }
            }

            FilterSamples(ref _pixelSamples, ref _selectedPixelSamples, minMatrix, maxMatrix);
            OnPropertyChanged("PixelSamples");
            OnPropertyChanged("SelectedPixelSamples");
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        /// <summary>
        /// Reclassifies files by a scalar test. Selected files that fail leave the selection and
        /// lose their Selection copy, and unselected files that pass join it and are copied into
        /// Selection. The mean test keeps min &lt;= mean &lt; max, the button test keeps every
        /// button within min..max inclusive, and both lists are rebuilt sorted and returned through
        /// ref.
        /// </summary>
        private void FilterSamples(ref ObservableCollection<string> samples, ref ObservableCollection<string> selected, double min, double max, bool isButton)
        {
            // Works on copies so the loops below can enumerate the original collections while
            // entries move.
            ObservableCollection<string> tmpSelected = new ObservableCollection<string>(samples);
            ObservableCollection<string> newSelected = new ObservableCollection<string>(selected);

            double mean;
            bool bFilter;
            List<int> buttons;

            foreach (string sel in selected)
            {
                bFilter = false;
                if (isButton)
                {
                    if (_buttonMap.TryGetValue(sel, out buttons))
                    {
                        for (int i = 0; i < buttons.Count; i++)
                        {
                            if (buttons[i] < min || buttons[i] > max)
                            {
                                bFilter = true;
                            }
                        }
                    }                   
                }
                else
                {
                    // A selected file with no cached value is never removed.
                    if (_meanMap.TryGetValue(sel, out mean))
                    {
                        if (mean < min || mean >= max)
                        {
                            bFilter = true;
                        }
                    }
                }

                if (bFilter)
                {
                    newSelected.Remove(sel);
                    tmpSelected.Add(sel);
                    try
                    {
                        string dir = Path.Combine(Path.GetDirectoryName(sel), "Selection");
                        string file = Path.GetFileName(sel);
                        File.Delete(Path.Combine(dir, file));
                    }
                    catch(Exception err)
                    {
                        Logger.AddError("Filter error: {0}", err.Message);
                    }
                }
            }

            // This loop walks the original unselected list, so files just removed from the
            // selection above are not reconsidered.
            foreach (string sample in samples)
            {
                // Starts true, so an unselected file with no cached value, or with no button
                // entry, moves into the selection.
                bFilter = true;
                if (isButton)
                {
                    if (_buttonMap.TryGetValue(sample, out buttons))
                    {
                        for (int i = 0; i < buttons.Count; i++)
                        {                            
                            if (buttons[i] < min || buttons[i] > max)
                            {
                                bFilter = false;
                            }
                        }
                    }
                }
                else
                {
                    if (_meanMap.TryGetValue(sample, out mean))
                    {
                        if (mean < min || mean >= max)
                        {
                            bFilter = false;
                        }
                    }
                }

                if (bFilter)
                {
                    tmpSelected.Remove(sample);
                    newSelected.Add(sample);
                    try
                    {
                        string dir = Path.Combine(Path.GetDirectoryName(sample), "Selection");
                        string file = Path.GetFileName(sample);
                        // File.Copy does not overwrite, so an existing copy in Selection makes it
                        // throw. The error is only logged, and the move between the lists stands.
                        File.Copy(sample, Path.Combine(dir, file));
                    }
                    catch (Exception err)
                    {
                        Logger.AddError("Filter error: {0}", err.Message);
                    }
                }
            }

            // Both lists are rebuilt in sorted order, which replaces the collection objects the
            // caller's properties return.
            samples = new ObservableCollection<string>(tmpSelected.OrderBy(i => i));
            selected = new ObservableCollection<string>(newSelected.OrderBy(i => i));
        }

        /// <summary>
        /// Performs the same reclassification with a per-cell test: a file passes only if every raw
        /// cell lies within its cell's min..max, both bounds allowed. The limit matrices must be at
        /// least as large as each cached matrix.
        /// </summary>
        private void FilterSamples(ref ObservableCollection<string> samples, ref ObservableCollection<string> selected, List<List<double>> minMatrix, List<List<double>> maxMatrix)
        {
            ObservableCollection<string> tmpSelected = new ObservableCollection<string>(samples);
            ObservableCollection<string> newSelected = new ObservableCollection<string>(selected);

            List<List<int>> matrix;
            bool bFilter;
            foreach (string sel in selected)
            {
                bFilter = false;
                if (_matrixMap.TryGetValue(sel, out matrix))
                {
                    for (int row = 0; row < matrix.Count; row++)
                    {
                        for (int col = 0; col < matrix[0].Count; col++)
                        {
                            // The loop continues after the first failing cell, and the outcome is
                            // the same.
                            if (matrix[row][col] < minMatrix[row][col] || matrix[row][col] > maxMatrix[row][col])
                            {
                                bFilter = true;
                            }
                        }
                    }
                }

                if (bFilter)
                {
                    newSelected.Remove(sel);
                    tmpSelected.Add(sel);
                    try
                    {
                        string dir = Path.Combine(Path.GetDirectoryName(sel), "Selection");
                        string file = Path.GetFileName(sel);
                        File.Delete(Path.Combine(dir, file));
                    }
                    catch (Exception err)
                    {
                        Logger.AddError("Filter error: {0}", err.Message);
                    }
                }
            }

            foreach (string sample in samples)
            {
                // A file with no cached matrix passes here, so unselected ones join the selection
                // and selected ones stay in it.
                bFilter = false;
                if (_matrixMap.TryGetValue(sample, out matrix))
                {
                    for (int row = 0; row < matrix.Count; row++)
                    {
                        for (int col = 0; col < matrix[0].Count; col++)
                        {
                            if (matrix[row][col] < minMatrix[row][col] || matrix[row][col] > maxMatrix[row][col])
                            {
                                bFilter = true;
                            }
                        }
                    }
                }

                if (!bFilter)
                {
                    tmpSelected.Remove(sample);
                    newSelected.Add(sample);
                    try
                    {
                        string dir = Path.Combine(Path.GetDirectoryName(sample), "Selection");
                        string file = Path.GetFileName(sample);
                        File.Copy(sample, Path.Combine(dir, file));
                    }
                    catch (Exception err)
                    {
                        Logger.AddError("Filter error: {0}", err.Message);
                    }
                }
            }

            // As in the scalar overload, the results are sorted and handed back as new
            // collections.
            samples = new ObservableCollection<string>(tmpSelected.OrderBy(i => i));
            selected = new ObservableCollection<string>(newSelected.OrderBy(i => i));
        }

        /// <summary>
        /// With bWarningOnly true, this only reports whether any selected drive file has a warning,
        /// and leaves the lists, files and golden panel unchanged. Otherwise it removes such files
        /// and recomputes the golden panel. It returns true when at least one selected file had a
        /// warning.
        /// </summary>
        public bool ExcludeDriveWarningSamples(bool bWarningOnly = false)
        {
            bool bExcluded = ExcludeWarningSamples(ref _driveSamples, ref _selectedDriveSamples, DriveRangeMin, DriveRangeMax, bWarningOnly, false);

            if (!bWarningOnly)
            {
                OnPropertyChanged("DriveSamples");
                OnPropertyChanged("SelectedDriveSamples");
                CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
                OnPropertyChanged("DriveUniformityString");
                OnPropertyChanged("DriveButtonString");
            }

            return bExcluded;
        }

        /// <summary>
        /// Sense counterpart of ExcludeDriveWarningSamples, using SenseRangeMin..SenseRangeMax on
        /// relative deviations.
        /// </summary>
        public bool ExcludeSenseWarningSamples(bool bWarningOnly = false)
        {
            bool bExcluded = ExcludeWarningSamples(ref _senseSamples, ref _selectedSenseSamples, SenseRangeMin, SenseRangeMax, bWarningOnly, false);
            if (!bWarningOnly)
            {
                OnPropertyChanged("SenseSamples");
                OnPropertyChanged("SelectedSenseSamples");
                CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
                OnPropertyChanged("SenseUniformityString");
                OnPropertyChanged("SenseButtonString");
            }

            return bExcluded;
        }

        /// <summary>
        /// Pixel counterpart, which passes isDiff true so that raw difference values are tested.
        /// </summary>
        public bool ExcludePixelWarningSamples(bool bWarningOnly = false)
        {
            bool bExcluded = ExcludeWarningSamples(ref _pixelSamples, ref _selectedPixelSamples, PixelRangeMin, PixelRangeMax, bWarningOnly, true);
            if (!bWarningOnly)
            {
                OnPropertyChanged("PixelSamples");
                OnPropertyChanged("SelectedPixelSamples");
                CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
                OnPropertyChanged("PixelUniformityString");
                OnPropertyChanged("PixelButtonString");
            }

            return bExcluded;
        }

        /// <summary>
        /// True if any cell lies outside min..max (both bounds allowed), or if the file has no
        /// cached matrix. Drive and sense cells are compared as their deviation from the file mean
        /// rounded to two decimals, so 560 with a mean of 500 gives 0.12; difference cells are
        /// compared raw.
        /// </summary>
        public bool PanelHasWarning(string file, double min, double max, bool isDiff)
        {
            double avgMean;
            List<List<int>> matrix;
            if (_matrixMap.TryGetValue(file, out matrix))
            {
                for (int row = 0; row < matrix.Count; row++)
                {
                    for (int col = 0; col < matrix[0].Count; col++)
                    {
                        double comVal;
                        if (isDiff)
                        {
                            comVal = matrix[row][col];
                        }
                        else
                        {
                            // The mean is looked up again for every cell and gives the same value
                            // each time.
                            _meanMap.TryGetValue(file, out avgMean);
                            comVal = Math.Round((matrix[row][col] - avgMean) / avgMean, 2);
                        }
                        if (comVal < min || comVal > max)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves selected files that have a warning back to the unselected list and deletes their
        /// Selection copy; it never adds files to the selection. In warning-only mode it returns at
        /// the first hit, before the ref lists are reassigned, so nothing changes.
        /// </summary>
        private bool ExcludeWarningSamples(ref ObservableCollection<string> samples, ref ObservableCollection<string> selected, double min, double max, bool bWarningOnly, bool isDiff)
        {
            ObservableCollection<string> tmpSelected = new ObservableCollection<string>(samples);
            ObservableCollection<string> newSelected = new ObservableCollection<string>(selected);
            bool bExcluded = false;

            foreach (string sel in selected)
            {
                if (PanelHasWarning(sel, min, max, isDiff))
                {
                    if (bWarningOnly)
                    {
                        return true;
                    }

                    bExcluded = true;
                    newSelected.Remove(sel);
                    tmpSelected.Add(sel);
                    try
                    {
                        string dir = Path.Combine(Path.GetDirectoryName(sel), "Selection");
                        string file = Path.GetFileName(sel);
                        File.Delete(Path.Combine(dir, file));
                    }
                    catch (Exception err)
                    {
                        Logger.AddError("Filter error: {0}", err.Message);
                    }
                }
            }

            // The lists are reassigned only in the removing mode, and even then only after every
            // selected file was checked.
            samples = new ObservableCollection<string>(tmpSelected.OrderBy(i => i));
            selected = new ObservableCollection<string>(newSelected.OrderBy(i => i));

            return bExcluded;
        }

        /// <summary>
        /// Moves one file from available to selected, copies it into Selection and recomputes the
        /// drive golden panel. The available list is edited in place, and the selected list is
        /// replaced through the setter, which notifies bindings.
        /// </summary>
        public void DriveSelection(string file)
        {
            SelectedDriveSamples = Selection(file, DriveSamples, SelectedDriveSamples, true);
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Reverse of DriveSelection: it deletes the Selection copy, edits SelectedDriveSamples in
        /// place and replaces DriveSamples.
        /// </summary>
        public void DriveDeselection(string file)
        {
            DriveSamples = Selection(file, SelectedDriveSamples, DriveSamples, false);
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Moves every available drive file into the selection in one step, copying each into
        /// Selection.
        /// </summary>
        public void DriveSelectionAll()
        {
            SelectedDriveSamples = SelectionAll(DriveSamples, SelectedDriveSamples, true);
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Moves every selected drive file back, deleting each Selection copy.
        /// </summary>
        public void DriveDeselectionAll()
        {
            DriveSamples = SelectionAll(SelectedDriveSamples, DriveSamples, false);
            CalculateGoldenPanel(SelectedDriveSamples, out _driveUniformity, out _driveButton);
            OnPropertyChanged("DriveUniformityString");
            OnPropertyChanged("DriveButtonString");
        }

        /// <summary>
        /// Sense counterpart of DriveSelection.
        /// </summary>
        public void SenseSelection(string file)
        {
            SelectedSenseSamples = Selection(file, SenseSamples, SelectedSenseSamples, true);
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        }

        /// <summary>
        /// Sense counterpart of DriveDeselection.
        /// </summary>
        public void SenseDeselection(string file)
        {
            SenseSamples = Selection(file, SelectedSenseSamples, SenseSamples, false);
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        }

        public void SenseSelectionAll()
        {
            SelectedSenseSamples = SelectionAll(SenseSamples, SelectedSenseSamples, true);
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        }

        public void SenseDeselectionAll()
        {
            SenseSamples = SelectionAll(SelectedSenseSamples, SenseSamples, false);
            CalculateGoldenPanel(SelectedSenseSamples, out _senseUniformity, out _senseButton);
            OnPropertyChanged("SenseUniformityString");
            OnPropertyChanged("SenseButtonString");
        } 

        /// <summary>
        /// Pixel counterpart of DriveSelection; it recomputes the pixel golden panel with raw
        /// values.
        /// </summary>
        public void PixelSelection(string file)
        {
            SelectedPixelSamples = Selection(file, PixelSamples, SelectedPixelSamples, true);
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        public void PixelDeselection(string file)
        {
            PixelSamples = Selection(file, SelectedPixelSamples, PixelSamples, false);
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        public void PixelSelectionAll()
        {
            SelectedPixelSamples = SelectionAll(PixelSamples, SelectedPixelSamples, true);
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        /// <summary>
        /// Pixel counterpart of DriveDeselectionAll.
        /// </summary>
        public void PixelDeselectionAll()
        {
            PixelSamples = SelectionAll(SelectedPixelSamples, PixelSamples, false);
            CalculateGoldenPanel(SelectedPixelSamples, out _pixelDiffAvg, out _pixelButton, true);
            OnPropertyChanged("PixelUniformityString");
            OnPropertyChanged("PixelButtonString");
        }

        /// <summary>
        /// Removes file from the from list in place, and returns a new sorted copy of the to list
        /// with file added. It then copies or deletes the file's Selection copy. A disk error is
        /// only logged, the move between lists still happens, and file is added even if it was not
        /// in the from list.
        /// </summary>
        private ObservableCollection<string> Selection(string file, ObservableCollection<string> from, ObservableCollection<string> to, bool bCopy)
        {
            from.Remove(file);
            ObservableCollection<string> temp = new ObservableCollection<string>(to);
            temp.Add(file);
            // Sorting keeps manual moves in the same order as the lists the filter methods
            // produce.
            to = new ObservableCollection<string>(temp.OrderBy(i => i));

            string dir = Path.Combine(Path.GetDirectoryName(file), "Selection");
            string filename = Path.GetFileName(file);

            try
            {
                if (bCopy)
                {
                    File.Copy(file, Path.Combine(dir, filename));
                }
                else
                {
                    File.Delete(Path.Combine(dir, filename));
                }
            }
            catch (Exception err)
            {
                Logger.AddError("Selection error: {0}", err.Message);
            }
            return to;
        }

        /// <summary>
        /// Moves every entry of the from list into a new sorted copy of the to list, and creates or
        /// deletes each file's Selection copy, logging failures per file.
        /// </summary>
        private ObservableCollection<string> SelectionAll(ObservableCollection<string> from, ObservableCollection<string> to, bool bCopy)
        {
            ObservableCollection<string> temp = new ObservableCollection<string>(to);
            foreach (string s in from)
            {
                temp.Add(s);
            }

            foreach (string file in from)
            {
                string dir = Path.Combine(Path.GetDirectoryName(file), "Selection");
                string filename = Path.GetFileName(file);

                try
                {
                    if (bCopy)
                    {
                        File.Copy(file, Path.Combine(dir, filename));
                    }
                    else
                    {
                        File.Delete(Path.Combine(dir, filename));
                    }
                }
                catch (Exception err)
                {
                    Logger.AddError("SelectionAll error: {0}", err.Message);
                }
            }
            // The from list is cleared only after the loop, because clearing it first would leave
            // no files to copy or delete.
            from.Clear();
            to = new ObservableCollection<string>(temp.OrderBy(i => i));
            return to;
        }
    }
}
