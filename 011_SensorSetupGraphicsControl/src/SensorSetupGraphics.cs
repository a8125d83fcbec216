/*
 * Draws a touch-controller chip as a rectangle, with Tx sensor pins along its top and bottom edges
 * and Rx sensor pins along its left and right edges, and lets the user drag panel pins onto those
 * sensor pins. SetDevice reads the Tx and Rx channel arrays from the device configuration and
 * builds one SensorPin per channel, attaching a "D" or "S" panel pin wherever the channel number
 * is set. DrawChip runs from the size handler, Undo and ClearPanelPins; it recomputes every sensor
 * pin position from the current origin and redraws the whole canvas. Panel pins arrive from the
 * SensorSetupCtrl on mouse enter and follow the mouse while the left button is held. They snap to
 * a free matching sensor pin within 5 units, and otherwise stay in _panelPinList as free pins.
 * CurrentPin, _panelPinList and the two sensor pin lists are state shared by every handler, and
 * each handler reads and changes them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TouchController;

namespace SensorSetupGraphicsControl
{
    public partial class SensorSetupGraphics : UserControl
    {
        /// <summary>
        /// One chip channel drawn on the canvas: X and Y are the outer end of its lead in canvas
        /// coordinates, Direction is the chip edge it sits on, and PanelPin is the attached panel
        /// pin, or null when the channel is free.
        /// </summary>
        public class SensorPin
        {
            public int X;
            public int Y;
            public Direction Direction;
            public Pin PanelPin;
        }

        /// <summary>
        /// The chip edge a sensor pin leaves from. DrawChip gives Top and Bottom to Tx pins and
        /// Left and Right to Rx pins, and DrawPin and the label code choose lead direction and
        /// panel pin rotation from it.
        /// </summary>
        public enum Direction
        {   
            Top,   
            Bottom,   
            Left,   
            Right  
        }

        /// <summary>
        /// _space is the grid step for pin spacing and lead length. The chip origin starts three
        /// steps (105) in from the top-left corner until the size handler centres it.
        /// </summary>
        public SensorSetupGraphics()
        {
            InitializeComponent();
            _space = 35;
            _orgX = 3 * _space;
            _orgY = 3 * _space;
        }
 
        /// <summary>
        /// Channel counts copied from the device configuration in SetDevice. They fix the chip size
        /// and the number of SensorPin entries, and they stay zero until SetDevice runs.
        /// </summary>
        private int _chipTxPinNum;
        private int _chipRxPinNum;
        private int _space;
        /// <summary>
        /// Canvas position of the chip's top-left corner as last drawn. The size handler needs the
        /// old value to shift free panel pins, and SetPanelPinOrientation and AttachPanelPin use it
        /// to tell which edge the mouse is near.
        /// </summary>
        private int _orgX;
        private int _orgY;
        /// <summary>
        /// Panel pins placed on the canvas but not attached to any sensor pin. A pin leaves this
        /// list when it snaps to a sensor pin and comes back when it is dragged off one.
        /// </summary>
        private List<Pin> _panelPinList;
        private Device _touchDevice;
        /// <summary>
        /// The control holding the panel pin picked for dragging onto this canvas; it also receives
        /// the IsDirty flag when a pin moves.
        /// </summary>
        private SensorSetupCtrl _setupCtrl;

        /// <summary>
        /// The panel pin being dragged. It is set by a left-button press on a pin or by a drag
        /// entering from the setup control. It is cleared on button release, on a successful snap
        /// and by RemoveCurrentPin.
        /// </summary>
        public Pin CurrentPin
        {
            get;
            set;
        }

        public List<SensorPin> TxSensorPinList
        {
            get;
            set;
        }

        public List<SensorPin> RxSensorPinList
        {
            get;
            set;
        }

        #region public method/property
        /// <summary>
        /// Must run before anything redraws the canvas, since DrawChip and the size handler index
        /// into the lists InitSenorPinList builds here. It does not draw anything itself, so the
        /// chip appears on the next size change, Undo or ClearPanelPins.
        /// </summary>
        public void SetDevice(Device touchDevice, SensorSetupCtrl setupCtrl)
        {
            _touchDevice = touchDevice;
            _setupCtrl = setupCtrl;
            this._chipTxPinNum = touchDevice.MemoryConfiguration.TouchConfig.TxArray.Count;
            this._chipRxPinNum = touchDevice.MemoryConfiguration.TouchConfig.RxArray.Count;

            InitSenorPinList();
        }

        /// <summary>
        /// Deletes the dragged pin from both the free list and the canvas and stops treating it as
        /// the current pin.
        /// </summary>
        public void RemoveCurrentPin()
        {
            _panelPinList.Remove(CurrentPin);
            canvas.Children.Remove(CurrentPin);
            CurrentPin = null;
        }

        /// <summary>
        /// Detaches every panel pin from its sensor pin and forgets all free pins, then clears and
        /// redraws the canvas at the current origin, so every lead shows blue as unassigned.
        /// </summary>
        public void ClearPanelPins()
        {
            for (int i = 0; i < this._chipTxPinNum; i++)
            {
                TxSensorPinList[i].PanelPin = null;
            }

            for (int i = 0; i < this._chipRxPinNum; i++)
            {
                RxSensorPinList[i].PanelPin = null;
            }

            _panelPinList.Clear();

            // The chip width is one step more than the number of pins on the bottom edge, which
            // gets the larger half. With 9 Tx channels the bottom takes 9 - 4 = 5, so the width is
            // 35 * 6 = 210, and the pins sit at orgX + 35 through orgX + 175 with one step to
            // spare at each end. The same rule applied to Rx channels gives the height.
            int chipTxWidth = _space * (_chipTxPinNum - _chipTxPinNum / 2 + 1);
            int chipRxHeigth = _space * (_chipRxPinNum - _chipRxPinNum / 2 + 1);

            canvas.Children.Clear();
            DrawChip(_orgX, _orgY, chipTxWidth, chipRxHeigth);
        }

        /// <summary>
        /// Rebuilds the sensor pins and their panel pins from the device configuration, so every
        /// placement made since SetDevice or the last Undo is thrown away. It then redraws at the
        /// current origin.
        /// </summary>
        public void Undo()
        {
            InitSenorPinList();

            int chipTxWidth = _space * (_chipTxPinNum - _chipTxPinNum / 2 + 1);
            int chipRxHeigth = _space * (_chipRxPinNum - _chipRxPinNum / 2 + 1);

            canvas.Children.Clear();
            DrawChip(_orgX, _orgY, chipTxWidth, chipRxHeigth);
        }

        /// <summary>
        /// Detaches panel pins whose number falls outside a panel of row rows and col columns. A Tx
        /// pin named "D9 " has index 9, so it is dropped when row is 8, while "D3 " stays. Detached
        /// pins leave the canvas and are not put back in the free list, and each sensor pin is
        /// redrawn with a blue lead.
        /// </summary>
        public void UpdatePanelPins(int row, int col)
        {
            for (int i = 0; i < TxSensorPinList.Count; i++)
            {
                if (TxSensorPinList[i].PanelPin != null)
                {
                    // Stripping the letter leaves the trailing space from CreatePanelPin's name
                    // format, which int.Parse accepts under its default number style.
                    int index = int.Parse(TxSensorPinList[i].PanelPin.PinName.Replace("D", ""));
                    if (index >= row)
                    {
                        canvas.Children.Remove(TxSensorPinList[i].PanelPin);
                        TxSensorPinList[i].PanelPin = null;
                        DrawPin(TxSensorPinList[i]);
                    }
                }             
            }

            for (int i = 0; i < RxSensorPinList.Count; i++)
            {
                if (RxSensorPinList[i].PanelPin != null)
                {
                    // Same index rule for Rx pins, whose names start with "S" and are compared
                    // with col.
                    int index = int.Parse(RxSensorPinList[i].PanelPin.PinName.Replace("S", ""));
                    if (index >= col)
                    {
                        canvas.Children.Remove(RxSensorPinList[i].PanelPin);
                        RxSensorPinList[i].PanelPin = null;
                        DrawPin(RxSensorPinList[i]);
                    }
                }
            }

        }
        #endregion

        #region private method
        /// <summary>
        /// Replaces all three lists, so earlier free pins and attachments are lost. Entries are
        /// created in channel order, so TxSensorPinList[i] stands for TxArray[i]. Positions and
        /// Direction stay unset until DrawChip fills them in.
        /// </summary>
        private void InitSenorPinList()
        { 
            _panelPinList = new List<Pin>();
            TxSensorPinList = new List<SensorPin>();
            RxSensorPinList = new List<SensorPin>();

            List<Shared.Channels> TxArray = this._touchDevice.MemoryConfiguration.TouchConfig.TxArray;
            List<Shared.Channels> RxArray = this._touchDevice.MemoryConfiguration.TouchConfig.RxArray;

            for (int i = 0; i < this._chipTxPinNum; i++)
            {
                SensorPin pin = new SensorPin();
                pin.PanelPin = CreatePanelPin(TxArray[i].Number, true);
                TxSensorPinList.Add(pin);
            }

            for (int i = 0; i < this._chipRxPinNum; i++)
            {
                SensorPin pin = new SensorPin();
                pin.PanelPin = CreatePanelPin(RxArray[i].Number, false);
                RxSensorPinList.Add(pin);
            }
        }

        /// <summary>
        /// Returns null for a channel number below zero or equal to 255, which leaves that sensor
        /// pin unassigned. Otherwise it builds a wheat pin named "D" plus the number for a Tx
        /// channel or "S" plus the number for an Rx channel, each followed by a space. The letter
        /// later decides which edges the pin may snap to.
        /// </summary>
        private Pin CreatePanelPin(short num, bool isRow)
        {   
            if(num < 0 || num == 255) 
                return null;

            Pin panelPin = new Pin();
            panelPin.PinColor = Brushes.Wheat;
            panelPin.TextColor = Brushes.Black;
            if (isRow)
            {
                panelPin.PinName = string.Format("D{0} ", num);
            }
            else
            {
                panelPin.PinName = string.Format("S{0} ", num);
            }
            return panelPin;
        }

        /// <summary>
        /// Resizes and recentres the drawing. The canvas gets a minimum size of the chip plus three
        /// steps on every side, and the chip moves to the middle of the new size when that leaves
        /// more than three steps of margin. For a 610-wide control and a 210-wide chip, (610 - 210)
        /// / 2 = 200 is larger than 105, so the chip's left edge goes to 200.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            int orgPosX = 3 * _space;
            int orgPosY = 3 * _space;
            int chipTxWidth = _space * (_chipTxPinNum - _chipTxPinNum / 2 + 1);
            int chipRxHeigth = _space * (_chipRxPinNum - _chipRxPinNum / 2 + 1);

            canvas.MinWidth = 6 * _space + chipTxWidth;
            canvas.MinHeight = 6 * _space + chipRxHeigth;


            if ((int)((e.NewSize.Width - chipTxWidth) / 2) > orgPosX)
            {
                orgPosX = (int)((e.NewSize.Width - chipTxWidth) / 2);
            }

            if ((int)((e.NewSize.Height - chipRxHeigth) / 2) > orgPosY)
            {
                orgPosY = (int)((e.NewSize.Height - chipRxHeigth) / 2);
            }
         

            // Clearing drops every element, including attached and free panel pins. DrawChip puts
            // the attached ones back through DrawPin, and the loop below restores the free ones.
            canvas.Children.Clear();
            DrawChip(orgPosX, orgPosY, chipTxWidth, chipRxHeigth);

            // Each free pin keeps its place relative to the chip: moving the origin from 105 to
            // 200 shifts the pin right by 95. The shift uses the old _orgX and _orgY, so the
            // fields are updated only after the loop.
            foreach (Pin pin in _panelPinList)
            { 
                var newX = Canvas.GetLeft(pin);
                var newY = Canvas.GetTop(pin);
                canvas.Children.Add(pin);
                Canvas.SetLeft(pin, newX - (_orgX - orgPosX));
                Canvas.SetTop(pin, newY - (_orgY - orgPosY));
            }

            _orgX = orgPosX;
            _orgY = orgPosY;
        }

        /// <summary>
        /// Lays out the pins around a chip whose top-left corner is at orgX, orgY, then draws
        /// leads, labels, the outline and the centre caption. Each pin's point is one step outside
        /// the chip edge, and each row starts one step in from the corner. Needs the sensor pin
        /// lists built by SetDevice.
        /// </summary>
        private void DrawChip(int orgX, int orgY, int width, int height)
        {
            // The first half of the Tx pins, rounded down, goes on top and the rest on the bottom.
            // With 9 channels, indices 0 to 3 sit on top at orgX + 35 to orgX + 140, and 4 to 8
            // sit on the bottom at orgX + 35 to orgX + 175. Rx pins split the same way between
            // left and right.
            for (int i = 0; i < _chipTxPinNum/2; i++)
            {
                TxSensorPinList[i].Direction = Direction.Top;
                TxSensorPinList[i].X = orgX + (i + 1) * _space;
                TxSensorPinList[i].Y = orgY - _space;
            }

            for(int i = 0; i < _chipTxPinNum - _chipTxPinNum / 2; i++)
            {
                TxSensorPinList[i + _chipTxPinNum / 2].Direction = Direction.Bottom;
                TxSensorPinList[i + _chipTxPinNum / 2].X = orgX + (i + 1) * _space;
                TxSensorPinList[i + _chipTxPinNum / 2].Y = orgY + height + _space;
            }

            for (int i = 0; i < _chipRxPinNum / 2; i++)
            {
                RxSensorPinList[i].Direction = Direction.Left;
                RxSensorPinList[i].X = orgX - _space;
                RxSensorPinList[i].Y = orgY + (i + 1) * _space;
            }

            for (int i = 0; i < _chipRxPinNum - _chipRxPinNum / 2; i++)
            {
                RxSensorPinList[i + _chipRxPinNum / 2].Direction = Direction.Right;
                RxSensorPinList[i + _chipRxPinNum / 2].X = orgX + width + _space;
                RxSensorPinList[i + _chipRxPinNum / 2].Y = orgY + (i + 1) * _space;
            }

            //draw pin with text
            for (int i = 0; i < TxSensorPinList.Count; i++)
            {
                var pin = TxSensorPinList[i];
                DrawPin(pin);
                System.Windows.Controls.TextBlock ss = new System.Windows.Controls.TextBlock();
                // Labels are numbered from 1 when IsImagerOrMTPID is true for the chip ID and from
                // 0 otherwise. The chip ID comes from AlravikProject when one is set and from the
                // device itself when not.
                if (_touchDevice.AlravikProject != null)
                {
                    if (Shared.Support.IsImagerOrMTPID(_touchDevice.AlravikProject.ChipID))
                    {
                        ss.Text = string.Format("Tx{0}", (i + 1));
                    }
                    else
                    {
                        ss.Text = string.Format("Tx{0}", (i));
                    }
                }
                else
                {
                    if (Shared.Support.IsImagerOrMTPID(_touchDevice.ChipID))
                    {
                        ss.Text = string.Format("Tx{0}", (i + 1));
                    }
                    else
                    {
                        ss.Text = string.Format("Tx{0}", (i));
                    }
                }
                ss.FontSize = 14;
                ss.FontWeight = FontWeights.Bold;
                ss.Foreground = new SolidColorBrush(Colors.White);

                // The text is measured with the label's own font settings so it can be centred on
                // its pin. Top labels sit against the inside of the chip's top edge, and Bottom
                // labels end at the inside of its bottom edge.
                FormattedText formattedText = new FormattedText(
                ss.Text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(ss.FontFamily, ss.FontStyle, ss.FontWeight, ss.FontStretch),
                ss.FontSize,
                System.Windows.Media.Brushes.White);

                var textWidth = formattedText.Width;
                var textHeight = formattedText.Height;
                if (pin.Direction == Direction.Top)
                {
                    Canvas.SetLeft(ss, pin.X - textWidth/2);
                    Canvas.SetTop(ss, pin.Y + _space);
                }
                else if (pin.Direction == Direction.Bottom)
                {
                    Canvas.SetLeft(ss, pin.X - textWidth / 2);
                    Canvas.SetTop(ss, pin.Y - _space - textHeight);
                }

                canvas.Children.Add(ss);
            }

            for (int i = 0; i < RxSensorPinList.Count; i++)
            {
                var pin = RxSensorPinList[i];
                DrawPin(pin);
                System.Windows.Controls.TextBlock ss = new System.Windows.Controls.TextBlock();

                if (_touchDevice.AlravikProject != null)
                {
                    if (Shared.Support.IsImagerOrMTPID(_touchDevice.AlravikProject.ChipID))
                    {
                        ss.Text = string.Format("Rx{0}", (i + 1));
                    }
                    else
                    {
                        ss.Text = string.Format("Rx{0}", (i));
                    }
                }
                else
                {
                    if (Shared.Support.IsImagerOrMTPID(_touchDevice.ChipID))
                    {
                        ss.Text = string.Format("Rx{0}", (i + 1));
                    }
                    else
                    {
                        ss.Text = string.Format("Rx{0}", (i));
                    }
                }
                ss.FontSize = 14;
                ss.FontWeight = FontWeights.Bold;
                ss.Foreground = new SolidColorBrush(Colors.White);

                FormattedText formattedText = new FormattedText(
                ss.Text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(ss.FontFamily, ss.FontStyle, ss.FontWeight, ss.FontStretch),
                ss.FontSize,
                System.Windows.Media.Brushes.White);

                var textWidth = formattedText.Width;
                var textHeight = formattedText.Height;
                // Left labels start 3 units inside the chip's left edge and Right labels end at
                // its right edge, each centred vertically on its pin.
                if (pin.Direction == Direction.Left)
                {
                    Canvas.SetLeft(ss, pin.X + _space + 3);
                    Canvas.SetTop(ss, pin.Y - textHeight / 2);
                }
                else if (pin.Direction == Direction.Right)
                {
                    Canvas.SetLeft(ss, pin.X - _space - textWidth);
                    Canvas.SetTop(ss, pin.Y - textHeight / 2);
                }

                canvas.Children.Add(ss);
            }

            //draw chip
            Rectangle rec = new Rectangle();
            // The outline is added after the pins and labels, so it comes later in the canvas
            // order.
            rec.Stroke = new SolidColorBrush(Colors.White);
            rec.Width = width;
            rec.Height = height;
            Canvas.SetLeft(rec, orgX);
            Canvas.SetTop(rec, orgY);
            canvas.Children.Add(rec);

            //draw text in middle
            System.Windows.Controls.TextBlock tb = new System.Windows.Controls.TextBlock();
            tb.Text = "tormeVan Device";
            tb.FontSize = 20;
            tb.FontWeight = FontWeights.Bold;
            tb.Foreground = new SolidColorBrush(Colors.White);

            FormattedText ft = new FormattedText(
            tb.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
            tb.FontSize,
            System.Windows.Media.Brushes.White);

            // The caption is centred in the chip by measuring its rendered size.
            Canvas.SetLeft(tb, orgX + (width - ft.Width) / 2);
            Canvas.SetTop(tb, orgY + (height - ft.Height) / 2);

            canvas.Children.Add(tb);
        }

        /// <summary>
        /// Draws one sensor pin's lead, a segment one step long from the pin point to the chip
        /// edge, white when a panel pin is attached and blue when not. An attached panel pin is
        /// added to the canvas if it is not already there, then turned and placed so its connection
        /// end meets the pin point. AttachPanelPin inverts these same offsets to find that end from
        /// a mouse position.
        /// </summary>
        private void DrawPin(SensorPin pin)
        {
            Line line = new Line();
            line.StrokeThickness = 2;

            if (pin.PanelPin != null)
            {
                line.Stroke = System.Windows.Media.Brushes.White;
                if (!canvas.Children.Contains(pin.PanelPin))
                {
                    canvas.Children.Add(pin.PanelPin);
                }
            }
            else
            {
                line.Stroke = System.Windows.Media.Brushes.Blue;
            }

            if (pin.Direction == Direction.Top)
            {
                line.X1 = pin.X;
                line.Y1 = pin.Y;
                line.X2 = pin.X;
                line.Y2 = pin.Y + _space;

                // Top panel pins are turned 90 degrees and placed ControlWidth above the pin point
                // and half of ControlHeight to its right; AttachPanelPin's top branch reverses
                // this.
                if (pin.PanelPin != null)
                {
                    RotateTransform skinRotate = new RotateTransform(90);
                    pin.PanelPin.RenderTransform = skinRotate;
                    Canvas.SetTop(pin.PanelPin, pin.Y - pin.PanelPin.ControlWidth);
                    Canvas.SetLeft(pin.PanelPin, pin.X + pin.PanelPin.ControlHeight / 2);
                }
            }
            else if (pin.Direction == Direction.Bottom)
            {
                line.X1 = pin.X;
                line.Y1 = pin.Y;
                line.X2 = pin.X;
                line.Y2 = pin.Y - _space;

                if (pin.PanelPin != null)
                {
                    RotateTransform skinRotate = new RotateTransform(-90);
                    pin.PanelPin.RenderTransform = skinRotate;
                    Canvas.SetTop(pin.PanelPin, pin.Y + pin.PanelPin.ControlWidth);
                    Canvas.SetLeft(pin.PanelPin, pin.X -pin.PanelPin.ControlHeight / 2);
                }
            }
            else if (pin.Direction == Direction.Left)
            {
                line.X1 = pin.X;
                line.Y1 = pin.Y;
                line.X2 = pin.X + _space;
                line.Y2 = pin.Y;

                // Left panel pins get no new RenderTransform here; they sit ControlWidth left of
                // the pin point, centred vertically on it.
                if (pin.PanelPin != null)
                {
                    Canvas.SetTop(pin.PanelPin, pin.Y - pin.PanelPin.ControlHeight / 2);
                    Canvas.SetLeft(pin.PanelPin, pin.X - pin.PanelPin.ControlWidth);
                }
            }
            else if (pin.Direction == Direction.Right)
            {
                line.X1 = pin.X;
                line.Y1 = pin.Y;
                line.X2 = pin.X - _space;
                line.Y2 = pin.Y;

                if (pin.PanelPin != null)
                {
                    // Right panel pins are turned 180 degrees with Filp set, the same orientation
                    // SetPanelPinOrientation gives on the right half of the chip.
                    RotateTransform skinRotate = new RotateTransform(180);
                    pin.PanelPin.RenderTransform = skinRotate;
                    pin.PanelPin.Filp = true;
                    Canvas.SetTop(pin.PanelPin, pin.Y + pin.PanelPin.ControlHeight / 2);
                    Canvas.SetLeft(pin.PanelPin, pin.X + pin.PanelPin.ControlWidth);
                }
            }

            canvas.Children.Add(line);
        }

        /// <summary>
        /// Turns a panel pin to suit the region its top-left corner is in, using the same tests in
        /// the same order as AttachPanelPin. Above the chip's top edge it turns 90 and below the
        /// bottom edge -90. Otherwise, right of the chip's horizontal midpoint it turns 180 with
        /// Filp set, else it gets no turn. Because the vertical tests come first, a point above the
        /// chip counts as top even when it is far to one side.
        /// </summary>
        private void SetPanelPinOrientation(Pin pin, double x, double y)
        {
            int chipTxWidth = _space * (_chipTxPinNum - _chipTxPinNum / 2 + 1);
            int chipRxHeigth = _space * (_chipRxPinNum - _chipRxPinNum / 2 + 1);

            if (y < _orgY)
            {
                RotateTransform skinRotate = new RotateTransform(90);
                pin.RenderTransform = skinRotate;
                pin.Filp = false;
            }
            else if (y > _orgY + chipRxHeigth)
            {
                RotateTransform skinRotate = new RotateTransform(-90);
                pin.RenderTransform = skinRotate;
                pin.Filp = false;
            }
            else if (x > _orgX + (chipTxWidth/2))
            {
                RotateTransform skinRotate = new RotateTransform(180);
                pin.RenderTransform = skinRotate;
                pin.Filp = true;
            }
            else
            {
                RotateTransform skinRotate = new RotateTransform(0);
                pin.RenderTransform = skinRotate;
                pin.Filp = false;
            }
        }
        #endregion

        #region event
        /// <summary>
        /// Takes a pin dragged in from the setup control, but only while the left button is still
        /// down and the setup control has a pin picked. The pin becomes the current pin and a free
        /// pin of this canvas. The setup control's RemoveCurrentPin runs before the pin is added to
        /// this canvas.
        /// </summary>
        private void Canvas_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _setupCtrl.CurrentPin != null)
            {
                this.Cursor = Cursors.Hand;

                CurrentPin = _setupCtrl.CurrentPin;
                // Margin is reset so the Canvas.Left and Canvas.Top values set below are the pin's
                // exact top-left corner.
                CurrentPin.Margin = new System.Windows.Thickness(0);
                _panelPinList.Add(CurrentPin);
                _setupCtrl.RemoveCurrentPin();

                canvas.Children.Add(CurrentPin);

                // Negative mouse coordinates are clamped to zero, so the pin is not placed past
                // the left or top of the canvas.
                var y = e.GetPosition(canvas).Y > 0 ? e.GetPosition(canvas).Y : 0;
                var x = e.GetPosition(canvas).X > 0 ? e.GetPosition(canvas).X : 0;

                Canvas.SetTop(CurrentPin, y);
                Canvas.SetLeft(CurrentPin, x);

                SetPanelPinOrientation(CurrentPin, x, y);
            }
        }

        /// <summary>
        /// Drags the current pin while the left button is held. When a snap happens, CurrentPin
        /// becomes null, so the pin stops following the mouse until it is picked up again.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (CurrentPin != null && e.LeftButton == MouseButtonState.Pressed)
            {
                // Set on every move with the button down, including one the edge check below then
                // ignores.
                _setupCtrl.IsDirty = true;

                var y = e.GetPosition(canvas).Y > 0 ? e.GetPosition(canvas).Y : 0;
                var x = e.GetPosition(canvas).X > 0 ? e.GetPosition(canvas).X : 0;

                // Positions within 10 units of the right or bottom edge are ignored, and the pin
                // stays where it was.
                if (x >= canvas.ActualWidth-10 || y >= canvas.ActualHeight-10)
                {
                    return;
                }

                SetPanelPinOrientation(CurrentPin, x, y);

                // With no snap the pin follows the mouse. If it was attached to a sensor pin, that
                // link is broken, the lead is redrawn blue and the pin goes back into the free
                // list. An attached pin cannot match its own sensor pin, because AttachPanelPin
                // only looks at sensor pins with no panel pin.
                if (!AttachPanelPin(CurrentPin, x, y))
                {
                    Canvas.SetTop(CurrentPin, y);
                    Canvas.SetLeft(CurrentPin, x);

                    foreach (SensorPin pin in TxSensorPinList)
                    {
                        if (pin.PanelPin == CurrentPin)
                        {
                            pin.PanelPin = null;
                            DrawPin(pin);

                            _panelPinList.Add(CurrentPin);
                        }
                    }

                    foreach (SensorPin pin in RxSensorPinList)
                    {
                        if (pin.PanelPin == CurrentPin)
                        {
                            pin.PanelPin = null;
                            DrawPin(pin);

                            _panelPinList.Add(CurrentPin);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works out where the pin's connection end would be if its top-left corner were at x, y in
        /// the orientation for that region. It then looks for a free sensor pin within 5 units in
        /// both X and Y. Only names containing "D" attach to Tx pins, and only names containing "S"
        /// attach to Rx pins. On a match the pin gets its normal colours back, is attached, leaves
        /// the free list, stops being the current pin and is laid out exactly by DrawPin. The
        /// result tells the caller whether that happened.
        /// </summary>
        private bool AttachPanelPin(Pin pin, double x, double y)
        {
            int chipTxWidth = _space * (_chipTxPinNum - _chipTxPinNum / 2 + 1);
            int chipRxHeigth = _space * (_chipRxPinNum - _chipRxPinNum / 2 + 1);
            double tempX = 0;
            double tempY = 0;

            if (y < _orgY)
            {
                // Reverses DrawPin's top placement. If ControlWidth were 60 and ControlHeight 20,
                // a Tx pin point at (140, 70) has its panel pin drawn at left 150, top 10. A mouse
                // at (152, 12) gives (142, 72), which is within 5 in both axes, so the pin snaps.
                tempX = x - pin.ControlHeight / 2; 
                tempY = y + pin.ControlWidth;

                for (int i = 0; i < TxSensorPinList.Count; i++)
                { 
                    if (TxSensorPinList[i].PanelPin == null && Math.Abs(tempX - TxSensorPinList[i].X) < 5 && Math.Abs(tempY - TxSensorPinList[i].Y) < 5 && pin.PinName.Contains("D"))
                    {
                        pin.PinColor = Brushes.Wheat;
                        pin.TextColor = Brushes.Black;

                        TxSensorPinList[i].PanelPin = pin;
                        CurrentPin = null;

                        _panelPinList.Remove(pin);

                        DrawPin(TxSensorPinList[i]);
                        return true;
                    }
                }
            }
            else if (y > _orgY + chipRxHeigth)
            {
                // Reverses DrawPin's bottom placement. All Tx pins are scanned, but only bottom
                // ones lie below the chip and so can match.
                tempX = x + pin.ControlHeight / 2; 
                tempY = y - pin.ControlWidth;

                for (int i = 0; i < TxSensorPinList.Count; i++)
                {
                    if (TxSensorPinList[i].PanelPin == null && Math.Abs(tempX - TxSensorPinList[i].X) < 5 && Math.Abs(tempY - TxSensorPinList[i].Y) < 5 && pin.PinName.Contains("D"))
                    {
                        pin.PinColor = Brushes.Wheat;
                        pin.TextColor = Brushes.Black;

                        TxSensorPinList[i].PanelPin = pin;
                        CurrentPin = null;

                        _panelPinList.Remove(pin);

                        DrawPin(TxSensorPinList[i]);
                        return true;
                    }
                }
            }
            else if (x > _orgX + (chipTxWidth/2))
            {
                // Reverses DrawPin's right placement, where the pin is turned 180 degrees.
                tempY = y - pin.ControlHeight / 2; 
                tempX = x - pin.ControlWidth;

                for (int i = 0; i < RxSensorPinList.Count; i++)
                {
                    if (RxSensorPinList[i].PanelPin == null && Math.Abs(tempX - RxSensorPinList[i].X) < 5 && Math.Abs(tempY - RxSensorPinList[i].Y) < 5 && pin.PinName.Contains("S"))
                    {
                        pin.PinColor = Brushes.Wheat;
                        pin.TextColor = Brushes.Black;

                        RxSensorPinList[i].PanelPin = pin;
                        CurrentPin = null;
                        
                        _panelPinList.Remove(pin);

                        DrawPin(RxSensorPinList[i]);
                        return true;
                    }
                }
            }
            else
            {

                // Reverses DrawPin's left placement, where the pin is not turned.
                tempX = x + pin.ControlWidth; 
                tempY = y + pin.ControlHeight / 2;

                for (int i = 0; i < RxSensorPinList.Count; i++)
                {
                    if (RxSensorPinList[i].PanelPin == null && Math.Abs(tempX - RxSensorPinList[i].X) < 5 && Math.Abs(tempY - RxSensorPinList[i].Y) < 5 && pin.PinName.Contains("S"))
                    {
                        pin.PinColor = Brushes.Wheat;
                        pin.TextColor = Brushes.Black;

                        RxSensorPinList[i].PanelPin = pin;
                        CurrentPin = null;

                        _panelPinList.Remove(pin);

                        DrawPin(RxSensorPinList[i]);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Picks up a pin under the mouse. It walks up from the visual hit to the nearest Control
        /// ancestor and selects it only if that Control is a Pin, so a click on any part inside a
        /// pin picks the whole pin. The selection shows blue with white text until AttachPanelPin
        /// restores the normal colours. Both free and attached pins can be picked up this way.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {


            HitTestResult r = VisualTreeHelper.HitTest(canvas, e.GetPosition(canvas));
            if (r != null)
            {
                DependencyObject obj = r.VisualHit;
                while (obj != null)
                {
                    if (obj is Control)
                    {
                        break;
                    }
                    else
                    {
                        obj = VisualTreeHelper.GetParent(obj);
                    }
                }

                if (obj != null && obj is Pin)
                {
                    CurrentPin = (Pin)obj;
                    CurrentPin.PinColor = Brushes.Blue;
                    CurrentPin.TextColor = Brushes.White;

                    this.Cursor = Cursors.Hand;
                }
            }


        }

        /// <summary>
        /// Ends any drag; the pin stays where it was last moved, free or attached.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CurrentPin = null;
            this.Cursor = Cursors.Arrow;
        }
        #endregion
    }
}
