/*
 * Keeps a grid of per-pixel gain values, TableTxCount rows by TableRxCount columns, stored
 * row-major in one list, and converts it to text for editing and to bytes for the device. Init and
 * the TableText setter rebuild the list through InitTable and then hook each new entry so its
 * changes call UpdateText. The text form parsed back must have exactly the grid's shape. Encode
 * emits one byte per cell and Decode reads nothing, while SetReference, Clone and Clear work entry
 * by entry like the linearization tables. PixelLookUpTableP11 only retypes RefConfig.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;

using Shared;

namespace TouchController
{
    public class PixelLookUpTableBase : ConfigBase
    {
        /// <summary>
        /// Backing field shared with the subclass's typed RefConfig.
        /// </summary>
        protected PixelLookUpTableBase _refConfig = null;

        public const short PIXEL_GAIN_TABLE = 0;
        public const short SIGNAL_PEAK_TABLE = 1;

        /// <summary>
        /// The default grid is 32 by 20; a configuration set may assign other counts before Init.
        /// </summary>
        private int _tableTxCount = 32;
        private int _tableRxCount = 20;

        /// <summary>
        /// Changing a count raises no notification and does not resize Table. The list keeps its
        /// length until InitTable runs again, but BuildTextTable and the TableText shape check use
        /// the new counts at once.
        /// </summary>
        [XmlIgnore]
        public int TableTxCount
        {
            get { return _tableTxCount; }
            set
            {
                _tableTxCount = value;
            }
        }

        [XmlIgnore]
        public int TableRxCount
        {
            get { return _tableRxCount; }
            set
            {
                _tableRxCount = value;
            }
        }

        /// <summary>
        /// Cell count: 32 × 20 = 640 by default, or 52 × 36 = 1872.
        /// </summary>
        [XmlIgnore]
        public int TableSzie
        {
            get { return TableTxCount * TableRxCount; }
        }

        /// <summary>
        /// InitTable must come first, because HookTable subscribes to whatever list Table holds and
        /// InitTable replaces that list.
        /// </summary>
        public override void Init()
        {
            InitTable();
            HookTable();
        }

        private short _tableType = 0;
        public short TableType
        {
            get { return _tableType; }
            set
            {
                if (_tableType != value)
                {
                    _tableType = value;
                    OnPropertyChanged("TableType");

                    UpdateText();
                }
            }
        }

        private List<PixelGain> _table = new List<PixelGain>();
        [XmlArrayItem("Item")]
        public List<PixelGain> Table
        {
            get { return _table; }
            set
            {
                if (_table != value)
                {
                    _table = value;
                    OnPropertyChanged("Table");

                    UpdateText();
                }
            }
        }

        /// <summary>
        /// With no data, every cell gets gain 1. With a Tx-by-Rx matrix, cell (i, j) goes to index
        /// i × Rx + j, so with 20 columns, row 2, column 3 is index 43. A matrix whose row count or
        /// first-row length differs leaves the list empty, and Table becomes empty.
        /// </summary>
        private void InitTable(List<List<int>> data = null)
        {
            List<PixelGain> tempList = new List<PixelGain>();
            if (data == null)
            {
                for (short i = 0; i < TableSzie; i++)
                {
                    tempList.Add(new PixelGain { Index = i, Number = 1 });
                }
            }
            else if (data.Count == TableTxCount && data[0].Count == TableRxCount)
            {
                for (int i = 0; i < TableTxCount; i++)
                {
                    for (int j = 0; j < TableRxCount; j++)
                    {
                        short index = (short)(i * TableRxCount + j);
                        tempList.Add(new PixelGain { Index = index, Number = (short)data[i][j] });
                    }
                }
            }
            Table = tempList;
        }

        /// <summary>
        /// Needed after every InitTable, since each rebuild creates new PixelGain objects. Entries
        /// replaced earlier keep their handlers but are no longer in Table.
        /// </summary>
        private void HookTable()
        {
            foreach (PixelGain pixelGain in Table)
            {
                pixelGain.PropertyChanged += (o, e) => {
                    UpdateText();
                };
            }
        }

        [XmlIgnore]
        public string TableText
        {
            get { return BuildTextTable(); }
            set
            {
                // Text that trims to empty resets the grid to all ones at the current counts.
                if (String.IsNullOrEmpty(value.Trim()))
                {
                    BuildTextTable(true);
                    InitTable();
                    HookTable();
                }
                else
                {
                    // The check below treats a null result the same as a wrong shape.
                    List<List<int>> temp = XMatrix.GetIntMatrix(value, ',');
                    // The row count and the length of every row are checked.
                    if (temp != null && temp.Count == TableTxCount && temp.TrueForAll(row => row != null && row.Count == TableRxCount))
                    {
                        InitTable(temp);
                        HookTable();
                    }
                    else
                    {
                        string msg = string.Format("Lookup table must be [ {0} X {1} ]!", TableTxCount, TableRxCount);
                        // On a bad shape the current table is kept, and the user is shown the
                        // required size. Every row is checked, so a row of the wrong length also
                        // ends here.
                        Support.ShowErrorMessageBox(msg);
                    }
                }
                // Raised in every branch, including a rejected shape, so listeners re-read the
                // table text.
                OnPropertyChanged("TableText");

                UpdateText();
            }
        }

        [XmlIgnore]
        public PixelLookUpTableBase RefConfig
        {
            get { return _refConfig; }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        /// <summary>
        /// Writes each value right-aligned in a 5-wide field followed by ", " and ends each row
        /// with \r\n, so a gain of 7 appears as "    7, ". Reading Table assumes it holds Tx × Rx
        /// entries in row-major order. With defaultValue true, every field is 1 regardless of
        /// Table, which matches what InitTable() produces.
        /// </summary>
        public string BuildTextTable(bool defaultValue = false)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < TableTxCount; i++)
            {
                for (int j = 0; j < TableRxCount; j++)
                {
                    if (!defaultValue)
                        sb.AppendFormat("{0,5}, ", Table[i * TableRxCount + j].Number);
                    else
                        sb.AppendFormat("{0,5}, ", 1); // no gain
                }
                sb.Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Consumes nothing and always reports success, leaving both the buffer and the table
        /// unchanged.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            return true;
        }

        /// <summary>
        /// Writes one byte per cell in index order, keeping the low 8 bits of each Number: 640
        /// bytes for the default grid. Unlike the linearization table, the checksum is stored in
        /// CheckSum but not appended to the returned bytes.
        /// </summary>
        public override List<byte> Encode()
        {
			try
			{
			    // Create a memory buffer
				var buffer = new ByteBufferWriter();

				// Write the gain value
                for (int i = 0; i < Table.Count; i++)
                    buffer.Write((byte)Table[i].Number);

				var bytes = buffer.Buffer;

				//Calculate Checksum
				CheckSum = XMatrix.CalculateChecksum(bytes);

				return bytes;
			}
			catch (Exception ex)
			{
                Logger.AddError("Failed to encode PixelLookUpTableBase: {0}", ex.Message);
				return null;
			}
        }

        public override string DataValidation()
        {
            string msg = base.DataValidation();
            if (!String.IsNullOrEmpty(msg))
                return "LookupTable " + msg;
            return String.Empty;
        }

        public override bool Compare(string content)
        {
            return String.Equals(Text, content);
        }

        /// <summary>
        /// Links each cell's RefGain to the cell at the same index in config, which must have at
        /// least as many cells.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            PixelLookUpTableBase tempConfig = config as PixelLookUpTableBase;
            if (tempConfig != null)
            {
                for (int i = 0; i < Table.Count; i++)
                    Table[i].RefGain = tempConfig.Table[i];

                RefConfig = tempConfig;
            }
        }

        /// <summary>
        /// Copies the checksum and the cell values into the existing entries and stores config as
        /// the reference; TableType and the grid counts are not copied. TableText is raised as
        /// well, since the text form depends on every cell.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                PixelLookUpTableBase tempConfig = config as PixelLookUpTableBase;
                if (tempConfig != null)
                {
                    RefConfig = tempConfig;

                    CheckSum = tempConfig.CheckSum;

                    for (int i = 0; i < Table.Count; i++)
                        Table[i].Clone(tempConfig.Table[i]);
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PixelLookUpTableBase: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
                OnPropertyChanged("TableText");
            }
        }

        /// <summary>
        /// Clears each cell and zeroes the checksum, then raises TableText so the text form is
        /// re-read.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;

                foreach (PixelGain pixelGain in Table)
                {
                    pixelGain.Clear();
                }

                CheckSum = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear PixelLookUpTableBase: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
                OnPropertyChanged("TableText");
            }
        }
    }

    /// <summary>
    /// Adds only a RefConfig typed to this class. Its getter returns null for a reference of
    /// another class, and in SetReference and Clone the typed assignment repeats what the base
    /// stored.
    /// </summary>
    public class PixelLookUpTableP11 : PixelLookUpTableBase
    {
        [XmlIgnore]
        public new PixelLookUpTableP11 RefConfig
        {
            get { return _refConfig as PixelLookUpTableP11; }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as PixelLookUpTableP11;
        }

        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            PixelLookUpTableP11 tempConfig = config as PixelLookUpTableP11;
            if (tempConfig != null)
            {
                RefConfig = tempConfig;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }
}
