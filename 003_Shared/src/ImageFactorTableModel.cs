using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Shared
{
    /// <summary>
    /// Data block contains the image factor datas
    /// </summary>
    public class DataBlock
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DataBlock()
        {
            // Starts with an empty list so that records can be added without a null check.
            Records = new List<DataRecord>();
        }

        /// <summary>
        /// Data record
        /// </summary>
        public List<DataRecord> Records { get; set; }
    }

    /// <summary>
    /// Data record
    /// </summary>
    public class DataRecord
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DataRecord()
        {
            Data = new List<byte>();
        }

        /// <summary>
        /// Offset address
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Data content
        /// </summary>
        public List<byte> Data { get; set; }

        /// <summary>
        /// Checksum
        /// </summary>
        public int CheckSum { get; set; }

        /// <summary>
        /// Formatted string for data display in table
        /// </summary>
        public string DataText
        {
            get
            {
                // Each byte is shown as four hex digits, separated by single spaces.
                return XList.GetText(Data, "{0,4:X4}", ' ');
            }
        }
    }

    /// <summary>
    /// Image factor table model
    /// </summary>
    public class ImageFactorTableModel
    {
        /// <summary>
        /// The matrix setters replace the lists without a null check, and the packing and checksum
        /// code iterates them directly.
        /// </summary>
        List<List<UInt16>> _imageFactorTable = new List<List<UInt16>>();
        /// <summary>
        /// Image factor table
        /// </summary>
        [XmlIgnore]
        public List<List<UInt16>> ImageFactorTable
        {
            get
            {
                return _imageFactorTable;
            }
            set
            {
                _imageFactorTable = value;
            }
        }

        List<List<UInt16>> _driveMatrixPOL1 = new List<List<UInt16>>();
        /// <summary>
        /// Drive matrix for polarity 1
        /// </summary>
        [XmlIgnore]
        public List<List<UInt16>> DriveMatrixPOL1
        {
            get
            {
                return _driveMatrixPOL1;
            }
            set
            {
                _driveMatrixPOL1 = value;
            }
        }

        List<List<UInt16>> _driveMatrixPOL2 = new List<List<UInt16>>();
        /// <summary>
        /// Drive matrix for polarity 2
        /// </summary>
        [XmlIgnore]
        public List<List<UInt16>> DriveMatrixPOL2
        {
            get
            {
                return _driveMatrixPOL2;
            }
            set
            {
                _driveMatrixPOL2 = value;
            }
        }

        List<List<UInt16>> _driveMatrixPOL3 = new List<List<UInt16>>();
        /// <summary>
        /// Drive matrix for polarity 3
        /// </summary>
        [XmlIgnore]
        public List<List<UInt16>> DriveMatrixPOL3
        {
            get
            {
                return _driveMatrixPOL3;
            }
            set
            {
                _driveMatrixPOL3 = value;
            }
        }

        /// <summary>
        /// Static function to prepare the image factor table data blocks
        /// </summary>
        /// <param name="data">Input bytes</param>
        /// <param name="recordSize">Number of data bytes per record</param>
        /// <returns>Data Block specified</returns>
        public static DataBlock PrepareImageFactorTable(List<byte> data, int recordSize)
        {
            // Empty input yields null, not an empty block, so callers must handle null.
            if (data.Count == 0)
                return null;

            // A leftover partial record goes first; for 10 bytes with a record size of 4, the
            // records are 2, 4 and 4 bytes, starting at offsets 0, 2 and 6.
            int remainder = data.Count % recordSize;
            UInt16 offset = 0;

            var block = new DataBlock();
            if (remainder != 0)
            {
                var record = new DataRecord();
                // The leading partial record always gets a header word of 0.
                PopulateRecord(record, 0, data, remainder, ref offset);
                block.Records.Add(record);
            }

            int total = data.Count / recordSize;
            for (int i = 0; i < total; i++)
            {
                var record = new DataRecord();
                // The header holds the byte offset divided by 2, that is a word offset, and the
                // last record also sets bit 15; for offset 6 in the last record this is 0x8003.
                UInt16 nn = (i == total - 1) ? (UInt16)(((offset >> 1) | 0x8000)) : (UInt16)((offset >> 1));
                PopulateRecord(record, nn, data, recordSize, ref offset);
                block.Records.Add(record);
            }

            return block;
        }

        /// <summary>
        /// Populate bytes into a record
        /// </summary>
        /// <param name="record">record to be updated</param>
        /// <param name="nn">number of words</param>
        /// <param name="data">Input bytes</param>
        /// <param name="dataSize">Number of data bytes per record</param>
        /// <param name="offset">Current address offset</param>
        public static void PopulateRecord(DataRecord record, ushort nn, List<byte> data, int dataSize, ref UInt16 offset)
        {
            // Offset is recorded before the bytes are consumed, because offset advances through
            // the input as they are copied.
            record.Offset = offset;
            // The 2-byte header is written first, so the checksum loop below covers the header as
            // well as the data.
            BytesConverter.AddUInt16(record.Data, nn);

            for (int i = 0; i < dataSize; i++)
            {
                // Incrementing offset here moves the caller's position forward, since the
                // parameter is passed by ref.
                record.Data.Add(data[offset++]);
            }

            UInt16 sum = 0;
            // The sum runs over 16-bit words starting with the header, and wraps at 65536 because
            // it is a UInt16.
            for (int i = 0; i < dataSize + 1; i += 2)
            {
                sum += BytesConverter.ToUInt16(record.Data, i);
            }

            record.CheckSum = sum;
            // The checksum is also appended as the record's last two bytes, after the data.
            BytesConverter.AddUInt16(record.Data, sum);
        }

        /// <summary>
        /// Adding to checksum by a matrix of numbers
        /// </summary>
        /// <param name="matrix">maxtrix to be added</param>
        /// <param name="checksum">updated checksum accumulated from other matrix</param>
        public static void AddMatrixCheckSum(List<List<UInt16>> matrix, ref UInt16 checksum)
        {
            foreach (var row in matrix)
            {
                foreach (var e in row)
                {
                    // UInt16 addition wraps, so this is a sum modulo 65536.
                    checksum += e;
                }
            }
        }

        /// <summary>
        /// Adding a matrix to a list of bytes
        /// </summary>
        /// <param name="data">data list</param>
        /// <param name="natrix">matrix</param>
        /// <param name="checksum">checksum</param>
        public static void AddMatrix(List<byte> data, List<List<UInt16>> natrix, ref UInt16 checksum)
        {
            foreach (var row in natrix)
            {
                foreach (var e in row)
                {
                    // The checksum is accumulated while the data is written, so the bytes and the
                    // sum cover the same elements.
                    checksum += e;
                    BytesConverter.AddUInt16(data, e);
                }
            }
        }

        /// <summary>
        /// Get all data together
        /// </summary>
        /// <param name="matrixChecksum">Matrix checksum output</param>
        /// <returns>byte lists</returns>
        public List<byte> GetAllData(out UInt16 matrixChecksum)
        {
            var data = new List<byte>();

            matrixChecksum = 0;

            // The byte order is POL1, POL2, POL3 and then the image factor table.
            AddMatrix(data, DriveMatrixPOL1, ref matrixChecksum);
            AddMatrix(data, DriveMatrixPOL2, ref matrixChecksum);
            AddMatrix(data, DriveMatrixPOL3, ref matrixChecksum);
            AddMatrix(data, ImageFactorTable, ref matrixChecksum);

            return data;
        }

        /// <summary>
        /// Compute the checksum
        /// </summary>
        /// <returns>checksum computed</returns>
        public UInt16 ComputeCheckSum()
        {
            UInt16 checkSum = 0;

            // Addition wraps modulo 65536 and its order does not change the result, so this
            // matches the sum from GetAllData despite the different matrix order.
            AddMatrixCheckSum(ImageFactorTable, ref checkSum);
            AddMatrixCheckSum(DriveMatrixPOL1, ref checkSum);
            AddMatrixCheckSum(DriveMatrixPOL2, ref checkSum);
            AddMatrixCheckSum(DriveMatrixPOL3, ref checkSum);

            return checkSum;
        }

        /// <summary>
        /// Retrieve all datas and encapsulated by a DataBlock
        /// </summary>
        /// <param name="maxDataSize">Max data size to be used for each data record</param>
        /// <param name="checksum">Checksum computed</param>
        /// <returns>DataBlock</returns>
        public DataBlock GetDataBlock(int maxDataSize, out UInt16 checksum)
        {
            // The checksum covers the matrix words only, not the per-record headers or checksums.
            var data = GetAllData(out checksum);
            // Returns null when every matrix is empty, and maxDataSize must be nonzero.
            var block = PrepareImageFactorTable(data, maxDataSize);
            return block;
        }
    }
}
