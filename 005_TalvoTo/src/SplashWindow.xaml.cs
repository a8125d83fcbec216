/*
 * A splash screen that shows the product version from App.GetAppProductVersionString and can close
 * itself after a delay through Support.BeginInvoke.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Threading;
using Shared;

namespace TalvoTo
{
    /// <summary>
    /// SplashWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public SplashWindow()
        {
            InitializeComponent();
            VersionString.Content = App.GetAppProductVersionString();
        }

        public void Close(TimeSpan span)
        {
            Support.BeginInvoke(new Action(() =>
            {
                // A negative span is clamped to zero, which Thread.Sleep would otherwise reject
                // or, at -1 ms, treat as an infinite wait.
                Thread.Sleep((int)Math.Max(0, span.TotalMilliseconds));
                base.Close();
            }));
        }

    }
}
