/*
 * Noise test window: SetDevice builds a NoiseTest and registers it with TestCtrlBase, whose Start
 * and Stop buttons then run or halt it through the base.
 */
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using TouchController;

namespace Test
{
    /// <summary>
    /// Interaction logic for NoiseTestCtrl.xaml
    /// </summary>
    public partial class NoiseTestCtrl : TestCtrlBase
    {
        public NoiseTestCtrl()
        {
            InitializeComponent();
        }

        public void SetDevice(Device touchDevice)
        {
            NoiseTest test = new NoiseTest(touchDevice);
            // Until this runs, StartTest ignores the Start button.
            SetTest(test, test.StopTest, touchDevice, ResultText);
        }

        private void StartButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            StartTest(ResultText);
        }

        private void StopButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            StopTest();
        }
    }
}
