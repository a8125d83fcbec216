/*
 * A node of the configuration tree that holds its name, value, type, parent, child nodes and
 * entries. IsExpanded and IsSelected raise change notifications only when the value really
 * changes, so TreeView bindings stay in step without loops. A trailing "*" on Name marks unsaved
 * changes and is passed up to every ancestor.
 */
using System.Collections.ObjectModel;
using Shared;
using TouchController;

namespace ConfigurationControl
{
    public class TreeContents : Model
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public TreeContents Parent { get; set; }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public ObservableCollection<TreeContents> SubTree { get; set; }
        /// <summary>
        /// For an array, this counts entries when there are no child nodes and child nodes
        /// otherwise. Other types add both counts, so 3 entries and 2 children give "{5}". The
        /// doubled braces print literal braces.
        /// </summary>
        public string NumOfChildren
        {
            get
            {
                if (Type == "array")
                {
                    if (SubTree.Count == 0)
                    {
                        return string.Format("{{{0}}}", Entries.Count);
                    }
                    else
                    {
                        return string.Format("{{{0}}}", SubTree.Count);
                    }
                }
                else if (Type == "map")
                {
                    return string.Format("{{{0}}}", Entries.Count + SubTree.Count);
                }
                else
                {
                    return string.Format("{{{0}}}", Entries.Count + SubTree.Count);
                }
            }
        }

        /// <summary>
        /// Existing stars are removed before one is added, so repeated calls leave "Gain*" rather
        /// than "Gain**". Ancestors take the same flag, whatever the state of their other children.
        /// </summary>
        public void UpdateDirtyFlag(bool dirty)
        {
            if (dirty)
            {
                Name = Name.Replace("*", "") + "*";
            }
            else
            {
                Name = Name.Replace("*", "");
            }
            if (Parent != null)
            {
                Parent.UpdateDirtyFlag(dirty);
            }
            OnPropertyChanged("Name");
        }

        /// <summary>
        /// Senders that are not ConfigEntry objects are ignored.
        /// </summary>
        public void Entry_ParamDirty(object sender, System.EventArgs e)
        {
            ConfigEntry entry = sender as ConfigEntry;
            if (entry != null)
            {
                UpdateDirtyFlag(entry.IsModified);
            }
        }

        public ObservableCollection<ConfigEntry> Entries { get; set; }

        public TreeContents()
        {
            SubTree = new ObservableCollection<TreeContents>();
            Entries = new ObservableCollection<ConfigEntry>();
        }

        /// <summary>
        /// Searches direct children only and returns the first exact name match, or null. Names
        /// carry any "*" dirty marker.
        /// </summary>
        public TreeContents FindGroup(string group)
        {
            foreach (TreeContents entry in SubTree)
            {
                if (entry.Name == group)
                {
                    return entry;
                }
            }
            return null;
        }
    }
}
