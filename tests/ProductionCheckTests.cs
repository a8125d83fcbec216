using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Shared;
using Test;
using TouchController;
using Xunit;

namespace Tests
{
    public class ProductionCheckTests
    {
        /// <summary>
        /// Reaches the private instance members the checks keep their judging in: GetTestResult,
        /// the frame handler, the sample ring and the counters.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // A device object that never connects (the constructor's fake mode); InitChipInfo gives it
        // the base protocol and its configuration, as before a chip has answered.
        static Device Dut(byte tx, byte rx)
        {
            var device = new Device(null, null, null, true);
            device.InitChipInfo();
            device.Configuration.TouchConfig.TxCount = tx;
            device.Configuration.TouchConfig.RxCount = rx;
            return device;
        }

        // The checks' constructors run Reset, whose channel lists go through Support.Invoke and so
        // need WPF (PresentationFramework is not in Mono). The check is made without it and given
        // what the constructor and Reset leave: the device, the criteria, an empty bin list and the
        // row/column channel numbers.
        static T Make<T>(Device device, ProductionConfig config) where T : TestBase
        {
            var check = (T)FormatterServices.GetUninitializedObject(typeof(T));
            check.TouchDevice = device;
            check.ProductionConfig = config;
            check.BinCode = new List<int>();
            check.RowID = new ObservableCollection<int> { 4, 5, 6 };
            check.ColID = new ObservableCollection<int> { 7, 8, 9 };
            return check;
        }

        static ProductionConfig Config()
        {
            var config = new ProductionConfig();
            config.Init();
            return config;
        }

        /// <summary>
        /// Builds a pixel matrix with the outer list as rows, as the checks index it: [row][col].
        /// </summary>
        static List<List<TestPixel>> M(params int[][] rows)
        {
            return rows.Select(r => r.Select(v => new TestPixel { Value = v }).ToList()).ToList();
        }

        static int[] R(params int[] values) { return values; }

        /// <summary>
        /// Noise samples are plain int frames, one per read, in the same [row][col] layout.
        /// </summary>
        static List<List<int>> Frame(params int[][] rows)
        {
            return rows.Select(r => r.ToList()).ToList();
        }

        [Fact]
        public void NoiseVerdictIsTheWorstPeakToPeakAgainstTheThreshold()
        {
            var samples = new List<List<List<int>>>
            {
                Frame(R(100, 200), R(300, 400)),
                Frame(R(101, 202), R(306, 400)),
                Frame(R(99, 201), R(302, 400)),
            };
            var config = Config();
            var noise = Make<NoiseTest>(Dut(2, 2), config);

            // A peak-to-peak equal to the threshold passes. The worst pixel is [1][0] at 306 - 300
            // = 6, so a threshold of 6 still passes.
            config.NoiseTestConfig.AbsoluteThreshold = 6;
            noise.CalculateNoiseTestResult(samples, null);
            Assert.Equal(TestState.Passed, noise.State);
            Assert.Equal(6, noise.MaxVariation);
            Assert.Equal(2, noise.AvgVariation);   // 10 / 4 = 2.5, rounded to even
            // The location is given as channel numbers, RowID[1] and ColID[0], not as matrix
            // indices.
            Assert.Equal("[5, 7]", noise.MaxVariationLocation);
            Assert.Equal(new[] { 2, 2, 6, 0 }, noise.NoiseMatrix.SelectMany(r => r.Select(p => p.Peak2Peak)));
            Assert.Empty(noise.BinCode);

            // Lowered to 5, only [1][0] is over. One pixel fails and one bin code is added,
            // because the passing run before it added none.
            config.NoiseTestConfig.AbsoluteThreshold = 5;
            noise.CalculateNoiseTestResult(samples, null);
            Assert.Equal(TestState.Failed, noise.State);
            Assert.StartsWith("Failed. 1 pixels were out of tolerance range.", noise.TestResult);
            Assert.Equal(1, noise.NoiseMatrix[1][0].Hightlight);
            Assert.Equal(0, noise.NoiseMatrix[0][1].Hightlight);
            Assert.Equal(new List<int> { config.BinCodeNoiseFail }, noise.BinCode);
        }

        [Fact]
        public void BridgeNoiseMatrixSkipsIgnoredPixels()
        {
            var config = Config();
            config.NoiseTestConfig.AbsoluteThreshold = 5;
            var noise = Make<NoiseTest>(Dut(2, 2), config);

            // With a mask, the first matrix is taken as the peak-to-peak values themselves. A mask
            // value of 1 drops the pixel, so the 9 at [0][1] neither breaks the threshold of 5 nor
            // becomes the maximum. The maximum is instead the 4 at [1][1], reported as [5, 8].
            noise.CalculateNoiseTestResult(M(R(2, 9), R(1, 4)), M(R(0, 1), R(0, 0)));

            Assert.Equal(TestState.Passed, noise.State);
            Assert.Equal(4, noise.MaxVariation);
            Assert.Equal("[5, 8]", noise.MaxVariationLocation);
            Assert.Equal(0, noise.NoiseMatrix[0][1].Peak2Peak);
        }

        [Fact]
        public void OpenShortsJudgesUniformityAgainstGoldenAndTolerancePerLine()
        {
            var config = Config();
            var thresholds = config.OpenShortsTestConfig.Thresholds;
            thresholds.Drive.UniformityMatrixText = "0.4,0,0\n0,0,0\n0,0,0";
            thresholds.Drive.ToleranceMatrixText = "0.3,0.3,0.3\n0.3,0.3,0.3\n0.3,0.3,0.3";
            thresholds.Sense.UniformityMatrixText = "0,0,0\n0,0,0\n0,0,0";
            thresholds.Sense.ToleranceMatrixText = "0.3,0.3,0.3\n0.3,0.3,0.3\n0.3,0.3,0.3";
            var check = Make<OpenShortsTest>(Dut(3, 3), config);
            // Empty button lists, so only the matrix is judged.
            check.DriveRawButtonList = new List<TestPixel>();
            check.DriveAvgButtonList = new List<TestPixel>();
            check.SenseRawButtonList = new List<TestPixel>();
            check.SenseAvgButtonList = new List<TestPixel>();
            check.DriveOffsetMatrix = M(R(100, 100, 100), R(100, 100, 100), R(100, 100, 100));
            MethodInfo getTestResult = typeof(OpenShortsTest).GetMethod("GetTestResult", Private);
            // The third parameter is an out string. Invoke writes it back into args[2], so it is
            // read from the array after the call.
            Func<PowerMode, List<List<TestPixel>>, object[]> judge = (mode, m) =>
            {
                var args = new object[] { mode, m, null };
                return new[] { getTestResult.Invoke(check, args), args[2] };
            };

            // Pass: the high corner matches its golden uniformity; the offset is taken off first.
            var pass = judge(PowerMode.Drive, M(R(1500, 1100, 1100), R(1100, 1100, 1100), R(1100, 1100, 1100)));
            Assert.Equal(TestState.Passed, pass[0]);
            Assert.Equal(1500, check.DriveRawMatrix[0][0].Value);
            Assert.Equal(1400, check.DriveAvgMatrix[0][0].Value);
            // The uniformity is the offset-free value against the mean of the whole matrix: 1400 /
            // (9400 / 9) - 1 ≈ 0.34. The variation takes off the golden 0.4, giving -0.06, which
            // is inside the 0.3 tolerance.
            Assert.Equal(0.34, check.DriveUniformityMatrix[0][0]);
            Assert.Equal(-0.06, check.DriveVariationMatrix[0][0]);
            Assert.Equal(TestState.Passed, judge(PowerMode.Sense, M(R(1000, 1010, 990), R(1000, 1000, 1000), R(990, 1000, 1010)))[0]);
            Assert.Empty(check.BinCode);

            // A low drive line (Tx row 2) fails its three pixels.
            var drive = judge(PowerMode.Drive, M(R(1100, 1100, 1100), R(1100, 1100, 1100), R(600, 600, 600)));
            // After the offset the rows are 1000, 1000 and 500 against a mean of about 833. Row 2
            // comes to 500 / 833 - 1 = -0.4, beyond -0.3. Row 0 comes to +0.2, which stays inside
            // the tolerance even at [0][0], where the golden is 0.4.
            Assert.Equal(TestState.Failed, drive[0]);
            Assert.StartsWith("Drive mode failed. 3 pixels are out of uniformity tolerance.", (string)drive[1]);
            Assert.Equal(3, check.BadDriveUniformityPixelCount);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1, 1, 1 }, check.DriveAvgMatrix.SelectMany(r => r.Select(p => p.Hightlight)));
            Assert.Equal(new List<int> { config.BinCodeDriveUniformityFail }, check.BinCode);

            // A high sense line (Rx column 1) fails its three pixels.
            var sense = judge(PowerMode.Sense, M(R(1000, 1600, 1000), R(1000, 1600, 1000), R(1000, 1600, 1000)));
            Assert.Equal(TestState.Failed, sense[0]);
            Assert.Equal(3, check.BadSenseUniformityPixelCount);
            Assert.Equal(new[] { 0, 1, 0, 0, 1, 0, 0, 1, 0 }, check.SenseAvgMatrix.SelectMany(r => r.Select(p => p.Hightlight)));
            // Bin codes build up on the same check in the order the failures happened. The passing
            // sense run before them added none.
            Assert.Equal(new List<int> { config.BinCodeDriveUniformityFail, config.BinCodeSenseUniformityFail }, check.BinCode);
        }

        [Fact]
        public void PixelSecondOrderDifferenceIsJudgedAgainstGoldenAndTolerance()
        {
            // A plane (100 + 10 * row + 3 * col) with a bump of 5 at [1][1], plus an offset of 50.
            Func<string, PixelTest> run = golden =>
            {
                var config = Config();
                config.PixelTestConfig.GoldenDiffMatrixText = golden;
                config.PixelTestConfig.ToleranceMatrixText = "1,1\n1,1";
                var check = Make<PixelTest>(Dut(3, 3), config);
                // The offset-free matrix is 100, 103, 106 / 110, 118, 116 / 120, 123, 126. Each 2
                // x 2 cell gives, for example, |100 - 103 - 110 + 118| = 5 at [0][0]. The plane
                // cancels out, and every cell holds the bump.
                check.PixelRawMatrix = M(R(150, 153, 156), R(160, 168, 166), R(170, 173, 176));
                check.PixelOffsetMatrix = M(R(50, 50, 50), R(50, 50, 50), R(50, 50, 50));
                check.RawButtonList = new List<TestPixel>();
                check.AvgButtonList = new List<TestPixel>();
                typeof(PixelTest).GetMethod("GetTestResult", Private).Invoke(check, null);
                return check;
            };

            var pass = run("5,5\n4,6");
            Assert.Equal(TestState.Passed, pass.State);
            Assert.Equal(new[] { 5, 5, 5, 5 }, pass.DiffMatrix.SelectMany(r => r.Select(p => p.Value)));
            // The variation is the difference minus the golden value: 5 - 4 = 1 and 5 - 6 = -1.
            // Both sit on the edge of the tolerance of 1 and still pass.
            Assert.Equal(new[] { 0.0, 0.0, 1.0, -1.0 }, pass.PixelVariationMatrix.SelectMany(r => r));
            // The baselines are read from the offset-free matrix. 100 at [0][0] and 126 at [2][2]
            // are reported as the channels (4, 7) and (6, 9).
            Assert.Equal(100, pass.MinBaseline);
            Assert.Equal(126, pass.MaxBaseline);
            Assert.Equal(new[] { 4, 7, 6, 9 }, new[] { pass.MinBaselineX, pass.MinBaselineY, pass.MaxBaselineX, pass.MaxBaselineY });

            var fail = run("5,5\n5,0");
            Assert.Equal(TestState.Failed, fail.State);
            Assert.Equal(1, fail.BadPixCount);
            // Judging again recounts the bad pixels rather than adding to the count.
            fail.UnitTest();
            Assert.Equal(1, fail.BadPixCount);
            Assert.Equal(1, fail.DiffMatrix[1][1].Hightlight);
            Assert.Equal(0, fail.DiffMatrix[0][1].Hightlight);
            // The failing difference cell [1][1] also marks the pixel at [1][1] of the average
            // matrix.
            Assert.Equal(1, fail.PixelAvgMatrix[1][1].Hightlight);
            Assert.Equal(new List<int> { fail.ProductionConfig.BinCodePixelInnerFail }, fail.BinCode);
        }

        [Fact]
        public void SensitivityKeepsEachNodesPeakAverageWithinLowAndHigh()
        {
            var config = Config();
            var criteria = config.SensitivityTestConfig;   // low 500, high 1500, 5 samples
            criteria.PatternMatrix = new List<List<double>> { new List<double> { 1, 1, 1 }, new List<double> { 0, 1, 1 } };
            var device = Dut(2, 3);
            var check = Make<SensitivityTest>(device, config);
            // What Reset builds: the peak matrix and an empty ring of SampleCount frames.
            typeof(SensitivityTest).GetMethod("CreateAverageMatrix", Private).Invoke(check, null);
            typeof(SensitivityTest).GetMethod("ShowInitialAvgMatrix", Private).Invoke(check, null);
            // The frames are Tx rows by Rx columns (2 x 3), matching the device.
            typeof(SensitivityTest).GetField("_sampleList", Private).SetValue(check,
                Enumerable.Range(0, criteria.SampleCount).Select(n => Frame(R(0, 0, 0), R(0, 0, 0))).ToList());
            MethodInfo onFrame = typeof(SensitivityTest).GetMethod("TouchDevice_FrameProcessed", Private);
            MethodInfo checkGoodPixels = typeof(SensitivityTest).GetMethod("CheckGoodPixels", Private);
            Action<int[][]> feed = rows =>
            {
                var frame = new DataFrame { FrameType = DataFrame.Type.Raw };
                frame.RawData.Matrix = rows.Select(r => r.Select(v => new Pixel { Value = v }).ToList()).ToList();
                onFrame.Invoke(check, new object[] { device, frame });
            };
            Func<string, int> counter = name => (int)typeof(SensitivityTest).GetField(name, Private).GetValue(check);

            // Five frames fill the ring of SampleCount. [0][0] averages 1000 to 1004, giving 1002.
            for (int n = 0; n < 5; n++)
                feed(new[] { R(1000 + n, 2000, 100), R(2000, 800, 500) });
            checkGoodPixels.Invoke(check, null);
            Assert.Equal(new[] { 1002, 2000, 100, 2000, 800, 500 }, check.AvgMatrix.SelectMany(r => r.Select(p => p.Value)));
            // good 0, over-sensed 5, below low stays red 1, outside the pattern grey 4
            Assert.Equal(new[] { 0, 5, 1, 4, 0, 0 }, check.AvgMatrix.SelectMany(r => r.Select(p => p.Hightlight)));
            // The good nodes are [0][0], [1][1] and [1][2]. The 500 at [1][2] equals the low limit
            // and counts as good.
            Assert.Equal(3, counter("_goodPixel"));
            Assert.Equal(1, counter("_overSensedPixels"));

            // The peak is kept when the touch lifts; the node below low passes once its mean reaches low.
            for (int n = 0; n < 5; n++)
                feed(new[] { R(0, 0, 400 + 100 * n), R(0, 0, 0) });
            checkGoodPixels.Invoke(check, null);
            Assert.Equal(new[] { 1002, 2000, 600, 2000, 800, 500 }, check.AvgMatrix.SelectMany(r => r.Select(p => p.Value)));
            Assert.Equal(4, counter("_goodPixel"));
        }

        [Fact]
        public void ConnectionParseMatrixReadsTheMatrixLogLayoutAndChecksChannels()
        {
            var device = Dut(3, 2);
            var touch = device.Configuration.TouchConfig;
            // Row r of the file carries TX(k + 1), where TxArray[k].Number is r. Number 2 is the
            // first entry, so the last row is TX1. The Rx columns follow the same rule.
            touch.TxArray = new List<Channels> { new Channels { Number = 2 }, new Channels { Number = 0 }, new Channels { Number = 1 } };
            touch.RxArray = new List<Channels> { new Channels { Number = 1 }, new Channels { Number = 0 } };
            var check = new ConnectionTest(device);
            // A unique name, so parallel runs never share the file.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            try
            {
                // Channel ids count from 1 at protocol 10 and later (the base protocol reports none).
                File.WriteAllLines(file, new[]
                {
                    ",0,1,",
                    "0,10,20,TX2",
                    "1,30,40,TX3",
                    "2,50,60,TX1",
                    "BUTTON = [ 7 8 ]",
                    ",RX2,RX1,",
                });
                string err = null;
                List<TestPixel> buttons = null;
                var matrix = check.ParseMatrix(file, ref err, ref buttons);
                Assert.Null(err);
                Assert.Equal(new[] { 10, 20, 30, 40, 50, 60 }, matrix.SelectMany(r => r.Select(p => p.Value)));
                Assert.Equal(new[] { 7, 8 }, buttons.Select(p => p.Value));

                // The same matrix with its Rx labels in plain order is rejected, and no matrix is
                // returned. This file also has no BUTTON line.
                File.WriteAllLines(file, new[] { ",0,1,", "0,10,20,TX2", "1,30,40,TX3", "2,50,60,TX1", ",RX1,RX2," });
                Assert.Null(check.ParseMatrix(file, ref err, ref buttons));
                Assert.Equal("invalid Rx sequence", err);

                // Cleared, so the message checked below comes from this call.
                err = null;
                File.WriteAllLines(file, new[] { ",0,1,", "0,10,20,TX1", "1,30,40,TX2", "2,50,60,TX3", ",RX2,RX1," });
                Assert.Null(check.ParseMatrix(file, ref err, ref buttons));
                Assert.Equal("invalid Tx sequence", err);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
