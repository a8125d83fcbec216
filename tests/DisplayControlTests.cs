using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CmdControl;
using NoiseScanControl;
using Shared;
using TouchController;
using Xunit;

namespace Tests
{
    public class CmdControlTests
    {
        [Fact]
        public void ReadyDeviceLoadsItsChipCommandSetWithFrequencyPresets()
        {
            string tmp = Path.GetTempPath();
            var device = new Device(null, tmp, tmp, true) { ChipID = ChipID.MAX11876 };
            device.Protocol = new ProtocolMax11876P8(device);
            device.Configuration.TouchConfig.Frequency.DefaultScanDiv10 = 1234;
            device.IsDeviceReady = true;

            // The view model is internal; it is driven here as the control drives it.
            Type vmType = typeof(RuntimeCmd).Assembly.GetType("CmdControl.CmdCtrlViewModel");
            object vm = Activator.CreateInstance(vmType);
            vmType.GetProperty("TouchDevice").SetValue(vm, device);
            var list = (List<RuntimeCmd>) vmType.GetProperty("RuntimeCommandList").GetValue(vm);

            Assert.NotNull(list);
            Assert.Equal(new[] { 65, 32, 40, 38, 52, 233 }, list.Select(c => c.CmdId));
            Assert.Equal(RuntimeCmd.Types.ComboBox, list[1].Type);
            Assert.Equal("Force Active", list[1].Values[3].Text);
            Assert.Equal(new[] { 0, 1, 2 }, list[0].Values.Select(v => v.Value));
            Assert.Equal("1234 KHz -Preset 1", list[0].Values[0].Text);
        }

        [Fact]
        public void ComboBoxIndexAndSentValueStayInStep()
        {
            var cmd = new RuntimeCmd();
            foreach (int v in new[] { 5, 7, 9 })
                cmd.Values.Add(new ValueModel { Value = v, Text = v.ToString() });

            cmd.SelectedIndex = 2;
            Assert.Equal(9, cmd.SelectedValue);
            cmd.SelectedValue = 7;
            Assert.Equal(1, cmd.SelectedIndex);
            cmd.SelectedValue = 8;
            Assert.Equal(1, cmd.SelectedIndex);
            cmd.SelectedIndex = -1;
            Assert.Equal(8, cmd.SelectedValue);
        }
    }

    public class NoiseScanTests
    {
        static DataFrame Frame(params int[] values)
        {
            var row = values.Select(v => new Pixel { Value = v }).ToList();
            var raw = new RawReport { Matrix = new List<List<Pixel>> { row }, MaxRawPixelValue = values.Max() };
            return new DataFrame { RawData = raw };
        }

        // Feeds one window of SampleCount frames after the 100 ms gate, alternating two frames.
        static double Window(SNR snr, DataFrame even, DataFrame odd)
        {
            Thread.Sleep(120);
            for (int i = 0; i < snr.SampleCount; i++)
                snr.AddFrame(i % 2 == 0 ? even : odd);
            return snr.SNRValue;
        }

        [Fact]
        public void SnrFromOneWindowOfTouchFrames()
        {
            string tmp = Path.GetTempPath();
            var device = new Device(null, tmp, tmp, true);
            int oldCount = device.SNRSampleCount, oldThreshold = device.SNRSignalThreshold;
            try
            {
                device.SNRSampleCount = 10;
                device.SNRSignalThreshold = 50;
                var snr = new SNR { TouchDevice = device, IsSNRVisible = true };

                // Cell 0 swings 990/1010 (mean 1000, std 10, p2p 20), cell 1 swings 0/40 (std 20, p2p 40).
                DataFrame a = Frame(990, 0), b = Frame(1010, 40);
                Assert.Equal(20 * Math.Log10(1000 / 15.0), Window(snr, a, b), 6);

                snr.SNRType = SNR.SNRTYPE.P2P;
                Assert.Equal(20 * Math.Log10(1000 / 40.0), Window(snr, a, b), 6);

                // A peak average equal to the threshold reports 0.
                Assert.Equal(0, Window(snr, Frame(45, 0), Frame(55, 40)));
            }
            finally
            {
                device.SNRSampleCount = oldCount;
                device.SNRSignalThreshold = oldThreshold;
            }
        }
    }
}
