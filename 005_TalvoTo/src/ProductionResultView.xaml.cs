/*
 * Hosts the production result layout, and its bindings take their data from the production view
 * model passed to SetViewModel.
 */
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon;


namespace TalvoTo
{
	public partial class ProductionResultView : UserControl
	{
		public ProductionResultView()
		{
			this.InitializeComponent();			
		}

        public void SetViewModel(ProductionViewModel viewModel)
        {
            this.DataContext = viewModel;
        }
	}
}
