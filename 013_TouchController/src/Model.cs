/*
 * Collects a touch device's configuration parts (touch settings, one calibration table plus a list
 * of them, private settings, X and Y linearization tables and optional stylus X and Y tables)
 * under an XML root named Configuration, with attributes giving each part an element name. Public
 * virtual properties expose the parts, which are held in private auto-properties. Changes funnel
 * into one ConfigChanged event through UpdateData: setting ConfigList, cloning a list in, changing
 * DefaultFreqIndex, or a DataChanged event from any part that HookDataChangeEvent subscribed to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;

namespace TouchController
{
	[XmlRoot("Configuration")]
	public class ConfigSetBase : Shared.Model, IConfiguration
	{
		#region event handler
		public event EventHandler ConfigChanged;
		#endregion

		#region member Vars
		/// <summary>
		/// Starts at -1 until a value is set.
		/// </summary>
		private int _defaultFreqIndex = -1;
		private List<ConfigSubPacket> _configList;
		private ProductionConfig _production;
		#endregion
		
		#region construtor
		/// <summary>
		/// Creates and initialises the five core parts; the stylus tables, Production and the
		/// config list stay null until assigned.
		/// </summary>
		public ConfigSetBase()
		{
			_touchConfigBase = new TouchConfigBase();
			_calibrationTableBase = new CalibrationTableBase();
			_privateConfigBase = new PrivateConfigBase();
			_lookupTableXBase = new LinearizationLookUpTableBase();
			// The X table gets type 0 and the Y table type 1, their only difference at
			// construction.
			_lookupTableXBase.TableType = 0;
			_lookupTableYBase = new LinearizationLookUpTableBase();
			_lookupTableYBase.TableType = 1;
			_calibrationTableList = new List<CalibrationTableBase>();

			_touchConfigBase.Init();
			_calibrationTableBase.Init();
			_privateConfigBase.Init();
			_lookupTableXBase.Init();
			_lookupTableYBase.Init();
		}
		#endregion
		
		#region public methods
		[XmlElement("TouchConfiguration")]
		private TouchConfigBase _touchConfigBase { get; set; }
		[XmlElement("CalibrationTable")]
		private CalibrationTableBase _calibrationTableBase { get; set; }
		[XmlElement("PrivateConfiguration")]
		private PrivateConfigBase _privateConfigBase { get; set; }
		[XmlElement("LookUpTableX")]
		private LinearizationLookUpTableBase _lookupTableXBase { get; set; }
		[XmlElement("LookUpTableY")]
		private LinearizationLookUpTableBase _lookupTableYBase { get; set; }
		[XmlElement("StylusLookUpTableX")]
		private LinearizationLookUpTableBase _stylusLookupTableXBase { get; set; }
		[XmlElement("StylusLookUpTableY")]
		private LinearizationLookUpTableBase _stylusLookupTableYBase { get; set; }
		[XmlArrayItem("Item")]
		public List<CalibrationTableBase> _calibrationTableList { get; set; }

		[XmlIgnore]
		public virtual TouchConfigBase TouchConfig
		{
			get { return _touchConfigBase; }
			set { _touchConfigBase = value; }
		}

		[XmlIgnore]
		public virtual CalibrationTableBase CalibrationTable
		{
			get { return _calibrationTableBase; }
			set { _calibrationTableBase = value; }
		}
		[XmlIgnore]
		public virtual PrivateConfigBase PrivateConfig
		{
			get { return _privateConfigBase; }
			set { _privateConfigBase = value; }
		}
		[XmlIgnore]
		public virtual LinearizationLookUpTableBase LookupTableX
		{
			get { return _lookupTableXBase; }
			set { _lookupTableXBase = value; }
		}
		[XmlIgnore]
		public virtual LinearizationLookUpTableBase LookupTableY
		{
			get { return _lookupTableYBase; }
			set { _lookupTableYBase = value; }
		}
		[XmlIgnore]
		public virtual LinearizationLookUpTableBase StylusLookupTableX
		{
			get { return _stylusLookupTableXBase; }
			set { _stylusLookupTableXBase = value; }
		}
		[XmlIgnore]
		public virtual LinearizationLookUpTableBase StylusLookupTableY
		{
			get { return _stylusLookupTableYBase; }
			set { _stylusLookupTableYBase = value; }
		}
		[XmlIgnore]
		public virtual List<CalibrationTableBase> CalibrationTableList
		{
			get { return _calibrationTableList; }
			set { _calibrationTableList = value; }
		}

		[XmlIgnore]
		public int DefaultFreqIndex
		{
			get { return _defaultFreqIndex; }
			set 
			{ 
				// A change raises both a property notification and ConfigChanged through
				// DataChanged; setting the same value again raises neither.
				if (_defaultFreqIndex != value)
				{
					_defaultFreqIndex = value; 
					OnPropertyChanged("DefaultFreqIndex");
					DataChanged(this, null);
				}
			}
		}
		[XmlIgnore]
		public List<ConfigSubPacket> ConfigList 
		{
			get { return _configList; }
			// Stores the caller's list reference as is, unlike CloneConfigList, and raises
			// ConfigChanged on every set.
			set { _configList = value; UpdateData(); }
		}
		[XmlIgnore]
		public ProductionConfig Production
		{
			get { return _production; }
			// Setting Production raises no change event.
			set { _production = value; }
		}
		#endregion

		#region protected methods
		/// <summary>
		/// The constructor does not call this, so a derived class must call it once the parts
		/// exist; the stylus tables and the calibration list are not hooked, and a part replaced
		/// through its property is left unhooked.
		/// </summary>
		protected void HookDataChangeEvent()
		{
			_touchConfigBase.DataChanged += new EventHandler(DataChanged);
			_calibrationTableBase.DataChanged += new EventHandler(DataChanged);
			_privateConfigBase.DataChanged += new EventHandler(DataChanged);
			_lookupTableXBase.DataChanged += new EventHandler(DataChanged);
			_lookupTableYBase.DataChanged += new EventHandler(DataChanged);
		}

		protected void DataChanged(object sender, EventArgs e)
		{
			UpdateData();
		}
		#endregion

		#region virtual functions
		/// <summary>
		/// Empty hook for derived classes to override.
		/// </summary>
		public virtual void UpdateFrequency()
		{
		}
		public void CloneConfigList(List<ConfigSubPacket> configlist, bool bUpdate = true)
		{
			// A null list is ignored: the current list stays and no event fires.
			if (configlist != null)
			{
				_configList = new List<ConfigSubPacket>();
				foreach (ConfigSubPacket subPack in configlist)
				{
					// Each packet's Clone() result goes into a fresh list, so the stored list
					// object is never the caller's.
					_configList.Add(subPack.Clone());
				}

                // Passing false fills the list without raising ConfigChanged.
                if (bUpdate)
                    UpdateData();
			}
		}
		#endregion

		#region other public functions
		public void UpdateData()
		{
			if (ConfigChanged != null)
				ConfigChanged(this, null);
		}
		#endregion
	}

	/// <summary>
	/// Shares its base's XML root and adds no members of its own.
	/// </summary>
	[XmlRoot("Configuration")]
	public class ConfigSetSDTTP2 : ConfigSetBase
	{
		#region constructor
		public ConfigSetSDTTP2()
		{
		}
		#endregion
	}
}
