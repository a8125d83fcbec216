/*
 * XML root element Commands, with each RuntimeCmd written as a Command item in its list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;

namespace CmdControl
{
    [XmlRoot("Commands")]
    public class RuntimeCmdSet : Model
    {
        private List<RuntimeCmd> _list = new List<RuntimeCmd>();

        [XmlArrayItem("Command")]
        public List<RuntimeCmd> List
        {
            get => _list;
            set => _list = value;
        }
    }
}
