using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Input;
using Shared;
using TouchController;

namespace FlashControl
{
    /// <summary>
    /// Flashes a firmware image into the chip. The image is the open project's firmware (its FLH
    /// with the project configuration embedded, built as production flashing builds it) or a file
    /// the user picks: a firmware file (.flh) or a plain Intel-HEX file (.hex). Flashing runs on a
    /// worker thread through Device.Flash; where the bridge reads the flash CRC, the written range
    /// is then checked against the image's Crc16.
    /// </summary>
    public class FlashLoaderViewModel : ViewModel
    {
        /// <summary>
        /// FLH.LoadHexStream takes 16-bit addresses, so an image never reaches past 64 KiB.
        /// </summary>
        private const int FlashSize = 65536;

        private Device _touchDevice;
        private AlravikProject _alravikProjectInTTS;
        private string _mxmfileNameInTTS;
        private bool _useTTSAlravikFile;
        private string _firmwareFileName;
        private string _firmwareInfo;
        private string _statusMessage;
        private bool _isFlashing;
        private ICommand _flashCommand;
        private Thread _worker;

        private byte[] _hex;
        private int _startAddress;
        private int _endAddress;

        public Device TouchDevice
        {
            get { return _touchDevice; }
            set { _touchDevice = value; }
        }

        /// <summary>
        /// The project open in the studio, when it carries firmware.
        /// </summary>
        public AlravikProject AlravikProjectInTTS
        {
            get { return _alravikProjectInTTS; }
            set
            {
                _alravikProjectInTTS = value;
                OnPropertyChanged("AlravikProjectInTTS");
            }
        }

        public string MxmfileNameInTTS
        {
            get { return _mxmfileNameInTTS; }
            set
            {
                _mxmfileNameInTTS = value;
                OnPropertyChanged("MxmfileNameInTTS");
            }
        }

        /// <summary>
        /// True flashes the project's firmware, false the picked file.
        /// </summary>
        public bool UseTTSAlravikFile
        {
            get { return _useTTSAlravikFile; }
            set
            {
                if (_useTTSAlravikFile != value)
                {
                    _useTTSAlravikFile = value;
                    OnPropertyChanged("UseTTSAlravikFile");
                }
            }
        }

        public string FirmwareFileName
        {
            get { return _firmwareFileName; }
            set
            {
                if (_firmwareFileName != value)
                {
                    _firmwareFileName = value;
                    OnPropertyChanged("FirmwareFileName");
                }
            }
        }

        /// <summary>
        /// Version, part and address range of the image last loaded.
        /// </summary>
        public string FirmwareInfo
        {
            get { return _firmwareInfo; }
            set
            {
                _firmwareInfo = value;
                OnPropertyChanged("FirmwareInfo");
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

        public bool IsFlashing
        {
            get { return _isFlashing; }
            set
            {
                if (_isFlashing != value)
                {
                    _isFlashing = value;
                    OnPropertyChanged("IsFlashing");
                }
            }
        }

        /// <summary>
        /// The MaxBridge family (MaxBridge and the tormeVan bridge) reads the flash CRC from the
        /// bootloader; the ADB bridge does not implement it, and the TCP and data bridges answer 0.
        /// </summary>
        public bool CanVerifyCrc
        {
            get
            {
                return _touchDevice != null &&
                    (_touchDevice.BridgeType == (int)BridgeID.MAXBRIDGE || _touchDevice.BridgeType == (int)BridgeID.TormeVan);
            }
        }

        public ICommand FlashCommand
        {
            get
            {
                if (_flashCommand == null)
                {
                    _flashCommand = new RelayCommand(param => StartFlashing(), param => CanFlash());
                }
                return _flashCommand;
            }
        }

        private bool CanFlash()
        {
            if (IsFlashing || _touchDevice == null)
            {
                return false;
            }

            if (UseTTSAlravikFile)
            {
                return _alravikProjectInTTS != null && _alravikProjectInTTS.Flh != null;
            }

            return !string.IsNullOrEmpty(_firmwareFileName);
        }

        private void StartFlashing()
        {
            IsFlashing = true;
            _worker = new Thread(() => FlashFirmware());
            _worker.IsBackground = true;
            _worker.Start();
        }

        /// <summary>
        /// Reads the chosen image into a 64 KiB buffer indexed by address and fills FirmwareInfo.
        /// A .hex file is read as Intel-HEX; any other file as a firmware file (FLH XML) whose Data
        /// holds the Intel-HEX text. Failures go to StatusMessage and return false.
        /// </summary>
        public bool LoadFirmware()
        {
            byte[] hex = new byte[FlashSize];
            int first;
            int last;

            try
            {
                if (UseTTSAlravikFile)
                {
                    if (_alravikProjectInTTS == null || _alravikProjectInTTS.Flh == null)
                    {
                        StatusMessage = "The project carries no firmware.";
                        return false;
                    }

                    IntelHexFile file = _touchDevice.EmbedConfig2Hex(_alravikProjectInTTS.Flh, _alravikProjectInTTS.Configuration, _alravikProjectInTTS.ChipID, _alravikProjectInTTS.ProtocolVersion);
                    file.GetHex(hex, out first, out last);
                    FirmwareInfo = string.Format("{0} {1}", _alravikProjectInTTS.Flh.Part, FLH.GetFirmwareInfo(_alravikProjectInTTS.Flh.Version));
                }
                else
                {
                    if (string.IsNullOrEmpty(_firmwareFileName))
                    {
                        StatusMessage = "No firmware file is chosen.";
                        return false;
                    }

                    if (string.Equals(Path.GetExtension(_firmwareFileName), ".hex", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!FLH.LoadHexFile(_firmwareFileName, hex, out first, out last))
                        {
                            StatusMessage = "The hex file holds no data.";
                            return false;
                        }
                        FirmwareInfo = Path.GetFileName(_firmwareFileName);
                    }
                    else
                    {
                        FLH flh = FLH.ReadFromXmlFile(_firmwareFileName);
                        if (flh == null || string.IsNullOrEmpty(flh.Data))
                        {
                            StatusMessage = "Invalid firmware file.";
                            return false;
                        }

                        string error = string.Empty;
                        if (!FLH.CheckProtocolInHeader(flh, ref error))
                        {
                            StatusMessage = error;
                            return false;
                        }

                        if (!FLH.LoadHexStream(new StringReader(flh.Data), hex, out first, out last))
                        {
                            StatusMessage = "The firmware file holds no data.";
                            return false;
                        }
                        FirmwareInfo = string.Format("{0} {1}", flh.Part, FLH.GetFirmwareInfo(flh.Version));
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format("Failed to read the firmware: {0}", ex.Message);
                Logger.AddError(StatusMessage);
                return false;
            }

            _hex = hex;
            _startAddress = first;
            _endAddress = last;
            FirmwareInfo = string.Format("{0}, 0x{1:X4}-0x{2:X4}", FirmwareInfo, first, last);
            return true;
        }

        /// <summary>
        /// Compares the Crc16 of the loaded image's range with the CRC the device reads over the
        /// same range. Call LoadFirmware first.
        /// </summary>
        public bool VerifyFirmware()
        {
            if (_hex == null)
            {
                StatusMessage = "No firmware is loaded.";
                return false;
            }

            int size = _endAddress - _startAddress + 1;
            List<byte> data = new List<byte>();
            for (int i = 0; i < size; i++)
            {
                data.Add(_hex[_startAddress + i]);
            }

            ushort imageCrc = new Crc16().Calculate(data);
            ushort deviceCrc = _touchDevice.ReadCRC(_startAddress, size);

            if (imageCrc != deviceCrc)
            {
                StatusMessage = string.Format("CRC check failed: device 0x{0:X4}, firmware 0x{1:X4}.", deviceCrc, imageCrc);
                return false;
            }

            StatusMessage = string.Format("CRC check passed (0x{0:X4}).", imageCrc);
            return true;
        }

        /// <summary>
        /// Loads the image, flashes it and, where the bridge offers it, checks the CRC. Runs on the
        /// caller's thread; the Flash command runs it on a worker.
        /// </summary>
        public bool FlashFirmware()
        {
            bool success = false;
            IsFlashing = true;

            try
            {
                if (LoadFirmware())
                {
                    success = _touchDevice.Flash(_startAddress, _hex, _endAddress - _startAddress + 1, value => { StatusMessage = value; });

                    if (success && CanVerifyCrc)
                    {
                        success = VerifyFirmware();
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format("Failed to flash chip: {0}", ex.Message);
                Logger.AddError(StatusMessage);
                success = false;
            }
            finally
            {
                IsFlashing = false;
            }

            return success;
        }
    }
}
