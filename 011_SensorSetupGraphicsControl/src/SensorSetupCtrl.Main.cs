/*
 * A WPF control for mapping a panel's drive pins (named "D" plus the Tx index) and sensor pins
 * (named "S" plus the Rx index) onto a SensorSetupGraphics surface, and for assigning up to four
 * discrete buttons by Tx/Rx. SetDevice must run first: it reads the limits and counts from the
 * device's memory configuration, fills the PinPlace list with every pin not already placed on the
 * graphics, and builds the four ButtonConfig rows. The mouse handlers drag a pin out of PinPlace
 * onto PinCanvas, and PinCanvas_MouseEnter takes back a pin dragged in from the graphics. Save
 * checks the buttons and the sensor count, then writes into the project configuration, the live
 * device, or both. IsDirty records unsaved edits and keeps SaveButton enabled only while it is
 * true.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using TouchController;
using Channels = Shared.Channels;

namespace SensorSetupGraphicsControl
{
    /// <summary>
    /// Interaction logic for SensorSetupCtrl.xaml
    /// </summary>
    public partial class SensorSetupCtrl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned only by SetDevice; every button handler dereferences it, so none of them may
        /// run before SetDevice.
        /// </summary>
        private Device _touchDevice;
        private SensorSetupGraphics _sensorSetupGraphics;
        private bool _isDirty;
        private List<ButtonConfig> _buttonList;
        /// <summary>
        /// Counts of drive and sensor pins in use; each is capped by the matching _max field.
        /// </summary>
        private byte _txCount;
        private byte _rxCount;
        /// <summary>
        /// Lengths of TxArray and RxArray; they stay zero until SetDevice, so until then the count
        /// setters accept only 0.
        /// </summary>
        private int _maxTxCount;
        private int _maxRxCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public SensorSetupCtrl()
        {
            InitializeComponent();
            // Runs after InitializeComponent because the setter touches SaveButton from the XAML;
            // it leaves Save disabled at start.
            IsDirty = false;
            // Lets the panel and button bindings resolve against TxCount, RxCount and ButtonList
            // on this control.
            PanelSettings.DataContext = this;
            ButtonSettings.DataContext = this;
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                _isDirty = value;
                OnPropertyChanged("IsDirty");
                if (_isDirty)
                    SaveButton.IsEnabled = true;
                else
                    SaveButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// The pin being dragged, or null; set by a mouse-down in PinPlace or by a pin entering
        /// PinCanvas, and cleared on mouse-up.
        /// </summary>
        public Pin CurrentPin { get; set; }

        /// <summary>
        /// Compares references only, so changing items inside the same list raises no notification.
        /// </summary>
        public List<ButtonConfig> ButtonList
        {
            get { return _buttonList; }
            set
            {
                if(!ReferenceEquals(_buttonList, value))
                {
                    _buttonList = value;
                    OnPropertyChanged("ButtonList");
                }
            }
        }

        public byte TxCount
        {
            get { return _txCount; }
            // A value above _maxTxCount is dropped silently (with a maximum of 16, 20 changes
            // nothing); any accepted value, even an unchanged one, rebuilds the pins and marks the
            // control dirty.
            set
            {
                if (value <= _maxTxCount)
                {
                    _txCount = value;
                    OnPropertyChanged("TxCount");
                    CreatePins();
                    IsDirty = true;
                }
            }
        }

        public byte RxCount
        {
            get { return _rxCount; }
            // Same rules as TxCount, checked against _maxRxCount and rebuilding the "S" pins.
            set
            {
                if (value <= _maxRxCount)
                {
                    _rxCount = value;
                    OnPropertyChanged("RxCount");
                    CreatePins();
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// The maxima are read before TxCount and RxCount are set because those setters check them.
        /// On the first call _sensorSetupGraphics is still null, so the CreatePins calls inside the
        /// setters do nothing and the explicit CreatePins below builds the list. The finally block
        /// clears the dirty flag that the setters raised, even when loading fails.
        /// </summary>
        public void SetDevice(Device touchDevice, SensorSetupGraphics sensorSetupGraphics)
        {
            _touchDevice = touchDevice;

            if (_touchDevice.IsInWizardMode)
            {
                ExitButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                ExitButton.Visibility = Visibility.Visible;
            }


            try
            {
                IConfiguration configuration = _touchDevice.MemoryConfiguration;
                _maxTxCount = configuration.TouchConfig.TxArray.Count;
                _maxRxCount =configuration.TouchConfig.RxArray.Count;
                TxCount = configuration.TouchConfig.TxCount;
                RxCount = configuration.TouchConfig.RxCount;
                _sensorSetupGraphics = sensorSetupGraphics;
                CreatePins();
                List<ButtonConfig> buttonList = new List<ButtonConfig>();
                // There are always four button rows; 255 in both Tx and Rx marks a button as
                // unassigned.
                ButtonConfig button0 = new ButtonConfig { Tx = 255, Rx = 255 };
                ButtonConfig button1 = new ButtonConfig { Tx = 255, Rx = 255 };
                ButtonConfig button2 = new ButtonConfig { Tx = 255, Rx = 255 };
                ButtonConfig button3 = new ButtonConfig { Tx = 255, Rx = 255 };
                buttonList.Add(button0);
                buttonList.Add(button1);
                buttonList.Add(button2);
                buttonList.Add(button3);
                for (int i = 0; i < configuration.TouchConfig.DiscreteButtons.Count; i++)
                {
                    Channels channel = configuration.TouchConfig.DiscreteButtons[i];
                    // Number holds Tx in the high byte and Rx in the low byte, with -1 meaning
                    // unassigned; for example 0x0305 gives Tx 3 and Rx 5.
                    if (channel.Number != -1)
                    {
                        buttonList[i].Tx = (byte)((channel.Number >> 8) & 0xFF);
                        buttonList[i].Rx = (byte)(channel.Number & 0xFF);
                    }
                }

                // Handlers are attached only after the stored values are loaded, so loading them
                // does not mark the control dirty.
                button0.PropertyChanged += Button_PropertyChanged;
                button1.PropertyChanged += Button_PropertyChanged;
                button2.PropertyChanged += Button_PropertyChanged;
                button3.PropertyChanged += Button_PropertyChanged;

                ButtonList = buttonList;
            }
            catch (System.Exception e)
            {
                // The error is logged and not rethrown, so the control stays up with whatever
                // state it had reached.
                Logger.AddError("Failed to create device pins: {0}", e.Message);
            }
            finally
            {
                IsDirty = false;
            }
        }

        /// <summary>
        /// Any Tx or Rx change on a button row makes the page savable.
        /// </summary>
        void Button_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IsDirty = true;
        }

		/// <summary>
		/// Create pins
		/// </summary>
        private void CreatePins()
        {
            // Passes the counts to the graphics, then rebuilds PinPlace with only the pins that no
            // graphics slot holds. A Tx pin counts as placed when a slot's PanelPin name, with "D"
            // removed, parses to its index: if a slot holds "D3  ", no D3 is added to the list.
            if (_sensorSetupGraphics != null)
            {
                _sensorSetupGraphics.UpdatePanelPins(TxCount, RxCount);
                PinPlace.Children.Clear();
                /*Create Drive pin*/
                for (int i = 0; i < TxCount; i++)
                {
                    // Slots with no PanelPin never match. int.Parse accepts the trailing spaces
                    // that the pin names carry.
                    SensorSetupGraphics.SensorPin sensorPin = _sensorSetupGraphics.TxSensorPinList.Where(x => x.PanelPin != null? int.Parse(x.PanelPin.PinName.Replace("D", "")) == i : false).FirstOrDefault();

                    if (sensorPin == null)
                    {
                        Pin pin = new Pin();
                        // The two trailing spaces are part of the name, and CopyTouchConfiguration
                        // parses them back out as well.
                        pin.PinName = string.Format("D{0}  ", i);
                        pin.Margin = new Thickness(5);
                        PinPlace.Children.Add(pin);
                    }
                }
                /*Create Sensor pin*/
                for (int i = 0; i < RxCount; i++)
                {
                    SensorSetupGraphics.SensorPin sensorPin = _sensorSetupGraphics.RxSensorPinList.Where(x => x.PanelPin != null? int.Parse(x.PanelPin.PinName.Replace("S", "")) == i : false).FirstOrDefault();

                    if (sensorPin == null)
                    {
                        Pin pin = new Pin();
                        pin.PinName = string.Format("S{0}  ", i);
                        pin.Margin = new Thickness(5);
                        PinPlace.Children.Add(pin);
                    }
                }
            }
        }

        /// <summary>
        /// Ends a drag: the pin gets its idle colours back, and if it is still on PinCanvas it
        /// returns to the end of the PinPlace list.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CurrentPin != null)
            {
                CurrentPin.PinColor = Brushes.Wheat;
                CurrentPin.TextColor = Brushes.Black;

                if (PinCanvas.Children.Contains(CurrentPin))
                {
                    PinCanvas.Children.Remove(CurrentPin);
                    PinPlace.Children.Add(CurrentPin);
                }
                CurrentPin = null;
            }
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Starts a drag only when the press lands on a Pin inside PinPlace; any pin that was
        /// selected before is reset and returned first.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HitTestResult hit = VisualTreeHelper.HitTest(PinPlace, e.GetPosition(PinPlace));
            if (hit != null)
            {
                DependencyObject d = hit.VisualHit;
                while (d != null && !(d is Control)) d = VisualTreeHelper.GetParent(d);
                if (d != null && d is Pin)
                {
                    if (CurrentPin != null)
                    {
                        CurrentPin.PinColor = Brushes.Wheat;
                        CurrentPin.TextColor = Brushes.Black;
                        if (PinCanvas.Children.Contains(CurrentPin))
                        {
                            PinCanvas.Children.Remove(CurrentPin);
                            PinPlace.Children.Add(CurrentPin);
                        }
                    }

                    CurrentPin = (Pin)d;
                    // Clears any Canvas position left from an earlier drag, so the pin takes a new
                    // position on its first move.
                    CurrentPin.ClearValue(Canvas.TopProperty);
                    CurrentPin.ClearValue(Canvas.LeftProperty);
                    CurrentPin.PinColor = Brushes.Blue;
                    CurrentPin.TextColor = Brushes.White;
                    Cursor = Cursors.Hand;
                }
            }
        }

        /// <summary>
        /// On the first move with the button held, the pin moves from PinPlace to PinCanvas.
        /// Negative coordinates are clamped to 0, and the position updates only while the cursor is
        /// more than 10 units inside the right and bottom edges: on a 300-wide canvas an X of 295
        /// leaves the pin where it last was.
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (CurrentPin != null && e.LeftButton == MouseButtonState.Pressed)
            {
                double top = (e.GetPosition(PinCanvas).Y > 0) ? e.GetPosition(PinCanvas).Y  : 0;
                 double left = (e.GetPosition(PinCanvas).X > 0) ? e.GetPosition(PinCanvas).X : 0;
            
                if (!PinCanvas.Children.Contains(CurrentPin))
                {
                    PinPlace.Children.Remove(CurrentPin);
                    PinCanvas.Children.Add(CurrentPin);
                }
                if (left < PinCanvas.ActualWidth - 10 && top < PinCanvas.ActualHeight-10 )
                {
                    Canvas.SetTop(CurrentPin, top);
                    Canvas.SetLeft(CurrentPin, left);
                }
            }
        }

        /// <summary>
        /// Receives a pin dragged in from the graphics. It takes that pin, removes it there, resets
        /// its rotation, Filp and margin, and places it at the cursor; MouseMove and mouse-up then
        /// treat it like any other dragged pin.
        /// </summary>
        private void PinCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _sensorSetupGraphics.CurrentPin != null)
            {
                CurrentPin = _sensorSetupGraphics.CurrentPin;
                _sensorSetupGraphics.RemoveCurrentPin();

                RotateTransform transform = new RotateTransform(0);
                CurrentPin.RenderTransform = transform;
                CurrentPin.Filp = false;
                CurrentPin.Margin = new Thickness(5);

                PinCanvas.Children.Add(CurrentPin);
                double top = (e.GetPosition(PinCanvas).Y > 0) ? e.GetPosition(PinCanvas).Y  : 0;
                double left = (e.GetPosition(PinCanvas).X > 0) ? e.GetPosition(PinCanvas).X : 0;
                Canvas.SetTop(CurrentPin, top);
                Canvas.SetLeft(CurrentPin, left);
            }
        }

        /// <summary>
        /// Takes the dragged pin off PinCanvas without putting it back in PinPlace.
        /// </summary>
        public void RemoveCurrentPin()
        {
            PinCanvas.Children.Remove(CurrentPin);
            CurrentPin = null;
        }

        /// <summary>
        /// Empties the graphics slots and recreates every D and S pin without the placement filter
        /// that CreatePins uses, because no slot is occupied any more.
        /// </summary>
        private void ClearButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            _sensorSetupGraphics.ClearPanelPins();
            PinPlace.Children.Clear();
            for (int i = 0; i < TxCount; i++)
            {
                Pin pin = new Pin();
                pin.PinName = string.Format("D{0}  ", i);
                pin.Margin = new Thickness(5);
                PinPlace.Children.Add(pin);
            }
            for (int i = 0; i < RxCount; i++)
            {
                Pin pin = new Pin();
                pin.PinName = string.Format("S{0}  ", i);
                pin.Margin = new Thickness(5);
                PinPlace.Children.Add(pin);
            }
            IsDirty = true;
        }

        /// <summary>
        /// After the graphics undo, the counts are reloaded from the device's memory configuration.
        /// The setters mark the control dirty and rebuild, so IsDirty is cleared last.
        /// </summary>
        private void ResetButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            _sensorSetupGraphics.Undo();
            TxCount = _touchDevice.MemoryConfiguration.TouchConfig.TxCount;
            RxCount = _touchDevice.MemoryConfiguration.TouchConfig.RxCount;
            CreatePins();
            IsDirty = false;
        }

        /// <summary>
        /// Writes each button row into DiscreteButtons at the same index; both bytes must be set or
        /// the entry becomes -1. For example, Tx 3 and Rx 5 give (3 &lt;&lt; 8) + 5 = 773.
        /// </summary>
        private void CopyButtonConfiguration(IConfiguration configuration)
        {
            for (int i = 0; i < ButtonList.Count;i++)
            {
                if(ButtonList[i].Tx != 255 && ButtonList[i].Rx != 255)
                {
                    int tx = ButtonList[i].Tx;
                    int rx = ButtonList[i].Rx;
                    configuration.TouchConfig.DiscreteButtons[i].Number = (short)((tx << 8) + rx);
                }
                else
                {
                    configuration.TouchConfig.DiscreteButtons[i].Number = -1;
                }
            }
        }

        /// <summary>
        /// Slot i of the graphics' Tx and Rx lists maps to entry i of TxArray and RxArray. An
        /// occupied slot stores the index parsed from its pin name (a slot holding "D7  " stores
        /// 7), and an empty slot stores 255.
        /// </summary>
        private void CopyTouchConfiguration(IConfiguration configuration)
        {
            configuration.TouchConfig.TxCount = TxCount;
            configuration.TouchConfig.RxCount = RxCount;
            List<Channels> txArray = configuration.TouchConfig.TxArray;
            List<Channels> rxArray = configuration.TouchConfig.RxArray;
            for (int i = 0;i < _sensorSetupGraphics.TxSensorPinList.Count;i++)
            {
                if (_sensorSetupGraphics.TxSensorPinList[i].PanelPin != null)
                {
                    txArray[i].Number = short.Parse(_sensorSetupGraphics.TxSensorPinList[i].PanelPin.PinName.Replace("D", ""));
                }
                else
                {
                    txArray[i].Number = 255;
                }
            }
            for (int i = 0; i < _sensorSetupGraphics.RxSensorPinList.Count; i++)
            {
                if (_sensorSetupGraphics.RxSensorPinList[i].PanelPin != null)
                {
                    rxArray[i].Number = short.Parse(_sensorSetupGraphics.RxSensorPinList[i].PanelPin.PinName.Replace("S", ""));
                }
                else
                {
                    rxArray[i].Number = 255;
                }
            }
        }

        /// <summary>
        /// The item count of gain table 0 is used as the limit for TxCount * RxCount. Any exception
        /// yields 0, which fails the save check whenever both counts are non-zero.
        /// </summary>
        private int GetMaxSensorNum(List<ConfigSubPacket> config)
        {
            try
            {
                ConfigEntry gainEntity = ConfigParser.GetGainTable(config, 0);
                return gainEntity.Items.Count;
            }
            catch
            {
                return 0;
            }
            
        }

		/// <summary>
		/// Check all buttons for the same rows
		/// </summary>
		/// <returns>False if not the same rows for all buttons</returns>
        private bool CheckButtonSettings()
        {
            // Only Tx is compared and Rx may differ; rows whose Tx is 255 are skipped. Tx values
            // 2, 255, 2, 3 return false, and 2, 255, 2, 2 return true.
            int tx = -1;
            for(int i = 0;i < ButtonList.Count;i++)
            {
                if(ButtonList[i].Tx != 255)
                {
                    if (tx == -1)
                    {
                        tx = ButtonList[i].Tx;
                    }
                    else 
                    {
                        if (ButtonList[i].Tx != tx)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The project path and the device path run one after the other and independently, so one
        /// click can save to both. A failed check in the project path returns before the device
        /// path is tried.
        /// </summary>
        private void SaveButton_Click(object sender, ExecuteRoutedEventArgs e)
        {

            try
            {
                if(!CheckButtonSettings())
                {
                    Support.ShowErrorMessageBox("Incorrect settings for buttons! Please check device specifications.");
                    return;
                }
                if (_touchDevice.AlravikProject != null)
                {
                    if (_touchDevice.AlravikProject.Configuration.ConfigList != null)
                    {
                        // Rejects a mapping with more Tx × Rx crossings than the project's gain
                        // table has items; for example, 8 × 10 = 80 needs at least 80.
                        if (GetMaxSensorNum(_touchDevice.AlravikProject.Configuration.ConfigList) < TxCount * RxCount)
                        {
                            Support.ShowErrorMessageBox("Incorrect number of panel Drive and/or Sensor pins! Please check device specifications for maximum Drive and Sensor channels.");
                            return;
                        }
                    }

                    string question = $"tormeVan Studio will save changes to {_touchDevice.AlravikProject.FileName}. \r\n\r\nDo you want to proceed?";
                    if (MessageBox.Show(question,
                                "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Without graphics nothing is copied or saved, and the dirty flag stays
                        // set.
                        if (_sensorSetupGraphics != null)
                        {
                            CopyButtonConfiguration(_touchDevice.AlravikProject.Configuration);
                            CopyTouchConfiguration(_touchDevice.AlravikProject.Configuration);
                            // Runs after both copies so that it sees the updated counts and
                            // mappings.
                            ConfigParser.SetTouchConfig(_touchDevice.AlravikProject.Configuration);
                            _touchDevice.AlravikProject.SaveAlravik();
                            _touchDevice.AlravikProject.UpdateConfigUI();
                            IsDirty = false;
                        }
                    }
                }

                // Runs whatever happened in the project branch, including when the user chose No
                // there.
                if (_touchDevice.IsDeviceReady)
                {
                    if (_touchDevice.Configuration.ConfigList != null)
                    {
                        if (GetMaxSensorNum(_touchDevice.Configuration.ConfigList) < TxCount * RxCount)
                        {
                            Support.ShowErrorMessageBox("Incorrect number of panel Drive and/or Sensor pins! Please check device specifications for maximum Drive and Sensor channels.");
                            return;
                        }
                    }
                    if (MessageBox.Show("tormeVan Studio will save changes to device. \r\n\r\nDo you want to proceed?",
                                "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        CopyButtonConfiguration(_touchDevice.Configuration);
                        CopyTouchConfiguration(_touchDevice.Configuration);
                        ConfigParser.SetTouchConfig(_touchDevice.Configuration);
                        // The device write runs on a worker thread. IsDirty is cleared as soon as
                        // it starts and set again if the write fails; exceptions thrown inside
                        // DoWork are reported from RunWorkerCompleted, not the catch below.
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork += (o, v) =>
                        {
                            // With this protocol the whole configuration is written; otherwise
                            // only the touch section is.
                            if (_touchDevice.IsNORVAVANProtocol)
                            {
                                _touchDevice.WriteConfigAll(_touchDevice.Configuration, true, true);
                            }
                            else
                            {
                                _touchDevice.WriteTouchConfig(_touchDevice.Configuration.TouchConfig);
                            }
                        };
                        worker.RunWorkerCompleted += (o, v) =>
                        {
                            if (v.Error != null)
                            {
                                string writeError = string.Format("Save pin mapping failed: {0}", v.Error.Message);
                                Support.ShowErrorMessageBox(writeError);
                                Logger.AddError(writeError);
                                IsDirty = true;
                            }
                        };
                        worker.RunWorkerAsync();
                        IsDirty = false;
                    }
                }
            }
            catch(System.Exception ex)
            {
                // Only failures raised on this thread arrive here, such as parse errors in the
                // copy steps or failures in the project save.
                string error = string.Format("Save pin mapping failed: {0}", ex.Message);
                Support.ShowErrorMessageBox(error);
                Logger.AddError(error);
            }
        }

        /// <summary>
        /// Closing is left to the device, which is given this window's ID.
        /// </summary>
        private void ExitButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            _touchDevice.CloseToggleWindow(ToggleWindowID.SensorMappingWindow);
        }

        /// <summary>
        /// One discrete-button row. Each setter raises a change only when the value actually
        /// differs, which is what lets SetDevice load values before its handlers are attached.
        /// </summary>
        public class ButtonConfig : Model
        {
            private byte _tx;
            private byte _rx;

            public byte Tx
            {
                get { return _tx; }
                set
                {
                    if (_tx != value)
                    {
                        _tx = value;
                        OnPropertyChanged("Tx");
                    }
                }
            }

            public byte Rx
            {
                get { return _rx; }
                set
                {
                    if (_rx != value)
                    {
                        _rx = value;
                        OnPropertyChanged("Rx");
                    }
                }
            }
        }
    }
}
