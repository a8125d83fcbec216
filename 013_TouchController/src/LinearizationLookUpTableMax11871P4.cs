/*
 * Adds a typed reference-table link to LinearizationLookUpTableBase; the table data and its
 * clearing stay with the base class. SetReference and Clone run the base logic first and then
 * record the given table as RefConfig. Clone does this only when the table is of this same class.
 */
using Shared;
using System.Xml.Serialization;
// ReSharper disable MemberCanBePrivate.Global


namespace TouchController
{
    public class LinearizationLookUpTableMax11871P4 : LinearizationLookUpTableBase
    {
        /// <summary>
        /// XmlIgnore keeps the link out of XML output; the getter yields null when the stored
        /// reference is another class.
        /// </summary>
        [XmlIgnore]
        public LinearizationLookUpTableMax11871P4 RefConfig
        {
            get => _refConfig as LinearizationLookUpTableMax11871P4;
            set
            {
                if (!ReferenceEquals(_refConfig, value))
                {
                    _refConfig = value;
                    OnPropertyChanged(nameof(RefConfig));
                }
            }
        }

        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as LinearizationLookUpTableMax11871P4;
        }

        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            if (config is LinearizationLookUpTableMax11871P4 cfg)
            {
                RefConfig = cfg;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }
}
