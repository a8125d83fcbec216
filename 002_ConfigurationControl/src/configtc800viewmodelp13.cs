/*
 * P13 view model that keeps one calibration table per scan frequency plus a default index.
 * CloneConfig first fixes the default index, either from the first ALRAVIK table that matches the
 * touch config or from the device. It then rebuilds the table list with TC800 sizes, copies the
 * default table into the working CalibrationTable, copies the touch, private and lookup tables,
 * and ends with UpdateFreqBox. UpdateFreqBox produces the combo-box labels, marking the default
 * entry. SetDefaultScanFreq copies the selected table's DefaultScanDiv10 into the touch config
 * before the base implementation runs.
 */
using System;
using System.Collections.Generic;
using TouchController;
using Shared;

namespace ConfigurationControl
{
    public class ConfigTC800ViewModelP13 : ConfigViewModel
    {
        public ConfigTC800ViewModelP13()
            : base()
        {
            this.Configuration = new ConfigSetTC800P13();
            // Connects the new configuration set's ConfigChanged event to the base handler.
            this.Configuration.ConfigChanged += this.ConfigChangedHandler;
        }

        public override void UpdateFreqBox()
        {
            // While FreqIndexList is rebuilt, the device selection is held at -1. Afterwards the
            // saved index is put back as it was, without a check against the new count.
            var idx = TouchDevice.SelectedFreqIndex;
            TouchDevice.SelectedFreqIndex = -1;

            this.FreqIndexList = new List<string>();
            for (int i = 0; i < this.Configuration.CalibrationTableList.Count; i++)
            {
                // For two tables with DefaultFreqIndex 0, the list becomes " Default - 0" and "
                // Table   - 1".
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
            // Cleared only at the end of a clone that runs to completion.
            this.IsExecuting = true;
            
            // loading a ALRAVIK file?
            if (TouchDevice.AlravikProject != null)
            {
                // With an ALRAVIK project, the default index is the first table whose DefaultScanDiv10
                // equals the touch config's. It is written to this configuration, the device
                // selection and the project. If no table matches, including when the list is
                // empty, "Corrupted ALRAVIK" is thrown before any table is copied.
                bool bSet = false;

                this.Configuration.Production = AlravikProject.CloneProductionConfig(  config.Production);

                for (int i = 0; i < config.CalibrationTableList.Count; i++)
                {
                    var table = config.CalibrationTableList[i] as CalibrationTableTC800P13;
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
                // Without a project, the device's default index is used as both the configuration
                // default and the current selection.
                Configuration.DefaultFreqIndex = TouchDevice.DefaultFreqIndex;
                TouchDevice.SelectedFreqIndex = this.Configuration.DefaultFreqIndex;
            }
            
            Configuration.CalibrationTableList.Clear();
            for (int i = 0; i < config.CalibrationTableList.Count; i++)
            {
                var table = new CalibrationTableTC800P13();

                // Each table is set to 22 channels and a 30 by 22 signal peak table before Init,
                // and Init runs before Clone fills in the source values.
                table.MaxChannelCount = 22;
                table.SignalPeakTable.TableTxCount = 30;
                table.SignalPeakTable.TableRxCount = 22;

                table.Init();
                table.Clone(config.CalibrationTableList[i]);
                Configuration.CalibrationTableList.Add(table);
            }

            // Copies the source table at the default index into the working table, so that index
            // has to exist in the source list.
            this.CalibrationTable.Clone(config.CalibrationTableList[this.Configuration.DefaultFreqIndex]);

            this.TouchConfig.Clone(config.TouchConfig);
            this.PrivateConfig.Clone(config.PrivateConfig);
            
            this.LookupTableX.Clone(config.LookupTableX);
            this.LookupTableY.Clone(config.LookupTableY);

            // The stylus tables are cloned only where this view model provides them.
            if (this.StylusLookupTableX != null)
            {
                this.StylusLookupTableX.Clone(config.StylusLookupTableX);
            }
            if (this.StylusLookupTableY != null)
            {
                this.StylusLookupTableY.Clone(config.StylusLookupTableY);
            }

            // The labels are built last, so the new default index is the one marked.
            this.UpdateFreqBox();
            this.IsExecuting = false;
        }

        public override void CompareConfig()
        {
            base.CompareConfig();
        }

        public override void SetDefaultScanFreq()
        {
            // Example: with three tables, a selection of -1 or 3 makes this return with the touch
            // config unchanged.
            if (TouchDevice.SelectedFreqIndex < 0 || 
                TouchDevice.SelectedFreqIndex >= this.Configuration.CalibrationTableList.Count)
            {
                return;
            }

            var tc = this.TouchConfig as TouchConfigTC800P13;
            var ct = this.Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex] as CalibrationTableTC800P13;
            // Set before the base call, so base.SetDefaultScanFreq sees the touch config already
            // updated.
            tc.Frequency.DefaultScanDiv10 = ct.Frequency.DefaultScanDiv10;
            
            base.SetDefaultScanFreq();
        }
    }
}
