/*
 * P8 protocol for a chip whose configuration set is built from the device's chip ID. The
 * constructor registers report sizes and then set and get commands, taking each set command's
 * payload size from the registered report, so the reports must be added first.
 * ExtractDriveSenseButtonData pulls button values out of an image buffer, either as a packed list
 * after the touch matrix or by rebuilding the dedicated button rows and indexing them by button
 * number. ExtractButtonDataFromRawFrame reads button values after the matrix only when the raw
 * frame has exactly the expected length.
 */
namespace TouchController
{
    using System.Collections.Generic;
    using System.Linq;

    using Shared;

    public class ProtocolMax11876P8 : ProtocolBase
    {
        public ProtocolMax11876P8(Device device) : base(device)
        {

            this._version = ProtocolVersion.P8;
            _configuration = new ConfigSetMax11876P8(device.ChipID);
            _configuration.ConfigChanged += this.ConfigChangedHandler;

            AddOrReplaceReport(new Report(MTPReportID.TouchConfig, 130, "Touch Configuration"));
            AddOrReplaceReport(new Report(MTPReportID.CalibrationData, 148, "Calibration Table"));
            AddOrReplaceReport(new Report(MTPReportID.PrivateConfig, 68, "Private Configuration"));
            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelay, 6, "Drive Phase Delay"));
            AddOrReplaceReport(new Report(MTPReportID.CorrelatorSelectDelay, 2, "Correlator Select Delay"));
            AddOrReplaceReport(new Report(MTPReportID.GSelect, 2, "GSelect"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetAmplitude, 4, "Offset Amplitude"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetPhaseDelay, 4, "Offset Phase Delay"));

            // The payload sizes of the set commands come from the reports registered above, so a
            // size changed there also changes the command.
            AddOrReplaceCommand(new Command(MTPCommandID.SetTouchConfig, "Set Touch Configuration", this._reports[MTPReportID.TouchConfig].SizeInBytes, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SetPrivateConfig, "Set Private Configuration", this._reports[MTPReportID.PrivateConfig].SizeInBytes, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SetCalibrationData, "Set Calibration Table", this._reports[MTPReportID.CalibrationData].SizeInBytes, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SetDrivePhaseDelay, "Set Drive Phase Delay", this._reports[MTPReportID.DrivePhaseDelay].SizeInBytes, MTPReportID.NoReport));
            // Get commands send no payload and are answered with the matching report.
            AddOrReplaceCommand(new Command(MTPCommandID.GetDrivePhaseDelay, "Get Drive Phase Delay", 0, MTPReportID.DrivePhaseDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetCorrelatorDelay, "Set Correlator Select Delay", this._reports[MTPReportID.CorrelatorSelectDelay].SizeInBytes, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.GetCorrelatorDelay, "Get Correlator Select Delay", 0, MTPReportID.CorrelatorSelectDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetGSelect, "Set GSelect", this._reports[MTPReportID.GSelect].SizeInBytes, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.GetGSelect, "Get GSelect", 0, MTPReportID.GSelect));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetPhaseDelay, "Set Offset Phase Delay", this._reports[MTPReportID.OffsetPhaseDelay].SizeInBytes, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetPhaseDelay, "Get Offset Phase Delay", 0, MTPReportID.OffsetPhaseDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetAmplitude, "Set Offset Amplitude", this._reports[MTPReportID.OffsetAmplitude].SizeInBytes, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetAmplitude, "Get Offset Amplitude", 0, MTPReportID.OffsetAmplitude));
            // Offset and gain use a fixed payload of 48 bytes rather than a report size.
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffset, "Set Offset", 48, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SetGain, "Set Gain", 48, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetMode, "Set Offset Mode", 0, MTPReportID.NoReport));
        }

        public override bool InitSeq()
        {
            bool result = base.InitSeq();
            if (result)
            {
                result = ReadConfigAll();
            }

            return result;
        }

        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            PrivateConfigMax11876P8 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11876P8;
            stParams.ScanFrequency = this._configuration.TouchConfig.Frequency.DefaultScanDiv10;
            stParams.GSelect = (short)this._configuration.PrivateConfig.GSelect;
            stParams.ChannelOffsetValue = this._configuration.CalibrationTable.Channels[0].Offset;

            if (PrivConf != null)
            {
                stParams.DrivePhaseDelay1 = (short)PrivConf.DrivePhaseDelay1;
                stParams.DrivePhaseDelay2 = (short)PrivConf.DrivePhaseDelay2;
                stParams.DrivePhaseDelay3 = (short)PrivConf.DrivePhaseDelay3;
                stParams.OffsetPhaseDelay1 = (short)PrivConf.OffsetPhaseDelay1;
                stParams.OffsetPhaseDelay2 = (short)PrivConf.OffsetPhaseDelay2;
                stParams.OffsetAmplitude1 = (short)PrivConf.OffsetAmplitude1;
                stParams.OffsetAmplitude2 = (short)PrivConf.OffsetAmplitude2;
                stParams.CorrelatorDelay = (short)PrivConf.CorrelatorDelay;
            }
        }

        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            PrivateConfigMax11876P8 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11876P8;
            this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = (short)result.ScanFrequency;
            for (int i = 0; i < this._configuration.CalibrationTable.Channels.Count; i++)
            {
                this._configuration.CalibrationTable.Channels[i].Offset = (short)result.ChannelOffsetValue;
            }

            if (PrivConf != null)
            {
                PrivConf.DrivePhaseDelay1 = (sbyte)result.DrivePhaseDelay1;
                PrivConf.DrivePhaseDelay2 = (sbyte)result.DrivePhaseDelay2;
                PrivConf.DrivePhaseDelay3 = (sbyte)result.DrivePhaseDelay3;
                PrivConf.OffsetPhaseDelay1 = (sbyte)result.OffsetPhaseDelay1;
                PrivConf.OffsetPhaseDelay2 = (sbyte)result.OffsetPhaseDelay2;
                PrivConf.OffsetAmplitude1 = (byte)result.OffsetAmplitude1;
                PrivConf.OffsetAmplitude2 = (byte)result.OffsetAmplitude2;
                PrivConf.CorrelatorDelay = (byte)result.CorrelatorDelay;
            }

            return this.WriteConfigAll(this._configuration);
        }

        protected List<int> ExtractDriveSenseButtonData(List<byte> image)
        {
            // The TouchConfig counts leave out the dedicated button rows and columns; they are
            // added next so that Tx and Rx span the whole scanned grid.
            int Tx = this.Configuration.TouchConfig.TxCount;
            int Rx = this.Configuration.TouchConfig.RxCount;

            List<Channels> btnList = this.TouchDevice.Configuration.TouchConfig.DiscreteButtons;
            List<int> values = new List<int>();

            Tx += TouchDevice.DedicatedButtonRows;
            Rx += TouchDevice.DedicatedButtonCols;

            // With no dedicated button rows, the buttons follow the matrix as one 16-bit
            // low-byte-first value each, after a 10-byte header: with Tx=10, Rx=6 and no button
            // columns, the first button is at 2*60+10=130.
            if (TouchDevice.DedicatedButtonRows == 0)
            {
                int offset = 2 * (Tx * Rx) + 10;
                for (int idx = 0; idx < btnList.Count; idx++)
                {
                    // Number -1 marks an unused button slot, which gets no value and does not move
                    // the offset.
                    if (btnList[idx].Number != -1)
                    {
                        // The cast to short makes raw values of 0x8000 and above negative.
                        values.Add((short)(image[offset] | (image[offset + 1] << 8)));
                        offset += 2;
                    }
                }

                return values;
            }

            // Builds one row of Rx pixels for each dedicated button row; the rows are filled below
            // and indexed by button number afterwards.
            List<List<Pixel>> pixelsBoth = new List<List<Pixel>>();
            for (int vbId = 0; vbId < TouchDevice.DedicatedButtonRows; vbId++)
            {
                List<Pixel> pixelsVertical = new List<Pixel>();
                for (int j = 0; j < Rx; j++)
                {
                    pixelsVertical.Add(new Pixel());
                }

                pixelsBoth.Add(pixelsVertical);
            }


            // In the two sense modes the button rows go through FillSenseMatrix, fed with a buffer
            // of 10 zero bytes followed by the button-row bytes.
            if (TouchDevice.PowerMode == PowerMode.Sense || TouchDevice.PowerMode == PowerMode.SenseOffset)
            {
                List<byte> multiLine = new List<byte>();
                for (int i = 0; i < 10; i++)
                {
                    multiLine.Add(0x00);
                }

                for (int i = 0; i < TouchDevice.DedicatedButtonRows * Rx * 2; i++)
                {
                    // The button rows start after the 10-byte header and the main matrix of
                    // (Tx-rows)*(Rx-cols) two-byte cells: with Tx=11, Rx=6, one button row and no
                    // button columns, copying starts at 10*6*2+10=130 and takes 12 bytes.
                    multiLine.Add(image[(Tx - TouchDevice.DedicatedButtonRows) * (Rx - TouchDevice.DedicatedButtonCols) * 2 + i + 10]);
                }

                // refValue and noisOffset are passed by ref because FillSenseMatrix requires it;
                // their results are not used here.
                int refValue = int.MinValue;
                int noisOffset = int.MaxValue;
                this.FillSenseMatrix(multiLine, pixelsBoth, TouchDevice.SensePattern1, TouchDevice.SensePattern2, TouchDevice.DedicatedButtonRows, Rx, TouchDevice.ExtendedColMappingSeq, ref refValue, ref noisOffset);
            }
            else
            {
                // Other power modes read the button rows directly, 2 bytes per pixel with the low
                // byte first, starting right after the main matrix.
                int offset = 2 * ((Tx - TouchDevice.DedicatedButtonRows) * (Rx - TouchDevice.DedicatedButtonCols)) + 10;
                for (int j = 0; j < TouchDevice.DedicatedButtonRows; j++)
                {
                    for (int i = 0; i < Rx; i++)
                    {
                        pixelsBoth[j][i].Value = (short)((image[offset] | (image[offset + 1] << 8)));
                        offset += 2;
                    }
                }
            }

            for (int idx = 0; idx < btnList.Count; idx++)
            {
                if (btnList[idx].Number != -1)
                {
                    // The button number holds the row id in its high byte and the column in its
                    // low byte, so 0x0203 gives row 2, column 3.
                    int VbId = btnList[idx].Number >> 8;
                    int HbId = btnList[idx].Number & 0xFF;
                    int isHb = 0;
                    // When columns run in decreasing order the index is mirrored: with Rx=6,
                    // column 1 becomes 4.
                    int btnRealHbId = this.TouchDevice.IsColSeqIncrease ? HbId : Rx - 1 - HbId;

                    // isHb becomes the row id minus the smallest distinct button row, so rows
                    // {5,6} and VbId 6 give 1; a row id not in the list keeps index 0.
                    List<int> uniqueButtonRow = TouchDevice.ButtonRows.Distinct().ToList();
                    for (int i = 0; i < uniqueButtonRow.Count; i++)
                    {
                        if (VbId == uniqueButtonRow[i])
                        {
                            isHb = VbId - uniqueButtonRow.Min();
                            break;
                        }
                    }

                    // The derived row index must be below DedicatedButtonRows and the column below
                    // Rx to fall inside pixelsBoth.
                    values.Add(pixelsBoth[isHb][btnRealHbId].Value);
                }
            }

            return values;
        }

        /// <summary>
        /// Extract button data from raw frame
        /// </summary>
        /// <param name="buffer">The buffer</param>
        /// <param name="frame">The data frame</param>
        protected override void ExtractButtonDataFromRawFrame(List<byte> buffer, DataFrame frame)
        {
            // Buttons are read only when the buffer length is the 10-byte header plus the matrix
            // plus two bytes per button; Tx=10, Rx=6 and 4 buttons need 10+120+8=138 bytes, and
            // any other length leaves ButtonList unchanged.
            int NumberOfButtons = TouchDevice.NumOfButtons;
            int TxCount = this.Configuration.TouchConfig.TxCount;
            int RxCount = this.Configuration.TouchConfig.RxCount;

            if (buffer.Count == 10 + TxCount * RxCount * 2 + NumberOfButtons * 2)
            {
                for (int i = 0; i < NumberOfButtons; ++i)
                {
                    int offset = 10 + 2 * ((RxCount * TxCount) + i);
                    frame.ButtonList.Add(BytesConverter.ToInt16(buffer, offset));
                }
            }
        }
    }
}
