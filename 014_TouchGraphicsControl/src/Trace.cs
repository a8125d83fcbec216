/*
 * Holds the look of one touch trace, all derived from one colour string that GetColor returns for
 * the given id. The constructor parses that colour, builds two translucent variants and two opaque
 * pens, and creates a TouchPoint icon bound to this object. The colour and icon-size setters raise
 * change notifications only when the value actually differs.
 */
using System.Windows.Media;

namespace TouchGraphicsControl
{
    class Trace : Shared.Model
    {
        #region private member

        private Color _color1;
        private Color _color2;
        private Pen _drawingPen;
        private Pen _fineDrawingPen;

        private TouchPoint _touchIcon;

        /// <summary>
        /// Default icon size is 18 by 18; changing either dimension notifies the bound icon.
        /// </summary>
        private int _iconWidth = 18;

        private int _iconHeight = 18;

        #endregion


        #region construction

        public Trace(int id)
        {
            // The icon's DataContext is this trace, so its bindings read Color1, Color2, IconWidth
            // and IconHeight from here.
            this._touchIcon = new TouchPoint() { DataContext = this };

            var color = (Color)ColorConverter.ConvertFromString(GetColor(id));
            // Only alpha changes: 200 of 255 for Color1 and 180 for Color2, keeping RGB, so parsed
            // red (255,0,0) gives Color1 (200,255,0,0).
            this.Color1 = Color.FromArgb(200, color.R, color.G, color.B);
            this.Color2 = Color.FromArgb( 180, color.R, color.G, color.B);

            // Both pens keep the parsed colour at full opacity, only their widths differ.
            _drawingPen = new Pen(new SolidColorBrush(color), 2);
            _fineDrawingPen = new Pen(new SolidColorBrush(color), 1.5);
        }


        #endregion


        #region public member

        public Pen DrawingPen
        {
            get
            {
                return _drawingPen;
            }
        }

        public Pen FineDrawingPen
        {
            get
            {
                return _fineDrawingPen;
            }
        }

        public TouchPoint TouchIcon
        {
            get
            {
                return _touchIcon;
            }
        }

        public Color Color1
        {
            get
            {
                return _color1;
            }

            set
            {
                // Assigning an equal colour skips OnPropertyChanged, so bindings are not refreshed
                // needlessly.
                if (_color1 != value)
                {
                    _color1 = value;
                    OnPropertyChanged("Color1");
                }
            }
        }

        public Color Color2
        {
            get
            {
                return _color2;
            }

            set
            {
                if (_color2 != value)
                {
                    _color2 = value;
                    OnPropertyChanged("Color2");
                }
            }
        }

        public int IconWidth
        {
            get
            {
                return _iconWidth;
            }

            set
            {
                if (_iconWidth != value)
                {
                    _iconWidth = value;
                    OnPropertyChanged("IconWidth");
                }
            }
        }

        public int IconHeight
        {
            get
            {
                return _iconHeight;
            }

            set
            {
                if (_iconHeight != value)
                {
                    _iconHeight = value;
                    OnPropertyChanged("IconHeight");
                }
            }
        }

        #endregion
    }
}
