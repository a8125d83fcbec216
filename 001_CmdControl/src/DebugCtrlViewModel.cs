/*
 * Runs a free-text debug script against the touch device from a bound text box. SendCmd starts a
 * BackgroundWorker that parses Cmd line by line and executes each line in order. While it runs,
 * CanExecute is false, which disables SendCmd and ClearCmd; StopCmd stays enabled and sets a flag
 * that the loop checks before every line. A line is a keyword (SLEEP, RESET, ADB, STAGE, or a
 * trailing REPEAT), hex words sent as a raw command, or, on NORVAVAN devices, a text command.
 * Parse errors are logged and shown in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using TouchController;
using Shared;
using System.Windows.Input;
using System.Windows.Controls;
namespace CmdControl
{
    class DebugCtrlViewModel : Shared.ViewModel
    {
        TouchController.Device _touchDevice;
        public TouchController.Device TouchDevice
        {
            get { return _touchDevice; }
            set
            {
                _touchDevice = value;
                this.OnPropertyChanged("TouchDevice");
            }
        }
        /// <summary>
        /// Gates SendCmd and ClearCmd through their RelayCommand predicates.
        /// </summary>
        bool _canExecute = true;
        public bool CanExecute
        {
            get
            {
                return _canExecute;
            }
            set
            {
                if (_canExecute != value)
                {
                    _canExecute = value;
                    // CommandManager re-evaluates CanExecute predicates only when asked, so the
                    // requery is requested through Support.BeginInvoke; without it the buttons
                    // would keep their old enabled state.
                    Support.BeginInvoke(() =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            }
        }

        string _cmd;
        public string Cmd
        {
            get
            {
                return _cmd;
            }
            set
            {
                if (_cmd != value)
                {
                    _cmd = value;
                    this.OnPropertyChanged("Cmd");
                }
            }
        }

        private Shared.RelayCommand _SendCmd;
        public ICommand SendCmd
        {
            get
            {
                if (_SendCmd == null)
                {
                    // Created once, on first access, so the view always binds to the same command
                    // instance.
                    _SendCmd = new RelayCommand(param => this.AsyncSendCmd(),  param => this.CanExecute);
                }
                return _SendCmd;
            }
        }

        void AsyncSendCmd()
        {
            // A new worker is made for each send, and _worker keeps only the latest one. The
            // script is read from Cmd when DoWork starts, not when the button is pressed.
            _worker = new BackgroundWorker();
            _worker.DoWork += (o, e) =>
            {
                this.CanExecute = false;
                DoSendCmd(this.Cmd);
            };
            // RunWorkerCompleted fires whether DoWork finished or threw, so the buttons re-enable
            // after every run.
            _worker.RunWorkerCompleted += (o, e) =>
            {
                this.CanExecute = true;
            };
            _worker.RunWorkerAsync();
        }

        private Shared.RelayCommand _clearCmd;
        public ICommand ClearCmd
        {
            get
            {
                if (_clearCmd == null)
                {
                    _clearCmd = new RelayCommand(param =>
                    {
                        this.Cmd = string.Empty;
                    },  param => this.CanExecute);
                }
                return _clearCmd;
            }
        }


        private Shared.RelayCommand _StopCmd;
        public ICommand StopCmd
        {
            get
            {
                if (_StopCmd == null)
                {
                    _StopCmd = new RelayCommand(param =>
                    {
                        // Always executable, even while a script runs; the flag is cleared again
                        // at the start of the next run.
                        this._stop = true;
                    },param => true);
                }
                return _StopCmd;
            }
        }

        bool _stop;
        BackgroundWorker _worker;

        void DoSendCmd(string cmds)
        {
            try
            {
                // Checked before _stop is reset, so a refused run does not clear a pending stop.
                if (this.TouchDevice.InTesting || this.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }
                
                _stop = false;
                if (string.IsNullOrEmpty(cmds))
                    return;
                // Tabs become spaces and carriage returns are removed, so Windows line endings
                // split cleanly on '\n'.
                cmds = cmds.Replace("\t", " ").Replace("\r", "").Trim();
                if (string.IsNullOrEmpty(cmds))
                    return;
                string[] ss = cmds.Split('\n');
                List<string> cmdList = new List<string>();
                foreach (var s in ss.ToList())
                {
                    string str = s.Trim();
                    // Text after // is a comment, so "A1 02 // init" keeps "A1 02", and a line
                    // that is only a comment is dropped.
                    int p = str.IndexOf("//");
                    if (p >= 0)
                        str = str.Substring(0, p);
                    if (!string.IsNullOrEmpty(str))
                        cmdList.Add(str);
                }
                var repeatNum = 1;
                // If every line was a comment, the list is empty and this index throws, which the
                // outer catch reports as an invalid command.
                string last = cmdList[cmdList.Count - 1].Trim();
                string[] lastsplit = last.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the last line can be REPEAT. Its numbers are added to the single base run:
                // "REPEAT 3" runs the script 4 times, "REPEAT 2 2" runs it 5 times, and a bare
                // REPEAT runs it once.
                if(lastsplit[0].ToUpper() == "REPEAT")
                {
                    for (int i = 1; i < lastsplit.Length; i++ )
                    {
                        if (!string.IsNullOrEmpty(lastsplit[i]))
                        {
                            repeatNum += Convert.ToInt32(lastsplit[i]);
                        }
                    }
                    cmdList.RemoveAt(cmdList.Count -1);
                }
                for (int i = 0; i < repeatNum; i++ )
                    for (int j = 0; j < cmdList.Count; j++ )
                    {
                        // This break leaves only the inner loop, but _stop stays set, so every
                        // remaining repeat also exits at its first line.
                        if (_stop)
                            break;
                        List<Int16> fc = new List<Int16>();
                        string cmd = cmdList[j].Trim();
                        // Split without removing empty entries, so double spaces produce empty
                        // tokens, which the loops below skip.
                        string[] cs = cmd.Split(' ');

                        if (cs[0].ToUpper() == "SLEEP")
                        {
                            int sleep = 0;
                            for (int k = 1; k < cs.Length; k++ )
                            {
                                if (!string.IsNullOrEmpty(cs[k]))
                                {
                                    sleep += Convert.ToInt32(cs[k]);
                                }
                            }
                            // Numbers are summed: "SLEEP 100 200" waits 300 ms. A total of zero or
                            // less, including a bare SLEEP, waits a random 50 to 999 ms instead.
                            if (sleep > 0)
                                Thread.Sleep(sleep);
                            else
                            {
                                Random r = new Random();
                                sleep = r.Next(50, 1000);
                                Thread.Sleep(sleep);
                            }
                        }
                        else if (cs[0].ToUpper() == "RESET")
                        {
                            this.TouchDevice.ReloadDevice();
                        }
                        else if (cs[0].ToUpper() == "ADB")
                        {
                            // The whole line, including the ADB keyword, is passed on.
                            this.TouchDevice.SendADBCmd(cmd);
                        }
                        else if (cs[0].ToUpper() == "STAGE")
                        {
                            uint s = 0;
                            for (int k = 1; k < cs.Length; k++ )
                            {
                                if (!string.IsNullOrEmpty(cs[k]))
                                {
                                    // Hex tokens are added, not OR-ed: "STAGE 1 4" gives 5, and
                                    // "STAGE 1 1" gives 2.
                                    s += Convert.ToUInt32(cs[k], 16);
                                }
                            }
                            this.TouchDevice.EnableFrameType(s, true);
                        }
                        else
                        {
                            try
                            {
                                // Tests whether the first token is hex. If it is not, parsing
                                // throws into the catch below, which treats the line as NORVAVAN text.
                                Int16 v = Convert.ToInt16(cs[0], 16);
                                // Starts again at index 0, so the probed first token is also the
                                // first word sent. A token anywhere in the line that fails 16-bit
                                // hex parsing also lands in the catch.
                                for (int k = 0; k < cs.Length; k++)
                                {
                                    if (!string.IsNullOrEmpty(cs[k]))
                                    {
                                        v = Convert.ToInt16(cs[k], 16);
                                        fc.Add(v);
                                    }
                                }
                                if (fc.Count > 0)
                                {
                                    this.TouchDevice.SendCmd(fc, 2000, true);
                                }
                            }
                            catch
                            {
                                if (this.TouchDevice.IsNORVAVANProtocol)
                                {
                                    var builder = new StringBuilder();
                                    for (int k = 0; k < cs.Length; k++)
                                    {
                                        if (!string.IsNullOrEmpty(cs[k]))
                                        {
                                            // Tokens are rejoined with single spaces, so irregular
                                            // spacing never reaches SendMTPCmd.
                                            builder.AppendFormat( "{0} ", cs[k].Trim());
                                        }
                                    }
                                    var mtpCmd = builder.ToString().Trim();

                                    // HELP is sent only for internal or FAE users; for others the
                                    // line is skipped without a message.
                                    if (mtpCmd.ToUpper() == "HELP")
                                    {
                                        if (this.TouchDevice.CurrentUser.IsInternalOrFAE)
                                        {
                                            this.TouchDevice.SendMTPCmd(mtpCmd);
                                        }
                                    }
                                    else
                                    {
                                        this.TouchDevice.SendMTPCmd(mtpCmd);
                                    }
                                }
                                else
                                {
                                    // An unparseable line on a non-NORVAVAN device stops the whole
                                    // script, repeats included.
                                    Support.ShowErrorMessageBox("Invalid command!");
                                    return;
                                }
                            }
                        }
                    }
            }
            catch (Exception ex)
            {
                // Bad numbers after REPEAT, SLEEP or STAGE, and exceptions from device calls
                // outside the hex try, end the whole script here.
                Logger.AddError("Invalid debug command: \r\n{0}\r\nError: {1}", cmds,  ex.Message);
                Support.ShowMessageBox(string.Format("Invalid command: \r\n{0}", cmds));
            }
        }
    }
}
