using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using TouchController;

namespace Test
{
    /// <summary>
    /// Interaction logic for TestStepSeqCtrl.xaml
    /// </summary>
    public partial class TestStepSeqCtrl : UserControl
    {
        private Device _touchDevice;
        private ProductionConfig _production;

        public TestStepSeqCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set by any edit of the steps and cleared by Save.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Lists the production steps of a copy of the device's production settings, in sequence
        /// order. Edits stay in the copy until Save writes it into the open file.
        /// </summary>
        public void SetDevice(Device touchDevice)
        {
            _touchDevice = touchDevice;

            if (_production != null)
            {
                _production.TestSettingChanged -= Production_TestSettingChanged;
            }

            _production = AlravikProject.CloneProductionConfig(touchDevice.ProductionConfig);
            IsDirty = false;

            if (_production == null)
            {
                StepGrid.ItemsSource = null;
                return;
            }

            _production.TestSettingChanged += Production_TestSettingChanged;

            List<TestConfig> steps = new List<TestConfig>
            {
                _production.ConnectionTestConfig,
                _production.FlashingTestConfig,
                _production.NoiseTestConfig,
                _production.OpenShortsTestConfig,
                _production.PixelTestConfig,
                _production.ResetTestConfig,
                _production.HSyncTestConfig,
                _production.GSMTestConfig,
                _production.SensitivityTestConfig
            };
            // A block missing from the loaded settings is null and not listed.
            StepGrid.ItemsSource = steps.Where(s => s != null).OrderBy(s => s.SequenceNumber).ToList();
        }

        private void Production_TestSettingChanged(object sender, EventArgs e)
        {
            IsDirty = true;
        }

        private void SaveButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            if (_production == null || _touchDevice.AlravikProject == null)
            {
                return;
            }

            string msg = string.Format("tormeVan Studio will save changes to {0}. \r\n\r\nDo you want to proceed?",
                                       _touchDevice.AlravikProject.FileName);

            if (MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The project takes its own copy, so further edits here need another Save.
                _touchDevice.AlravikProject.CopyProductionConfig(_production);
                _touchDevice.AlravikProject.SaveAlravik();
                IsDirty = false;
            }
        }
    }
}
