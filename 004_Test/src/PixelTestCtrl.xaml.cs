/*
 * Pixel test window: SetDevice builds a PixelTest for TestCtrlBase, which runs Reset and Check on
 * a background thread on Start, then shows TestResult.
 */
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using TouchController;

namespace Test
{
    /// <summary>
    /// Interaction logic for PixelTestCtrl.xaml
    /// </summary>
    public partial class PixelTestCtrl : TestCtrlBase
    {
        public PixelTestCtrl()
        {
            InitializeComponent();
        }

        public void SetDevice(Device touchDevice)
        {
            PixelTest test = new PixelTest(touchDevice, false);
            SetTest(test, test.StopTest, touchDevice, ResultText);
        }

        private void StartButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            StartTest(ResultText);
        }

        private void StopButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            // Calls the test's StopTest; ResultText is refreshed once the worker's Check returns.
            StopTest();
        }
    }
}
