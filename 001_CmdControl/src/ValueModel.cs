/*
 * One selectable option for a RuntimeCmd: an integer Value and its display Text, both XML
 * attributes. RuntimeCmd searches the Values list for SelectedValue to set SelectedIndex. Setters
 * notify only on a real change, and Text uses ordinal string equality.
 */
using System.Xml.Serialization;
using Shared;

namespace CmdControl
{
    public class ValueModel : Model
    {
        private string _text;
        private int _value;

        [XmlAttribute("Value")]
        public int Value
        {
            get => _value;
            set
            {
                if (_value == value)
                {
                    return;
                }

                _value = value;
                OnPropertyChanged("Value");
            }
        }

        [XmlAttribute("Text")]
        public string Text
        {
            get => _text;
            set
            {
                if (_text == value)
                {
                    return;
                }

                _text = value;
                OnPropertyChanged("Text");
            }
        }
    }
}
