/*
 * Drives the ALRAVIK wizard by building an AlravikProject from one of three sources and saving it
 * through a save dialog. The sources are the connected device's configuration, a configuration
 * passed in from a control, or a template file. CreateFromTemplateFile selects the mode, sets the
 * window title and decides which info-page buttons are enabled. While it is false, each chip state
 * change on the device reloads the project from the device. Template and firmware files are picked
 * through file dialogs behind two always-enabled commands. The assembly attribute lets the
 * assembly named Tests reach this internal class.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.Win32;
using System.Xml.XPath;
using TouchController;
using Shared;
using System.IO;

// The tests drive the view model below directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace TalvoTo
{
    class WizardViewModel : ViewModel
    {
        private TouchController.Device _touchDevice;

        private string _title = "ALRAVIK Wizard";
        private string _device = string.Empty;
        private string _template = string.Empty;
        private List<string> _alravikTemplates = new List<string>();
        /// <summary>
        /// Replaced by a new project each time LoadDevice or LoadMemory finds a ready device.
        /// OpenTemplate, Attach, CloseAlravik and the clearing paths all act on the current
        /// instance.
        /// </summary>
        private AlravikProject _alravik = new AlravikProject();

        bool _createFromTemplateFile;
        string _firmwareInfo;
        string _description;
        FLH _attachedFLH;

        ICommand _attachCommand;
        ICommand _browseTemplateCommand;

        /// <summary>
        /// Takes effect only while no device is held. It loads the device's configuration and then
        /// subscribes to ChipStateChanged, so the handler is attached once.
        /// </summary>
        public TouchController.Device TouchDevice
        {
            get { return _touchDevice; }
            set
            {
                if (_touchDevice == null)
                {
                    _touchDevice = value;
                    LoadDevice();
                    _touchDevice.ChipStateChanged += ChipStateChanged;
                }
            }
        }

        public TouchController.AlravikProject ALRAVIK
        {
            get { return _alravik; }
        }

        /// <summary>
        /// Read by the window's Closing handler. Wizard sets it to true at start and to the save
        /// result on Finish.
        /// </summary>
        public bool CanClose { get; set; }

        public List<string> AlravikTemplates
        {
            get { return _alravikTemplates; }
            set 
            {
                if (_alravikTemplates != value)
                {
                    _alravikTemplates = value;
                    OnPropertyChanged("AlravikTemplates");
                }
            }
        }

        public string Template
        {
            get { return _template; }
            set 
            {
                if (_template != value)
                {
                    _template = value;
                    OnPropertyChanged("Template");
                }
            }
        }

        public string DeviceName
        {
            get { return _device; }
            set 
            {
                if (_device != value)
                {
                    _device = value;
                    OnPropertyChanged("DeviceName");
                }
            }
        }

        public string FirmwareInfo
        {
            get { return _firmwareInfo; }
            set 
            {
                if (_firmwareInfo != value)
                {
                    _firmwareInfo = value;
                    OnPropertyChanged("FirmwareInfo");
                }
            }
        }

        public string Description
        {
            get { return _description; }
            set 
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public FLH AttachedFLH
        {
            get { return _attachedFLH; }
            set 
            {
                if (_attachedFLH != value)
                {
                    _attachedFLH = value;
                    OnPropertyChanged("AttachedFLH");
                }
            }
        }

        /// <summary>
        /// The setter has no equality check: it always rewrites the title and notifies the two
        /// button properties that depend on this flag.
        /// </summary>
        public bool CreateFromTemplateFile
        {
            get { return _createFromTemplateFile; }
            set
            {
                if (value)
                {
                    Title = "ALRAVIK Wizard - Create from Template File";
                }
                else
                {
                    Title = "ALRAVIK Wizard - Create from Device";
                }
                _createFromTemplateFile = value;
                OnPropertyChanged("CreateFromTemplateFile");
                OnPropertyChanged("EnableInfoPageNextButton");
                OnPropertyChanged("EnableInfoPageFinishButton");
            }
        }

        public string Title
        {
            get { return _title; }
            set 
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
                
            }
        }

        public bool EnableInfoPageNextButton
        {
            get 
            {
                // Next is enabled only in template mode, with a chosen template whose
                // configuration loaded.
                return !string.IsNullOrEmpty(Template) && _alravik.Configuration !=null && CreateFromTemplateFile; 
            }
        }

        public bool EnableInfoPageFinishButton
        {
            get
            {
                // In device mode, Finish needs only a loaded configuration. For example, a ready
                // device enables Finish while Next stays disabled, because Next requires template
                // mode.
                if (CreateFromTemplateFile)
                    return EnableInfoPageNextButton;
                else
                    return _alravik.Configuration !=null;
            }
        }

        public void InitWizard()
        {
            // A relative folder, resolved against the process's current directory. If the folder
            // is missing, the list is left unchanged.
            string templateFolder = "AlravikTemplates";
            if (System.IO.Directory.Exists(templateFolder))
            {
                string[] files = System.IO.Directory.GetFiles(templateFolder, "*.alravik");
                // The list is cleared and refilled in place with no property change raised, so
                // bindings are not notified of the new names through this property.
                AlravikTemplates.Clear();
                foreach (string alravik in files)
                {
                    // Only file names are stored, without the folder.
                    AlravikTemplates.Add(System.IO.Path.GetFileName(alravik));
                }
            }
        }
        
        public void LoadDevice()
        {
            // Loading from the device always switches out of template mode.
            CreateFromTemplateFile = false;
            // A project is built only when the device is ready and its protocol version is known;
            // otherwise the current project is cleared.
            if (TouchDevice.IsDeviceReady && TouchDevice.ProtocolVersion != ProtocolVersion.Unknown)
            {
                _alravik = new AlravikProject(TouchDevice.ChipID, TouchDevice.ProtocolVersion, false);
                _alravik.CloneConfig(TouchDevice.Configuration);

                // Shown as the chip ID and the protocol version separated by a space.
                DeviceName = string.Format("{0} {1}", TouchDevice.ChipID, TouchDevice.ProtocolVersion);                
            }
            else
            {
                DeviceName = string.Empty;
                _alravik.ClearAll();
            }

            OnPropertyChanged("EnableInfoPageFinishButton");
        }

        public void LoadMemory(ConfigurationControl.IConfigControl configControl)
        {
            // Unlike LoadDevice, this leaves CreateFromTemplateFile as it is and clones the
            // configuration from the control. The device must still be ready, and it supplies the
            // chip ID and protocol version.
            Title = "ALRAVIK Wizard - Create a ALRAVIK from PC memory";
            if (TouchDevice.IsDeviceReady && TouchDevice.ProtocolVersion != ProtocolVersion.Unknown)
            {
                _alravik = new AlravikProject(TouchDevice.ChipID, TouchDevice.ProtocolVersion, false);
                _alravik.CloneConfig(configControl.Configuration);

                DeviceName = string.Format("{0} {1}", TouchDevice.ChipID, TouchDevice.ProtocolVersion);
            }
            else
            {
                DeviceName = string.Empty;
                _alravik.ClearAll();
            }

            OnPropertyChanged("EnableInfoPageFinishButton");
        }
        
        private void OpenTemplate(string file)
        {
            // Opens into the current project object; nothing changes if opening fails.
            if (_alravik.OpenAlravik(file))
            {
                Description = _alravik.Kit.Desc;
                AttachedFLH = _alravik.Flh;

                // Without an attached FLH, the previous FirmwareInfo is kept.
                if (AttachedFLH != null)
                {
                    FirmwareInfo = AttachedFLH.Description;
                }

                // A template without a configuration is still recorded as Template, but Next stays
                // disabled because it needs a configuration.
                if (_alravik.Configuration == null)
                {
                    Support.ShowMessageBox("This template is not supported by tormeVan Studio. ALRAVIK Wizard cannot create ALRAVIK file from this template.");
                }

                Template = file;
                OnPropertyChanged("ALRAVIK");
                OnPropertyChanged("EnableInfoPageNextButton");
                OnPropertyChanged("EnableInfoPageFinishButton");
            }
        }

        public void CloseAlravik()
        {
            _alravik.CloseAlravik();
            _alravik.ClearAll();
        }

        public bool SaveAlravik()
        {
            // Description is copied into the kit before the dialog opens, so it is stored even
            // when the dialog is cancelled.
            _alravik.Kit.Desc = Description;
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.AddExtension = true;
            sfd.DefaultExt = "*.alravik";
            sfd.Filter = "ALRAVIK (*.alravik)|*.alravik";
            sfd.OverwritePrompt = true;

            bool? save = sfd.ShowDialog();
            // Returns true only for a confirmed dialog with a non-blank file name. Cancelling
            // returns false, which Wizard uses to block the following close once.
            if (save == true && !string.IsNullOrWhiteSpace(sfd.FileName))
            {
                _alravik.SaveAlravikAs(sfd.FileName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Created on first access and reused afterwards; the command can always execute.
        /// </summary>
        public ICommand BrowseTemplateCommand
        {
            get
            {
                if (_browseTemplateCommand == null)
                {
                    _browseTemplateCommand = new RelayCommand(
                         (param) => BrowseTemplate(),
                         (param) => true);
                }

                return _browseTemplateCommand;
            }
        }

        public ICommand AttachCommand
        {
            get
            {
                if (_attachCommand == null)
                {
                    _attachCommand = new RelayCommand(
                        (param) => Attach(),
                        (param) => true);
                }

                return _attachCommand;
            }
        }

        #region Methods
        /// <summary>
        /// On a successful attach, FirmwareInfo shows the file path and Description is overwritten
        /// with the FLH's description. A cancelled dialog or a failed attach changes nothing.
        /// </summary>
        private void Attach()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.AddExtension = true;
            ofd.Filter = "(*.flh)|*.flh";
            string fileName = string.Empty;

            bool? open = ofd.ShowDialog();
            if (open == true && !string.IsNullOrWhiteSpace(ofd.FileName))
            {
                fileName = ofd.FileName;
                if (_alravik.AttachFLH(fileName))
                {
                    FirmwareInfo = fileName;
                    Description = _alravik.Flh.Description;
                }
            }
        }

        private void ChipStateChanged(object sender, StateChangeEventArg e)
        {
            // Ignored in template mode, so a chip change does not replace a loaded template.
            if (!CreateFromTemplateFile)
            {
                LoadDevice();
            }
        }

        private void BrowseTemplate()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "(*.alravik)|*.alravik";
            bool? open = ofd.ShowDialog();
            // The chosen path goes to OpenTemplate without a blank-name check, and this does not
            // switch CreateFromTemplateFile.
            if (open == true)
            {
                OpenTemplate(ofd.FileName);
            }
        }
        #endregion
    }
}
