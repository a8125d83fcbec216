/*
 * Lets the user edit the server IP address and port stored on the ProductionWindow's touch device
 * model. Window_Loaded fills the two text boxes from the model, and OK validates both before
 * writing them back and calling ConnectServer. ProductionWindowRef must be set before the window
 * loads, or nothing is shown or saved.
 */
using System.Windows;
using ActiproSoftware.Windows.Themes;
using System.Net;
using ActiproSoftware.Windows.Controls.Ribbon;

namespace TalvoTo.Production
{
    /// <summary>
    /// ServerSettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ServerSettingWindow : RibbonWindow
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ServerSettingWindow()
        {
            InitializeComponent();

            //设置主题
            ThemeManager.CurrentTheme = CommonThemeName.Office2010Black.ToString();
        }

        // 产测窗体引用
        public ProductionWindow ProductionWindowRef
        {
            get;
            set;
        }

        // 单击取消
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // 单击确定
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            //检查服务器IP格式
            IPAddress serverIP;
            // TryParse accepts both IPv4 and IPv6 text; on failure the window stays open so the
            // user can correct the value.
            if (!IPAddress.TryParse(ServerIP.Text, out serverIP))
            {
                MessageBox.Show("Invalid server IP address!",
                    "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            //检查服务器端口格式
            ushort serverPort;
            // Parsing as ushort limits the port to 0 through 65535, so "70000" and "abc" both fail
            // here.
            if (!ushort.TryParse(ServerPort.Text, out serverPort))
            {
                MessageBox.Show("Invalid server port number!",
                    "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            //记录数据
            if (ProductionWindowRef != null)
            {
                // The text as typed is stored rather than the parsed serverIP, and the port is
                // parsed again from the same, already validated text.
                ProductionWindowRef.ViewModel.Model.TouchDevice.ServerIP = ServerIP.Text;
                ProductionWindowRef.ViewModel.Model.TouchDevice.ServerPort = ushort.Parse(ServerPort.Text);
                ProductionWindowRef.ViewModel.ConnectServer();
            }
            this.Close();
        }

        // 窗口加载
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ProductionWindowRef != null)
            {
                ServerIP.Text = ProductionWindowRef.ViewModel.Model.TouchDevice.ServerIP;
                ServerPort.Text = ProductionWindowRef.ViewModel.Model.TouchDevice.ServerPort.ToString();
            }
        }

    }
}
