using System.Windows.Controls;
using System.Windows.Media;

namespace SensorSetupGraphicsControl
{
    /// <summary>
    /// A panel pin that is dragged between the tray, the setup canvas and the chip drawing. The
    /// name starts with "D" for a drive line and "S" for a sense line.
    /// </summary>
    public partial class Pin : UserControl
    {
        private bool _filp;

        public Pin()
        {
            InitializeComponent();
        }

        public string PinName
        {
            get { return PinText.Text; }
            set { PinText.Text = value; }
        }

        public Brush PinColor
        {
            get { return PinBorder.Background; }
            set { PinBorder.Background = value; }
        }

        public Brush TextColor
        {
            get { return PinText.Foreground; }
            set { PinText.Foreground = value; }
        }

        /// <summary>
        /// Set when the pin itself is turned by 180 degrees; the name is then turned back so it
        /// still reads upright.
        /// </summary>
        public bool Filp
        {
            get { return _filp; }
            set
            {
                _filp = value;
                PinText.RenderTransform = new RotateTransform(_filp ? 180 : 0);
            }
        }

        /// <summary>
        /// Unrotated size of the pin, which the drawing uses to place a turned pin at a chip lead.
        /// </summary>
        public double ControlWidth
        {
            get { return Width; }
        }

        public double ControlHeight
        {
            get { return Height; }
        }
    }
}
