/*
 * Lets the user edit the list of TSC operating mode frequencies and set a production frequency,
 * then write those edits to the loaded project file, the device, or both, and save scan logs
 * through a file dialog. Add and Delete change only the view model's Configuration, and
 * SaveButtonClick later copies the edited frequency list into the project or device configuration.
 * The control tracks pending edits in three fields and turns SaveButton on or off to match them.
 * IsDirty combines these pending edits with the view model's own dirty flag. Saving uses the
 * device passed to SetDevice, so that call has to come first.
 */
using Shared;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TouchController;

namespace NoiseScanControl
{
	/// <summary>
	/// noise scan view
	/// </summary>
	public partial class NoiseScanCtrl : UserControl
	{
		private NoiseScanViewModel _viewModel;
		/// <summary>
		/// Set when a valid production frequency has been entered but not yet saved; cleared by
		/// invalid input or after a confirmed save.
		/// </summary>
		private bool _bHasNewProductionFreq = false;
		/// <summary>
		/// Set by Add or Delete once the view model's frequency list has changed; cleared after a
		/// confirmed save to either target.
		/// </summary>
		private bool _bHasNewOperatingMode = false;
		/// <summary>
		/// The last parsed production frequency, or -1 when the text box holds no valid
		/// non-negative number.
		/// </summary>
		private int _newProdcutionFreq = -1;

		public NoiseScanCtrl()
		{
			InitializeComponent();
			_viewModel = new NoiseScanViewModel();
			this.DataContext = _viewModel;
		}

		public void SetDevice(TouchController.Device device)
		{
			if (_viewModel != null)
			{
				_viewModel.TouchDevice = device;
			}
		}

		public bool IsDirty
		{
			// True while the view model reports unsaved data, which a CSV log save clears, or
			// while any frequency edit is pending.
			get { return ((_viewModel.IsDirty) || (_bHasNewProductionFreq) || (_bHasNewOperatingMode)); }
		}

		public bool IsRunning
		{
			get { return (_viewModel != null && _viewModel.IsRunning); }
		}

		private void LogToFileClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var getDirectory = new Microsoft.Win32.SaveFileDialog
				{
					Filter = "csv file|*.csv|All Files|*.*",
					Title = "Save scan logs to csv file"
				};


				var response = getDirectory.ShowDialog();
				// Anything other than true means the dialog was cancelled, so nothing is written
				// and no flag changes.
				if (response != true)
				{
					return;
				}

				string fileLocation = getDirectory.FileName;
				_viewModel.SaveToCsvFile(fileLocation);
				// Clears only the view model's flag, so pending frequency edits still keep IsDirty
				// true.
				_viewModel.IsDirty = false;
			}
			catch (Exception ex)
			{
				// A failure in the dialog or in the write is logged and not rethrown into the UI
				// event.
				Logger.AddError("Failed to save a file:" + ex.ToString());
			}
		}

		/// <summary>
		/// Writes the pending edits first to the project file and then to the device, and each
		/// target asks for its own confirmation. Both writes use the edits that were pending when
		/// the button was clicked.
		/// </summary>
		private void SaveButtonClick(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null)
			{
				// The project branch resets the fields below, so the device branch reads these
				// copies instead of the fields.
				bool bPendingOperatingMode = _bHasNewOperatingMode;
				bool bPendingProductionFreq = _bHasNewProductionFreq;
				// With no project loaded this branch is skipped and only the device branch can
				// save.
				if (_viewModel.TouchDevice.AlravikProject != null)
				{
					String str = String.Format("tormeVan Studio will save changes to {0}, do you want to proceed?", _viewModel.TouchDevice.AlravikProject.FileName);
					if (MessageBox.Show(str, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						if (_bHasNewOperatingMode)
						{
							// Replaces the project's frequency list with the list edited in the
							// view model.
							CopyOperatingModes(_viewModel.TouchDevice.AlravikProject.Configuration, _viewModel.Configuration);
						}
						if (_bHasNewProductionFreq)
						{
							TouchController.ConfigParser.SetProductionFreq(_viewModel.TouchDevice.AlravikProject.Configuration, _newProdcutionFreq);
						}
						// The file is saved first, and then the UI is refreshed from the updated
						// project configuration.
						_viewModel.TouchDevice.AlravikProject.SaveAlravik();
						_viewModel.TouchDevice.AlravikProject.UpdateConfigUI();
						_bHasNewOperatingMode = false;
						_bHasNewProductionFreq = false;
						NewProductionFreq.Text = string.Empty;
						// Shown as current only when a new production frequency was entered.
						if (bPendingProductionFreq)
						{
							_viewModel.CurrentProductionFreq = _newProdcutionFreq;
						}
						SaveButton.IsEnabled = false;
					}
				}

				// Runs whatever the user chose for the project, so one target can be declined and
				// the other accepted.
				if (_viewModel.TouchDevice.IsDeviceReady)
				{
					String str = String.Format("tormeVan Studio will save changes to device, do you want to proceed?");
					if (MessageBox.Show(str, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
					{
						if (bPendingOperatingMode)
						{
							CopyOperatingModes(_viewModel.TouchDevice.Configuration, _viewModel.Configuration);
						}
						if (bPendingProductionFreq)
						{
							TouchController.ConfigParser.SetProductionFreq(_viewModel.TouchDevice.Configuration, _newProdcutionFreq);
						}
						// Only a NORVAVAN protocol is sent SaveConfiguration; with any other
						// protocol only the in-memory device configuration is changed.
						ProtocolNORVAVAN pNORVAVAN = _viewModel.TouchDevice.Protocol as ProtocolNORVAVAN;
						if (pNORVAVAN != null)
						{
							pNORVAVAN.SaveConfiguration();
						}						
						_bHasNewOperatingMode = false;
						_bHasNewProductionFreq = false;
						NewProductionFreq.Text = string.Empty;
						if (bPendingProductionFreq)
						{
							_viewModel.CurrentProductionFreq = _newProdcutionFreq;
						}
						SaveButton.IsEnabled = false;
					}
				}
			}
		}

		/// <summary>
		/// Finds the frequency list entry in subpacket 57600u of both configurations and fills the
		/// destination with a Clone of each source item.
		/// </summary>
		private void CopyOperatingModes(TouchController.IConfiguration dest, TouchController.IConfiguration src)
		{
			ConfigSubPacket destCSP = ConfigParser.GetConfigSubpacket(dest.ConfigList, 57600u);
			ConfigSubPacket srcCSP = ConfigParser.GetConfigSubpacket(src.ConfigList, 57600u);
			ConfigEntry destEntry = ConfigParser.GetConfigEntry(destCSP, (uint)DACReg.REG_FREQUENCY_LIST);
			ConfigEntry srcEntry = ConfigParser.GetConfigEntry(srcCSP, (uint)DACReg.REG_FREQUENCY_LIST);

			// Clearing first makes this a replacement, not an append, so the destination ends with
			// the source's count and order.
			destEntry.Items.Clear();
			for (int v = 0; v < srcEntry.Items.Count; v++) 
			{
				destEntry.Items.Add(srcEntry.Items[v].Clone());	
			}		
		}

		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			// Read before the checks so the confirmation message can show the text of the removed
			// entry.
			string oldEntry = Freq2Delete.SelectedItem as string;
			if (_viewModel != null)
			{
				if (Freq2Delete.SelectedIndex < 0)
				{
					Support.ShowErrorMessageBox("Please select a frequency to delete!");
					return;
				}

				// Deleting is refused when only one entry is left, so this path never empties the
				// list.
				if (Freq2Delete.Items.Count < 2)
				{
					Support.ShowErrorMessageBox("tormeVan needs to have at least one TSC Operating Mode!");
					return ;
				}

				// Removes the entry at the selected index from the view model's configuration
				// only; the project and device copies change only on Save.
				TouchController.ConfigEntry czEntry = TouchController.ConfigParser.DeleteFreqList(_viewModel.Configuration, Freq2Delete.SelectedIndex);
				if (czEntry != null)
				{
					string strLog = String.Format("\"{0}\" is deleted from TSC Operating Modes. To save the changes, click \"Save Frequency\" button.", oldEntry);
					Support.ShowMessageBox(strLog);
					// Reloads FreqList from the edited configuration so the shown list matches it.
					_viewModel.FreqList = TouchController.ConfigParser.GetFreqList(_viewModel.Configuration);
					_bHasNewOperatingMode = true;
					SaveButton.IsEnabled = true;
				}
				else
				{
					Support.ShowErrorMessageBox("Failed to delete frequency to TSC Operating Modes: entry is not found!");
				}
			}
		}

		private void AddButton_Click(object sender, RoutedEventArgs e)
		{
			int iFreq = 0;
			if (_viewModel != null)
			{
				if (!int.TryParse(Freq2Add.Text, out iFreq))
				{
					Support.ShowErrorMessageBox("Please enter a valid frequency!");
					return;
				}
				// A null result means no entry was added; the message blames an empty or
				// incomplete operating mode list.
				TouchController.ConfigEntry czEntry = TouchController.ConfigParser.AddFreqList(_viewModel.Configuration, iFreq);
				if (czEntry != null)
				{
					string strLog = String.Format("\"{0}kHz\" is added to TSC Operating Modes. To save the changes, click \"Save Frequency\" button.", iFreq);
					Support.ShowMessageBox(strLog);
					_viewModel.FreqList = TouchController.ConfigParser.GetFreqList(_viewModel.Configuration);
					_bHasNewOperatingMode = true;
					SaveButton.IsEnabled = true;
				}
				else
				{
					Support.ShowErrorMessageBox("Failed to add frequency to TSC Operating Modes: TSC Operating Modes is empty or incomplete!");
				}
			} 
		}

		/// <summary>
		/// Checked when the box loses focus. For example, "120" makes 120 the pending frequency and
		/// enables Save, while "abc" or "-5" resets it to -1, clears the box and disables Save
		/// unless an operating mode edit is pending.
		/// </summary>
		private void NewProductionFreq_LostFocus(object sender, RoutedEventArgs e)
		{
			string strFreq = NewProductionFreq.Text;
			// A failed TryParse leaves 0 in the field, which the branch below replaces with -1.
			if (!int.TryParse(strFreq, out _newProdcutionFreq) || (_newProdcutionFreq < 0))
			{
				_newProdcutionFreq = -1;
				NewProductionFreq.Text = string.Empty;
				_bHasNewProductionFreq = false;
				if (_bHasNewOperatingMode == false)
				{
					SaveButton.IsEnabled = false;
				}
			}
			else
			{
				_bHasNewProductionFreq = true;
				SaveButton.IsEnabled = true;
			}
		}
	}
}
