/*
 * Runs a Device against the bridge library under stubs/Bridge and against capture files, then
 * checks what it reports. A bridge test goes through StartChip, which creates the Device, records
 * every ChipStateChanged state and blocks until Ready. It then drives a query, a configuration
 * write, a flash, raw mode or a power cycle and asserts the result. Collect gathers frames from
 * FrameProcessed while an action runs. Each test gets its own temporary folder as log folder, and
 * Dispose stops the board and puts logging back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Shared;
using TouchController;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Device with bridge type 0 (MaxBridge) on the Bridge.dll stand-in (stubs/Bridge), which plays a
    /// MAX11871 rev G, firmware 1.07 build 258, protocol 7; and Device on a capture file (DataBridge).
    /// </summary>
    [Collection("Bridge stand-in")]
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the log folder in use
        /// before the constructor points logging at _dir, and Dispose can restore it.
        /// </summary>
        readonly string _logFolder = Logger.LogFolder;
        /// <summary>
        /// A fresh folder per test instance keeps log output and capture files of different tests
        /// apart.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "DeviceTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every state passed to ChipStateChanged, in arrival order. The handler may run on another
        /// thread, so all access takes the lock.
        /// </summary>
        readonly List<STATE> _states = new List<STATE>();
        readonly List<string> _errors = new List<string>();
        /// <summary>
        /// The ChipStateChanged handler sets _ready on STATE.Ready and _disconnected on
        /// STATE.Disconnected. Tests wait on these instead of polling.
        /// </summary>
        readonly ManualResetEventSlim _ready = new ManualResetEventSlim(), _disconnected = new ManualResetEventSlim();
        /// <summary>
        /// Set only while this test still owns a running board. Tests that stop the board
        /// themselves set it to null so Dispose does not stop it again.
        /// </summary>
        Device _dev;

        public DeviceTests()
        {
            Directory.CreateDirectory(_dir);
            // The program sets the log folder at start; the data file parser writes beside it.
            Logger.SetLogfolder(_dir);
            // Errors raised through the static Logger are gathered so failing asserts can show
            // them. The handler is removed in Dispose because the event outlives the test
            // instance.
            Logger.NewErrorEvent += OnError;
        }

        public void Dispose()
        {
            // Stops the board only when a test left one running.
            if (_dev != null)
                _dev.StopBoard();
            Logger.NewErrorEvent -= OnError;
            // Logging goes back where it went before, so later tests do not write to a deleted file.
            Logger.SetLogfolder(_logFolder != null && Directory.Exists(_logFolder) ? _logFolder : Const.LogFolder);
            Directory.Delete(_dir, true);
            File.Delete(_dir + "\\log.txt");
        }

        void OnError(object sender, ErrorArgs e)
        {
            // Logger may raise errors from the device's threads, so the list is guarded by the
            // same lock the asserts take.
            lock (_errors) _errors.Add(e.Error);
        }

        /// <summary>As MainViewModel and MainWindow do: new Device, hook ChipStateChanged, StartBoard.</summary>
        Device StartChip()
        {
            // The handler is attached before StartBoard so that the Init and Ready states raised
            // while starting are recorded.
            _dev = new Device(null, null, _dir, false);
            _dev.ChipStateChanged += (s, e) =>
            {
                lock (_states) _states.Add(e.State);
                if (e.State == STATE.Ready) _ready.Set();
                if (e.State == STATE.Disconnected) _disconnected.Set();
            };
            _dev.StartBoard();
            // If the device does not reach Ready within five seconds, the test fails here instead
            // of calling a board that never connected.
            Assert.True(_ready.Wait(5000), "device did not reach the ready state");
            return _dev;
        }

        /// <summary>
        /// Subscribes to FrameProcessed, runs start, and waits until count frames accepted by take
        /// have arrived or timeout milliseconds pass. The wait does not throw on timeout, so a
        /// short list comes back and the caller's count assertion reports it.
        /// </summary>
        static List<DataFrame> Collect(Device dev, Func<DataFrame, bool> take, int count, Action start, int timeout = 3000)
        {
            var frames = new List<DataFrame>();
            var done = new ManualResetEventSlim();
            EventHandler<DataFrame> h = (s, f) =>
            {
                lock (frames)
                {
                    // Frames that arrive after count is reached, null frames and frames take
                    // rejects are skipped. A Clone is stored so the list holds its own copies.
                    if (frames.Count < count && f != null && take(f))
                        frames.Add(f.Clone());
                    if (frames.Count >= count)
                        done.Set();
                }
            };
            // The handler is attached before start runs, so frames raised at once by that action
            // are not missed.
            dev.FrameProcessed += h;
            start();
            done.Wait(timeout);
            dev.FrameProcessed -= h;
            // A copy is returned under the lock, so the caller's list cannot change while it is
            // being asserted.
            lock (frames) return new List<DataFrame>(frames);
        }

        [Fact]
        public void NewDeviceConnectsAndReportsChipAndFirmware()
        {
            var dev = StartChip();

            lock (_states)
            {
                // Init must appear, and a Ready must follow it. The failure message lists every
                // recorded state.
                int init = _states.IndexOf(STATE.Init);
                Assert.True(init >= 0 && _states.IndexOf(STATE.Ready, init) > init, string.Join(",", _states));
            }
            Assert.True(dev.IsMaxBridge);
            Assert.True(dev.IsDeviceReady);
            Assert.True(dev.IsBridgeConnected);
            Assert.Equal("Connected", dev.StatusString);
            Assert.Equal(ChipID.MAX11871, dev.ChipID);
            Assert.Equal("G", dev.ChipRev);
            Assert.IsType<ProtocolMax11871P7>(dev.Protocol);
            Assert.Equal(ProtocolVersion.P7, dev.ProtocolVersion);
            Assert.Equal(1, dev.FirmwareVersion.Major);
            Assert.Equal(7, dev.FirmwareVersion.Minor);
            Assert.Equal(7, dev.FirmwareVersion.Protocol);
            Assert.Equal(258, dev.FirmwareVersion.Build);
            Assert.True(dev.IsSystemInformationCorrect);
            // The serial read from the chip must differ from the all-FF string.
            Assert.NotEqual("FF-FF-FF-FF-FF-FFFFF", dev.Serial);

            dev.StopBoard();
            // The board is stopped here, so clearing _dev keeps Dispose from stopping it a second
            // time.
            _dev = null;
            lock (_states) Assert.Equal(STATE.Disconnected, _states.Last());
            Assert.False(dev.IsDeviceReady);
            // After StopBoard the last recorded state is Disconnected and the status names the
            // bridge type.
            Assert.Equal("MaxBridge Disconnected", dev.StatusString);
        }

        [Fact]
        public void ReadyDeviceAnswersQueries()
        {
            var dev = StartChip();

            Assert.True(dev.SetScanFreq(95.5));
            // The frequency just set is read back and also formatted into FrequencyString with the
            // kHz suffix.
            Assert.Equal(95.5, dev.GetScanFreq());
            Assert.Equal("Frequency: 95.5kHz", dev.FrequencyString);

            dev.GetPowerMode();
            Assert.Equal(PowerMode.ForceActive, dev.PowerMode);   // entered when the device became ready
            Assert.Equal("Power Mode: ForceActive", dev.PowerModeString);

            Assert.Contains("MaxBridge", dev.GetBirdgeVersion());

            // Clearing the stored version first means the following asserts can only pass if
            // UpdateFirmwareVersion reads chip ID and version from the chip again.
            dev.SetFirmwareVersion(new FourLevelVersion());
            dev.UpdateFirmwareVersion();
            Assert.Equal(ChipID.MAX11871, dev.ChipID);
            Assert.Equal(1, dev.FirmwareVersion.Major);
            Assert.Equal(7, dev.FirmwareVersion.Minor);
            Assert.Equal(258, dev.FirmwareVersion.Build);
        }

        [Fact]
        public void WrittenConfigurationIsReadBackAndCompared()
        {
            var dev = StartChip();
            var config = new ConfigSetMax11871P7();
            dev.ReadConfigAll(config);

            // The stand-in's factory private, calibration and lookup blocks are blank, which
            // WriteConfigAll refuses ("cannot be empty"): give them values as a project would.
            var tc = (TouchConfigMax11871P7)config.TouchConfig;
            // Picks a value that surely differs from what was read, so the write is a real change.
            // A read value of 9 gives 8; any other value gives 9.
            byte changed = (byte)(tc.ThresholdMovement0 == 9 ? 8 : 9);
            tc.ThresholdMovement0 = changed;
            ((PrivateConfigMax11871P7)config.PrivateConfig).TouchThresholdPositive = 120;
            ((CalibrationTableMax11871P7)config.CalibrationTable).CalibId = 3;
            config.LookupTableX.StartValue = 10;
            config.LookupTableY.StartValue = 11;
            string diff = string.Empty;
            // Before the write, the chip still holds the old touch threshold, so the comparison
            // fails and diff names the touch block.
            Assert.False(dev.CompareConfig(config, ref diff));
            Assert.Contains("Touch", diff);

            // The logged errors make up the failure message, so a refused write shows its reason.
            Assert.True(dev.WriteConfigAll(config, false, true), string.Join("; ", _errors));

            var readBack = new ConfigSetMax11871P7();
            dev.ReadConfigAll(readBack);
            Assert.Equal(changed, ((TouchConfigMax11871P7)readBack.TouchConfig).ThresholdMovement0);
            Assert.Equal(120, ((PrivateConfigMax11871P7)readBack.PrivateConfig).TouchThresholdPositive);
            Assert.Equal(11, readBack.LookupTableY.StartValue);
            diff = string.Empty;
            // Once written, a read-back of the whole set matches the edited configuration and
            // CompareConfig succeeds.
            Assert.True(dev.CompareConfig(config, ref diff), diff);
        }

        [Fact]
        public void FlashedImagePassesTheCrcCheck()
        {
            var dev = StartChip();
            const int address = 0x100, size = 0x200;
            // The image buffer covers addresses 0 to address + size. Only the size bytes from
            // address onward are flashed and checked.
            var image = new byte[address + size];
            // A fixed seed gives the same image bytes on every run.
            new Random(5).NextBytes(image);
            var status = new List<string>();

            Assert.True(dev.Flash(address, image, size, status.Add), string.Join("; ", status));
            // The progress callback collects every status line, and the last one must report
            // success.
            Assert.Equal("Flashing chip succeeded!", status.Last());
            Assert.Equal(ChipID.MAX11871, dev.ChipID);

            // The event is reset before each check, so the wait that follows cannot be satisfied
            // by an earlier signal. The test expects the chip to signal ready again after each CRC
            // check.
            dev.SystemReadyEvent.Reset();
            Assert.True(dev.CompareFlashCRC(address, image, size));
            Assert.True(dev.SystemReadyEvent.WaitOne(5000));
            // Offset 7 lies inside the flashed range, so changing that byte must make the CRC
            // comparison fail.
            image[address + 7] ^= 0xFF;
            dev.SystemReadyEvent.Reset();
            Assert.False(dev.CompareFlashCRC(address, image, size));
            Assert.True(dev.SystemReadyEvent.WaitOne(5000));
        }

        [Fact]
        public void RawModeDeliversDecodedRawFrames()
        {
            var dev = StartChip();
            // Read before raw mode starts, so the expected frame length uses the configured
            // channel counts.
            int tx = dev.Configuration.TouchConfig.TxCount, rx = dev.Configuration.TouchConfig.RxCount;

            var frames = Collect(dev, f => f.FrameType == DataFrame.Type.Raw, 3, () => dev.DataMode = DataMode.Raw);

            Assert.Equal(3, frames.Count);
            // Frame counts must increase between collected frames, so the test cannot pass on the
            // same frame delivered twice.
            Assert.True(frames[1].FrameCount > frames[0].FrameCount);
            foreach (var f in frames)
            {
                Assert.Equal(MTPReportID.TouchRawImage, f.ReportID);
                // The expected length is a 6-byte report header, 4 more bytes and two bytes per
                // pixel. With 16 by 10 channels that would be 6 + 4 + 320 = 330.
                Assert.Equal(6 + 4 + 2 * tx * rx, f.Bytes.Count);
                Assert.InRange(f.RawData.MinRawPixelValue, 990, 1300);
                Assert.InRange(f.RawData.MaxRawPixelValue, f.RawData.MinRawPixelValue + 100, 1900);
            }
        }

        [Fact]
        public void RejectedCommandComesBackAsInvalidCommandReport()
        {
            var dev = StartChip();

            // The SendCmd call runs inside Collect, so the report the chip sends back is caught by
            // the frame handler already attached.
            var frames = Collect(dev, f => f.ReportID == MTPReportID.InvalidCommand, 1,
                () => Assert.True(dev.SendCmd(new List<short> { 0x77 }, 2000, true)));

            Assert.Single(frames);
            // The rejected command sits right after the 6-byte header as a little-endian 16-bit
            // word. Bytes 0x77 and 0x00 give 0x77.
            Assert.Equal(0x77, frames[0].Bytes[6] | frames[0].Bytes[7] << 8);
            Assert.Equal("Chip Received Unknown Command", dev.Protocol.GetReportDescription(MTPReportID.InvalidCommand));
        }

        [Fact]
        public void PoweredOffChipFailsCommandsUntilPoweredOn()
        {
            var dev = StartChip();

            // Reset because StartChip may already have set it.
            _disconnected.Reset();
            dev.PowerOnChip(false);
            Assert.True(_disconnected.Wait(2000));
            // With the chip unpowered, the frequency query yields 0, and the device logs that the
            // chip did not acknowledge the command.
            Assert.Equal(0, dev.GetScanFreq());
            Assert.Equal("Frequency: 0kHz", dev.FrequencyString);
            lock (_errors) Assert.Contains(_errors, e => e.Contains("Chip did not acknowledge command 0x0042"));
            Assert.False(dev.IsBridgeConnected);
            // Powering the chip off must not look like an unexpected USB disconnect.
            Assert.False(dev.UsbUnexpectedDisconnectedEvent.WaitOne(0));
            Assert.Equal("MaxBridge Disconnected", dev.StatusString);

            // Cleared before power-on, so only a new ready signal ends the wait.
            dev.SystemReadyEvent.Reset();
            dev.PowerOnChip(true);
            Assert.True(dev.SystemReadyEvent.WaitOne(5000));
            Assert.True(dev.IsDeviceReady);
            Assert.True(dev.GetScanFreq() > 0);
        }

        /// <summary>
        /// Writes a binary capture of frames packets, each with a frame-info sub-packet and one
        /// raw-image sub-packet. The frame count of packet n is 100 + n, and pixel i holds 100 * n
        /// + i.
        /// </summary>
        static void WriteCaptureFile(string path, int width, int height, int frames)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                for (int n = 0; n < frames; n++)
                {
                    // A 4-byte field written as zero, then one 16-bit value per pixel. For 3 by 2
                    // that is 4 + 12 = 16 bytes.
                    int rawBytes = 4 + 2 * width * height;
                    // Each sub-packet length counts its own 8-byte header, one 8-byte entry header
                    // and the entry data. For 3 by 2, info is 32 and raw is 8 + 8 + 16 = 32.
                    int info = 8 + 8 + 16, raw = 8 + 8 + rawBytes;
                    // Packet header: id 0xA000, packet number, then total length, which includes
                    // this 12-byte header. For 3 by 2 that is 12 + 32 + 32 = 76.
                    w.Write(0xA000u); w.Write((uint)n); w.Write(12 + info + raw);
                    w.Write(0xA100u); w.Write(info);                  // frame info sub-packet
                    w.Write(0u); w.Write(8 + 16);                     // entry 0: frame count, time, width, height
                    w.Write((uint)(100 + n)); w.Write((uint)(1000 * n)); w.Write(width); w.Write(height);
                    w.Write(0xA300u); w.Write(raw);                   // raw sub-packet
                    w.Write(4u); w.Write(8 + rawBytes);               // entry 4: image after display noise filter
                    w.Write(0);
                    for (int i = 0; i < width * height; i++)
                        w.Write((short)(100 * n + i));
                }
            }
        }

        [Fact]
        public void CaptureFilePlaysAndStepsItsFrames()
        {
            string file = Path.Combine(_dir, "capture.pkt");
            WriteCaptureFile(file, 3, 2, 4);
            // No board is started here: the Device only reads the capture file, and Dispose has
            // nothing to stop unless a bridge was opened.
            _dev = new Device(null, null, _dir, false);
            var dev = _dev;
            var stopped = new ManualResetEventSlim();
            // Playback end is seen through PropertyChanged for IsDataBridgeStopped, with the
            // property true.
            dev.PropertyChanged += (s, e) => { if (e.PropertyName == "IsDataBridgeStopped" && dev.IsDataBridgeStopped) stopped.Set(); };

            // Opening the file delivers the first frame at once, so it is collected during
            // OpenDataBridge.
            var first = Collect(dev, f => true, 1, () => dev.OpenDataBridge(file));
            Assert.True(dev.IsDataBridge);
            Assert.Equal(4, dev.TotalFramesInDataFile);
            Assert.Single(first);
            Assert.Equal(100u, first[0].FrameCount);

            var played = Collect(dev, f => true, 4, () => dev.PlayDataFile(1));
            // Playback goes on from the frame after the one shown, through the last frame, and
            // ends back on the first frame. Frame counts 100 to 103 give 101, 102, 103, 100.
            Assert.Equal(new uint[] { 101, 102, 103, 100 }, played.Select(f => f.FrameCount));
            // In played[1], the frame with count 102, pixels run 200 to 205. The matrix holds rows
            // of width 3, so row 0 is 200 to 202 and row 1 is 203 to 205.
            Assert.Equal(new[] { 200, 201, 202 }, played[1].RawData.Matrix[0].Select(p => p.Value));
            Assert.Equal(new[] { 203, 204, 205 }, played[1].RawData.Matrix[1].Select(p => p.Value));
            Assert.True(stopped.Wait(3000));

            // Setting the frame index delivers that frame. Index 2 is the third packet, frame
            // count 102.
            var stepped = Collect(dev, f => true, 1, () => dev.DataBridgeFrameIndex = 2);
            Assert.Equal(102u, Assert.Single(stepped).FrameCount);
            Assert.Equal(2, dev.DataBridgeFrameIndex);

            // A CSV capture plays from the line after the shown one as well.
            string csv = Path.Combine(_dir, "capture.csv");
            // A header row and three rows with frame counts 5, 6 and 7 over 2 by 2 pixels. The
            // time has a millisecond part after the apostrophe.
            File.WriteAllText(csv, "Time, FrameCount, UInt16, [0-0], [1-0], [0-1], [1-1], \r\n" + string.Concat(
                new[] { 5, 6, 7 }.Select(n => "12/13/2024 10:00:00'" + (250 + n) + ", " + n + ", False, 1, 2, 3, 4, \r\n")));
            Assert.Equal(5u, Assert.Single(Collect(dev, f => true, 1, () => dev.OpenDataBridge(csv))).FrameCount);
            played = Collect(dev, f => true, 3, () => dev.PlayDataFile(1));
            // As with the binary file, playback runs 6, 7, then wraps to 5.
            Assert.Equal(new uint[] { 6, 7, 5 }, played.Select(f => f.FrameCount));
        }
    }
}
