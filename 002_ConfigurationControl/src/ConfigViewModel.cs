/*
 * Binds a touch device's configuration to UI commands. The configuration covers the touch config,
 * calibration tables per frequency, the private config, and the X/Y and stylus lookup tables. Each
 * command pairs an action with a CanExecute predicate. Read, write and clear actions run on a
 * BackgroundWorker and toggle IsExecuting, which asks WPF to re-query the predicates so the
 * buttons are disabled while busy. CompareConfig turns every section into bytes in a fixed order,
 * shows their CRC16 as four hex digits and, when the device is ready, asks it for a diff. Choosing
 * a frequency copies that entry of CalibrationTableList into the working CalibrationTable, and
 * edits are copied back through ConfigChangedHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using TouchController;
using Shared;
using System.Windows.Markup;
using System.Windows.Input;

namespace ConfigurationControl
{
    /// <summary>
    /// Subclasses supply the device-specific parts: they may override the virtual read, write and
    /// compare steps and the empty UpdateFreqBox and Release hooks, and may replace the
    /// Configuration object set up by the constructor.
    /// </summary>
    public abstract class ConfigViewModel : ViewModel
    {
        /// <summary>
        /// Protected so derived view models can reuse the same checksum; CompareConfig computes the
        /// shown CRC with it over the encoded configuration.
        /// </summary>
        protected Crc16 _crc16;
        /// <summary>
        /// Stays null until the first CompareConfig, which always assigns a four-digit hex string.
        /// </summary>
        private string _crcValue = null;
        bool _isExecuting = false;
        /// <summary>
        /// Holds the most recently started worker; every command method replaces it with a new
        /// instance, so it never refers to an older run.
        /// </summary>
        BackgroundWorker _worker;
        /// <summary>
        /// Raises a change only when the whole list is replaced through FreqIndexList; adding or
        /// removing items in place notifies nothing.
        /// </summary>
        List<string> _freqIndexList;
        string _compareResult = String.Empty;
        /// <summary>
        /// Starts as "Unknown" and keeps that text until the first CompareConfig overwrites it with
        /// a diff or an empty string.
        /// </summary>
        string _configDiff = "Unknown";
        IConfiguration _configuration;

        public ConfigViewModel()
        {
            // Assigned through the property rather than the field so the full set of wrapper
            // notifications fires once at construction.
            Configuration = new ConfigSetBase();
            _crc16 = new Crc16();
        }

        Device _touchDevice;
        /// <summary>
        /// Raises only "TouchDevice"; CanReadWriteChip and IsIndexValid depend on it but are picked
        /// up only when WPF next re-queries the commands.
        /// </summary>
        public Device TouchDevice
        {
            get
            {
                return _touchDevice;
            }
            set
            {
                if (_touchDevice != value)
                {
                    _touchDevice = value;
                    OnPropertyChanged("TouchDevice");
                }
            }
        }

        public IConfiguration Configuration
        {
            get
            {
                return _configuration;
            }
            set
            {
                // Replacing it with the same instance returns early, so no notifications are
                // raised.
                if (_configuration == value)
                    return;

                _configuration = value;
                // The wrapper properties below all read through Configuration, so each of their
                // names must be raised here too; without them, bindings would keep showing the
                // sections of the old object.
                OnPropertyChanged("Configuration");
                OnPropertyChanged("TouchConfig");
                OnPropertyChanged("CalibrationTable");
                OnPropertyChanged("PrivateConfig");
                OnPropertyChanged("LookupTableX");
                OnPropertyChanged("LookupTableY");
                OnPropertyChanged("StylusLookupTableX");
                OnPropertyChanged("StylusLookupTableY");
            }
        }

        public List<string> FreqIndexList
        {
            get
            {
                return _freqIndexList;
            }
            set
            {
                if (_freqIndexList != value)
                {
                    _freqIndexList = value;
                    OnPropertyChanged("FreqIndexList");
                }
            }
        }


        /// <summary>
        /// Gates every read and write command: a device must be attached, ready, and not already
        /// busy with another worker or comparison.
        /// </summary>
        public bool CanReadWriteChip
        {
            get
            {
                return TouchDevice != null && TouchDevice.IsDeviceReady && !IsExecuting;
            }
        }

        public bool IsIndexValid
        {
            get
            {
                // Checks the device's own Configuration, not this view model's. With three
                // calibration tables, SelectedFreqIndex 2 is valid and 3 is not; with an empty
                // list, any index passes because there is no slot to address.
                return TouchDevice != null && ((TouchDevice.Configuration.CalibrationTableList.Count <= 0) || (TouchDevice.SelectedFreqIndex < TouchDevice.Configuration.CalibrationTableList.Count));
            }
        }

        /// <summary>
        /// Protected so subclasses can mark their own long operations as busy with the same command
        /// disabling.
        /// </summary>
        protected bool IsExecuting
        {
            get
            {
                return _isExecuting;
            }
            set
            {
                if (_isExecuting != value)
                {
                    _isExecuting = value;
                    // A change in busy state does not by itself update buttons;
                    // InvalidateRequerySuggested makes WPF call every command's CanExecute again.
                    // The call is queued through Support.BeginInvoke because the setter is also
                    // reached from BackgroundWorker threads.
                    Support.BeginInvoke(delegate { CommandManager.InvalidateRequerySuggested(); });
                }
            }
        }

        public string CRCValue
        {
            get
            {
                return _crcValue;
            }
            set
            {
                if (_crcValue != value)
                {
                    _crcValue = value;
                    OnPropertyChanged("CRCValue");
                }
            }
        }

        public string CompareResult
        {
            get
            {
                return _compareResult;
            }
            set
            {
                if (_compareResult != value)
                {
                    _compareResult = value;
                    OnPropertyChanged("CompareResult");
                }
            }
        }

        public string ConfigDiff
        {
            get
            {
                return _configDiff;
            }
            set
            {
                if (_configDiff != value)
                {
                    _configDiff = value;
                    OnPropertyChanged("ConfigDiff");
                }
            }
        }

        /// <summary>
        /// Reads and writes go straight to the current Configuration object, so replacing
        /// Configuration changes what these wrappers return; the setters raise only their own name,
        /// not "Configuration".
        /// </summary>
        public TouchConfigBase TouchConfig
        {
            get
            {
                return Configuration.TouchConfig;
            }
            set
            {
                if (Configuration.TouchConfig != value)
                {
                    Configuration.TouchConfig = value;
                    OnPropertyChanged("TouchConfig");
                }
            }
        }

        /// <summary>
        /// The working calibration table that the UI edits; the selected frequency's entry in
        /// CalibrationTableList is kept in step with it by SelectConfiguration,
        /// ConfigChangedHandler and the calibration read and write actions.
        /// </summary>
        public CalibrationTableBase CalibrationTable
        {
            get
            {
                return Configuration.CalibrationTable;
            }
            set
            {
                if (Configuration.CalibrationTable != value)
                {
                    Configuration.CalibrationTable = value;
                    OnPropertyChanged("CalibrationTable");
                }
            }
        }

        public PrivateConfigBase PrivateConfig
        {
            get
            {
                return Configuration.PrivateConfig;
            }
            set
            {
                if (Configuration.PrivateConfig != value)
                {
                    Configuration.PrivateConfig = value;
                    OnPropertyChanged("PrivateConfig");
                }
            }
        }

        public LinearizationLookUpTableBase LookupTableX
        {
            get
            {
                return Configuration.LookupTableX;
            }
            set
            {
                if (Configuration.LookupTableX != value)
                {
                    Configuration.LookupTableX = value;
                    OnPropertyChanged("LookupTableX");
                }
            }
        }

        public LinearizationLookUpTableBase LookupTableY
        {
            get
            {
                return Configuration.LookupTableY;
            }
            set
            {
                if (Configuration.LookupTableY != value)
                {
                    Configuration.LookupTableY = value;
                    OnPropertyChanged("LookupTableY");
                }
            }
        }


        /// <summary>
        /// The stylus tables may be null; every method that encodes, reads, writes, clears or
        /// clones them checks for null first and skips them.
        /// </summary>
        public LinearizationLookUpTableBase StylusLookupTableX
        {
            get
            {
                return Configuration.StylusLookupTableX;
            }
            set
            {
                if (Configuration.StylusLookupTableX != value)
                {
                    Configuration.StylusLookupTableX = value;
                    OnPropertyChanged("StylusLookupTableX");
                }
            }
        }

        public LinearizationLookUpTableBase StylusLookupTableY
        {
            get
            {
                return Configuration.StylusLookupTableY;
            }
            set
            {
                if (Configuration.StylusLookupTableY != value)
                {
                    Configuration.StylusLookupTableY = value;
                    OnPropertyChanged("StylusLookupTableY");
                }
            }
        }

        RelayCommand _readAllCmd;
        public ICommand ReadAllCmd
        {
            get
            {
                // Created on first access and cached, so bindings share one command; its
                // CanExecute lambda is evaluated again on every requery and so tracks
                // CanReadWriteChip as it changes.
                if (_readAllCmd == null)
                    _readAllCmd = new RelayCommand(param => ReadConfigAll(), param => CanReadWriteChip);

                return _readAllCmd;
            }
        }

        RelayCommand _writeAllCmd;
        public ICommand WriteAllCmd
        {
            get
            {
                if (_writeAllCmd == null)
                    _writeAllCmd = new RelayCommand(param => WriteConfigAll(), param => CanReadWriteChip);

                return _writeAllCmd;
            }
        }

        RelayCommand _compareCmd;
        public ICommand CompareCmd
        {
            get
            {
                if (_compareCmd == null)
                    _compareCmd = new RelayCommand(param => CompareConfig(), param => CanReadWriteChip);

                return _compareCmd;
            }
        }

        RelayCommand _clearAllCmd;
        public ICommand ClearAllCmd
        {
            get
            {
                // Clear commands use CanClear instead of CanReadWriteChip because clearing touches
                // only local objects and needs no device.
                if (_clearAllCmd == null)
                    _clearAllCmd = new RelayCommand(param => ClearAll(), param => CanClear);

                return _clearAllCmd;
            }
        }

        RelayCommand _readTouchConfigCmd;
        public ICommand ReadTouchConfigCmd
        {
            get
            {
                if (_readTouchConfigCmd == null)
                    _readTouchConfigCmd = new RelayCommand(param => ReadTouchConfig(), param => CanReadWriteChip);

                return _readTouchConfigCmd;
            }
        }

        RelayCommand _writeTouchConfigCmd;
        public ICommand WriteTouchConfigCmd
        {
            get
            {
                if (_writeTouchConfigCmd == null)
                    _writeTouchConfigCmd = new RelayCommand(param => WriteTouchConfig(), param => CanReadWriteChip);

                return _writeTouchConfigCmd;
            }
        }

        RelayCommand _clearTouchConfigCmd;
        public ICommand ClearTouchConfigCmd
        {
            get
            {
                if (_clearTouchConfigCmd == null)
                    _clearTouchConfigCmd = new RelayCommand(param => ClearTouchConfig(), param => CanClear);

                return _clearTouchConfigCmd;
            }
        }

        RelayCommand _readPrivateConfigCmd;
        public ICommand ReadPrivateConfigCmd
        {
            get
            {
                if (_readPrivateConfigCmd == null)
                    _readPrivateConfigCmd = new RelayCommand(param => ReadPrivateConfig(), param => CanReadWriteChip);

                return _readPrivateConfigCmd;
            }
        }

        RelayCommand _writePrivateConfigCmd;
        public ICommand WritePrivateConfigCmd
        {
            get
            {
                if (_writePrivateConfigCmd == null)
                    _writePrivateConfigCmd = new RelayCommand(param => WritePrivateConfig(), param => CanReadWriteChip);

                return _writePrivateConfigCmd;
            }
        }

        RelayCommand _clearPrivateConfigCmd;
        public ICommand ClearPrivateConfigCmd
        {
            get
            {
                if (_clearPrivateConfigCmd == null)
                    _clearPrivateConfigCmd = new RelayCommand(param => ClearPrivateConfig(), param => CanClear);

                return _clearPrivateConfigCmd;
            }
        }

        RelayCommand _readCalibrationTableCmd;
        public ICommand ReadCalibrationTableCmd
        {
            get
            {
                // Calibration table transfers additionally require IsIndexValid, so they are
                // disabled while the selected frequency index points past the device's table list.
                if (_readCalibrationTableCmd == null)
                    _readCalibrationTableCmd = new RelayCommand(param => ReadCalibrationTable(), param => CanReadWriteChip && IsIndexValid);

                return _readCalibrationTableCmd;
            }
        }

        RelayCommand _writeCalibrationTableCmd;
        public ICommand WriteCalibrationTableCmd
        {
            get
            {
                if (_writeCalibrationTableCmd == null)
                    _writeCalibrationTableCmd = new RelayCommand(param => WriteCalibrationTable(), param => CanReadWriteChip && IsIndexValid);

                return _writeCalibrationTableCmd;
            }
        }

        RelayCommand _clearCalibrationTableCmd;
        public ICommand ClearCalibrationTableCmd
        {
            get
            {
                if (_clearCalibrationTableCmd == null)
                    _clearCalibrationTableCmd = new RelayCommand(param => ClearCalibrationTable(), param => CanClear);

                return _clearCalibrationTableCmd;
            }
        }

        RelayCommand _readLookupTableXCmd;
        public ICommand ReadLookupTableXCmd
        {
            get
            {
                if (_readLookupTableXCmd == null)
                    _readLookupTableXCmd = new RelayCommand(param => ReadLookupTableX(), param => CanReadWriteChip);

                return _readLookupTableXCmd;
            }
        }

        RelayCommand _writeLookupTableXCmd;
        public ICommand WriteLookupTableXCmd
        {
            get
            {
                if (_writeLookupTableXCmd == null)
                    _writeLookupTableXCmd = new RelayCommand(param => WriteLookupTableX(), param => CanReadWriteChip);

                return _writeLookupTableXCmd;
            }
        }

        RelayCommand _clearLookupTableXCmd;
        public ICommand ClearLookupTableXCmd
        {
            get
            {
                if (_clearLookupTableXCmd == null)
                    _clearLookupTableXCmd = new RelayCommand(param => ClearLookupTableX(), param => CanClear);

                return _clearLookupTableXCmd;
            }
        }

        RelayCommand _readLookupTableYCmd;
        public ICommand ReadLookupTableYCmd
        {
            get
            {
                if (_readLookupTableYCmd == null)
                    _readLookupTableYCmd = new RelayCommand(param => ReadLookupTableY(), param => CanReadWriteChip);

                return _readLookupTableYCmd;
            }
        }

        RelayCommand _writeLookupTableYCmd;
        public ICommand WriteLookupTableYCmd
        {
            get
            {
                if (_writeLookupTableYCmd == null)
                    _writeLookupTableYCmd = new RelayCommand(param => WriteLookupTableY(), param => CanReadWriteChip);

                return _writeLookupTableYCmd;
            }
        }

        RelayCommand _clearLookupTableYCmd;
        public ICommand ClearLookupTableYCmd
        {
            get
            {
                if (_clearLookupTableYCmd == null)
                    _clearLookupTableYCmd = new RelayCommand(param => ClearLookupTableY(), param => CanClear);

                return _clearLookupTableYCmd;
            }
        }

        public bool CanClear
        {
            get
            {
                // Reads the field directly, so unlike CanReadWriteChip it is true even when
                // TouchDevice is null.
                return !_isExecuting;
            }
        }

        /// <summary>
        /// Invoked when the configuration changes. When tables exist, the working table is written
        /// back into the selected frequency slot, frequency data is updated, and the CRC and device
        /// comparison are refreshed.
        /// </summary>
        protected virtual void ConfigChangedHandler(object sender, EventArgs e)
        {
            if (Configuration.CalibrationTableList.Count > 0)
            {
                // The Text comparison skips the copy when the slot already matches. Example:
                // SelectedFreqIndex 1 with four tables and differing Text copies CalibrationTable
                // into entry 1; index 4 or -1 skips the copy.
                if (TouchDevice.SelectedFreqIndex >= 0 && TouchDevice.SelectedFreqIndex < Configuration.CalibrationTableList.Count 
                    && Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex].Text != CalibrationTable.Text)
                    Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex].Clone(CalibrationTable);

                // Runs after the slot copy so the frequency data is derived from the table list as
                // just updated.
                Configuration.UpdateFrequency();
            }

            // Runs whether or not tables exist, so CRCValue and CompareResult always reflect the
            // latest edit.
            CompareConfig();
        }

        /// <summary>
        /// Runs synchronously on the calling thread, unlike the read and write commands. It marks
        /// the view model busy while encoding and comparing.
        /// </summary>
        public virtual void CompareConfig()
        {
            IsExecuting = true;

            // The byte order fixes the CRC: touch config first, then calibration data, private
            // config, X and Y lookup tables, then stylus X and Y when present. Reordering these
            // appends changes the checksum for identical content.
            List<byte> configInBytes = TouchConfig.Encode();
            // With per-frequency tables, every entry is encoded in list order and the working
            // CalibrationTable is left out; only when the list is empty does the single working
            // table stand in.
            if (Configuration.CalibrationTableList.Count > 0)
            {
                for (int i = 0; i < Configuration.CalibrationTableList.Count; i++)
                {
                    configInBytes.AddRange(Configuration.CalibrationTableList[i].Encode());
                }
            }
            else
            {
                configInBytes.AddRange(CalibrationTable.Encode());
            }
            configInBytes.AddRange(PrivateConfig.Encode());
            configInBytes.AddRange(LookupTableX.Encode());
            configInBytes.AddRange(LookupTableY.Encode());
            if (StylusLookupTableX != null)
                configInBytes.AddRange(StylusLookupTableX.Encode());
            if (StylusLookupTableY != null)
                configInBytes.AddRange(StylusLookupTableY.Encode());


            // compute crc
            UInt16 crc = this._crc16.Calculate(configInBytes);
            // X4 gives four upper-case hex digits padded with zeros; for example 0x1A2B becomes
            // "1A2B" and 255 becomes "00FF".
            CRCValue = string.Format("{0:X4}", crc);

            // Filled by TouchDevice.CompareConfig through ref; it stays empty when the device
            // reports no differences or when no comparison runs.
            string diff = String.Empty;
            if (TouchDevice != null && TouchDevice.IsDeviceReady)
            {
                // An Unknown ProtocolVersion skips the device comparison. ConfigDiff is emptied
                // but CompareResult keeps its previous text, so the label can show an earlier
                // result next to the new CRCValue.
                if(TouchDevice.ProtocolVersion == ProtocolVersion.Unknown)
                {
                    ConfigDiff = String.Empty;
                }
                else
                {
                    // Compares the whole Configuration against the device; an empty diff
                    // afterwards is treated as a match.
                    TouchDevice.CompareConfig(Configuration, ref diff);
                    if (diff != String.Empty)
                    {
                        // Both result texts start with a space and carry the CRC, for example "
                        // Different (1A2B)" or " Same (1A2B)".
                        CompareResult = String.Format(" Different ({0})", CRCValue);
                        ConfigDiff = diff;
                    }
                    else
                    {
                        CompareResult = String.Format(" Same ({0})", CRCValue);
                        ConfigDiff = String.Empty;
                    }
                }
            }
            else
            {
                // Without a ready device, diff is still empty here, so ConfigDiff is cleared and
                // the result is reported as " Unknown (CRC)".
                ConfigDiff = diff;
                CompareResult = String.Format(" Unknown ({0})", CRCValue);
            }

            IsExecuting = false;
        }

        /// <summary>
        /// Reads every section from the device into the current Configuration on a background
        /// thread, then lets the subclass refresh its frequency list.
        /// </summary>
        protected virtual void ReadConfigAll()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                // Set inside DoWork, so the busy flag, and the command requery it queues, are
                // raised from the worker thread.
                IsExecuting = true;
                // Fills the existing Configuration object rather than replacing it, so the
                // Configuration setter and its notifications do not fire.
                TouchDevice.ReadConfigAll(Configuration);
                // The UpdateFreqBox override therefore runs on the worker thread, after the read
                // has finished and only if the read did not throw.
                UpdateFreqBox();
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                // RunWorkerCompleted always runs, even when DoWork threw, so IsExecuting is reset
                // either way. An exception only reaches e.Error, which this handler reports
                // through the logger.
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Read configuration failed: {0}", e.Error.Message);
            };

            // Logged before the worker starts, so the start message always appears ahead of any
            // failure message from the completion handler.
            Logger.AddMessage("Read configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the whole Configuration to the device on a background thread, with the same busy
        /// and error handling as ReadConfigAll.
        /// </summary>
        protected virtual void WriteConfigAll()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.WriteConfigAll(Configuration, true, true);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Write configuration failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Write configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Resets the local configuration on a background thread without contacting the device;
        /// CanClear lets it run with no device attached.
        /// </summary>
        void ClearAll()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;

                // Every per-frequency table is cleared, not only the selected one, so no stale
                // entry remains for a later frequency switch to copy back.
                for (int i = 0; i < Configuration.CalibrationTableList.Count; i++)
                    Configuration.CalibrationTableList[i].Clear();

                // The working tables are cleared after the list, so every table held by the
                // configuration ends up empty.
                TouchConfig.Clear();
                CalibrationTable.Clear();
                PrivateConfig.Clear();
                LookupTableX.Clear();
                LookupTableY.Clear();
                if (StylusLookupTableX != null)
                    StylusLookupTableX.Clear();
                if (StylusLookupTableY != null)
                    StylusLookupTableY.Clear();
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
            };

            Logger.AddMessage("Clear configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads only the touch config section from the device into the existing TouchConfig object
        /// in the background.
        /// </summary>
        void ReadTouchConfig()
        {
            _worker = new BackgroundWorker();
            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.ReadTouchConfig(TouchConfig);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Read touch configuration failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Read touch configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Sends only the current TouchConfig to the device; the other sections are left as they
        /// are on the device.
        /// </summary>
        void WriteTouchConfig()
        {
            _worker = new BackgroundWorker();
            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.WriteTouchConfig(TouchConfig);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Write touch configuration failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Write touch configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Clears the local TouchConfig only; the device keeps its values until a write.
        /// </summary>
        void ClearTouchConfig()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchConfig.Clear();
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
            };

            Logger.AddMessage("Clear touch configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the private config section from the device into the existing PrivateConfig object
        /// in the background.
        /// </summary>
        void ReadPrivateConfig()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.ReadPrivateConfig(PrivateConfig);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Read private configuration failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Read private configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Sends only PrivateConfig to the device in the background.
        /// </summary>
        void WritePrivateConfig()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.WritePrivateConfig(PrivateConfig);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Write private configuration failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Write private configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Clears the local PrivateConfig only; the device is not contacted.
        /// </summary>
        void ClearPrivateConfig()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                PrivateConfig.Clear();
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
            };

            Logger.AddMessage("Clear private configuration...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the device's calibration table for the current frequency, then stores it in the
        /// matching list slot.
        /// </summary>
        void ReadCalibrationTable()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.ReadCalibrationTable(CalibrationTable);
                // Copying into the selected slot keeps CalibrationTableList in step with the table
                // just read, so a later CompareConfig or frequency switch sees the device's
                // values. An index outside the list skips the copy.
                if (TouchDevice.SelectedFreqIndex >= 0 && TouchDevice.SelectedFreqIndex < Configuration.CalibrationTableList.Count)
                    Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex].Clone(CalibrationTable);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Read calibration table failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Read calibration table...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Saves the working table into its frequency slot and then sends it to the device.
        /// </summary>
        void WriteCalibrationTable()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                // The slot is updated before the device write, so the list holds the edit even
                // when WriteCalibrationTable throws.
                if (TouchDevice.SelectedFreqIndex >= 0 && TouchDevice.SelectedFreqIndex < Configuration.CalibrationTableList.Count)
                    Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex].Clone(CalibrationTable);
                // Only the working table is sent; the other frequency slots are not written by
                // this command.
                TouchDevice.WriteCalibrationTable(CalibrationTable);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Write calibration table failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Write calibration table...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Clears the working table only; the list slot for the selected frequency is updated from
        /// it later by ConfigChangedHandler or a calibration write.
        /// </summary>
        void ClearCalibrationTable()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                CalibrationTable.Clear();
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
            };

            Logger.AddMessage("Clear calibration table...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the X lookup table and, when the configuration has one, the stylus X table in the
        /// same background run.
        /// </summary>
        void ReadLookupTableX()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                // If this read throws, the stylus X table is not read in this run; the error
                // reaches the completion handler.
                TouchDevice.ReadLookupTable(LookupTableX);
                if (StylusLookupTableX != null)
                    TouchDevice.ReadStylusLookupTable(StylusLookupTableX);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Read lookup tableX failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Read lookup tableX...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the X lookup table, then the stylus X table when present; both are sent in one
        /// background run.
        /// </summary>
        void WriteLookupTableX()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.WriteLookupTable(LookupTableX);
                if(StylusLookupTableX != null)
                    TouchDevice.WriteStylusLookupTable(StylusLookupTableX);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Write lookup tableX failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Write lookup tableX...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Clears the local X and stylus X tables together, matching how the X read and write
        /// commands treat them as a pair.
        /// </summary>
        void ClearLookupTableX()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                LookupTableX.Clear();
                if (StylusLookupTableX != null)
                    StylusLookupTableX.Clear();
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
            };

            Logger.AddMessage("Clear lookup tableX...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the Y lookup table and, when present, the stylus Y table in one background run, in
        /// the same way as ReadLookupTableX.
        /// </summary>
        void ReadLookupTableY()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.ReadLookupTable(LookupTableY);
                if (StylusLookupTableY != null)
                    TouchDevice.ReadStylusLookupTable(StylusLookupTableY);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Read lookup tableY failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Read lookup tableY...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Writes the Y lookup table, then the stylus Y table when present, in one background run.
        /// </summary>
        void WriteLookupTableY()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                TouchDevice.WriteLookupTable(LookupTableY);
                if (StylusLookupTableY != null)
                    TouchDevice.WriteStylusLookupTable(StylusLookupTableY);
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Write lookup tableY failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Write lookup tableY...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Clears the local Y and stylus Y tables as a pair; the device is not contacted.
        /// </summary>
        void ClearLookupTableY()
        {
            _worker = new BackgroundWorker();

            // this method will be run in the context of ThreadPool thread
            _worker.DoWork += (o, e) =>
            {
                IsExecuting = true;
                LookupTableY.Clear();
                if (StylusLookupTableY != null)
                    StylusLookupTableY.Clear();
            };

            // this method will be run in the context of WPF thread
            _worker.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
            };

            Logger.AddMessage("Clear lookup tableY...");

            // kick off the method in new background thread
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Copies another configuration into this one synchronously on the calling thread. Except
        /// for Production, which is reassigned, the existing section objects receive the values, so
        /// bindings keep the same instances.
        /// </summary>
        public virtual void CloneConfig(IConfiguration config)
        {
            IsExecuting = true;

            // Production is the one section replaced rather than filled in place; the copy comes
            // from the static helper.
            Configuration.Production = AlravikProject.CloneProductionConfig(config.Production);
            TouchConfig.Clone(config.TouchConfig);
            // Only the working calibration table is copied; the entries of CalibrationTableList
            // keep their current contents.
            CalibrationTable.Clone(config.CalibrationTable);
            PrivateConfig.Clone(config.PrivateConfig);
            LookupTableX.Clone(config.LookupTableX);
            LookupTableY.Clone(config.LookupTableY);
            // The stylus tables are copied only when this configuration has them; when it has
            // none, the source's stylus tables are ignored.
            if (StylusLookupTableX != null)
                StylusLookupTableX.Clone(config.StylusLookupTableX);
            if (StylusLookupTableY != null)
                StylusLookupTableY.Clone(config.StylusLookupTableY);

            IsExecuting = false;
        }

        /// <summary>
        /// Empty hooks for subclasses. UpdateFreqBox is called from ReadConfigAll's worker thread
        /// and from SetDefaultScanFreq on the caller's thread.
        /// </summary>
        public virtual void UpdateFreqBox() { }
        public virtual void Release() { }
        /// <summary>
        /// Switches the active frequency. It sets the device's selected index, loads that slot into
        /// the working calibration table, then refreshes the CRC and comparison. Negative indexes
        /// are ignored.
        /// </summary>
        public void SelectConfiguration(int index)
        {
            if (index < 0)
                return;

            // IsChangingFreqIndex stays true across both the index change and the table copy, and
            // is cleared before CompareConfig runs.
            TouchDevice.IsChangingFreqIndex = true;
            TouchDevice.SelectedFreqIndex = index;
            // Example: index 2 sets SelectedFreqIndex to 2 and fills CalibrationTable from
            // CalibrationTableList[2], so edits made afterwards apply to that frequency.
            CalibrationTable.Clone(Configuration.CalibrationTableList[index]);
            TouchDevice.IsChangingFreqIndex = false;

            CompareConfig();
        }

        /// <summary>
        /// Records the selected frequency as the default and, when the device is ready, writes the
        /// whole configuration to it.
        /// </summary>
        public virtual void SetDefaultScanFreq()
        {
            Configuration.DefaultFreqIndex = TouchDevice.SelectedFreqIndex;
            // WriteConfigAll only starts a worker, so UpdateFreqBox on the next line runs before
            // the write has finished.
            if (TouchDevice.IsDeviceReady)
                WriteConfigAll();

            UpdateFreqBox();
        }

        /// <summary>
        /// Copies the transmit and receive counts, the X and Y ranges and the column mapping order
        /// from another touch config into the current one; the device is not written here.
        /// </summary>
        public void CloneGenericParams(TouchConfigBase touchConfig)
        {
            TouchConfig.TxCount = touchConfig.TxCount;
            TouchConfig.RxCount = touchConfig.RxCount;
            // The range is copied field by field, so TouchConfig keeps its own Range object
            // instead of sharing the source's.
            TouchConfig.Range.X = touchConfig.Range.X;
            TouchConfig.Range.Y = touchConfig.Range.Y;
            TouchConfig.ColMappingSequence = touchConfig.ColMappingSequence;

            // After the copy, the device's ConfigCrcValue is set to "?" rather than recomputed.
            TouchDevice.ConfigCrcValue = "?";
        }

        /// <summary>
        /// Sends the current TouchConfig's generic parameters to the device as they stand, without
        /// changing them locally.
        /// </summary>
        public void SetGenericParams()
        {
            TouchDevice.SetGenericParams(TouchConfig);
        }

        /// <summary>
        /// Resets the same five generic fields that CloneGenericParams copies to fixed values, then
        /// sends them to the device.
        /// </summary>
        public void RestoreGenericParame()
        {
            // TxCount becomes 18, RxCount 12, the range 1080 by 1920, and the column mapping
            // Increase.
            TouchConfig.TxCount = 18;
            TouchConfig.RxCount = 12;
            TouchConfig.Range.X = 1080;
            TouchConfig.Range.Y = 1920;
            TouchConfig.ColMappingSequence = ColMappingSeq.Increase;

            // Unlike CloneGenericParams, this pushes the reset values to the device straight away
            // and leaves ConfigCrcValue as it is.
            TouchDevice.SetGenericParams(TouchConfig);
        }

    }
}
