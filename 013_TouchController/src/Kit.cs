/*
 * Holds a kit's settings as bindable properties on Model: protocol, chip and description strings,
 * a matrix pixel threshold, a panel ratio, an axis-swap flag, a panel origin and two SNR settings.
 * Each setter stores the new value and calls OnPropertyChanged with the property's own name, but
 * only when the value differs from the stored one, so assigning the current value raises nothing.
 * No setter range-checks or otherwise validates its input.
 */
namespace TouchController
{
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;

    using Shared;

    public class Kit : Model
    {
        /// <summary>
        /// The strings start empty rather than null, so code reading them right after construction
        /// always gets a string.
        /// </summary>
        private string _protocolV = string.Empty;
        private string _chipId = string.Empty;
        private string _desc = string.Empty;
        /// <summary>
        /// These initial values stay in place until a setter changes them; PanelOrigin has no
        /// initializer and starts at the default value of Origin.
        /// </summary>
        private int _matrixPixelThresholdPressedOn = 150;
        private double _panelRatio = -1;
        private bool _isSwapXY;
        private Origin _panelOrigin;
        private int _snrSignalThreshold = 200;
        private int _snrSampleCount = 10;

        public string ProtocolV
        {
            get
            {
                return this._protocolV;
            }
            set
            {
                // String != compares ordinally and is case-sensitive, so changing only the letter
                // case still counts as a change and raises a notification.
                if (this._protocolV != value)
                {
                    this._protocolV = value;
                    this.OnPropertyChanged("ProtocolV");
                }
            }
        }

        public string ChipId
        {
            get
            {
                return this._chipId;
            }
            set
            {
                if (this._chipId != value)
                {
                    this._chipId = value;
                    this.OnPropertyChanged("ChipId");
                }
            }
        }

        public string Desc
        {
            get
            {
                return this._desc;
            }
            set
            {
                if (this._desc != value)
                {
                    this._desc = value;
                    this.OnPropertyChanged("Desc");
                }
            }
        }

        public int MatrixPixelThresholdPressedOn
        {
            get
            {
                return this._matrixPixelThresholdPressedOn;
            }
            set
            {
                if (this._matrixPixelThresholdPressedOn != value)
                {
                    this._matrixPixelThresholdPressedOn = value;
                    this.OnPropertyChanged("MatrixPixelThresholdPressedOn");
                }
            }
        }

        /// <summary>
        /// Doubles are compared with !=, so only an exactly equal value suppresses the
        /// notification. A NaN never equals itself, so assigning NaN notifies every time.
        /// </summary>
        public double PanelRatio
        {
            get
            {
                return this._panelRatio;
            }
            set
            {
                if (this._panelRatio != value)
                {
                    this._panelRatio = value;
                    this.OnPropertyChanged("PanelRatio");
                }
            }
        }

        /// <summary>
        /// A bool can only toggle, so each assignment of the opposite value raises exactly one
        /// notification.
        /// </summary>
        public bool IsSwapXY
        {
            get
            {
                return this._isSwapXY;
            }
            set
            {
                if (this._isSwapXY != value)
                {
                    this._isSwapXY = value;
                    this.OnPropertyChanged("IsSwapXY");
                }
            }
        }

        public Origin PanelOrigin
        {
            get
            {
                return this._panelOrigin;
            }
            set
            {
                if (this._panelOrigin != value)
                {
                    this._panelOrigin = value;
                    this.OnPropertyChanged("PanelOrigin");
                }
            }
        }

        public int SNRSignalThreshold
        {
            get
            {
                return this._snrSignalThreshold;
            }
            set
            {
                if (this._snrSignalThreshold != value)
                {
                    this._snrSignalThreshold = value;
                    this.OnPropertyChanged("SNRSignalThreshold");
                }
            }
        }

        public int SNRSampleCount
        {
            get
            {
                return this._snrSampleCount;
            }
            set
            {
                if (this._snrSampleCount != value)
                {
                    this._snrSampleCount = value;
                    this.OnPropertyChanged("SNRSampleCount");
                }
            }
        }
    }
}
