using System.Xml.Serialization;

namespace TouchController
{
    /// <summary>
    /// Declares no sections of its own and relies on whatever the base class provides.
    /// </summary>
    [XmlRoot("Configuration")] //this name defines the root XML element name when serializing an instance of this class
    public class ConfigSetSDTTP1 : ConfigSetBase
    {
        public ConfigSetSDTTP1()
        {
        }
    }
}
