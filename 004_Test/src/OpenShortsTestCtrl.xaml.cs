/*
 * Open/shorts test window: SetDevice builds an OpenShortsTest for TestCtrlBase, which runs it off
 * the UI thread on Start and calls its StopTest on Stop.
 */
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using TouchController;

namespace Test
{
    /// <summary>
    /// Interaction logic for OpenShortsTestCtrl.xaml
    /// </summary>
    public partial class OpenShortsTestCtrl : TestCtrlBase
    {
        public OpenShortsTestCtrl()
        {
            InitializeComponent();
        }

        public void SetDevice(Device touchDevice)
        {
            OpenShortsTest test = new OpenShortsTest(touchDevice, false);
            // Replaces any earlier test and takes a fresh copy of the production settings.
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
