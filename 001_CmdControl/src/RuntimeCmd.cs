/*
 * Describes one runtime device command, loaded from XML, and sends it to a Device. The selected
 * value can come from an option list (Values), a typed double or free text. SelectedValue and
 * SelectedIndex keep each other in step. SendCommand refuses to run while the device is testing or
 * in production mode. It then either builds a text command (SendMTPCommand) or sends a numeric
 * command ID with an optional 16-bit payload, after checking that payload against Range for
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;
using TouchController;

namespace CmdControl
{
    public class RuntimeCmd : Model
    {
        public enum Types
        {
            ComboBox = 0,
            EditComboBox = 1,
            EditComboBoxDouble = 2,
            EditListBox = 3,
            EditBox = 4,
            EditBoxDouble = 5,
            Button = 6,
            /// <summary>
            /// No explicit value is given here, so this member follows EditBox's 6 and takes 7.
            /// </summary>
            ComboBoxSimple
        }

        #region Attributes

        private string _action;
        private int _selectedIndex;
        private int _selectedValue;
        private double _selectedValueDouble;
        private string _selectedValueString;
        private Types _type;
        /// <summary>
        /// Both are created up front, so Range and Values start non-null for commands that have no
        /// Range or Values element.
        /// </summary>
        RangeModel _range = new RangeModel();
        List<ValueModel> _values = new List<ValueModel>();


        [XmlAttribute("Label")]
        public string Label { get; set; }

        [XmlAttribute("SelectedValue")]
        public int SelectedValue
        {
            get => _selectedValue;
            set
            {
                if (_selectedValue == value)
                {
                    return;
                }

                _selectedValue = value;
                OnPropertyChanged("SelectedValue");

                // Moves SelectedIndex to the first option whose Value matches. For example, with
                // Values [10, 20, 30], setting 20 sets SelectedIndex to 1; that setter writes 20
                // back, and the equality guard stops the loop. With no match, SelectedIndex keeps
                // its old value.
                for (var i = 0; i < _values.Count; ++i)
                {
                    if (_values[i].Value == value)
                    {
                        SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        [XmlAttribute("SelectedValueDouble")]
        public double SelectedValueDouble
        {
            get => _selectedValueDouble;
            set
            {
                if (_selectedValueDouble == value)
                {
                    return;
                }

                // The stored value is rounded to one decimal, for example 2.37 becomes 2.4, which
                // SendCommand later scales by 10.
                _selectedValueDouble = Math.Round(value, 1);
                OnPropertyChanged("SelectedValueDouble");
            }
        }

        [XmlAttribute("SelectedValueString")]
        public string SelectedValueString
        {
            get => _selectedValueString;
            set
            {
                // The notification is raised on every assignment, including one with the same
                // string.
                if (_selectedValueString != value)
                {
                    _selectedValueString = value;
                }

                OnPropertyChanged("SelectedValueString");
            }
        }


        [XmlAttribute("Action")]
        public string Action
        {
            get => _action;
            set
            {
                if (_action == value)
                {
                    return;
                }

                _action = value;
                OnPropertyChanged("Action");
            }
        }

        [XmlAttribute("CmdId")]
        public int CmdId { get; set; }

        [XmlAttribute("Unit")]
        public string Unit { get; set; }

        [XmlAttribute("Type")]
        public Types Type
        {
            get => _type;
            set
            {
                if (_type == value)
                {
                    return;
                }

                _type = value;
                OnPropertyChanged("Type");
            }
        }

        [XmlArrayItem("Value")]
        public List<ValueModel> Values
        {
            get => _values;
            set => _values = value;
        }

        [XmlElement("Range")]
        public RangeModel Range
        {
            get => _range;
            set => _range = value;
        }

        /// <summary>
        /// Not written to XML. It is set only through this setter or through SelectedValue when
        /// Values already contains a match.
        /// </summary>
        [XmlIgnore]
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value)
                {
                    return;
                }

                _selectedIndex = value;
                OnPropertyChanged("SelectedIndex");

                // An index outside Values, such as -1, changes SelectedIndex but leaves
                // SelectedValue unchanged.
                if ((SelectedIndex >= 0) && (SelectedIndex < _values.Count))
                {
                    SelectedValue = _values[SelectedIndex].Value;
                }
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Maps CmdId to a device call and returns the text command it built. It returns empty for
        /// 0x41, 0xE9 and 0x7D9, and "Invalid command" for unknown IDs. If anything throws, for
        /// example Trim on a null string, the error is logged and any text already built is still
        /// returned.
        /// </summary>
        string SendMTPCommand(Types type, Device touchDevice)
        {
            var command = string.Empty;
            uint frmType = 0;

            try
            {
                switch (CmdId)
                {
                    case 0x41:
                        if (touchDevice.IsTormeVanBridge)
                            touchDevice.SetBridgeOperatingMode(SelectedValue);
                        else
                            touchDevice.SendMTPCmdAndWait(string.Format("setAfeOpPt {0}", SelectedValue), 2000);
                        break;

                    case 0xE9:
                        if (touchDevice.IsTormeVanBridge)
                            touchDevice.SendCmd(0xE9, 2000);
                        break;

                    case 0x7D0:
                        command = string.Format("setIdleTimeout {0}", SelectedValueString.Trim());

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D1:
                        command = "resetBaseline";

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D2:
                        command = string.Format("enableBaselineUpdate {0}", SelectedValue);
                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D3:
                        command = string.Format("enableFrequencySearch {0}", SelectedValue);

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D4: // "setAfePowerMode" command
                        command = string.Format("setAfePowerMode {0}", SelectedValue);

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D5: // "getAfeParams" command
                        command = string.Format("getAfeParams {0}", SelectedValueString.Trim());

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D6: // "setAfeParams" command
                        command = string.Format("setAfeParams {0}", SelectedValueString.Trim());

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D7: // "getAfeHwCap" command
                        command = "getAfeHwCap";

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D8: // "getAfeParamsList" command
                        command = "getAfeParamsList";

                        touchDevice.SendMTPCmd(command);
                        break;

                    case 0x7D9:
                        // Reads the text as hexadecimal, so "1A" becomes frame type 26. Text that
                        // is not hex throws, and the catch below logs it.
                        frmType = Convert.ToUInt32(SelectedValueString.Trim(), 16);
                        touchDevice.EnableFrameType(frmType, true);

                        break;

                    default:
                        command = "Invalid command";

                        break;
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to send command :{0}", e.Message);
            }

            return command;
        }

        public string SendCommand(Types type, Device touchDevice)
        {
            // Shows a message and sends nothing while a test or production run is active.
            if (touchDevice.InTesting || touchDevice.IsInProductionMode)
            {
                Support.ShowMessageBox("Please wait while the device is running the test.");
                return string.Empty;
            }

            // Devices using this protocol take only the text path; the numeric steps below are
            // skipped.
            if (touchDevice.IsNORVAVANProtocol)
            {
                return SendMTPCommand(type, touchDevice);
            }

            var cmdValue = SelectedValue;

            if ((CmdId == 0x41) && (type == Types.Button))
            {
                // For a 0x41 button, the one-decimal double becomes a tenths integer: 2.5 becomes
                // 25.
                cmdValue = (int) Math.Round(SelectedValueDouble * 10);
            }
            
            if (CmdId == 0x26)
            {
                // Copies the value into the next byte up: 3 becomes 3 + 768 = 771 (0x0303).
                cmdValue += (cmdValue << 8);
            }

            if (type == Types.Button)
            {
                // The range check applies only to button sends and runs after the changes above.
                // For commands 0x41 and 0x26, Min and Max are therefore compared with the scaled
                // or doubled value.
                if ((cmdValue < Range.Min) || (cmdValue > Range.Max))
                {
                    Support.ShowMessageBox(string.Format("Value must be within the range [{0}, {1}]!", Range.Min, Range.Max));
                    return string.Empty;
                }
            }

            // A payload-free send needs both the requested type and the configured Type to be
            // Button. Any other mix sends cmdValue as a payload.
            if ((type == Types.Button) && (Type == Types.Button))
            {
                // IDs above one byte go through SendDriverCmd instead of SendCmd.
                if (CmdId > 0xFF)
                {
                    touchDevice.SendDriverCmd(CmdId);
                }
                else
                {
                    touchDevice.SendCmd(CmdId, 2000);
                }
            }
            else
            {
                var values = new List<short>();
                // The cast keeps only the low 16 bits, so values above 32767 wrap to negative.
                values.Add((short) cmdValue);
                touchDevice.SendCmd(CmdId, values, 2000);
            }

            // After a 0x41 command on this path, the code waits 50 ms, resets the baseline, waits
            // another 50 ms and then reads the scan frequency, in that order.
            if (CmdId == 0x41)
            {
                System.Threading.Thread.Sleep(50);
                touchDevice.ResetBaseline();
                System.Threading.Thread.Sleep(50);
                touchDevice.GetScanFreq();
            }

            return string.Empty;
        }

        #endregion
    }
}
