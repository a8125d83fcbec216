using System;
using System.Threading;
using System.Windows.Input;
using Shared;
using TouchController;

using TalvoTo.Properties;

namespace TalvoTo
{
    /// <summary>
    /// View model of a single-board production run (ProductionWindow, ProductionTestCtrl,
    /// DataCollectionCtrl and the Production client). It runs ProductionTest on a worker thread
    /// and, in standby mode, takes start and stop from a remote server through a Communicator.
    /// </summary>
    public class ProductionViewModel : Shared.ViewModel
    {
        #region Members

        private Shared.RelayCommand _startProductionCommand;
        private Shared.RelayCommand _stopProductionCommand;
        private Shared.RelayCommand _startSensitivityTestCommand;
        private string _barCode = string.Empty;
        private string _alravikFileName;
        private bool _canStart = true;
        private Thread _productionThread;
        public EventHandler FoucsBarCode;

        public event EventHandler CommunicatorConnectionChanged;
        public event EventHandler TestStarted;
        public event EventHandler TestStopped;

        #endregion

        #region Constructor

        /// <summary>
        /// Without a device the steps are loaded later through Model.LoadProductionSteps.
        /// </summary>
        public ProductionViewModel(Device touchDevice)
        {
            Model = new ProductionTest();
            if (touchDevice != null)
            {
                Model.LoadProductionSteps(touchDevice, false);
            }
        }

        #endregion

        #region Commands

        public ICommand StartProductionCommand
        {
            get
            {
                if (_startProductionCommand == null)
                {
                    _startProductionCommand = new Shared.RelayCommand((param) => this.StartProduction(), (param) => this.CanStart);
                }

                return _startProductionCommand;
            }
        }

        public ICommand StopProductionCommand
        {
            get
            {
                if (_stopProductionCommand == null)
                {
                    _stopProductionCommand = new Shared.RelayCommand((param) => this.StopProduction(), (param) => this.CanStop);
                }

                return _stopProductionCommand;
            }
        }

        /// <summary>
        /// Lets a sensitivity test in manual mode go on; enabled once the run reaches that step.
        /// </summary>
        public ICommand StartSensitivityTestCommand
        {
            get
            {
                if (_startSensitivityTestCommand == null)
                {
                    _startSensitivityTestCommand = new Shared.RelayCommand((param) => this.StartSensitivityTest(), (param) => Model.CanStartSensitivityTest);
                }

                return _startSensitivityTestCommand;
            }
        }

        #endregion

        #region Properties

        public ProductionTest Model { get; private set; }

        /// <summary>
        /// Link to the remote server in standby mode; null before ConnectServer.
        /// </summary>
        public Communicator Communicator { get; private set; }

        public string BarCode
        {
            get { return _barCode; }
            set
            {
                if (_barCode != value)
                {
                    _barCode = value;
                    OnPropertyChanged("BarCode");
                }
            }
        }

        public string AlravikFileName
        {
            get { return _alravikFileName; }
            set
            {
                if (_alravikFileName != value)
                {
                    _alravikFileName = value;
                    OnPropertyChanged("AlravikFileName");
                }
            }
        }

        public bool CanStart
        {
            get { return _canStart; }
            set
            {
                if (_canStart != value)
                {
                    _canStart = value;
                    OnPropertyChanged("CanStart");
                    OnPropertyChanged("CanStop");
                    Support.BeginInvoke(() =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            }
        }

        public bool CanStop
        {
            get { return !CanStart; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts a run when none is going, else stops it. With bar codes a run starts only once a
        /// bar code has been entered.
        /// </summary>
        public void Switch()
        {
            if (CanStart)
            {
                if (!Model.UseBarCode || !string.IsNullOrEmpty(BarCode.Trim()))
                {
                    StartProduction();
                }
            }
            else
            {
                StopProduction();
            }
        }

        /// <summary>
        /// ProductionTest.Start is long-running, so it runs on a background thread; CanStart turns
        /// back on when it returns.
        /// </summary>
        private void StartProduction()
        {
            Model.BarCode = BarCode;
            Model.MachineID = Settings.Default.ProductionMachineID;
            CanStart = false;

            if (TestStarted != null)
                TestStarted(this, EventArgs.Empty);

            _productionThread = new Thread(() =>
            {
                Model.Start();
                CanStart = true;

                if (TestStopped != null)
                    TestStopped(this, EventArgs.Empty);

                if (FoucsBarCode != null)
                    FoucsBarCode(this, null);
            });
            _productionThread.IsBackground = true;
            _productionThread.Start();
        }

        /// <summary>
        /// Ends a stress loop after its current pass and stops the step that is running.
        /// </summary>
        private void StopProduction()
        {
            Model.StopStressTest();
            ProductionStep step = Model.CurrentStep;
            if (step != null)
            {
                step.Stop();
            }
        }

        private void StartSensitivityTest()
        {
            Model.SensitivityTestStep.SensitivityTest.StartButtonPressed = true;
            Model.CanStartSensitivityTest = false;
        }

        /// <summary>
        /// Standby mode: connects to the server at the device's ServerIP/ServerPort, which then
        /// starts and stops runs and receives the production logs.
        /// </summary>
        public void ConnectServer()
        {
            DisconnectServer();

            Communicator = new Communicator(Model.TouchDevice.ServerIP, Model.TouchDevice.ServerPort);
            Communicator.ServerConnectionChanged += OnCommunicatorConnectionChanged;
            Communicator.ServerCommandHandler += OnServerCommand;
            Model.ServerLogHandler = OnServerLog;
            Model.IsStandbyMode = true;
            Communicator.Start();
        }

        public void DisconnectServer()
        {
            if (Communicator != null)
            {
                Communicator.Stop();
                Model.ServerLogHandler = null;
                Model.IsStandbyMode = false;
            }
        }

        private void OnCommunicatorConnectionChanged(object sender, EventArgs e)
        {
            if (CommunicatorConnectionChanged != null)
                CommunicatorConnectionChanged(this, e);
        }

        private void OnServerCommand(object sender, ServerCommandArg e)
        {
            switch (e.CommandID)
            {
                case CommJSONType.StartProduction:
                    {
                        // The server's panel ID is the bar code, which standby mode takes as the
                        // serial.
                        if (CanStart)
                        {
                            BarCode = e.CommandContents ?? string.Empty;
                            StartProduction();
                        }
                        break;
                    }
                case CommJSONType.StopProduction:
                    {
                        StopProduction();
                        break;
                    }
                default:
                    break;
            }
        }

        private void OnServerLog(object sender, ProductionLogArg e)
        {
            Communicator communicator = Communicator;
            if (communicator != null)
            {
                communicator.SendJSONMessage(CommJSONType.ProductionLog, e.FileName, e.Log, string.Empty);
            }
        }

        #endregion
    }
}
