/*
 * Holds the XML-serialized production settings: one sub-config object per test, shared globals,
 * and a set of integer bin codes, which are the result codes assigned to each failure category.
 * Every bin-code setter and every hooked child's PropertyChanged funnel into
 * ProductionConfig_PropertyChanged, which raises the single TestSettingChanged event, so a
 * listener learns that something changed but not what. The parameterless constructor fills in
 * default bin codes, so when the serializer builds an instance, any element absent from the XML
 * keeps its default. Child configs must be created with Init or loaded by the serializer, and then
 * hooked with HookPropertyChangedHandler. Only after that do their changes reach
 * TestSettingChanged. HasDuplicatedBinCode checks that no two enabled failure categories share a
 * code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace TouchController
{
    /// <summary>
    /// The root element name is matched literally when XML is read, so XML written under this name
    /// stops loading if the string is changed, even if the class name stays the same.
    /// </summary>
    [XmlRoot("Production")]
    public class ProductionConfig : Shared.Model
    {
        /// <summary>
        /// Raised with a null EventArgs for every kind of change, whether from a bin-code setter or
        /// from a hooked child, so subscribers cannot tell which setting changed from the event
        /// alone.
        /// </summary>
        public event EventHandler TestSettingChanged;

        /// <summary>
        /// Has no XmlElement attribute, so the serializer uses the property name as the element
        /// name. Like the test configs, it is an auto-property, and assigning a new object does not
        /// subscribe to it.
        /// </summary>
        public ProductionGlobals Globals { get; set; }

		// Test Configs

        [XmlElement("ConnectionModel")]
        public ConnectionTestConfig ConnectionTestConfig { get; set; }

        /// <summary>
        /// The XmlElement string, not the property name, is what the serializer matches. Renaming
        /// the property is harmless to stored XML, but changing this string breaks loading of
        /// existing documents.
        /// </summary>
        [XmlElement("ResetModel")]
        public ResetTestConfig ResetTestConfig { get; set; }

        [XmlElement("HSyncModel")]
        public HSyncTestConfig HSyncTestConfig { get; set; }

        [XmlElement("GSMModel")]
        public GSMTestConfig GSMTestConfig { get; set; }

        [XmlElement("FlashingModel")]
        public FlashingTestConfig FlashingTestConfig { get; set; }

        [XmlElement("NoiseTestModel")]
        public NoiseTestConfig NoiseTestConfig { get; set; }

        /// <summary>
        /// Unlike most of the neighbouring elements, these names have no "Model" suffix, so they
        /// cannot be derived from one naming pattern when editing XML by hand.
        /// </summary>
        [XmlElement("OpenShortsTest")]
        public OpenShortsTestConfig OpenShortsTestConfig { get; set; }

        [XmlElement("PixelTest")]
        public PixelTestConfig PixelTestConfig { get; set; }

		/// <summary>
		/// Assigning any of these test-config properties directly replaces the object without
		/// subscribing to it, so changes to the new instance stay silent until
		/// HookPropertyChangedHandler runs.
		/// </summary>
		[XmlElement("SensitivityTest")]
		public SensitivityTestConfig SensitivityTestConfig { get; set; }
        // Test Configs


		// BinCodes

	#region BinCodes
        private int _binCodeMaxBridgeFail;
        /// <summary>
        /// Every bin-code property below follows this same pattern: compare, store, raise
        /// TestSettingChanged, then raise OnPropertyChanged with the property's name written as a
        /// string literal.
        /// </summary>
        public int BinCodeMaxBridgeFail
        {
            get { return _binCodeMaxBridgeFail; }
            set
            {
              // The equality guard means assigning the current value raises neither notification.
              // Setting BinCodeMaxBridgeFail to 1 right after construction does nothing.
              if (_binCodeMaxBridgeFail != value)
              {
                // The field is stored before either notification, so handlers reading the property
                // see the new value. TestSettingChanged is raised before the named notification.
                _binCodeMaxBridgeFail = value;this.ProductionConfig_PropertyChanged(this, null);
                // The string must match the property name exactly. A copied setter that keeps the
                // old literal would report the wrong property to name-based listeners.
                OnPropertyChanged("BinCodeMaxBridgeFail");
               }
            }
        }

        private int _binCodeI2CFail;
        public int BinCodeI2CFail
        {
            get { return _binCodeI2CFail; }
            set
            {
              if (_binCodeI2CFail != value)
              {
                _binCodeI2CFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeI2CFail");
              }
            }
        }

        private int _binCodeChipSerialFail;
        public int BinCodeChipSerialFail
        {
            get { return _binCodeChipSerialFail; }
            set
            {
              if (_binCodeChipSerialFail != value)
              {
                _binCodeChipSerialFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeChipSerialFail");
              }
            }
        }

        private int _binCodeFirmwareFail;
        public int BinCodeFirmwareFail
        {
            get { return _binCodeFirmwareFail; }
            set
            {
              if (_binCodeFirmwareFail != value)
              {
                _binCodeFirmwareFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeFirmwareFail");
              }
            }
        }

        private int _binCodeConfigFail;
        public int BinCodeConfigFail
        {
            get { return _binCodeConfigFail; }
            set
            {
              if (_binCodeConfigFail != value)
              {
                _binCodeConfigFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeConfigFail");
              }
            }
        }

        private int _binCodeDriveUMinFail;
        public int BinCodeDriveUMinFail
        {
            get { return _binCodeDriveUMinFail; }
            set
            {
              if (_binCodeDriveUMinFail != value)
              {
                _binCodeDriveUMinFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeDriveUMinFail");
              }
            }
        }

        private int _binCodeDriveUMaxFail;
        public int BinCodeDriveUMaxFail
        {
            get { return _binCodeDriveUMaxFail; }
            set
            {
              if (_binCodeDriveUMaxFail != value)
              {
                _binCodeDriveUMaxFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeDriveUMaxFail");
              }
            }
        }

        private int _binCodeDriveAverageFail;
        public int BinCodeDriveAverageFail
        {
            get { return _binCodeDriveAverageFail; }
            set
            {
              if (_binCodeDriveAverageFail != value)
              {
                _binCodeDriveAverageFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeDriveAverageFail");
              }
            }
        }

        private int _binCodeDriveButtonFail;
        public int BinCodeDriveButtonFail
        {
            get { return _binCodeDriveButtonFail; }
            set
            {
              if (_binCodeDriveButtonFail != value)
              {
                _binCodeDriveButtonFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeDriveButtonFail");
              }
            }
        }

        /// <summary>
        /// The uniformity codes default to 23 and 24, which are the two highest defaults, even
        /// though they sit among the drive and sense codes.
        /// </summary>
        private int _binCodeDriveUniformityFail;
        public int BinCodeDriveUniformityFail
        {
            get { return _binCodeDriveUniformityFail; }
            set
            {
              if (_binCodeDriveUniformityFail != value)
              {
                _binCodeDriveUniformityFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeDriveUniformityFail");
              }
            }
        }

        private int _binCodeSenseUMinFail;
        public int BinCodeSenseUMinFail
        {
            get { return _binCodeSenseUMinFail; }
            set
            {
              if (_binCodeSenseUMinFail != value)
              {
                _binCodeSenseUMinFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeSenseUMinFail");
              }
            }
        }

        private int _binCodeSenseUMaxFail;
        public int BinCodeSenseUMaxFail
        {
            get { return _binCodeSenseUMaxFail; }
            set
            {
              if (_binCodeSenseUMaxFail != value)
              {
                _binCodeSenseUMaxFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeSenseUMaxFail");
              }
            }
        }

        private int _binCodeSenseAverageFail;
        public int BinCodeSenseAverageFail
        {
            get { return _binCodeSenseAverageFail; }
            set
            {
              if (_binCodeSenseAverageFail != value)
              {
                _binCodeSenseAverageFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeSenseAverageFail");
              }
            }
        }

        private int _binCodeSenseButtonFail;
        public int BinCodeSenseButtonFail
        {
            get { return _binCodeSenseButtonFail; }
            set
            {
              if (_binCodeSenseButtonFail != value)
              {
                _binCodeSenseButtonFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeSenseButtonFail");
              }
            }
        }

        private int _binCodeSenseUniformityFail;
        public int BinCodeSenseUniformityFail
        {
            get { return _binCodeSenseUniformityFail; }
            set
            {
              if (_binCodeSenseUniformityFail != value)
              {
                _binCodeSenseUniformityFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeSenseUniformityFail");
              }
            }
        }

        private int _binCodePixelInnerFail;
        public int BinCodePixelInnerFail
        {
            get { return _binCodePixelInnerFail; }
            set
            {
              if (_binCodePixelInnerFail != value)
              {
                _binCodePixelInnerFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodePixelInnerFail");
              }
            }
        }

        private int _binCodePixelEdgeFail;
        public int BinCodePixelEdgeFail
        {
            get { return _binCodePixelEdgeFail; }
            set
            {
              if (_binCodePixelEdgeFail != value)
              {
                _binCodePixelEdgeFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodePixelEdgeFail");
              }
            }
        }

        /// <summary>
        /// This code and the baseline-delta code default to -1. HasDuplicatedBinCode skips any
        /// negative code, so these two categories take no part in the uniqueness check.
        /// </summary>
        private int _binCodePixelBaselineFail;
        public int BinCodePixelBaselineFail
        {
            get { return _binCodePixelBaselineFail; }
            set
            {
              if (_binCodePixelBaselineFail != value)
              {
                _binCodePixelBaselineFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodePixelBaselineFail");
              }
            }
        }

        private int _binCodePixelBaselineDeltaFail;
        public int BinCodePixelBaselineDeltaFail
        {
            get { return _binCodePixelBaselineDeltaFail; }
            set
            {
              if (_binCodePixelBaselineDeltaFail != value)
              {
                _binCodePixelBaselineDeltaFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodePixelBaselineDeltaFail");
              }
            }
        }

        private int _binCodePixelButtonFail;
        public int BinCodePixelButtonFail
        {
            get { return _binCodePixelButtonFail; }
            set
            {
              if (_binCodePixelButtonFail != value)
              {
                _binCodePixelButtonFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodePixelButtonFail");
              }
            }
        }

        private int _binCodeNoiseFail;
        public int BinCodeNoiseFail
        {
            get { return _binCodeNoiseFail; }
            set
            {
              if (_binCodeNoiseFail != value)
              {
                _binCodeNoiseFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeNoiseFail");
              }
            }
        }

        /// <summary>
        /// This category defaults to 14, which lies between the pixel-edge code (13) and the
        /// drive-button code (15) in the default numbering.
        /// </summary>
        private int _binCodeOtherFail;
        public int BinCodeOtherFail
        {
            get { return _binCodeOtherFail; }
            set {
              if (_binCodeOtherFail != value)
              {
                _binCodeOtherFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinCodeOtherFail");
              }
            }
        }

        /// <summary>
        /// The name lacks the "Code" infix used above. The serializer takes element names from
        /// property names, so the XML element is BinResetFail, and renaming it would break stored
        /// files.
        /// </summary>
        private int _binResetFail;
        public int BinResetFail
        {
            get { return _binResetFail; }
            set { 
              if (_binResetFail != value)
              {
                _binResetFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinResetFail");
              }
            }
        }

        private int _binHSyncFail;
        public int BinHSyncFail
        {
            get { return _binHSyncFail; }
            set { 
              if (_binHSyncFail != value)
              {
                _binHSyncFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinHSyncFail");
              }
            }
        }

        private int _binGSMFail;
        public int BinGSMFail
        {
            get { return _binGSMFail; }
            set {
              if (_binGSMFail != value)
              {
                _binGSMFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinGSMFail");
              }
            }
        }

		/// <summary>
		/// This is the last bin code. A new one needs a field, a setter in this pattern, a default
		/// in the constructor, and a check in HasDuplicatedBinCode, or duplicates involving it go
		/// undetected.
		/// </summary>
		private int _binSensitivityFail;
		public int BinSensitivityFail
		{
			get { return _binSensitivityFail; }
			set {
              if (_binSensitivityFail != value)
              {
                _binSensitivityFail = value;this.ProductionConfig_PropertyChanged(this, null);
                OnPropertyChanged("BinSensitivityFail");
              }
			}
		}
	#endregion BinCodes

        // BinCodes

        public ProductionConfig()
        {
		#region BinCodes
			// The defaults are assigned through the setters. Every field starts at 0 and every
			// default is non-zero, so each setter takes its change path. TestSettingChanged cannot
			// have subscribers yet, so it does not fire here.
			this.BinCodeMaxBridgeFail = 1;
			this.BinCodeI2CFail = 2;
			this.BinCodeChipSerialFail = 3;
			this.BinCodeFirmwareFail = 4;
			this.BinCodeConfigFail = 5;
			this.BinCodeDriveUMinFail = 6;
			this.BinCodeDriveUMaxFail = 7;
			this.BinCodeDriveAverageFail = 8;
			// Together the non-negative defaults cover 1 through 24 exactly once, so a fresh
			// instance passes HasDuplicatedBinCode.
			this.BinCodeDriveButtonFail = 15;
			this.BinCodeDriveUniformityFail = 23;
			this.BinCodeSenseUMinFail = 9;
			this.BinCodeSenseUMaxFail = 10;
			this.BinCodeSenseAverageFail = 11;
			this.BinCodeSenseButtonFail = 16;
			this.BinCodeSenseUniformityFail = 24;
			this.BinCodePixelInnerFail = 12;
			this.BinCodePixelEdgeFail = 13;
			// A default of -1 marks the category as excluded from the duplicate check. Both
			// baseline codes start that way.
			this.BinCodePixelBaselineFail = -1;
			this.BinCodePixelBaselineDeltaFail = -1;
			this.BinCodePixelButtonFail = 17;
			this.BinCodeNoiseFail = 18;
			this.BinCodeOtherFail = 14;
			this.BinResetFail = 19;
			this.BinHSyncFail = 20;
			this.BinGSMFail = 21;
			this.BinSensitivityFail = 22;
		#endregion
        }

        /// <summary>
        /// Replaces every child config with a new default instance and then hooks them. Event
        /// subscriptions on any objects they replace stay in place, but those objects no longer
        /// belong to this instance.
        /// </summary>
        public void Init()
        {
            Globals = new ProductionGlobals();
            ConnectionTestConfig = new ConnectionTestConfig();
            FlashingTestConfig = new FlashingTestConfig();
            NoiseTestConfig = new NoiseTestConfig();
            OpenShortsTestConfig = new OpenShortsTestConfig();
            PixelTestConfig = new PixelTestConfig();
            ResetTestConfig = new ResetTestConfig();
            HSyncTestConfig = new HSyncTestConfig();
            GSMTestConfig = new GSMTestConfig();
            SensitivityTestConfig = new SensitivityTestConfig();
            // Hooking must come after all the assignments above, because
            // HookPropertyChangedHandler subscribes only to the objects present when it runs.
            HookPropertyChangedHandler();
        }

	/// <summary>
	/// Subscribes the forwarding handler to the globals and to each of the nine test configs,
	/// skipping any that are null. Each call adds one more subscription, so calling it twice on the
	/// same children raises TestSettingChanged twice per change. A deserialized instance needs this
	/// call once its children are populated.
	/// </summary>
	public void HookPropertyChangedHandler()
	{
	  // A child missing from loaded XML stays null and is skipped here instead of throwing. It is
	  // not created, so later access to it can still fail.
	  if (Globals != null)
	  {
	    Globals.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (ConnectionTestConfig != null)
	  {
	    ConnectionTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (FlashingTestConfig != null)
	  {
	    FlashingTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (NoiseTestConfig != null)
	  {
	    NoiseTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (OpenShortsTestConfig != null)
	  {
	    OpenShortsTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (PixelTestConfig != null)
	  {
	    PixelTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (ResetTestConfig != null)
	  {
	    ResetTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (HSyncTestConfig != null)
	  {
	    HSyncTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          if (GSMTestConfig != null)
	  {
	    GSMTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }

          // SensitivityTestConfig is hooked here, although its property was declared after the
          // other test configs. A config added later needs its own block like this, or its changes
          // will not raise TestSettingChanged.
          if (SensitivityTestConfig != null)
	  {
	    SensitivityTestConfig.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ProductionConfig_PropertyChanged);
	  }
	}

    /// <summary>
    /// This handler is shared by child PropertyChanged events and by direct calls from the bin-code
    /// setters, which pass null args. The sender and args are ignored in both cases.
    /// </summary>
    private void ProductionConfig_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
	  // With no subscribers, the event field is null and nothing is raised. This is the case
	  // during construction and deserialization.
	  if (TestSettingChanged != null)
	  {
	    // The sender is always this configuration, not the child that changed, and the args are
	    // null, so a subscriber must re-read whatever settings it depends on.
	    TestSettingChanged(this, null);
	  }
	}

	/// <summary>
	/// Returns true when two or more non-negative bin codes are equal. Negative codes are not
	/// collected, so any number of categories can be set to -1 without counting as duplicates.
	/// </summary>
	public bool HasDuplicatedBinCode()
        {
			List<int> binCodes = new List<int>();

			// The test is >= 0, so 0 counts as a real code. Two categories both set to 0 are
			// reported as duplicates.
			if (this.BinCodeMaxBridgeFail >= 0)
				binCodes.Add(this.BinCodeMaxBridgeFail);

			if (this.BinCodeI2CFail >= 0)
				binCodes.Add(this.BinCodeI2CFail);

			if (this.BinCodeChipSerialFail >= 0)
				binCodes.Add(this.BinCodeChipSerialFail);

			if (this.BinCodeFirmwareFail >= 0)
				binCodes.Add(this.BinCodeFirmwareFail);

			if (this.BinCodeConfigFail >= 0)
				binCodes.Add(this.BinCodeConfigFail);

			if (this.BinCodeDriveUMinFail >= 0)
				binCodes.Add(this.BinCodeDriveUMinFail);

			if (this.BinCodeDriveUMaxFail >= 0)
				binCodes.Add(this.BinCodeDriveUMaxFail);

			if (this.BinCodeDriveAverageFail >= 0)
				binCodes.Add(this.BinCodeDriveAverageFail);
			
			// Each of the 26 codes is checked one by one. The defaults add 24 codes (all but the
			// two -1 baseline codes), so the list starts with 24 entries.
			if (this.BinCodeDriveButtonFail >= 0)
				binCodes.Add(this.BinCodeDriveButtonFail);

			if (this.BinCodeDriveUniformityFail >= 0)
				binCodes.Add(this.BinCodeDriveUniformityFail);
			
			if (this.BinCodeSenseUMinFail >= 0)
				binCodes.Add(this.BinCodeSenseUMinFail);

			if (this.BinCodeSenseUMaxFail >= 0)
				binCodes.Add(this.BinCodeSenseUMaxFail);

			if (this.BinCodeSenseAverageFail >= 0)
				binCodes.Add(this.BinCodeSenseAverageFail);

			if (this.BinCodeSenseButtonFail >= 0)
				binCodes.Add(this.BinCodeSenseButtonFail);
			
			if (this.BinCodeSenseUniformityFail >= 0)
				binCodes.Add(this.BinCodeSenseUniformityFail);

			if (this.BinCodePixelInnerFail >= 0)
				binCodes.Add(this.BinCodePixelInnerFail);

			if (this.BinCodePixelEdgeFail >= 0)
				binCodes.Add(this.BinCodePixelEdgeFail);

			if (this.BinCodePixelBaselineFail >= 0)
				binCodes.Add(this.BinCodePixelBaselineFail);

			if (this.BinCodePixelBaselineDeltaFail >= 0)
				binCodes.Add(this.BinCodePixelBaselineDeltaFail);

			if (this.BinCodePixelButtonFail >= 0)
				binCodes.Add(this.BinCodePixelButtonFail);

			if (this.BinCodeNoiseFail >= 0)
				binCodes.Add(this.BinCodeNoiseFail);

			if (this.BinCodeOtherFail >= 0)
				binCodes.Add(this.BinCodeOtherFail);

			if (this.BinResetFail >= 0)
				binCodes.Add(this.BinResetFail);

			if (this.BinHSyncFail >= 0)
				binCodes.Add(this.BinHSyncFail);

			if (this.BinGSMFail >= 0)
				binCodes.Add(this.BinGSMFail);

			if (this.BinSensitivityFail >= 0)
				binCodes.Add(this.BinSensitivityFail);

			// Distinct is evaluated lazily. It enumerates the list only when Count() is called on
			// the next line, and the list is not modified in between.
			IEnumerable<int> uniqueBinCodes = binCodes.Distinct();

            // Example: with defaults, both counts are 24, so the result is false. Setting
            // BinCodeNoiseFail to 14, the same as BinCodeOtherFail, gives 24 collected but 23
            // distinct, so the result is true. An empty list gives 0 and 0, so the result is
            // false.
            return binCodes.Count != uniqueBinCodes.Count();
        }
    }
}
