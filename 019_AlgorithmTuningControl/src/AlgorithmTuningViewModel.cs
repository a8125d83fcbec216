using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Shared;
using TouchController;

// The tests drive the view model below directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace AlgorithmTuningControl
{
    /// <summary>
    /// Reads the touch-fusion configuration from the bridge, offers the entries of its Algorithm
    /// sub-packet for editing and writes the whole configuration back to the bridge. The view
    /// model is dirty from the first edit until the configuration is written or reloaded.
    /// </summary>
    class AlgorithmTuningViewModel : ViewModel
    {
        /// <summary>
        /// The "Algorithm" sub-packet of the configuration (see ConfigSubPacket.Name).
        /// </summary>
        private const uint AlgorithmPacketId = 0xC100;

        private Device _touchDevice;
        private List<ConfigSubPacket> _configList;
        private List<ConfigEntry> _parameters;
        private bool _isDirty;
        private bool _isRunning;
        private string _statusMessage;
        private Thread _worker;

        public Device TouchDevice
        {
            get { return _touchDevice; }
            set
            {
                _touchDevice = value;
                Load();
            }
        }

        public List<ConfigEntry> Parameters
        {
            get { return _parameters; }
            set
            {
                _parameters = value;
                OnPropertyChanged("Parameters");
            }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                if (_isRunning != value)
                {
                    _isRunning = value;
                    OnPropertyChanged("IsRunning");
                }
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        /// <summary>
        /// Reads the configuration from the bridge and shows its Algorithm entries; unsaved edits
        /// are dropped. Returns false when the bridge has no configuration or it does not parse.
        /// </summary>
        public bool Load()
        {
            _configList = null;
            Parameters = null;
            IsDirty = false;

            try
            {
                IntPtr pConfig = IntPtr.Zero;
                int configLen = 0;
                if (_touchDevice.GetTFConfig(out pConfig, ref configLen) != (int)ExecutionResult.Success || pConfig == IntPtr.Zero)
                {
                    StatusMessage = "The bridge holds no touch fusion configuration.";
                    return false;
                }

                byte[] configRaw = new byte[configLen];
                Marshal.Copy(pConfig, configRaw, 0, configLen);
                Marshal.FreeHGlobal(pConfig);

                List<ConfigSubPacket> configList;
                ConfigSubPacket checksum;
                if (ConfigParser.DecodeConfig(configRaw, out configList, out checksum) == ParseResult.Error)
                {
                    StatusMessage = "The touch fusion configuration cannot be read.";
                    return false;
                }

                // Throws when the configuration has no Algorithm sub-packet; the catch reports it.
                ConfigSubPacket algorithm = ConfigParser.GetConfigSubpacket(configList, AlgorithmPacketId);

                foreach (ConfigEntry entry in algorithm.Entries)
                {
                    WatchEntry(entry);
                }

                _configList = configList;
                Parameters = algorithm.Entries;
                StatusMessage = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format("Failed to read the touch fusion configuration: {0}", ex.Message);
                Logger.AddError(StatusMessage);
            }

            return false;
        }

        /// <summary>
        /// Any entry, nested ones included, that turns modified makes the view model dirty. As in
        /// the configuration editor, the internal user may edit every entry, others the tunable ones.
        /// </summary>
        private void WatchEntry(ConfigEntry entry)
        {
            entry.IsEditable = _touchDevice.CurrentUser.IsInternal || entry.IsTunable;
            entry.ParamDirty += (sender, e) =>
            {
                if (((ConfigEntry)sender).IsModified)
                {
                    IsDirty = true;
                }
            };

            if (entry.Items != null)
            {
                foreach (ConfigEntry item in entry.Items)
                {
                    WatchEntry(item);
                }
            }
        }

        /// <summary>
        /// Writes the configuration with the edited entries to the bridge, then reads it back so
        /// the view shows what the bridge holds. Runs on the caller's thread.
        /// </summary>
        public bool Save()
        {
            if (_configList == null)
            {
                return false;
            }

            byte[] data;
            ConfigParser.EncodeConfig(out data, _configList, 0xA000);

            if (_touchDevice.SetTFConfig(data, data.Length) != (int)ExecutionResult.Success)
            {
                StatusMessage = "Failed to send the algorithm parameters to the device.";
                Logger.AddError(StatusMessage);
                return false;
            }

            bool success = Load();
            if (success)
            {
                StatusMessage = "Algorithm parameters sent to the device.";
            }
            return success;
        }

        /// <summary>
        /// Runs Save on a worker thread; IsRunning is true meanwhile.
        /// </summary>
        public void StartSave()
        {
            IsRunning = true;
            _worker = new Thread(() =>
            {
                try
                {
                    Save();
                }
                catch (Exception ex)
                {
                    StatusMessage = string.Format("Failed to save the algorithm parameters: {0}", ex.Message);
                    Logger.AddError(StatusMessage);
                }
                finally
                {
                    IsRunning = false;
                }
            });
            _worker.IsBackground = true;
            _worker.Start();
        }
    }
}
