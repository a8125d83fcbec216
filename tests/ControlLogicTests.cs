using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AlgorithmTuningControl;
using FlashControl;
using SensorTuningControl;
using Shared;
using TalvoTo;
using TouchController;
using Xunit;

namespace Tests
{
    public class SensorTuningTests
    {
        // [0, 0, id, length in words, data], as the protocol reads reports.
        static DataFrame Report(MTPReportID id, params short[] words)
        {
            var bytes = new List<byte> { 0, 0, (byte)((int)id & 0xFF), (byte)((int)id >> 8), (byte)words.Length, 0 };
            foreach (short w in words)
                bytes.AddRange(BitConverter.GetBytes(w));
            var frame = new DataFrame();
            frame.Bytes = bytes;
            return frame;
        }

        [Fact]
        public void ImagerCorrelatorStepTakesProgressAndBestDelaysFromTheChipReports()
        {
            var device = new Device(null, null, null, true) { ChipID = ChipID.QTC800T };
            device.Protocol = new ProtocolMax11945P12(device);
            var vm = new SensorTuningViewModel(device);
            var log = new List<string>();
            vm.LogEvent += (s, e) => log.Add(e.Message);

            var step = (TouchFusionSensorTuningStepBase)vm.Steps[1];
            Assert.Equal("Correlator Phase Delay", step.StepName);
            MethodInfo process = typeof(TouchFusionSensorTuningStepBase).GetMethod("ProcessSensorTuningReport", BindingFlags.Instance | BindingFlags.NonPublic);

            // Sweep report: delay 64 in a block of 2 words, then cgd and the four group results.
            process.Invoke(step, new object[] { device, Report(MTPReportID.CorrelationPhaseDelayReport, 2, 64, 9, 64, 11, 22, 33, 44) });
            Assert.Equal(50, step.ProgressValue);
            Assert.Equal("64, 64, 64, 64", step.Result);
            Assert.EndsWith(":    11,    22,    33,    44", log.Last());

            process.Invoke(step, new object[] { device, Report(MTPReportID.CorrelationPhaseDelayResult, 5, 17, 90, 126) });
            Assert.Equal(100, step.ProgressValue);
            var results = new SensorTuningParams();
            step.GetTuningResult(results);
            Assert.Equal(new short[] { 5, 17, 90, 126 }, new[] { results.CorrelatorDelay1, results.CorrelatorDelay2, results.CorrelatorDelay3, results.CorrelatorDelay4 });
            var resultEvent = (AutoResetEvent)typeof(TouchFusionSensorTuningStepBase).GetField("_resultEvent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(step);
            Assert.True(resultEvent.WaitOne(0));
        }
    }

    // The stand-in bridge plays one board per process: tests that start it share one collection.
    [Collection("Bridge stand-in")]
    public class FlashLoaderTests
    {
        const string Hex =
            ":020000040000FA\n" +
            ":10010000214601360121470136007EFE09D2190140\n" +
            ":00000001FF\n";

        static string Flh(string version)
        {
            return "<?xml version=\"1.0\"?>\n<File>\n  <Part>MAX11871</Part>\n  <Version>" + version +
                "</Version>\n  <Data>" + Hex + "</Data>\n</File>\n";
        }

        [Fact]
        public void FirmwareFileIsReadAndAnUnknownProtocolRefused()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".flh");
            try
            {
                var vm = new FlashLoaderViewModel { FirmwareFileName = path };
                File.WriteAllText(path, Flh("1.2.7.3"));
                Assert.True(vm.LoadFirmware());
                Assert.Equal("MAX11871 v1.2 Build 3 Protocol 7, 0x0100-0x010F", vm.FirmwareInfo);

                File.WriteAllText(path, Flh("1.2.99.3"));
                Assert.False(vm.LoadFirmware());
                Assert.Contains("Protocol is not recognized", vm.StatusMessage);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void HexFileIsFlashedAndItsCrcMatchesTheChip()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "fw.hex");
            File.WriteAllText(path, Hex);
            var device = new Device(null, dir, dir);
            try
            {
                device.StartBoard();
                for (int i = 0; i < 100 && !device.IsDeviceReady; i++)
                    Thread.Sleep(100);
                Assert.True(device.IsDeviceReady);

                var vm = new FlashLoaderViewModel { TouchDevice = device, FirmwareFileName = path };
                Assert.True(vm.LoadFirmware());
                Assert.False(vm.VerifyFirmware());
                Assert.True(vm.FlashFirmware(), vm.StatusMessage);
                Assert.True(vm.VerifyFirmware(), vm.StatusMessage);
            }
            finally
            {
                device.StopBoard();
                Directory.Delete(dir, true);
            }
        }
    }

    // The stand-in bridge plays one board per process: tests that start it share one collection.
    [Collection("Bridge stand-in")]
    public class DeviceWindowTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly Device _device;

        public DeviceWindowTests()
        {
            Directory.CreateDirectory(_dir);
            _device = new Device(null, _dir, _dir);
        }

        public void Dispose()
        {
            _device.StopBoard();
            Directory.Delete(_dir, true);
        }

        void StartChip()
        {
            _device.StartBoard();
            for (int i = 0; i < 100 && !_device.IsDeviceReady; i++)
                Thread.Sleep(100);
            Assert.True(_device.IsDeviceReady);
        }

        [Fact]
        public void NewProjectWizardFinishesOnlyWithADeviceConfigurationOrAChosenTemplate()
        {
            var vm = new WizardViewModel { TouchDevice = _device };
            Assert.False(vm.EnableInfoPageNextButton);
            Assert.False(vm.EnableInfoPageFinishButton);

            StartChip();
            Assert.False(vm.EnableInfoPageNextButton);
            Assert.True(vm.EnableInfoPageFinishButton);

            var raised = new List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            vm.CreateFromTemplateFile = true;
            Assert.Contains("EnableInfoPageFinishButton", raised);
            Assert.False(vm.EnableInfoPageNextButton);
            Assert.False(vm.EnableInfoPageFinishButton);
        }

        [Fact]
        public void TunableAlgorithmEntryIsEditableAndItsEditMakesTheTuningDirty()
        {
            // A touch-fusion configuration file, with its parameter metadata, as a project saves it.
            string json = Path.Combine(_dir, "tf.json");
            File.WriteAllText(json, "{ \"49408\" : { \"1\" : { \"type\" : \"uint32\", \"tunable\" : true, \"value\" : 7 }," +
                " \"2\" : { \"type\" : \"uint32\", \"value\" : 3 } } }");
            List<ConfigSubPacket> config = ConfigParser.LoadJSONFile(json);
            ConfigParser.BuildMetaSubPacket(config);
            byte[] data;
            ConfigParser.EncodeConfig(out data, config, 0xA000);
            StartChip();
            _device.CurrentUser = (User)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(User));
            Assert.Equal(0, _device.SetTFConfig(data, data.Length));

            var vm = new AlgorithmTuningViewModel { TouchDevice = _device };
            Assert.Equal(new[] { true, false }, vm.Parameters.Select(e => e.IsEditable));
            Assert.False(vm.IsDirty);
            vm.Parameters[0].Value = "8";
            Assert.True(vm.IsDirty);
        }
    }
}
