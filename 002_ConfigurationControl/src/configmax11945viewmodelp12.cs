/*
 * P12 view model that keeps a list of calibration tables, one per scan frequency, and tracks which
 * index is the default. CloneConfig copies an incoming configuration in a fixed order. First it
 * resolves the default index, from the ALRAVIK project's matching table or from the device. Then
 * it rebuilds the table list with fixed P12 sizes, copies the default table into the working
 * CalibrationTable, copies the touch, private and lookup tables, and finally calls UpdateFreqBox.
 * UpdateFreqBox builds the combo-box labels. SetDefaultScanFreq writes the selected table's
 * frequency into the touch configuration before the base logic runs.
 */
using System;
using System.Collections.Generic;
using TouchController;
using Shared;

namespace ConfigurationControl
{
    public class ConfigMax11945ViewModelP12 : ConfigViewModel
    {
        public ConfigMax11945ViewModelP12()
            : base()
        {
            this.Configuration = new ConfigSetMax11945P12();
            // Subscribes the base ConfigChangedHandler to the new configuration set.
            this.Configuration.ConfigChanged += this.ConfigChangedHandler;
        }

        public override void UpdateFreqBox()
        {
            // The device's selected index is saved and set to -1 while FreqIndexList is replaced,
            // then restored unchanged. The saved value is not checked against the new table count.
            var idx = TouchDevice.SelectedFreqIndex;
            TouchDevice.SelectedFreqIndex = -1;

            this.FreqIndexList = new List<string>();
            for (int i = 0; i < this.Configuration.CalibrationTableList.Count; i++)
            {
                // With three tables and DefaultFreqIndex 1, the labels are " Table   - 0", "
                // Default - 1" and " Table   - 2".
                if (this.Configuration.DefaultFreqIndex == i)
                {
                    FreqIndexList.Add(string.Format(" Default - {0}", i));
                }
                else
                {
                    FreqIndexList.Add(string.Format(" Table   - {0}", i));
                }
            }

            TouchDevice.SelectedFreqIndex = idx;
        }

        public override void CloneConfig(IConfiguration config)
        {
            // IsExecuting is set here and cleared only as the last step of a successful clone.
            this.IsExecuting = true;
            
            // loading a ALRAVIK file?
            if (TouchDevice.AlravikProject != null)
            {
                // For an ALRAVIK project, the default is the first table whose DefaultScanDiv10
                // matches the touch config's. It is stored in this configuration, the device
                // selection and the project. No match, including an empty list, throws "Corrupted
                // ALRAVIK" before any table is copied.
                bool bSet = false;

                this.Configuration.Production = AlravikProject.CloneProductionConfig(config.Production);

                for (int i = 0; i < config.CalibrationTableList.Count; i++)
                {
                    var table = config.CalibrationTableList[i] as CalibrationTableMax11945P12;
                    if (table.Frequency.DefaultScanDiv10 == config.TouchConfig.Frequency.DefaultScanDiv10)
                    {
                        this.Configuration.DefaultFreqIndex = i;
                        TouchDevice.SelectedFreqIndex = i;
                        TouchDevice.AlravikProject.Configuration.DefaultFreqIndex = i;
                        bSet = true;
                        break;
                    }
                }

                if (!bSet)
                {
                    throw new Exception("Corrupted ALRAVIK"); 
                }
            }
            else
            {
                // Without a project, the device's default index becomes both this configuration's
                // default and the device's current selection.
                Configuration.DefaultFreqIndex = TouchDevice.DefaultFreqIndex;
                TouchDevice.SelectedFreqIndex = this.Configuration.DefaultFreqIndex;
            }

            Configuration.CalibrationTableList.Clear();
            for (int i = 0; i < config.CalibrationTableList.Count; i++)
            {
                var table = new CalibrationTableMax11945P12();

                // Each table gets 36 channels and a 52 by 36 signal peak table before Init. Init
                // runs before Clone, so the source's values are copied into a table that is
                // already sized.
                table.MaxChannelCount = 36;
                table.SignalPeakTable.TableTxCount = 52;
                table.SignalPeakTable.TableRxCount = 36;

                table.Init();
                table.Clone(config.CalibrationTableList[i]);
                Configuration.CalibrationTableList.Add(table);
            }

            // The working table is a copy of the source table at the default index, so
            // DefaultFreqIndex must be a valid index into the source list.
            this.CalibrationTable.Clone(config.CalibrationTableList[this.Configuration.DefaultFreqIndex]);

            this.TouchConfig.Clone(config.TouchConfig);
            this.PrivateConfig.Clone(config.PrivateConfig);
            
            this.LookupTableX.Clone(config.LookupTableX);
            this.LookupTableY.Clone(config.LookupTableY);

            // The stylus lookup tables are copied only if this view model has them.
            if (this.StylusLookupTableX != null)
            {
                this.StylusLookupTableX.Clone(config.StylusLookupTableX);
            }
            if (this.StylusLookupTableY != null)
            {
                this.StylusLookupTableY.Clone(config.StylusLookupTableY);
            }

            // Called after the tables and the default index are final, so the labels mark the new
            // default.
            this.UpdateFreqBox();
            this.IsExecuting = false;
        }

        public override void CompareConfig()
        {
            base.CompareConfig();
        }

        public override void SetDefaultScanFreq()
        {
            // Example: with four tables, a selection of -1, such as the value UpdateFreqBox sets
            // briefly, or 4 returns without changing anything.
            if (TouchDevice.SelectedFreqIndex < 0 || 
                TouchDevice.SelectedFreqIndex >= this.Configuration.CalibrationTableList.Count)
            {
                return;
            }

            var tc = this.TouchConfig as TouchConfigMax11945P12;
            var ct = this.Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex] as CalibrationTableMax11945P12;
            // The copy happens before the base call, so the touch configuration already holds the
            // selected table's DefaultScanDiv10 when base.SetDefaultScanFreq runs.
            tc.Frequency.DefaultScanDiv10 = ct.Frequency.DefaultScanDiv10;
            
            base.SetDefaultScanFreq();
        }
    }
}
