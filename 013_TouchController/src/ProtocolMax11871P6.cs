/*
 * Drives the P6 protocol version, which adds an image factor table to the base configuration. The
 * constructor registers report 0x0147 and commands 0x46 (download) and 0x47 (checksum query) for
 * that table. Writing touch configuration sends the base settings without a reset, downloads the
 * table record by record, compares the chip's checksum with the computed one, and only then
 * reloads the device if asked. Reading touch configuration also fetches the chip's table checksum
 * and copies it into the caller's object.
 */
using System;
using System.Collections.Generic;
using Shared;
using System.Threading;

namespace TouchController
{
    public class ProtocolMax11871P6 : ProtocolBase
    {
        /// <summary>
        /// Constructor for Max11871 P6 Protocol
        /// </summary>
        public ProtocolMax11871P6(Device device):base(device)
        {
            // Initialize P6 definitions
            this._version = ProtocolVersion.P6;
            
            // Initialize P6 configuration
            this._configuration = new ConfigSetMax11871P6();
            this._configuration.ConfigChanged += ConfigChangedHandler;

            // Image Factor Table checkSum
            Report imageFactorTableChecksumReport = new Report((MTPReportID)0x0147, 2, "Image Factor Table Checksum");
            AddOrReplaceReport(imageFactorTableChecksumReport);

            // Commands
            AddOrReplaceCommand(new Command((MTPCommandID)0x46, "Download Image Factor Table", -1));
            AddOrReplaceCommand(new Command((MTPCommandID)0x47, "Get Image Factor Table Checksum", 0, (MTPReportID)0x0147));
        }

        /// <summary>
        /// Initialize protocol
        /// </summary>
        public override bool InitSeq()
        {
            bool bRet = false;

            // Configuration is read only after the base init succeeds; otherwise the result stays
            // false.
            if (base.InitSeq())
            {
                // Load Configuration
                bRet = ReadConfigAll();
            }
            return bRet;
        }

        #region ( Device Configuration )
        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            PrivateConfigMax11871P6 pConfig = Configuration.PrivateConfig as PrivateConfigMax11871P6;
            stParams.ScanFrequency = Configuration.TouchConfig.Frequency.DefaultScanDiv10;
            stParams.GSelect = (short)Configuration.PrivateConfig.GSelect;
            // Only the first channel's offset is read, because the write path sets every channel
            // to one value.
            stParams.ChannelOffsetValue = Configuration.CalibrationTable.Channels[0].Offset;
            if (pConfig != null)
            {
                stParams.DrivePhaseDelay = (short)pConfig.NumberOfDrivePhaseDelay;
                stParams.OffsetPhaseDelay = (short)pConfig.NumberOfOffsetPhaseDelay;
                stParams.OffsetAmplitude = (short)pConfig.OffsetAmplitude;
            }
        }

        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            PrivateConfigMax11871P6 pConfig = Configuration.PrivateConfig as PrivateConfigMax11871P6;
            Configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
            for (int i = 0; i < Configuration.CalibrationTable.Channels.Count; i++)
            {
                Configuration.CalibrationTable.Channels[i].Offset = result.ChannelOffsetValue;
            }
            if (pConfig != null)
            {
                // The casts narrow to sbyte and byte, so the tuned delays must fit -128..127 and
                // the amplitude 0..255.
                pConfig.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                pConfig.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                pConfig.OffsetAmplitude = (byte)result.OffsetAmplitude;
            }

            return WriteConfigAll(Configuration, true);
        }

        #region ( Configuration )

        public override bool WriteConfigAll(IConfiguration config, bool bReset = true)
        {
            // Every section is written without a reset and touch configuration goes last with
            // bReset, so at most one reload happens, after all data is on the chip. All five
            // writes run even if an earlier one fails, and the result is true only when every one
            // succeeded.
            bool bPriv = WritePrivateConfig(config.PrivateConfig, false);
            bool bCal = WriteCalibrationTable(config.CalibrationTable, false);
            bool bLutX = WriteLookupTable(config.LookupTableX, false);
            bool bLutY = WriteLookupTable(config.LookupTableY, false);
            bool bTouch = WriteTouchConfig(config.TouchConfig, bReset);
            
            return bPriv && bTouch && bCal && bLutX && bLutY;
        }

        public override bool WriteTouchConfig(TouchConfigBase touchConfig, bool bReset = true)
        {
            bool bIFT = false;
            // The base part is written without a reset so that any reload comes after the table
            // download. A failed base write, or a configuration that is not the P6 type, returns
            // false without downloading or reloading.
            if (base.WriteTouchConfig(touchConfig, false))
            {
                TouchConfigMax11871P6 touchP6 = touchConfig as TouchConfigMax11871P6;
                if (touchP6 != null)
                {
                    bIFT = DownloadImageFactorTable(touchP6.ImageFactorTableModel, bReset);
                }
            }
            return bIFT;
        }

        public override bool ReadTouchConfig(TouchConfigBase touchConfig = null)
        {
            bool bRet = false;

            // Load General Touch Config
            if (base.ReadTouchConfig(touchConfig))
            {
                // Load Image Factor Table Checksum from Chip
                TouchConfigMax11871P6 touchP6 = Configuration.TouchConfig as TouchConfigMax11871P6;
                if (touchP6 != null)
                {
                    // The checksum is stored on the protocol's own configuration, then mirrored
                    // into the caller's object when that object is the P6 type.
                    touchP6.ImageFactorTableChecksumFromChip = ReadImageFactorTableChecksum();

                    // Update external Touch Config
                    TouchConfigMax11871P6 touchP6Ex = touchConfig as TouchConfigMax11871P6;
                    if (touchP6Ex != null)
                    {
                        touchP6Ex.ImageFactorTableChecksumFromChip = touchP6.ImageFactorTableChecksumFromChip;
                    }

                    // ReadImageFactorTableChecksum returns 0 when the command or the decode fails,
                    // so only a non-zero checksum counts as a successful read.
                    if (touchP6.ImageFactorTableChecksumFromChip > 0)
                    {
                        bRet = true;
                    }
                }
            }

            return bRet;
        }
        #endregion

        public UInt16 ReadImageFactorTableChecksum()
        {
            UInt16 checkSum = 0;

            List<Byte> reportData = new List<Byte>();

            // Command 0x47 takes no payload and fills reportData with the reply; a failed send
            // leaves the result at 0.
            if (TouchDevice.SendCmd(0x47, null, reportData, 2000))
            {
                checkSum=DecodeImageFactorTableChecksum(reportData);
            }

            return checkSum;
        }

        private UInt16 DecodeImageFactorTableChecksum(List<Byte> report)
        {
            UInt16 checkSum = 0;

            try
            {
                MTPReportID reportID = GetReportID(report);

                 // The checksum is taken as a UInt16 at byte offset 6 only when the reply carries
                 // report 0x0147. Any other report gives 0, and a decode exception is logged and
                 // also gives 0.
                 if( reportID == (MTPReportID)0x0147 )
                 {
                     checkSum = BytesConverter.ToUInt16(report, 6);
                 }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode Image Factor Table Checksum report: {0}", ex.Message);
            }

            return checkSum;
        }

        private bool DownloadImageFactorTable(ImageFactorTableModel imageFactorTable, bool bReset)
        {
            bool bRet = false;

            try
            {
                UInt16 checkSums;
                // The table is packed into a data block whose records are sent one command each;
                // the out value is the checksum the chip must report back afterwards.
                Shared.DataBlock block = imageFactorTable.GetDataBlock(200, out checkSums);

                foreach (Shared.DataRecord record in block.Records)
                {
                    List<short> buffer = BytesConverter.ToInt16List(record.Data);

                    TouchDevice.SendCmd(0x46, buffer, null, 2000);
                    // Waits 100 ms after each record and again before the checksum query, pacing
                    // the device between commands.
                    Thread.Sleep(100);
                }

                Thread.Sleep(100);

                if (checkSums == ReadImageFactorTableChecksum())
                {
                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);
            }
            finally
            {
                if (bReset)
                {
                    // When bReset is true, the device is always reloaded, and the result is true
                    // only when both the checksum and the reload succeed.
                    bRet = TouchDevice.ReloadDevice() && bRet;
                }
            }
            return bRet;
        }
        #endregion
    }
}
