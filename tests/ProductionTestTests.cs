using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Shared;
using TalvoTo;
using Test;
using TouchController;
using Xunit;

namespace Tests
{
    // The stand-in bridge plays one board per process: tests that start it share one collection.
    [Collection("Bridge stand-in")]
    public class ProductionTestTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pt-" + Guid.NewGuid().ToString("N"));
        readonly string _logFolder = Logger.LogFolder;
        Device _device;

        public ProductionTestTests()
        {
            Directory.CreateDirectory(_dir);
            Logger.SetLogfolder(_dir);
        }

        public void Dispose()
        {
            if (_device != null)
                _device.StopBoard();
            // Other tests' threads may still log: the logger leaves this folder before it goes.
            Logger.SetLogfolder(_logFolder != null && Directory.Exists(_logFolder) ? _logFolder : Const.LogFolder);
            Directory.Delete(_dir, true);
            File.Delete(_dir + "\\log.txt");
        }

        /// <summary>
        /// A device on the bridge stand-in (chip MAX11871 P7) in production mode, with its own
        /// production criteria; without a chip the board is never started.
        /// </summary>
        ProductionConfig OpenDevice(bool withChip)
        {
            _device = new Device(null, _dir, _dir);
            if (withChip)
            {
                _device.StartBoard();
                for (int i = 0; i < 100 && !_device.IsDeviceReady; i++)
                    Thread.Sleep(100);
                Assert.True(_device.IsDeviceReady);
            }
            _device.IsInProductionMode = true;
            var production = new ProductionConfig();
            production.Init();
            production.ConnectionTestConfig.TimeoutPeriod = 2000;   // the least the setter takes
            _device.MemoryConfiguration.Production = production;
            // Start reads the user; no licence is made: a User built without one has no level at all.
            _device.CurrentUser = (User)FormatterServices.GetUninitializedObject(typeof(User));
            return production;
        }

        static void Run(ProductionTest test)
        {
            var thread = new Thread(test.Start);
            thread.Start();
            Assert.True(thread.Join(10000));
        }

        [Fact]
        public void AFailingStepEndsTheRunOnlyWhenItsCriteriaAbortAndResumeReportsTheLowestBin()
        {
            ProductionConfig production = OpenDevice(true);
            // The stand-in's P7 chip refuses the HSYNC and GSM modes, so both steps fail at once.
            production.HSyncTestConfig.Enabled = true;
            production.GSMTestConfig.Enabled = true;
            production.BinHSyncFail = 23;
            production.BinGSMFail = 21;
            var test = new ProductionTest();
            // No bridge USB ID: the results go to the log files (the summary CSV names the WPF App,
            // so under Mono SaveProductionLog only logs an error).
            test.LoadProductionSteps(_device, false);
            int stages = 0;
            test.TestStepStageChanged += (s, e) => stages++;

            Run(test);
            Assert.Equal(new[] { "Connection", "HSYNC", "GSM" }, test.SortedProductionSteps.Select(s => s.Name));
            Assert.Equal(TestState.Passed, test.ConnectionStep.State);
            Assert.Equal(TestState.Failed, test.HSyncTestStep.State);
            Assert.Equal(TestState.NotPerformed, test.GSMTestStep.State);
            Assert.Equal(2, stages);
            Assert.Same(test.ResumeStep, test.CurrentStep);
            Assert.Equal(TestState.Failed, test.ResumeStep.State);
            Assert.False(test.ResumeStep.AllStepPass);
            Assert.Equal("FAILED (BIN 23)", test.ResumeStep.TestResultSummary);

            production.HSyncTestConfig.AbortProductionOnFail = false;
            Run(test);
            Assert.Equal(TestState.Failed, test.HSyncTestStep.State);
            Assert.Equal(TestState.Failed, test.GSMTestStep.State);
            Assert.Equal("FAILED (BIN 21)", test.ResumeStep.TestResultSummary);
            Assert.Equal(new[] { 2, 2, 0 }, new[] { test.TotalChipsProduced, test.TotalChipsFailed, test.TotalChipsPassed });
        }

        [Fact]
        public void WithoutAChipAGoldenRunStopsAtTheConnectionAndReportsTheBridgeBin()
        {
            ProductionConfig production = OpenDevice(false);
            production.BinCodeMaxBridgeFail = 7;
            // Flipped matrices: the steps not run leave theirs empty.
            production.Globals.FlipHorizontal = true;
            var test = new ProductionTest();
            test.LoadProductionSteps(_device, true);
            _device.SetBridgeUSBID("1");
            TestResultInfo info = null;
            test.TestCompleted += (s, e) => info = e.Info;

            Run(test);
            Assert.NotNull(info);
            Assert.Equal("Failed", info.Result);
            Assert.Equal("FAILED (BIN 7)", info.TestSummary);
            Assert.Equal(new[] { "Failed. Unable to connect to Bridge.", "Test not performed", "Test not performed" }, info.TestDetailsList);
            Assert.Equal("", info.GoldenDriveLog + info.GoldenSenseLog + info.GoldenPixelLog);
        }

        [Fact]
        public void GoldenPanelLogWritesTheMatricesOfThePassedTestsWithTheirChannelLabels()
        {
            OpenDevice(true);
            string project = Path.Combine(_dir, "panel.cfg");
            File.WriteAllText(project, "config");
            _device.AlravikProject = new AlravikProject { FileName = project };
            var test = new ProductionTest { MachineID = "M1" };
            test.LoadProductionSteps(_device, true);
            // Results as a collection leaves them: open/short passed (2 Tx x 3 Rx, no buttons),
            // pixel failed; the chip's drive and sense orders differ from the channel numbers.
            OpenShortsTest openShorts = test.OpenShortsStep.OpenShortsTest;
            openShorts.SenseAvgMatrix = new[] { new[] { 10, 11, 12 }, new[] { 20, 21, 22 } }
                .Select(r => r.Select(v => new TestPixel { Value = v }).ToList()).ToList();
            openShorts.DriveAvgMatrix = openShorts.SenseAvgMatrix;
            openShorts.SenseAvgButtonList = new List<TestPixel>();
            openShorts.DriveAvgButtonList = new List<TestPixel>();
            openShorts.State = TestState.Passed;
            test.PixelTestStep.PixelTest.State = TestState.Failed;
            _device.TxSeq = new List<byte> { 1, 0 };
            _device.RxSeq = new List<byte> { 2, 0, 1 };

            var log = new ProductionLog(test, DateTime.Now, true);
            log.SaveGoldenPanelLog();
            string name = "Machine[M1]-[" + test.Serial + "]-{0}-0.csv";
            Assert.Equal(new[] { string.Format(name, "Drive"), string.Format(name, "Sense"), "panel.cfg" },
                Directory.GetFiles(log.ProductionLogFolder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal(new[] { ",0,1,2,", "0,10,11,12,TX1", "1,20,21,22,TX0", ",RX2,RX0,RX1,", "" },
                File.ReadAllLines(Path.Combine(log.ProductionLogFolder, string.Format(name, "Sense"))));

            // In FPC mode the summary line holds no open/short values, so its header names none.
            openShorts.Criteria.Enabled = openShorts.Criteria.FPCMode = true;
            Assert.DoesNotContain("OpenShorts", new ProductionLog(test, DateTime.Now, false).CreateColumnName());
        }
    }
}
