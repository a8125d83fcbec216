using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;


namespace TalvoTo
{
	/// <summary>
	/// Interaction logic for BackstageInfoView.xaml
	/// </summary>
	public partial class BackstageInfoView : UserControl
	{
		public BackstageInfoView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Event handler for ClearButton - The event handler method
		/// clears recently used documents from combobox.
		/// </summary>
		/// <param name="sender">Sender object.</param>
		/// <param name="e">Event arguments.</param>
		private void ClearButton_Click(object sender, RoutedEventArgs e)
		{
			// Clearing the in-memory list alone would let the stored list reload on next start, so
			// the isolated storage file is deleted as well.
			RecentDocManager.Documents.Clear();
			// The domain-scoped user store must match the store the recent list is saved to, or
			// the delete misses the file.
			using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForDomain())
			{
				// Delete file if exists
				if (storage.GetFileNames("RecentAlravikProjects").Length > 0)
					storage.DeleteFile("RecentAlravikProjects");
			}
		}
	}
}
