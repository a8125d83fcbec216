/*
 * Holds the touch-tuning values shared by the private configuration types as short and byte fields
 * with nonzero starting values. Each value is exposed through a property whose setter ignores an
 * unchanged value and otherwise raises OnPropertyChanged and calls UpdateText. Clone copies these
 * values and the checksum from another PrivateConfigBase and keeps it as RefConfig. SetReference
 * only records the reference, and Clear zeroes the values. CurrentUser and RefConfig carry
 * XmlIgnore, so XML serialization writes the tuning values but neither of these two references.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    public class PrivateConfigBase : ConfigBase
    {
        /// <summary>
        /// These starting values hold only for a new instance; Clear sets every numeric one of them
        /// to zero, so a cleared config no longer matches them.
        /// </summary>
        short _maximumBlobs = 24;
        short _fingerEnergyMinimum = 120;
        short _deBouncingThreshold = 2000;
        short _deBouncingFrames = 8;
        ScanCycleMode _scanCycle = ScanCycleMode.Cycles8;
        short _stylusPeakMinimum = 80;
        short _thresholdEdgeMaximum = 170;
        short _thresholdNoiseMaximum = 400;
        short _thresholdNoiseMinimum = 50;      
        byte _gSelect;
        
        User _currentUser;
        /// <summary>
        /// Unlike the tuning setters, this one notifies even when the same user is assigned again
        /// and does not call UpdateText, so changing the user leaves the text as it was.
        /// </summary>
        [XmlIgnoreAttribute]
        public User CurrentUser
        {
            get { return _currentUser; }
            set
            {
                _currentUser = value;
                OnPropertyChanged("CurrentUser");
            }
        }
        /// <summary>
        /// Shared backing field: the derived class hides RefConfig with its own property of the
        /// same name, but that property reads and writes this same field.
        /// </summary>
        protected PrivateConfigBase _refConfig;

        public override void Init()
        {
        }

        /// <summary>
        /// Each tuning property follows one pattern: an equal value returns early with no event and
        /// no UpdateText, so repeated assignments, as in Clone, only notify for values that
        /// actually change.
        /// </summary>
        public short ThresholdNoiseMinimum
        {
            get { return _thresholdNoiseMinimum; }
            set
            {
                if (_thresholdNoiseMinimum == value)
                {
                    return;
                }
                _thresholdNoiseMinimum = value;
                OnPropertyChanged("ThresholdNoiseMinimum");
                UpdateText();
            }
        }

        public short ThresholdNoiseMaximum
        {
            get { return _thresholdNoiseMaximum; }
            set
            {
                if (_thresholdNoiseMaximum == value)
                {
                    return;
                }
                _thresholdNoiseMaximum = value;
                OnPropertyChanged("ThresholdNoiseMaximum");
                UpdateText();
            }
        }

        public short ThresholdEdgeMaximum
        {
            get { return _thresholdEdgeMaximum; }
            set
            {
                if (_thresholdEdgeMaximum == value)
                {
                    return;
                }
                _thresholdEdgeMaximum = value;
                OnPropertyChanged("ThresholdEdgeMaximum");
                UpdateText();
            }
        }

        public short FingerEnergyMinimum
        {
            get { return _fingerEnergyMinimum; }
            set
            {
                if (_fingerEnergyMinimum == value)
                {
                    return;
                }
                _fingerEnergyMinimum = value;
                OnPropertyChanged("FingerEnergyMinimum");
                UpdateText();
            }
        }

        public short MaximumBlobs
        {
            get { return _maximumBlobs; }
            set
            {
                if (_maximumBlobs == value)
                {
                    return;
                }
                _maximumBlobs = value;
                OnPropertyChanged("MaximumBlobs");
                UpdateText();
            }
        }

        public short StylusPeakMinimum
        {
            get { return _stylusPeakMinimum; }
            set
            {
                if (_stylusPeakMinimum == value)
                {
                    return;
                }
                _stylusPeakMinimum = value;
                OnPropertyChanged("StylusPeakMinimum");
                UpdateText();
            }
        }
       
        /// <summary>
        /// A byte, unlike the short values around it, so it holds 0 to 255.
        /// </summary>
        public byte GSelect
        {
            get { return _gSelect; }
            set
            {
                if (_gSelect == value)
                {
                    return;
                }
                _gSelect = value;
                OnPropertyChanged("GSelect");
                UpdateText();
            }
        }

        public short DeBouncingThreshold
        {
            get { return _deBouncingThreshold; }
            set
            {
                if (_deBouncingThreshold == value)
                {
                    return;
                }
                _deBouncingThreshold = value;
                OnPropertyChanged("DeBouncingThreshold");
                UpdateText();
            }
        }

        /// <summary>
        /// Clear resets this to Cycles8 rather than to a zero value.
        /// </summary>
        public ScanCycleMode ScanCycle
        {
            get { return _scanCycle; }
            set
            {
                if (_scanCycle == value)
                {
                    return;
                }
                _scanCycle = value;
                OnPropertyChanged("ScanCycle");
                UpdateText();
            }
        }

        public short DeBouncingFrames
        {
            get { return _deBouncingFrames; }
            set
            {
                if (_deBouncingFrames == value)
                {
                    return;
                }
                _deBouncingFrames = value;
                OnPropertyChanged("DeBouncingFrames");
                UpdateText();
            }
        }

        /// <summary>
        /// Compared by reference, not by content, so assigning a separate config with equal values
        /// still replaces the reference and notifies.
        /// </summary>
        [XmlIgnoreAttribute]
        public PrivateConfigBase RefConfig
        {
            get { return _refConfig; }
            set
            {
                if (!ReferenceEquals(_refConfig, value))
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        public override bool Decode(List<Byte> buffer)
        {
            return false;
        }

        public override List<Byte> Encode()
        {
            return null;
        }

        /// <summary>
        /// Returns an empty string when the base check finds nothing, and otherwise the base
        /// message with a prefix naming this section, so callers can tell which part of the
        /// configuration failed.
        /// </summary>
        public override string DataValidation()
        {
            var str = base.DataValidation();

            if (!string.IsNullOrEmpty(str))
            {
                return "Private Configuration " + str;
            }

            return string.Empty;
        }

        /// <summary>
        /// Matches only when content equals Text exactly under ordinal string equality, so any
        /// whitespace or case difference counts as a mismatch.
        /// </summary>
        public override bool Compare(string content)
        {
            return (Text == content);
        }

        public override void SetReference(ConfigBase config)
        {
            // A config that is not a PrivateConfigBase, or null, clears the reference rather than
            // throwing, because the as cast yields null.
            RefConfig = config as PrivateConfigBase;
        }

        public override void Clone(ConfigBase config)
        {
            // Anything other than a PrivateConfigBase, including null, is ignored and leaves every
            // value as it was.
            var ts = config as PrivateConfigBase;

            if (null != ts)
            {
                // The source is kept as the reference before copying; because each setter runs on
                // its own, every value that differs raises its own change event and calls
                // UpdateText.
                RefConfig = ts;

                // Clone Public Property
                CheckSum = ts.CheckSum;

                MaximumBlobs = ts.MaximumBlobs;
                FingerEnergyMinimum = ts.FingerEnergyMinimum;
                DeBouncingThreshold = ts.DeBouncingThreshold;
                DeBouncingFrames = ts.DeBouncingFrames;
                GSelect = ts.GSelect;
                ScanCycle = ts.ScanCycle;
                StylusPeakMinimum = ts.StylusPeakMinimum;

                ThresholdEdgeMaximum = ts.ThresholdEdgeMaximum;                
                ThresholdNoiseMaximum = ts.ThresholdNoiseMaximum;
                ThresholdNoiseMinimum = ts.ThresholdNoiseMinimum;             
            }
        }

        public override void Clear()
        {
            // Zero rather than the field starting values (24, 120, 2000 and so on); CurrentUser
            // and RefConfig are left untouched.
            MaximumBlobs = (0);
            FingerEnergyMinimum = (0);
            DeBouncingThreshold = (0);
            DeBouncingFrames = (0);
            GSelect = (0);
            // The scan cycle goes back to Cycles8, the same value the field starts with.
            ScanCycle = (ScanCycleMode.Cycles8);
            StylusPeakMinimum = (0);
            ThresholdEdgeMaximum = (0);
            ThresholdNoiseMaximum = (0);
            ThresholdNoiseMinimum = (0);
            // The checksum is cleared too, so a cleared config does not keep the checksum of
            // earlier content.
            CheckSum = (0);
        }         
    }
}
