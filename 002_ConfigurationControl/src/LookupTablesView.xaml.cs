/*
 * Code-behind for a user control that only initializes its components.
 */
using System.Windows.Controls;

namespace ConfigurationControl
{
	public partial class LookupTablesView : UserControl
	{
		public LookupTablesView()
		{
			InitializeComponent();
		}
	}
}
