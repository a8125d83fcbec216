/*
 * Checks whether a touch device's flash matches the AlravikProject firmware and configuration, and
 * writes firmware or configuration when they differ. Check resets the state, powers the chip on if
 * needed, and runs FlashingFirmware on a background worker thread. It then blocks until the worker
 * sets the complete event or StopTest sets the stop event. While writing, the worker reports
 * progress through the FlashMessage, FlashingTime and IsFlashing properties, each of which raises
 * a change notification. The worker's finally block clears IsFlashing and sets the complete event,
 * so Check's wait ends however the worker exits.
 */
using System;
using System.Threading;
using Shared;
using TouchController;

namespace Test
{
    // Flashing Test
    public class FlashingTest : TestBase
    {
        /// <summary>
        /// Created anew on each Check call to run FlashingFirmware; Check aborts it if it is still
        /// alive when the wait ends.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// Set by the worker's finally block, so Check wakes whether the worker passed, failed or
        /// threw.
        /// </summary>
        private AutoResetEvent _completeEvent;
        /// <summary>
        /// Set by StopTest and placed at index 0 of _waitHandles, so a WaitAny result of 0 means a
        /// stop was requested.
        /// </summary>
        private AutoResetEvent _stopEvent;
        /// <summary>
        /// Built on the first Check with stop at index 0 and complete at index 1, then reused; if
        /// both are signalled, WaitAny reports the lower index, so stop wins.
        /// </summary>
        private WaitHandle[] _waitHandles;

        private string _flashMessage;
        private bool _isFlashing;
        /// <summary>
        /// Estimated duration of the current write, computed from the image size in
        /// FlashingFirmware or fixed at 2.5 for a configuration-only write.
        /// </summary>
        private double _flashingTime;

        public FlashingTest(Device device)
        {
            // Both events start unsignalled, so Check's wait blocks until one of them is set.
            _completeEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);
            TouchDevice = device;
        }

        // Gets or sets flash message
        public string FlashMessage
        {
            get { return _flashMessage; }
            set
            {
                // A notification is raised only when the value changes, so a repeated identical
                // progress string does not notify listeners again.
                if (_flashMessage != value)
                {
                    _flashMessage = value;
                    OnPropertyChanged("FlashMessage");
                }
            }
        }

        // Gets or sets flashing time
        public double FlashingTime
        {
            get { return _flashingTime; }
            set
            {
                if (_flashingTime != value)
                {
                    _flashingTime = value;
                    OnPropertyChanged("FlashingTime");
                }
            }
        }

        // Gets or sets flashing state
        public bool IsFlashing
        {
            get { return _isFlashing; }
            set
            {
                if (_isFlashing != value)
                {
                    _isFlashing = value;
                    OnPropertyChanged("IsFlashing");
                }
            }
        }

        // Access test criteria
        public FlashingTestConfig Criteria
        {
            get
            {
                // Returns null when no production config is loaded; FlashingFirmware then throws
                // on Criteria.Options and records a failure through its general catch.
                if (TouchDevice.ProductionConfig != null)
                {
                    return TouchDevice.ProductionConfig.FlashingTestConfig;
                }
                return null;
            }
        }

        // Reset test
        public override void Reset()
        {
            // Clears signals left from a previous run, so a stale stop or complete signal cannot
            // end the next wait at once.
            _completeEvent.Reset();
            _stopEvent.Reset();
            State = TestState.NotPerformed;
            TestResult = "Test not performed";
            BinCode.Clear();
        }

        // Check and update test state and result
        public override void Check()
        {
            Reset();
            
            if (!TouchDevice.IsPowerOn)
            {
                // The ready event is reset before power-up, so only a signal raised after this
                // power-on ends the wait. The wait uses the connection test timeout and its result
                // is ignored, so flashing proceeds even if the wait times out.
                TouchDevice.SystemReadyEvent.Reset();
                
                TouchDevice.InitChipInfo();
                TouchDevice.PowerOnChip(true);
                TouchDevice.SystemReadyEvent.WaitOne(TouchDevice.ProductionConfig.ConnectionTestConfig.TimeoutPeriod);
            }

            if (_waitHandles == null)
            {
                _waitHandles = new WaitHandle[2];
                _waitHandles[0] = _stopEvent;
                _waitHandles[1] = _completeEvent;
            }

            _worker = new Thread(FlashingFirmware);
            _worker.IsBackground = true;
            _worker.Start();

            // wait for stop event or complete 
            int count = WaitHandle.WaitAny(_waitHandles);
            
            // force stop
            if (_worker.IsAlive)
            {
                // The worker can still be alive briefly after setting the complete event in
                // finally, so Abort can also run when WaitAny returns 1. Only a result of 0 marks
                // the test as Aborted; Join waits at most 500 ms for the thread to exit.
                _worker.Abort();
                _worker.Join(500);
                if (count == 0)
                {
                    State = TestState.Aborted;
                    TestResult = "Aborted. Test was force stopped.";
                }
            }
        }

        // Stop test
        public void StopTest()
        {
            // Called from another thread; it releases Check's wait, and Check then aborts the
            // worker.
            _stopEvent.Set();
        }
        
        /// <summary>
        /// Throws if the project carries no firmware image; otherwise parses the project's firmware
        /// version string and compares it with the device's version using FourLevelVersion's ==
        /// operator.
        /// </summary>
        private bool CheckFirmwareVersion()
        {
            if (TouchDevice.AlravikProject.Flh == null)
            {
                throw new Exception("No firmware is attached with the ALRAVIK file");
            }
            
            FourLevelVersion alravikFirmwareVersion = new FourLevelVersion();
            alravikFirmwareVersion.Parse(TouchDevice.AlravikProject.Flh.Version);

            return alravikFirmwareVersion == TouchDevice.FirmwareVersion;
        }

        /// <summary>
        /// Only the boolean result of CompareConfig is used; the explanatory message it writes to
        /// configCheckMessage is discarded.
        /// </summary>
        private bool Checkconfiguration()
        {
            string configCheckMessage = string.Empty;
            bool bConfigCorrect = TouchDevice.CompareConfig(TouchDevice.AlravikProject.Configuration, ref configCheckMessage);
            
            return bConfigCorrect;
        }

        /// <summary>
        /// Runs on the worker thread. It first decides whether firmware and configuration already
        /// match, then either only reports (CheckOnly) or writes whatever differs. Every outcome
        /// sets State and TestResult before finally signals completion.
        /// </summary>
        private void FlashingFirmware()
        {
            bool bRet = true;
            bool bConfigCorrect;
            bool bFWVersionCorrect;

            try
            {
                State = TestState.InProgress;

                // ForceFlashing marks both parts as mismatched without reading the device, so the
                // firmware write branch below always runs.
                if (Criteria.Options == FlashingOptions.ForceFlashing)
                {
                    bFWVersionCorrect = false;
                    bConfigCorrect = false;
                }
                else if (TouchDevice.AlravikProject.ProtocolVersion >= ProtocolVersion.TouchImager)
                {
                    // For TouchImager or newer protocols, the configuration is embedded into the
                    // firmware image and a single flash CRC comparison covers both. The
                    // configuration is therefore treated as correct, and a mismatch is handled as
                    // a full firmware write.
                    byte[] rawHex = new byte[65536];
                    int embedStartAddr;
                    int embedEndAddr;
                    IntelHexFile flh = TouchDevice.EmbedConfig2Hex(TouchDevice.AlravikProject.Flh, TouchDevice.AlravikProject.Configuration, TouchDevice.AlravikProject.ChipID, TouchDevice.AlravikProject.ProtocolVersion);
                    // GetHex fills the 64 KiB buffer and returns inclusive start and end
                    // addresses, so the length is end - start + 1. For example, start 0x0000 and
                    // end 0x7FFF give 32768 bytes.
                    flh.GetHex(rawHex, out embedStartAddr, out embedEndAddr);

                    // if flash firmware CRC is not same, then the flash content must be different.
                    bFWVersionCorrect = TouchDevice.CompareFlashCRC(embedStartAddr, rawHex, (embedEndAddr - embedStartAddr + 1));
                    bConfigCorrect = true;
                }
                else
                {
                    // Older protocols compare the firmware version and the configuration
                    // separately.
                    if (TouchDevice.ChipID == ChipID.QTC800H)
                    {
                        bFWVersionCorrect = true;   // skip, because APP_ID_100=8 is firmware boot
                    }
                    else
                    {
                        bFWVersionCorrect = CheckFirmwareVersion();
                    }
                    bConfigCorrect = Checkconfiguration();
                }

                // CheckOnly reports without writing anything. The checks run in the order
                // firmware, chip information, configuration; the first failure found sets the
                // result and adds one bin code.
                if (Criteria.Options == FlashingOptions.CheckOnly)
                {
                    if (!bFWVersionCorrect)
                    {
                        State = TestState.Failed;
                        TestResult = "Failed. Firmware mismatch.";
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeFirmwareFail);
                    }
                    else if (!TouchDevice.IsSystemInformationCorrect)
                    {
                        State = TestState.Failed;
                        TestResult = "Failed. Invalid chip information.";
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeChipSerialFail);
                    }
                    else if (!bConfigCorrect)
                    {
                        State = TestState.Failed;
                        TestResult = "Failed. Configuration mismatch.";
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeConfigFail);
                    }
                    else
                    {
                        State = TestState.Passed;
                        TestResult = "Passed.";
                    }
                    return;
                }

                // When firmware differs, the image written already embeds the configuration, so
                // the configuration-only branch below is skipped.
                if (!bFWVersionCorrect)
                {
                    // flash content is not identical to alravik firmware.
                    byte[] rawHex = new byte[65536];
                    int embedStartAddr;
                    int embedEndAddr;
                    IntelHexFile flh = TouchDevice.EmbedConfig2Hex(TouchDevice.AlravikProject.Flh, TouchDevice.AlravikProject.Configuration, TouchDevice.AlravikProject.ChipID, TouchDevice.AlravikProject.ProtocolVersion);
                    flh.GetHex(rawHex, out embedStartAddr, out embedEndAddr);
                    // The estimate is the byte count divided by 10240; for example, a 32768-byte
                    // range gives 3.2.
                    FlashingTime = (embedEndAddr - embedStartAddr + 1) / (8.0 * 128.0 * 10.0);
                    // IsFlashing is set before Flash starts, and the callback copies each progress
                    // string into FlashMessage. Notifications are therefore raised on the worker
                    // thread.
                    IsFlashing = true;
                    bRet = TouchDevice.Flash(embedStartAddr, rawHex, (embedEndAddr - embedStartAddr + 1), value => { FlashMessage = value; });
                    if (!bRet)
                    {
                        State = TestState.Failed;
                        TestResult = "Failed.";
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeFirmwareFail);
                    }
                    else if (!TouchDevice.IsSystemInformationCorrect)
                    {
                        State = TestState.Failed;
                        TestResult = "Failed. Invalid chip information.";
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeChipSerialFail);
                    }
                    else
                    {
                        State = TestState.Passed;
                        TestResult = "Passed.";
                    }
                }
                else if (!bConfigCorrect)
                {
                    // A configuration-only write uses a fixed estimate instead of one derived from
                    // a size.
                    FlashingTime = 2.5;
                    IsFlashing = true;
                    FlashMessage = "Flashing configuration...";
                    bRet = TouchDevice.WriteConfigAll(TouchDevice.AlravikProject.Configuration, false, true);
                    if (!bRet)
                    {
                        State = TestState.Failed;
                        TestResult = "Failed.";
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeConfigFail);
                    }
                    else if (!TouchDevice.IsSystemInformationCorrect)
                    {
                        State = TestState.Failed;
                        TestResult = "Failed. Invalid chip information.";
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeChipSerialFail);
                    }
                    else
                    {
                        State = TestState.Passed;
                        TestResult = "Passed.";
                    }
                }
                else if (!TouchDevice.IsSystemInformationCorrect)
                {
                    // Even when nothing needs writing, invalid chip information fails the test.
                    State = TestState.Failed;
                    TestResult = "Failed. Invalid chip information.";
                    BinCode.Add(TouchDevice.ProductionConfig.BinCodeChipSerialFail);
                }
                else
                {
                    State = TestState.Passed;
                    TestResult = "Passed.";
                }
            }
            catch (ThreadAbortException ex)
            {
                // An abort from Check lands here and is only logged, leaving State for Check to
                // set. The runtime rethrows the abort after this block, but finally still runs.
                Logger.AddError("{0}", ex.Message);
            }
            catch (Exception ex)
            {
                // Covers a missing firmware image, a null Criteria and device errors. No bin code
                // is added here.
                State = TestState.Failed;
                TestResult = string.Format("Failed. {0}.", ex.Message);
            }
            finally
            {
                IsFlashing = false;
                // Always set, so Check's WaitAny returns even after an exception or an abort.
                _completeEvent.Set();
            }
        }
    }
}
