/*
 * Builds the list of runtime commands that a view shows for the connected touch device. Assigning
 * TouchDevice, or a chip state change to Ready, runs SetCmdList. SetCmdList picks an embedded XML
 * description by chip and protocol, deserializes it into _runtimeCmdSet, and rewrites the
 * frequency command's choices from the device configuration. _runtimeCmdSet is the only state:
 * ShowRuntime and RuntimeCommandList both read it, so each change to it is followed by
 * property-change notifications for bindings. In production mode, state changes leave the list
 * untouched.
 */
using System.Collections.Generic;
using System.IO;
using TouchController;
using Shared;
namespace CmdControl
{
    class CmdCtrlViewModel : Shared.ViewModel
    {
        /// <summary>
        /// Null whenever no device is ready or no file has loaded; both public properties below
        /// derive from it.
        /// </summary>
        RuntimeCmdSet _runtimeCmdSet;
        /// <summary>
        /// Null rather than empty when nothing is loaded, so callers, and SetCmdList itself, must
        /// check for null.
        /// </summary>
        public List< RuntimeCmd> RuntimeCommandList 
        { 
 	        get
            {
                if(_runtimeCmdSet != null)
                    return _runtimeCmdSet.List; 
                return null;
             }
        }

        TouchController.Device _touchDevice;
        /// <summary>
        /// Setting a device rebuilds the list right away. Each assignment also adds another
        /// ChipStateChanged handler, and no handler is ever removed.
        /// </summary>
        public TouchController.Device TouchDevice
        {
            get { return _touchDevice; }
            set
            {
                _touchDevice = value;

                if (_touchDevice != null)
                {
                    this.SetCmdList();
                    _touchDevice.ChipStateChanged += ChipStateChanged;
                }
                this.OnPropertyChanged("TouchDevice");
            }
        }

        public bool ShowRuntime
        {
            get
            {
                return _runtimeCmdSet != null;
            }
        }

        /// <summary>
        /// A non-Ready state clears the list only if the device also reports not ready; otherwise
        /// the current list is kept as it is.
        /// </summary>
        private void ChipStateChanged(object sender, StateChangeEventArg e)
        {
            if (TouchDevice.IsInProductionMode)
                return;
            if (e.State == STATE.Ready)
            {
                this.SetCmdList();
            }
            else if(!TouchDevice.IsDeviceReady)
            {
                _runtimeCmdSet = null;
                this.OnPropertyChanged("ShowRuntime");
                this.OnPropertyChanged("RuntimeCommandList");
            }
                
        }

        /// <summary>
        /// Picks an embedded XML file by chip and protocol, then rewrites the frequency command's
        /// choices. The list is cleared first, so a failed load leaves ShowRuntime false. Checks
        /// run in order: MAX11871 by protocol version, then MAX11874/MAX11876 on P08, then NORVAVAN,
        /// then imager chips from P10. Anything unmatched, including a MAX11871 on another
        /// protocol, falls back to the generic file.
        /// </summary>
        void SetCmdList()
        {
            string xmlcontent = string.Empty;
            string fileName = "RuntimeGenric.xml";
            // Cleared before anything else, so an unready device, an early return or a failed load
            // all leave ShowRuntime false, and the view is told at once.
            _runtimeCmdSet = null;
            this.OnPropertyChanged("ShowRuntime");
            // When the device is not ready, nothing is loaded and only ShowRuntime gets a
            // notification; RuntimeCommandList does not.
            if (TouchDevice.IsDeviceReady)
            {
                if (TouchDevice.ChipID == ChipID.MAX11871)
                {
                    if (TouchDevice.ProtocolVersion == ProtocolVersion.P4)
                        fileName = "RuntimeCmdMax11871P4.xml";
                    else if (TouchDevice.ProtocolVersion == ProtocolVersion.P5)
                        fileName = "RuntimeCmdMax11871P5.xml";
                    else if (TouchDevice.ProtocolVersion == ProtocolVersion.P6)
                        fileName = "RuntimeCmdMax11871P6.xml";
                    else if (TouchDevice.ProtocolVersion == ProtocolVersion.P7)
                        fileName = "RuntimeCmdMax11871P7.xml";

                }
                else if (TouchDevice.ChipID == ChipID.MAX11874 && TouchDevice.ProtocolVersion == ProtocolVersion.P8)
                    fileName = "RuntimeCmdMax11874P8.xml";
                else if (TouchDevice.ChipID == ChipID.MAX11876 && TouchDevice.ProtocolVersion == ProtocolVersion.P8)
                    fileName = "RuntimeCmdMax11876P8.xml";
                else if (TouchDevice.IsNORVAVANProtocol)
                {
                    if (TouchDevice.IsTormeVanBridge)
                    {
                        if(TouchDevice.CurrentUser.IsInternalOrFAE)
                            fileName = "RuntimeCmdITBB.xml";
                        else
                            fileName = "RuntimeCmdITBBCustomer.xml";
                    }
                    else
                        fileName = "RuntimeCmdMTP.xml";
                }else if (Support.IsImagerID(TouchDevice.ChipID) && TouchDevice.ProtocolVersion >= ProtocolVersion.TouchImager)
                {
                    // The >= test relies on the order of the ProtocolVersion values, so any
                    // version at or after TouchImager qualifies on an imager chip.
                    fileName = "RuntimeCmdHI01A.xml";
                }

                // Gives empty content if no resource matches; what the XML reader makes of that
                // decides whether the list ends up null.
                xmlcontent = GetResourceXMLFile(fileName);
                _runtimeCmdSet = XFile.ReadFromXmlString<RuntimeCmdSet>(xmlcontent);
                // Checks the deserialized set and its List together through the getter; returning
                // here skips the final notifications.
                if (RuntimeCommandList == null)
                    return;
                if (TouchDevice.IsNORVAVANProtocol)
                {
                    // On NORVAVAN the choices come from the configuration's frequency list, and each
                    // value is the item's index (0, 1, 2, ...).
                    for (int i = 0; i < RuntimeCommandList.Count; i++)
                    {
                        // Every entry with CmdId 65 is rewritten, not just the first, and any
                        // choices that the XML gave it are discarded.
                        if (RuntimeCommandList[i].CmdId == 65)//Frequency
                        {
                            RuntimeCommandList[i].Values.Clear();
                            var features = TouchController.ConfigParser.GetFreqList(TouchDevice.Configuration);
                            for (int j = 0; j < features.Count; j++ )
                            {
                                ValueModel vm = new ValueModel();
                                vm.Text = features[j];
                                vm.Value = j;
                                RuntimeCommandList[i].Values.Add(vm);
                            }

                        }
                    }
                }
                else
                {
                    for (int i = 0; i < RuntimeCommandList.Count; i++)
                    {
                        if (RuntimeCommandList[i].CmdId == 65)//Frequency
                        {
                            RuntimeCommandList[i].Values.Clear();

                            ValueModel vm = new ValueModel();
                            // Three fixed presets with values 0, 1 and 2; with a DefaultScanDiv10
                            // of 120, the first reads "120 KHz -Preset 1".
                            vm.Text = string.Format("{0} KHz -Preset 1", TouchDevice.Configuration.TouchConfig.Frequency.DefaultScanDiv10);
                            vm.Value = 0;
                            RuntimeCommandList[i].Values.Add(vm);

                            vm = new ValueModel();
                            vm.Text = string.Format("{0} KHz -Preset 2", TouchDevice.Configuration.TouchConfig.Frequency.BackUpDiv10);
                            vm.Value = 1;
                            RuntimeCommandList[i].Values.Add(vm);

                            vm = new ValueModel();
                            vm.Text = string.Format("{0} KHz -Preset 3", TouchDevice.Configuration.TouchConfig.Frequency.SecondBackUpDiv10);
                            vm.Value = 2;
                            RuntimeCommandList[i].Values.Add(vm);

                        }
                    }
                }
                // Raised again after the rewrite so that bindings pick up both the new set and its
                // edited choices.
                this.OnPropertyChanged("ShowRuntime");
                this.OnPropertyChanged("RuntimeCommandList");
            }
        }

        string GetResourceXMLFile(string filename)
        {
            string content = string.Empty;
            // The resource name is the given file prefixed with CmdControl.XML., looked up in the
            // assembly that holds this view model.
            string res = "CmdControl.XML." + filename;
            var assembly = this.GetType().Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(res))
            {
                // GetManifestResourceStream returns null for an unknown name, so a missing file
                // yields an empty string instead of an exception.
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        content = reader.ReadToEnd();
                    }
                }
            }
            return content;
        }
    }
}
