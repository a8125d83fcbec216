using System;
using System.Collections.Generic;
using System.Linq;
using TouchController;
using Shared;

namespace ConfigurationControl
{
    /// <summary>
    /// View model for MAX11925
    /// </summary>
    public class ConfigMax11925ViewModelP11 : ConfigViewModel
    {
        /// <summary>
        /// ConfigChanged is hooked on this configuration instance only.
        /// </summary>
        public ConfigMax11925ViewModelP11()
        {
            // Create the config object
            Configuration = new ConfigSetMax11925P11();

            // Add ConfigChanged handler
            Configuration.ConfigChanged += new EventHandler(ConfigChangedHandler);
        }

        #region ========== Methods ==========

        /// <summary>
        /// Update the frequency combo box list
        /// </summary>
        public override void UpdateFreqBox()
        {
            // The selection is set to -1 while the list is rebuilt, then the saved index is put
            // back.
            int selectedIndex = TouchDevice.SelectedFreqIndex;
            TouchDevice.SelectedFreqIndex = -1;
            FreqIndexList = new List<string>();
            // One label per calibration table; with 3 tables and default 1 the list is " Table   -
            // 0", " Default - 1", " Table   - 2".
            for (int num = 0; num < Configuration.CalibrationTableList.Count; num++)
            {
                if (Configuration.DefaultFreqIndex == num)
                {
                    FreqIndexList.Add(string.Format(" Default - {0}", num));
                }
                else
                {
                    FreqIndexList.Add(string.Format(" Table   - {0}", num));
                }
            }

            TouchDevice.SelectedFreqIndex = selectedIndex;
        }

        /// <summary>
        /// Clones the passed config control values to this view's object.
        /// This is for user right-clicks config in treeview and sets this
        /// view's cal. tables and touch config values from the source view.
        /// </summary>
        /// <param name="config"></param>
        public override void CloneConfig(IConfiguration config)
        {
            // Set for the whole clone and cleared at the end.
            IsExecuting = true;

            // Update the frequency table
            if (TouchDevice.AlravikProject != null)
            {
                bool isAlravikUpdated = false;
                // The production config is replaced before the default table is searched, so it
                // stays replaced even if the search below throws.
                Configuration.Production = AlravikProject.CloneProductionConfig(config.Production);

                // The default is the first source table whose DefaultScanDiv10 equals the source
                // touch config's; it is written to this configuration, the device and the ALRAVIK
                // project.
                for (int num = 0; num < config.CalibrationTableList.Count; num++)
                {
                    CalibrationTableMax11925P11 table = config.CalibrationTableList[num] as CalibrationTableMax11925P11;
                    if (table.Frequency.DefaultScanDiv10 == config.TouchConfig.Frequency.DefaultScanDiv10)
                    {
                        // Select the table that matches the default scan frequency
                        Configuration.DefaultFreqIndex = num;
                        TouchDevice.SelectedFreqIndex = num;
                        TouchDevice.AlravikProject.Configuration.DefaultFreqIndex = num;
                        isAlravikUpdated = true;

                        break;
                    }
                }

                // No table matching the default scan frequency aborts the clone.
                if (!isAlravikUpdated)
                {
                    throw new Exception("Corrupted ALRAVIK");
                }
            }
            else
            {
                // Without an ALRAVIK project the device's default index is used, and it must be a
                // valid index into the source table list.
                Configuration.DefaultFreqIndex = TouchDevice.DefaultFreqIndex;
                TouchDevice.SelectedFreqIndex = Configuration.DefaultFreqIndex;
            }

            // Clone the calibration table list
            Configuration.CalibrationTableList.Clear();
            // This list is rebuilt with one new table per source table, so an empty source leaves
            // it empty.
            for (int num = 0; num < config.CalibrationTableList.Count; num++)
            {
                CalibrationTableMax11925P11 calTable = new CalibrationTableMax11925P11();
                // The sizes (20 channels, 32 Tx by 20 Rx) are set before Init, and Init runs
                // before Clone copies the source values in.
                calTable.MaxChannelCount = 20;
                calTable.SignalPeakTable.TableTxCount = 32;
                calTable.SignalPeakTable.TableRxCount = 20;
                calTable.Init();
                calTable.Clone(config.CalibrationTableList[num]);
                Configuration.CalibrationTableList.Add(calTable);
            }

            // Calibration table is a shortcut to the freq selected table
            CalibrationTable.Clone(config.CalibrationTableList[Configuration.DefaultFreqIndex]);

            // Touch config
            TouchConfig.Clone(config.TouchConfig);

            // Private config
            PrivateConfig.Clone(config.PrivateConfig);

            // X lookup table
            LookupTableX.Clone(config.LookupTableX);

            // Y lookup table
            LookupTableY.Clone(config.LookupTableY);

            // Stylus X lookup table
            if (StylusLookupTableX != null)
            {
                StylusLookupTableX.Clone(config.StylusLookupTableX);
            }

            // Stylus Y lookup table
            if (StylusLookupTableY != null)
            {
                StylusLookupTableY.Clone(config.StylusLookupTableY);
            }

            // Update the freq box list
            UpdateFreqBox();

            IsExecuting = false;
        }

        /// <summary>
        /// Compare all config values for equality and update UI indicators and other side effects.
        /// </summary>
        public override void CompareConfig()
        {
            base.CompareConfig();
        }

        /// <summary>
        /// Does nothing when the selected index is outside the table list.
        /// </summary>
        public override void SetDefaultScanFreq()
        {
            if ((TouchDevice.SelectedFreqIndex < 0) || ((TouchDevice.SelectedFreqIndex >= Configuration.CalibrationTableList.Count)))
            {
                return;
            }

            TouchConfigMax11925P11 touchConfig = TouchConfig as TouchConfigMax11925P11;
            CalibrationTableMax11925P11 calTable = Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex] as CalibrationTableMax11925P11;
            // Copies the selected table's scan frequency into the touch config before the base
            // method runs.
            touchConfig.Frequency.DefaultScanDiv10 = calTable.Frequency.DefaultScanDiv10;
            base.SetDefaultScanFreq();
        }

        #endregion
    }
}
