/*
 * Checks the TouchController formats: saving and opening project packages, encoding and decoding
 * configuration and JSON, indexing binary and CSV capture files, parsing a frame data stream, and
 * joining a report split over bridge packets. Hand-built byte layouts stand in for chip and file
 * data, and each test reads them back through the production parsers. SampleConfig supplies one
 * configuration with nested array entries, and Flatten turns any configuration into comparable
 * text lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Shared;
using TouchController;
using Xunit;

namespace Tests
{
    public class TouchControllerTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "tc-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every test uses its own temporary folder, and Dispose deletes the folder with all its
        /// contents.
        /// </summary>
        public TouchControllerTests()
        {
            // As the program does at start; capture loads write their error log under it.
            Logger.SetLogfolder(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds a version sub-packet and a panel sub-packet. Entry ids keep a type in the top
        /// byte and an index below it. The panel holds a uint, a short, a UTF-8 string and an array
        /// whose two children carry -5 and 70000.
        /// </summary>
        static List<ConfigSubPacket> SampleConfig()
        {
            const uint sensor = 0xF100;
            var version = new ConfigSubPacket { uID = 0xC100, Entries = new List<ConfigEntry>
            {
                new ConfigEntry(1u << 24, 0xC100, BitConverter.GetBytes(3u)),
                new ConfigEntry((1u << 24) | 1, 0xC100, BitConverter.GetBytes(14u)),
            } };
            var array = new List<ConfigEntry>
            {
                new ConfigEntry(2u << 24, sensor, BitConverter.GetBytes(-5), false, 255, true),
                new ConfigEntry(2u << 24, sensor, BitConverter.GetBytes(70000), false, 255, true),
            };
            var panel = new ConfigSubPacket { uID = sensor, Entries = new List<ConfigEntry>
            {
                new ConfigEntry((1u << 24) | 1, sensor, BitConverter.GetBytes(42u)),
                new ConfigEntry((4u << 24) | 2, sensor, BitConverter.GetBytes((short)-7)),
                new ConfigEntry((7u << 24) | 3, sensor, Encoding.UTF8.GetBytes("panel A")),
                new ConfigEntry((9u << 24) | 4, sensor, array),
            } };
            return new List<ConfigSubPacket> { version, panel };
        }

        /// <summary>
        /// Lists each entry, children of arrays included, as sub-packet id / type-and-id = value.
        /// Two configurations then compare as string arrays in order. Sub-packets with id
        /// 0x6174656d are left out of the listing.
        /// </summary>
        static string[] Flatten(IEnumerable<ConfigSubPacket> config)
        {
            var lines = new List<string>();
            // Declared as null first so the lambda can call itself for child entries.
            Action<uint, ConfigEntry> add = null;
            add = (sub, e) =>
            {
                lines.Add(string.Format("{0:X}/{1:X8}={2}", sub, e.GetTypeAndID(), e.Value));
                if (e.Items != null)
                    foreach (var child in e.Items)
                        add(sub, child);
            };
            foreach (var sub in config.Where(s => s.uID != 0x6174656d))
                foreach (var e in sub.Entries)
                    add(sub.uID, e);
            return lines.ToArray();
        }

        [Theory]
        [InlineData(ChipID.MAX11871, ProtocolVersion.P7)]
        [InlineData(ChipID.MAX11876, ProtocolVersion.P8)]
        public void ProjectPackageSavesAndOpensTheSameConfiguration(ChipID chip, ProtocolVersion protocol)
        {
            var project = new AlravikProject(chip, protocol);
            var touch = project.Configuration.TouchConfig;
            touch.TxCount = 16;
            touch.RxCount = 10;
            touch.Range.X = 1279;
            touch.Range.Y = 799;
            touch.Sensitivity = 321;
            project.Configuration.CalibrationTable.Channels[3].Offset = 17;
            project.Production = new ProductionConfig();
            project.Production.Init();
            project.Production.Globals.FabName = "Fab 7";
            string file = Path.Combine(_dir, "panel.alravik");
            // Save, close, then open into a new project, so the reopened values can only come from
            // the package file.
            project.SaveAlravikAs(file);
            project.CloseAlravik();

            var opened = new AlravikProject();
            Assert.True(opened.OpenAlravik(file));
            Assert.Equal(chip, opened.ChipID);
            Assert.Equal(protocol, opened.ProtocolVersion);
            // Comparing the encoded bytes covers every field of the touch configuration and
            // calibration table, not only the ones set above.
            Assert.Equal(touch.Encode(), opened.Configuration.TouchConfig.Encode());
            Assert.Equal(project.Configuration.CalibrationTable.Encode(), opened.Configuration.CalibrationTable.Encode());
            Assert.Equal("Fab 7", opened.Production.Globals.FabName);
            opened.CloseAlravik();
        }

        [Fact]
        public void DamagedProjectPackageIsRefusedAndClearsTheProject()
        {
            var project = new AlravikProject(ChipID.MAX11871, ProtocolVersion.P7);
            string good = Path.Combine(_dir, "good.alravik");
            project.SaveAlravikAs(good);
            // A package that cannot be created fails the save and keeps the project's file.
            Assert.ThrowsAny<Exception>(() => project.SaveAlravikAs(Path.Combine(_dir, "none", "other.alravik")));
            Assert.Equal(good, project.FileName);
            project.CloseAlravik();
            byte[] bytes = File.ReadAllBytes(good);
            string bad = Path.Combine(_dir, "bad.alravik");
            // Only the first half of a valid package is kept.
            File.WriteAllBytes(bad, bytes.Take(bytes.Length / 2).ToArray());

            var opened = new AlravikProject();
            Assert.True(opened.OpenAlravik(good));
            Assert.ThrowsAny<Exception>(() => opened.OpenAlravik(bad));
            // A failed open leaves no configuration and an empty file name, even though the
            // earlier open of the good package had succeeded.
            Assert.Null(opened.Configuration);
            Assert.Equal(string.Empty, opened.FileName);
        }

        [Fact]
        public void ConfigCodecRoundTripsEntriesAndSubPacketHashes()
        {
            var config = SampleConfig();
            byte[] buf;
            ConfigParser.EncodeConfig(out buf, config, 0xA000);

            List<ConfigSubPacket> decoded;
            ConfigSubPacket checksum;
            // Encoding followed by decoding must reproduce every entry and child entry in order.
            Assert.Equal(ParseResult.Success, ConfigParser.DecodeConfig(buf, out decoded, out checksum));
            Assert.Equal(Flatten(config), Flatten(decoded));
            // The checksum sub-packet carries the firmware version and, per sub-packet, its id and hash.
            Assert.Equal("3", checksum.Entries[0].Value);
            Assert.Equal("14", checksum.Entries[1].Value);
            var maps = checksum.Entries[2].Items;
            // For each decoded sub-packet, in order, the checksum sub-packet holds a map whose
            // first item is the id in decimal and whose second item is the hash bytes.
            Assert.Equal(decoded.Select(s => s.uID.ToString()), maps.Select(m => m.Items[0].Value));
            Assert.Equal(decoded.Select(s => s.hash), maps.Select(m => m.Items[1].GetBuf()));

            // A child entry of the array whose header gives less than its own 8 bytes.
            byte[] cut = (byte[])buf.Clone();
            // The first array child as encoded: id 2 << 24 little-endian, length 12 (8-byte header
            // plus 4 data bytes), then -5.
            byte[] child = { 0, 0, 0, 2, 12, 0, 0, 0, 0xFB, 0xFF, 0xFF, 0xFF };
            int at = Enumerable.Range(0, cut.Length - child.Length).First(i => cut.Skip(i).Take(child.Length).SequenceEqual(child));
            // The length becomes 4, less than the 8-byte entry header itself, and decoding must
            // report Error instead of reading on.
            cut[at + 4] = 4;
            Assert.Equal(ParseResult.Error, ConfigParser.DecodeConfig(cut, out decoded, out checksum));

            // A change to the first byte of the buffer is also rejected.
            buf[0] ^= 0xFF;
            Assert.Equal(ParseResult.Error, ConfigParser.DecodeConfig(buf, out decoded, out checksum));
        }

        [Fact]
        public void JsonConfigFileSavesAndLoadsTheSameEntries()
        {
            var config = SampleConfig();
            string file = Path.Combine(_dir, "config.json");
            ConfigParser.SaveJSONFile(config, file);

            var loaded = ConfigParser.LoadJSONFile(file);
            Assert.Equal(Flatten(config), Flatten(loaded));
            // A missing file gives null, not an exception.
            Assert.Null(ConfigParser.LoadJSONFile(Path.Combine(_dir, "missing.json")));
        }

        /// <summary>
        /// Builds one capture packet with only a frame-info sub-packet for a 3 by 2 frame. A
        /// positive extra adds an entry with id 4 and extra zero bytes. Without extra the packet is
        /// 12 + 32 = 44 bytes; with extra 20 it is 12 + 60 = 72.
        /// </summary>
        static byte[] FramePacket(uint frameCount, uint time, int extra = 0)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            int sub = 8 + 8 + 16 + (extra > 0 ? 8 + extra : 0);
            bw.Write(0xA000u); bw.Write(0); bw.Write(12 + sub);
            bw.Write(0xA100u); bw.Write(sub);
            bw.Write(0u); bw.Write(8 + 16);
            bw.Write(frameCount); bw.Write(time); bw.Write(3); bw.Write(2);
            if (extra > 0) { bw.Write(4u); bw.Write(8 + extra); bw.Write(new byte[extra]); }
            return ms.ToArray();
        }

        [Fact]
        public void CaptureFileGivesItsConfigurationAndFrames()
        {
            byte[] encoded;
            ConfigParser.EncodeConfig(out encoded, SampleConfig(), 0xA000);
            // The encoded configuration is wrapped as a packet placed before the frames, as a
            // capture file begins.
            byte[] head = ConfigParser.ConfigToPacket(encoded);
            byte[] f1 = FramePacket(1, 1000), f2 = FramePacket(2, 1016), f3 = FramePacket(3, 1032);
            string file = Path.Combine(_dir, "capture.pkt");
            byte[] config = null;
            var frames = new List<FramePosPair>();
            var times = new List<long>();
            string err = null;
            // Writes the given parts as one file and loads it into the shared config, frames and
            // times. Returns the frame times, so each case can be checked by its time list.
            Func<byte[][], long[]> load = parts =>
            {
                File.WriteAllBytes(file, parts.SelectMany(p => p).ToArray());
                Assert.True(DataFileParser.LoadBinaryDataFile(file, ref config, ref frames, ref times, out err));
                return times.ToArray();
            };

            Assert.Equal(new long[] { 1000, 1016 }, load(new[] { head, f1, f2 }));
            Assert.Equal(string.Empty, err);
            // Positions are byte offsets of each frame packet in the file, and every size is the
            // packet's 44 bytes.
            Assert.Equal(new long[] { head.Length, head.Length + f1.Length }, frames.Select(f => f.Position));
            Assert.All(frames, f => Assert.Equal(f1.Length, f.Size));
            List<ConfigSubPacket> decoded;
            ConfigSubPacket checksum;
            Assert.NotEqual(ParseResult.Error, ConfigParser.DecodeConfig(config, out decoded, out checksum));
            Assert.Equal(Flatten(SampleConfig()), Flatten(decoded));

            // Truncated frames are dropped and every complete frame and the configuration kept:
            // at the end of the file, inside it (found again by the next packet id) whether or
            // not the cut frame was first indexed, and as the first frame.
            Assert.Equal(new long[] { 1000 }, load(new[] { head, f1, f2.Take(20).ToArray() }));
            Assert.NotEqual(string.Empty, err);
            Assert.Equal(new long[] { 1000, 1032 }, load(new[] { head, f1, f2.Take(20).ToArray(), f3 }));
            // The frame after the 20-byte fragment is found at the offset where its own packet id
            // begins.
            Assert.Equal(head.Length + f1.Length + 20, frames[1].Position);
            // This packet is 72 bytes long, and cutting it to 56 keeps its whole frame-info entry,
            // so it can be indexed before it turns out to be incomplete.
            Assert.Equal(new long[] { 1000, 1032 }, load(new[] { head, f1, FramePacket(2, 1016, 20).Take(56).ToArray(), f3 }));
            // The first frame cut short is dropped, and the next frame is still found.
            Assert.Equal(new long[] { 1016 }, load(new[] { head, f1.Take(20).ToArray(), f2 }));
            Assert.NotNull(config);
        }

        [Fact]
        public void CsvCaptureIndexesLinesThatParseBackToRawFrames()
        {
            string file = Path.Combine(_dir, "capture.csv");
            // Header row, then two frame rows with frame counts 5 and 6 over 2 by 2 pixels. Times
            // 250 and 266 ms are 16 ms apart.
            string[] lines =
            {
                "Time, FrameCount, UInt16, [0-0], [1-0], [0-1], [1-1], ",
                "12/13/2024 10:00:00'250, 5, False, 100, 200, 300, -4, ",
                "12/13/2024 10:00:00'266, 6, True, 101, 201, 301, 401, ",
            };
            File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n");

            int tx = 0, rx = 0, rangeX = 0, rangeY = 0;
            var frames = new List<FramePosPair>();
            var times = new List<long>();
            string err;
            Assert.True(DataFileParser.LoadCSVDataFile(file, ref tx, ref rx, ref rangeX, ref rangeY, ref frames, ref times, out err));
            Assert.Equal(2, tx);
            Assert.Equal(2, rx);
            // Times 16 ms apart differ by 16000.
            Assert.Equal(16000, times[1] - times[0]);
            // For CSV, a frame's position is the byte offset of its line and its size is one line.
            Assert.All(frames, f => Assert.Equal(1, f.Size));

            byte[] all = File.ReadAllBytes(file);
            string line = Encoding.UTF8.GetString(all, (int)frames[0].Position, all.Length - (int)frames[0].Position).Split('\r')[0];
            Assert.Equal(lines[1], line);
            byte[] frame = DataFileParser.ParseRawFrame(line, tx, rx);
            // The frame count 5 comes as two bytes before the pixels. Pixels follow as
            // little-endian 16-bit values: 100, 200, 300 as 2C 01, and -4 as FC FF.
            Assert.Equal(new byte[] { 0, 0, 0, 0x08, 6, 0, 0, 0, 5, 0, 100, 0, 200, 0, 0x2C, 1, 0xFC, 0xFF }, frame);

            // Loaded whole, a line whose time does not parse is dropped with its packet.
            File.WriteAllText(file, string.Join("\r\n", lines[0], lines[1], "no time, 7, False, 1, 2, 3, 4, ", lines[2]) + "\r\n");
            var packets = new List<List<byte[]>>();
            Assert.True(DataFileParser.LoadCSVDataFile_org(file, ref tx, ref rx, ref rangeX, ref rangeY, ref packets, ref times, out err));
            // Of three data rows, the one with an unreadable time is dropped, so two times and two
            // packets remain.
            Assert.Equal(2, times.Count);
            Assert.Equal(2, packets.Sum(b => b.Count));
        }

        static void Entry(BinaryWriter bw, uint id, byte[] data)
        {
            // The entry length counts the 8-byte header and the data.
            bw.Write(id); bw.Write(8 + data.Length); bw.Write(data);
        }

        static byte[] Stage(params short[] pixels)
        {
            // Four zero bytes, then each pixel as a little-endian 16-bit value.
            return new byte[4].Concat(pixels.SelectMany(p => BitConverter.GetBytes(p))).ToArray();
        }

        [Fact]
        public void DataStreamFrameYieldsTheStagesAroundASkipEntry()
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            var info = new byte[16];
            // Info entry: frame count 9 at offset 0, width 3 at offset 8, height 2 at offset 12.
            // Bytes 4 to 7 stay zero.
            BitConverter.GetBytes(9u).CopyTo(info, 0);
            BitConverter.GetBytes(3).CopyTo(info, 8);
            BitConverter.GetBytes(2).CopyTo(info, 12);
            bw.Write(0xA100u); bw.Write(8 + 8 + info.Length); Entry(bw, 0, info);
            byte[] baseline = Stage(1, 2, 3, 4, 5, 6), normalized = Stage(-1, 0, 1, 2, 3, 40);
            // Sub-packet length: its 8-byte header, three 8-byte entry headers, the 16-byte
            // baseline stage, the 4-byte skip entry body and the 16-byte normalized stage.
            bw.Write(0xA300u); bw.Write(8 + 3 * 8 + baseline.Length + 4 + normalized.Length);
            Entry(bw, 1, baseline);
            // An entry with id 0xFFFFFFFF and a 4-byte body sits between the two stages.
            Entry(bw, 0xFFFFFFFF, new byte[4]);
            Entry(bw, 2, normalized);
            byte[] packet = ms.ToArray();

            Func<bool, DataFrame> parse = ignoreSkip =>
            {
                var frame = new DataFrame();
                int width = 0, height = 0;
                bool old = DataStreamParser.IgnoreSkipEntry;
                // IgnoreSkipEntry is static, so it is set for this parse only and restored in
                // finally, even when an assertion fails.
                DataStreamParser.IgnoreSkipEntry = ignoreSkip;
                try
                {
                    Assert.True(DataStreamParser.ParseDataPackets(9, new BinaryReader(new MemoryStream(packet)), packet.Length, frame,
                        ref width, ref height, TormeVanFrameType.AfterBaselineFrame, false, false));
                }
                finally
                {
                    DataStreamParser.IgnoreSkipEntry = old;
                }
                Assert.Equal(3, width);
                Assert.Equal(2, height);
                return frame;
            };
            Func<RawReport, int[]> values = r => r.Matrix.SelectMany(row => row.Select(p => (int)p.Value)).ToArray();

            var both = parse(true);
            Assert.Equal(9u, both.FrameCount);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, values(both.BaselineFrame));
            Assert.Equal(new[] { -1, 0, 1, 2, 3, 40 }, values(both.AfterBaselineFrame));
            // With AfterBaselineFrame chosen as frame type, RawData is the same object as that
            // stage.
            Assert.Same(both.AfterBaselineFrame, both.RawData);

            // Without the option the parse stops at the skip entry, keeping the stages before it.
            var first = parse(false);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, values(first.BaselineFrame));
            Assert.Empty(values(first.AfterBaselineFrame));
        }

        [Fact]
        public void BridgeJoinsAMultiPacketReportThatDecodesToTheTouchConfig()
        {
            var sent = new ConfigSetMax11871P7().TouchConfig;
            sent.TxCount = 18;
            sent.RxCount = 11;
            sent.Range.X = 2047;
            sent.Sensitivity = 250;
            ((TouchConfigMax11871P7)sent).ThresholdMovement1 = 3;
            byte[] data = sent.Encode().ToArray();
            // More than 40 bytes, so the data does not fit in the first message and needs the
            // second.
            Assert.True(data.Length > 40);

            // MaxBridge as its constructor leaves it, without the native Max_Initialize call, and
            // waiting for the TouchConfig report as SendCmd sets it up.
            var bridge = (MaxBridge)FormatterServices.GetUninitializedObject(typeof(MaxBridge));
            var report = new List<byte>();
            Action<string, object> set = (name, value) =>
                typeof(MaxBridge).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(bridge, value);
            set("_sync1", new object());
            set("_incomingData", new byte[8192]);
            set("_frameData", new FrameEventArg { Bytes = new List<byte>() });
            var reportDone = new AutoResetEvent(false);
            set("_waitForReportEvent", reportDone);
            set("_waitedReportID", (int)MTPReportID.TouchConfig);
            set("_waitedReport", report);
            var callback = typeof(MaxBridge).GetMethod("FrameCallbackFunc", BindingFlags.Instance | BindingFlags.NonPublic);
            // Copies a packet into unmanaged memory and passes the pointer and length to the
            // private callback, as the native library does. The memory is freed even if the
            // callback throws.
            Action<byte[]> receive = packet =>
            {
                IntPtr p = Marshal.AllocHGlobal(packet.Length);
                try
                {
                    Marshal.Copy(packet, 0, p, packet.Length);
                    callback.Invoke(bridge, new object[] { p, packet.Length });
                }
                finally
                {
                    Marshal.FreeHGlobal(p);
                }
            };

            // A frame too short for a report header is dropped.
            receive(new byte[] { 0, 0x11, 0x02 });

            // Message 1 (length 0xFFFF: more follow) in two packets, then message 2 with the rest.
            byte[] head = { 0x02, 0x01, 0xFF, 0xFF };
            // Message 1 is the 4-byte head plus the first 40 data bytes. It is sent as 20 and 24
            // bytes in two packets.
            byte[] msg1 = head.Concat(data.Take(40)).ToArray();
            receive(new byte[] { 0, 0x21 }.Concat(msg1.Take(20)).ToArray());
            receive(new byte[] { 0, 0x22 }.Concat(msg1.Skip(20)).ToArray());
            Assert.False(reportDone.WaitOne(0));
            int rest = data.Length - 40;
            // The length byte of the last message counts 16-bit words, so rest bytes give rest /
            // 2.
            receive(new byte[] { 0, 0x11, 0x02, 0x01, (byte)(rest / 2), 0 }.Concat(data.Skip(40)).ToArray());

            // The waiting SendCmd is released only now, with the whole report.
            Assert.True(reportDone.WaitOne(0));
            // The joined report holds one 6-byte header followed by all the data, without the
            // header of the later message.
            Assert.Equal(6 + data.Length, report.Count);
            // ProtocolMax11871P7.ReadTouchConfig hands the report to its ConfigSetMax11871P7.
            var received = new ConfigSetMax11871P7().TouchConfig;
            Assert.True(received.Decode(report));
            // The decoded report encodes back to exactly the bytes sent.
            Assert.Equal(data, received.Encode());
            Assert.Equal(18, received.TxCount);
            Assert.Equal(2047, received.Range.X);
            Assert.Equal(3, ((TouchConfigMax11871P7)received).ThresholdMovement1);
        }
    }
}
