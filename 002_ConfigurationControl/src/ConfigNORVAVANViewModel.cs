/*
 * Holds a touch configuration and turns it into a display tree of groups and entries. Entries are
 * filtered by user permission, and every modified branch is marked with "*". Any change to the
 * configuration raises ConfigChanged, which re-parses it, rebuilds its production settings and
 * recomputes a CRC16 of the encoded list to compare with the device's value. Device reads and
 * writes run on background workers, with IsExecuting raised while work is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TouchController;
using Shared;

namespace ConfigurationControl
{
    /// <summary>
    /// Touch DLL configuration ViewModel
    /// </summary>
    public class ConfigNORVAVANViewModel : ConfigViewModel
    {
        #region Fields

        private TouchController.ConfigSubPacket _checksum;

        // Config tree structure
        private TreeContents _treeRoot;

        // Frequency List
        private List<string> _freqList;

        #endregion

        #region Events

        /// <summary>
        /// Raised after CloneConfig and after a device read. On the read path it fires from the
        /// BackgroundWorker's thread-pool thread, so handlers that touch WPF controls must marshal
        /// to the UI thread.
        /// </summary>
        public event EventHandler UpdateUIControl;

        #endregion

        #region Constructor

        public ConfigNORVAVANViewModel()
        {
            this.Configuration = new ConfigSetSDTTP1();
            // Subscribing here makes every configuration change re-run parsing and the CRC
            // comparison.
            this.Configuration.ConfigChanged += new EventHandler(this.ConfigChangedHandler);

            _treeRoot = new TreeContents();
            // SubTree is created up front so BuildTree can Clear it on the first call.
            _treeRoot.SubTree = new ObservableCollection<TreeContents>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// When true, BuildSubTree marks every shown entry editable whatever its IsTunable value;
        /// the change applies only from the next BuildTree.
        /// </summary>
        public bool ForceEdit { get; set; }
        
        public List<string> FreqList
        {
            get { return _freqList; } 
            set
            {
                _freqList = value;
                OnPropertyChanged("FreqList");
            }
        }

        public TreeContents TreeRoot
        {
            get
            {
                return _treeRoot;
            }
        }

        public TouchController.ConfigSubPacket Checksum
        {
            get { return _checksum; }
            set { _checksum = value; }
        }

        #endregion

        /// <summary>
        /// Rebuilds the tree from scratch, with one top-level node per subpacket. New nodes take
        /// the subpacket names without stars, so "*" marks from an earlier build are dropped.
        /// </summary>
        public void BuildTree()
        {
            FreqList = ConfigParser.GetFreqList(this.Configuration);

            _treeRoot.SubTree.Clear();

            foreach (var subpacket in this.Configuration.ConfigList)
            {
                TreeContents tree = new TreeContents();
                tree.Name = subpacket.Name;

                BuildSubTree(tree, subpacket.Entries);

                // Only add group has config entries (skip empty group)
                if (tree.Entries.Count > 0 || tree.SubTree.Count > 0)
                {
                    _treeRoot.SubTree.Add(tree);
                }
            }
        }

        /// <summary>
        /// Recursively places entries under root. Scalar entries are listed directly, while array
        /// and map entries become child nodes whose Items are placed beneath them.
        /// </summary>
        private void BuildSubTree(TreeContents root, List<ConfigEntry> entries)
        {
            foreach (var entry in entries)
            {
                // Filter entry
                if(entry.GetID() == 0x00FFFFFF)
                    continue;

                if (ForceEdit)
                {
                    entry.IsEditable = true;
                }
                else
                {
                    entry.IsEditable = entry.IsTunable;
                }

                // A 0xFF in the user's permission list grants every entry. Otherwise the entry's
                // Permission must be in the list, except for entries whose parent node is "Meta
                // Information". Trailing stars are trimmed before that name check because modified
                // marking appends them.
                if (!TouchDevice.CurrentUser.ConfigPermission.Exists(o => o == 0xFF))
                {
                    if (!TouchDevice.CurrentUser.ConfigPermission.Exists(o => o == entry.Permission)
                        && root.Name.TrimEnd('*') != "Meta Information")
                    {
                        continue;
                    }
                }

                TreeContents current = root;

                // Map to UI group
                if (!String.IsNullOrEmpty(entry.Group))
                {
                    // An existing group of that name under root is reused; otherwise a new one is
                    // created and attached with its Parent set, so the star walk below can climb.
                    var group = root.FindGroup(entry.Group);

                    // Create a group if not found
                    if (group == null)
                    {
                        group = new TreeContents();
                        group.Name = entry.Group;
                        root.SubTree.Add(group);
                        group.Parent = root;
                    }

                    current = group;

                    // Each modified entry adds one "*" to its group and every ancestor up to the
                    // subpacket node, whose Parent is unset. Two modified entries in group "G"
                    // under subpacket "P" give "G**" and "P**".
                    if(entry.IsModified)
                    {
                        group.Name = group.Name + "*";
                        var parent = group.Parent;

                        while (parent != null)
                        {
                            parent.Name = parent.Name + "*";
                            parent = parent.Parent;
                        }
                    }
                }
                
                // Show entry that is not array/map

                if (entry.Type != "map" && entry.Type != "array")
                {
                    // ParamChanged pushes edits back through Configuration.UpdateData, and
                    // ParamDirty is routed to the node that lists the entry.
                    current.Entries.Add(entry);
                    entry.ParamChanged += new EventHandler(ParamChanged);
                    entry.ParamDirty += new EventHandler(current.Entry_ParamDirty);
                }

                // Show array/map group
                else
                {
                    // The array or map gets its own node named "[name]" or "<name>", and the
                    // entry's events go to that node.
                    TreeContents tree = new TreeContents();
                    entry.ParamChanged += new EventHandler(ParamChanged);
                    entry.ParamDirty += new EventHandler(tree.Entry_ParamDirty);
                    
                    if (entry.Type == "array")
                    {
                        tree.Name = String.Format("[{0}]", entry.Name);
                    }
                    else if (entry.Type == "map")
                    {
                        tree.Name = String.Format("<{0}>", entry.Name);
                    }
                    else
                    {
                        tree.Name = entry.Name;
                    }

                    tree.Type = entry.Type;

                    tree.Parent = current;
                    current.SubTree.Add(tree);

                    if (entry.IsModified)
                    {
                        tree.Name = tree.Name + "*";
                        var parent = tree.Parent;

                        while (parent != null)
                        {
                            parent.Name = parent.Name + "*";
                            parent = parent.Parent;
                        }
                    }

                    // Recursing with the new node as root nests the items under it. For those
                    // items, the permission exception is checked against this bracketed name.
                    BuildSubTree(tree, entry.Items);
                }
            }
        }

        /// <summary>
        /// The order matters: values are parsed from the configuration first, then production
        /// settings are rebuilt from the list, then the CRC is recomputed over the result.
        /// </summary>
        protected override void ConfigChangedHandler(object sender, EventArgs e)
        {
            ConfigParser.GetTouchConfig(this.Configuration);
            this.Configuration.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
            CompareConfig();
        }

        #region Public Method (Abstract Overrides And Extension)
  
        /// <summary>
        /// Copies production settings and the config list from another configuration, re-parses
        /// values and notifies the UI, with IsExecuting held true throughout.
        /// </summary>
        public override void CloneConfig(IConfiguration config)
        {
            IsExecuting = true;
            this.Configuration.Production = TouchController.AlravikProject.CloneProductionConfig(config.Production);
            this.Configuration.CloneConfigList(config.ConfigList, true);

            // Update Configuration Value
            TouchController.ConfigParser.GetTouchConfig(this.Configuration);
            if (UpdateUIControl != null)
            {
                UpdateUIControl(this, new EventArgs());
            }
            IsExecuting = false;
        }

        public override void CompareConfig()
        {
            IsExecuting = true;
            byte[] configBuffer;
            // The list is encoded with a 40960-byte limit argument, then CRC16 runs over the
            // encoded bytes. Formatting with "X4" gives four uppercase hex digits, so 0x1A2B
            // becomes "1A2B".
            TouchController.ConfigParser.EncodeConfig(out configBuffer, Configuration.ConfigList, 40960u);
            List<byte> bytearray = new List<byte>();
            bytearray.AddRange(configBuffer);
            ushort crc = _crc16.Calculate(bytearray);
            
            CRCValue = crc.ToString("X4");

            string diff = String.Empty;

            // "Unknown" when no device is ready. Otherwise it is a string comparison with the
            // device's CRC text, which therefore must use the same four-digit uppercase form.
            if (TouchDevice != null && TouchDevice.IsDeviceReady)
            {
                if (CRCValue != TouchDevice.ConfigCrcValue)
                {
                    CompareResult = String.Format(" Different ({0})", CRCValue);
                    ConfigDiff = diff;
                }
                else
                {
                    CompareResult = String.Format(" Same ({0})", CRCValue);
                    ConfigDiff = String.Empty;
                }
            }
            else
            {
                ConfigDiff = diff;
                CompareResult = String.Format(" Unknown ({0})", CRCValue);
            }

            IsExecuting = false;
        }

        /// <summary>
        /// Handler hooked to every entry shown in the tree, so any entry edit refreshes the
        /// configuration data.
        /// </summary>
        public void ParamChanged(object sender, EventArgs e)
        {
            Configuration.UpdateData();
        }

        #endregion

        #region Abstract Implementation
        /// <summary>
        /// IsExecuting is cleared at the end of DoWork and again in RunWorkerCompleted. That second
        /// clear covers the case where the read throws, and the exception arrives as e.Error and is
        /// logged.
        /// </summary>
        protected override void ReadConfigAll()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate
            {
                IsExecuting = true;
                TouchDevice.ReadConfigAll(this.Configuration);
                if (UpdateUIControl != null)
                {
                    UpdateUIControl(this, new EventArgs());
                }
                IsExecuting = false;
            };

            bw.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Read configuration failed: {0}", e.Error.Message);
            };

            Logger.AddMessage("Read configuration...");
            bw.RunWorkerAsync();
        }

        protected override void WriteConfigAll()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate
            {
                IsExecuting = true;
                // Modified flags are cleared only when the write reports success; after a failure
                // they stay set, so the next BuildTree still stars those branches.
                if (TouchDevice.WriteConfigAll(this.Configuration, true, true))
                {
                    ClearModifiedFlag();
                }
            };
            bw.RunWorkerCompleted += (o, e) =>
            {
                IsExecuting = false;
                if (e.Error != null)
                    Logger.AddError("Write configuration failed: {0}", e.Error.Message);
            };
            Logger.AddMessage("Write configuration...");
            bw.RunWorkerAsync();
        }
        #endregion

        /// <summary>
        /// Walks every entry of every subpacket, recursing into array and map items so nested
        /// entries are cleared too. Existing tree names keep their stars until BuildTree runs
        /// again.
        /// </summary>
        public void ClearModifiedFlag()
        {
            foreach (var fi in this.Configuration.ConfigList)
            {
                foreach (var entry in fi.Entries)
                {
                    ClearModifiedFlag(entry);
                }
            }
        }

        private void ClearModifiedFlag(TouchController.ConfigEntry entry)
        {
            entry.IsModified = false;

            // Items may be null for plain entries, so recursion stops there.
            if (entry.Items != null)
            {
                foreach (var item in entry.Items)
                {
                    ClearModifiedFlag(item);
                }
            }
        }
    }
}
