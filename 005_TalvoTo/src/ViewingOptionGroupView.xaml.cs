/*
 * Code-behind for a ribbon group whose four click handlers each set the TouchDevice's PanelOrigin
 * to one corner, raise a property change for "OriginImage" and return focus to the main window. A
 * handler does nothing when DataContext is not a MainViewModel.
 */
using System.Windows;
using Shared;

namespace TalvoTo
{
	/// <summary>
	/// Interaction logic for ViewingOptionGroupView.xaml
	/// </summary>
	public partial class ViewingOptionGroupView
	{
		public ViewingOptionGroupView()
		{
			this.InitializeComponent();

		}

        private void OriginTopRight_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                mainViewModel.TouchDevice.PanelOrigin = Origin.Top_Right;
                // Raised by hand because the assignment is made on TouchDevice and not through a
                // MainViewModel property.
                mainViewModel.OnPropertyChanged("OriginImage");
                // Returns keyboard focus from the ribbon to the main window.
                Application.Current.MainWindow.Focus();
            }
        }

        private void OriginBottomRight_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                mainViewModel.TouchDevice.PanelOrigin = Origin.Bottom_Right;
                mainViewModel.OnPropertyChanged("OriginImage");
                Application.Current.MainWindow.Focus();
            }
        }

        private void OriginBottomLeft_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                mainViewModel.TouchDevice.PanelOrigin = Origin.Bottom_Left;
                mainViewModel.OnPropertyChanged("OriginImage");
                Application.Current.MainWindow.Focus();
            }
        }

        private void OriginTopLeft_Click(object sender, RoutedEventArgs e)
        {            
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                mainViewModel.TouchDevice.PanelOrigin = Origin.Top_Left;
                mainViewModel.OnPropertyChanged("OriginImage");
                Application.Current.MainWindow.Focus();
            }
        }
    }
}
