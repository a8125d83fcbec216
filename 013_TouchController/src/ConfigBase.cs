/*
 * Abstract base for configuration models that keep a hex-text view of their own encoded bytes.
 * Subclasses supply the encoding, decoding and copying members. UpdateText encodes the model and
 * stores the bytes as space-separated hex words in Text, unless IsBatchUpdate is set. Changing
 * Text raises PropertyChanged and then DataChanged. DataValidation checks that Text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    public abstract class ConfigBase : Model
    {
        public event EventHandler DataChanged;
        private ushort _checkSum;
        private bool _isBatchUpdate;

        [XmlIgnoreAttribute()]
        public bool IsBatchUpdate
        {
            get { return this._isBatchUpdate; }
            set { this._isBatchUpdate = value; }
        }

        [XmlIgnoreAttribute()]
        public ushort CheckSum
        {
            get
            {
                return _checkSum;
            }
            set
            {
                // Setting an equal value returns early, so PropertyChanged fires only on a real
                // change.
                if (_checkSum == value)
                {
                    return;
                }
                _checkSum = value;
                OnPropertyChanged("CheckSum");
            }
        }

        private string _text = string.Empty;

        [XmlIgnoreAttribute()]
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                if (_text != value)
                {
                    _text = value;
                    OnPropertyChanged("Text");

                    // DataChanged is raised only when Text actually changes, and it is sent with
                    // null event args.
                    if (DataChanged != null)
                    {
                        DataChanged(this, null);
                    }
                }
            }
        }

        public void UpdateText()
        {
            // While IsBatchUpdate is true, Text is left stale; UpdateText must be called again
            // after clearing the flag to resync it.
            if (!this.IsBatchUpdate)
            {
                List<byte> buffer = this.Encode();
                this.Text = BytesConverter.BytesToSpaceSeparatedHexWords(buffer);
            }
        }

        /// <summary>
        /// return empty string for passing validation; otherwise, return error message
        /// Description needds to be finished in children classes
        /// </summary>
        /// <returns></returns>
        public virtual string DataValidation()
        {
            // Drops the last four characters, then treats '0' and 'F' as blanks, so text made only
            // of those counts as empty. For example, "0000 FFFF 1A2B" becomes "0000 FFFF ", which
            // is blank and fails. Text must hold at least four characters, or Remove throws.
            string text = Text.Remove(Text.Length - 4, 4).Replace('0', ' ').Replace('F', ' ').Trim();
            if (String.IsNullOrEmpty(text))
                return "cannot be empty!";
            return string.Empty;
        }

        public abstract bool Decode(List<byte> buffer);

        public abstract List<byte> Encode();

        public abstract void SetReference(ConfigBase config);

        public abstract bool Compare(string content);

        public abstract void Clone(ConfigBase config);

        public abstract void Clear();

        public abstract void Init();
    }
}
