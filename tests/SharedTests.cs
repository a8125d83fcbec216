/*
 * Checks helpers from Shared: the 16-bit CRC, Intel HEX loading and editing, four-part version
 * parsing and comparison, and copying and rotating raw frames. The HEX tests share one
 * three-record image with an extended-address record, a 16-byte data record at 0x0100 and an end
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Shared;
using Xunit;

namespace Tests
{
    public class SharedTests
    {
        /// <summary>
        /// Sixteen data bytes at address 0x0100, so data spans 0x100 to 0x10F.
        /// </summary>
        const string Hex =
            ":020000040000FA\n" +
            ":10010000214601360121470136007EFE09D2190140\n" +
            ":00000001FF\n";

        /// <summary>
        /// Adds every byte after the leading colon, the record's own checksum byte included. An
        /// Intel HEX record is valid when that sum is 0 modulo 256.
        /// </summary>
        static bool ChecksumOk(string line)
        {
            int sum = 0;
            for (int i = 1; i < line.Length; i += 2)
                sum += Convert.ToByte(line.Substring(i, 2), 16);
            return (sum & 0xFF) == 0;
        }

        [Fact]
        public void Crc16MatchesTheReflectedA001Check()
        {
            // 0xBB3D is the check value of the reflected 0xA001 CRC-16 over the ASCII digits
            // "123456789".
            Assert.Equal(0xBB3D, new Crc16().Calculate(Encoding.ASCII.GetBytes("123456789").ToList()));
        }

        [Fact]
        public void HexStreamFillsTheFlashImageByAddress()
        {
            var flash = new byte[0x10000];
            Assert.True(FLH.LoadHexStream(new StringReader(Hex), flash, out int first, out int last));
            Assert.Equal(0x100, first);
            Assert.Equal(0x10F, last);
            Assert.Equal(new byte[] { 0x21, 0x46, 0x01, 0x36 }, flash.Skip(0x100).Take(4).ToArray());
            // The flash array starts as zeros, so these asserts mean the loader itself fills bytes
            // outside the data with 0xFF.
            Assert.Equal(0xFF, flash[0xFF]);
            Assert.Equal(0xFF, flash[0x110]);
        }

        [Fact]
        public void HexFileEditsKeepRecordChecksumsValid()
        {
            var file = new IntelHexFile();
            file.LoadFromXml(Hex);
            // Two bytes replace 0x102 and 0x103, and the byte at End, 0x104, keeps its value 0x01.
            // The edit stays inside the one data record.
            file.SetSegmentBytes(new AddressesSegment { Start = 0x102, End = 0x104 }, new List<byte> { 0xAA, 0x55 });

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex");
            file.SaveHexFile(path);
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            Assert.Equal(3, lines.Length);
            // Each saved record, the edited one included, still sums to zero, so its checksum byte
            // was recomputed after the edit.
            Assert.All(lines, l => Assert.True(ChecksumOk(l), l));

            var flash = new byte[0x10000];
            file.GetHex(flash, out int first, out int last);
            Assert.Equal(new byte[] { 0x21, 0x46, 0xAA, 0x55, 0x01 }, flash.Skip(0x100).Take(5).ToArray());
        }

        [Fact]
        public void HexFileKeepsTheRecordsBeforeABadOne()
        {
            var file = new IntelHexFile();
            // The third record declares 16 data bytes but carries one. The load throws, and the
            // full record before it stays loaded.
            Assert.ThrowsAny<Exception>(() => file.LoadFromXml(":020000040000FA\n:10010000214601360121470136007EFE09D2190140\n:1001100021\n"));

            var flash = new byte[0x10000];
            file.GetHex(flash, out int first, out int last);
            Assert.Equal(0x100, first);
            Assert.Equal(0x10F, last);

            // A record with a bad type is not added half-read.
            file = new IntelHexFile();
            // ZZ stands in the record-type field and cannot be read as hex.
            Assert.Throws<FormatException>(() => file.LoadFromXml(":020000040000FA\n:100100ZZ214601360121470136007EFE09D2190140\n:00000001FF\n"));
            file.GetHex(new byte[0x10000], out first, out last);
            // The only record before the bad one is an extended-address record without data bytes.
            // First staying -1 shows the bad data record left nothing behind.
            Assert.Equal(-1, first);
        }

        [Fact]
        public void VersionParsesAndComparesWithoutBuild()
        {
            var a = new FourLevelVersion();
            a.Parse("1.7.7.258");
            Assert.Equal("1.7.7.258", a.ToString());

            var b = new FourLevelVersion();
            b.Parse("1.7.8");
            Assert.True(a < b);
            Assert.False(a == b);

            b.Parse("1.7.7.3");
            // Same major, minor and protocol but a different build: the versions are unequal, yet
            // neither is less or greater.
            Assert.False(a == b);           // Build takes part in equality
            Assert.False(a < b || a > b);   // but not in the order

            var c = new FourLevelVersion();
            // The non-numeric second field does not make the version invalid, and the third field
            // is not taken as protocol.
            c.Parse("3.x.1");
            Assert.Equal(3, c.Major);
            Assert.True(c.IsValid);
            Assert.Equal(0, c.Protocol);
        }

        [Fact]
        public void FrameCloneCopiesTheRawMatrixAndRotateTransposes()
        {
            // Two rows of three pixels, each value tx * 10 + rx, so row 1 column 2 holds 12.
            var raw = new RawReport
            {
                Matrix = Enumerable.Range(0, 2).Select(tx => Enumerable.Range(0, 3)
                    .Select(rx => new Pixel { Value = tx * 10 + rx }).ToList()).ToList(),
                Status = 5
            };
            var frame = new DataFrame();
            frame.RawData.Clone(raw);

            DataFrame clone = frame.Clone();
            // Changing the original after cloning leaves the clone's 12 in place, so the clone has
            // its own pixel objects.
            frame.RawData[1][2].Value = -1;
            Assert.Equal(12, clone.RawData[1][2].Value);
            Assert.Equal(5, clone.RawData.Status);

            var rotated = new RawReport();
            // Transposes 2 by 3 into 3 by 2, so the old [1][2] becomes [2][1] and keeps the value
            // 12.
            rotated.CloneRotate(raw);
            Assert.Equal(3, rotated.TxCount);
            Assert.Equal(2, rotated.RxCount);
            Assert.Equal(12, rotated[2][1].Value);
        }
    }
}
