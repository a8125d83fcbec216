/*
 * Exports the current project from the MainViewModel in the DataContext into a folder the user
 * picks. It writes either the four XML parts plus an optional firmware FLH, or a single firmware
 * file in FLH or hex form. The SelectXML and SelectFHL check boxes choose the output, and the
 * window closes after writing or at once when no view model is bound.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using Shared;

namespace TalvoTo
{
	/// <summary>
	/// Interaction logic for ExportWindow.xaml
	/// </summary>
	public partial class ExportWindow : Window
	{
		public ExportWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Event handler for OkButton - The event handler method starts exporting project files.
		/// </summary>
		/// <param name="sender">Sender object.</param>
		/// <param name="e">Event arguments.</param>
		private void Export_Click(object sender, RoutedEventArgs e)
		{
			MainViewModel viewModel = DataContext as MainViewModel;
			string folderPath = string.Empty;

			if (viewModel != null)
			{
				// A firmware-only export (SelectXML unchecked) needs attached FLH content, so it
				// stops here with an error and leaves the window open; this check runs before the
				// folder dialog appears.
				if (SelectXML.IsChecked == false && SelectXML.IsChecked != null && string.IsNullOrEmpty(viewModel.TouchDevice.AlravikProject.FLHXml))
				{
					Support.ShowErrorMessageBox(string.Format("{0} does not have FLH file attached!", viewModel.TouchDevice.AlravikProject.FileName));
					return;
				}

				using (FolderBrowserDialog dialog = new FolderBrowserDialog())
				{
					dialog.Description = "Select a folder for Exporting:";
					dialog.ShowNewFolderButton = true;
					dialog.RootFolder = Environment.SpecialFolder.MyComputer;
					// If the dialog is cancelled nothing is written and the window stays open for
					// another attempt.
					DialogResult result = dialog.ShowDialog();

					if (result == System.Windows.Forms.DialogResult.OK)
					{
						folderPath = dialog.SelectedPath;
						if (SelectXML.IsChecked == true && SelectXML.IsChecked != null)
						{
							// Each file is named after the project file without its extension plus
							// a suffix, so for a project named Panel.prj this writes
							// Panel-Kit.xml; File.CreateText replaces any existing file of that
							// name.
							string filePath = string.Format("{0}\\{1}-Kit.xml", folderPath, Path.GetFileNameWithoutExtension(viewModel.TouchDevice.AlravikProject.FileName));
							using (StreamWriter fileWriter = File.CreateText(filePath))
								fileWriter.Write(viewModel.TouchDevice.AlravikProject.KitXml);

							filePath = string.Format("{0}\\{1}-Configuration.xml", folderPath, Path.GetFileNameWithoutExtension(viewModel.TouchDevice.AlravikProject.FileName));
							using (StreamWriter fileWriter = File.CreateText(filePath))
								fileWriter.Write(viewModel.TouchDevice.AlravikProject.ConfigurationXml);

							filePath = string.Format("{0}\\{1}-Production.xml", folderPath, Path.GetFileNameWithoutExtension(viewModel.TouchDevice.AlravikProject.FileName));
							using (StreamWriter fileWriter = File.CreateText(filePath))
								fileWriter.Write(viewModel.TouchDevice.AlravikProject.ProductionXml);

							filePath = string.Format("{0}\\{1}-SensorTuning.xml", folderPath, Path.GetFileNameWithoutExtension(viewModel.TouchDevice.AlravikProject.FileName));
							using (StreamWriter fileWriter = File.CreateText(filePath))
								fileWriter.Write(viewModel.TouchDevice.AlravikProject.SensorTuningXml);

							// Kit file doesn't need to have FLH file added
							if (!string.IsNullOrEmpty(viewModel.TouchDevice.AlravikProject.FLHXml))
							{
								// The firmware file is optional here and is written only when FLH
								// content exists, so a project without it still exports its XML
								// parts.
								filePath = string.Format("{0}\\{1}-Firmware.flh", folderPath, Path.GetFileNameWithoutExtension(viewModel.TouchDevice.AlravikProject.FileName));
								using (StreamWriter fileWriter = File.CreateText(filePath))
									fileWriter.Write(viewModel.TouchDevice.AlravikProject.FLHXml);
							}
						}
						else
						{
							// SelectFHL picks the FLH text; otherwise the hex file is written from
							// Flh.Data instead.
							if (SelectFHL.IsChecked == true && SelectFHL.IsChecked != null)
							{
								string filePath = string.Format("{0}\\{1}-Firmware.flh", folderPath, Path.GetFileNameWithoutExtension(viewModel.TouchDevice.AlravikProject.FileName));
								using (StreamWriter fileWriter = File.CreateText(filePath))
									fileWriter.Write(viewModel.TouchDevice.AlravikProject.FLHXml);
							}
							else
							{
								string filePath = string.Format("{0}\\{1}-Firmware.hex", folderPath, Path.GetFileNameWithoutExtension(viewModel.TouchDevice.AlravikProject.FileName));
								using (StreamWriter fileWriter = File.CreateText(filePath))
									fileWriter.Write(viewModel.TouchDevice.AlravikProject.Flh.Data);
							}
						}

						// Closing happens only after a folder was chosen and every write finished;
						// an exception from a write skips it.
						Close();
					}
				}
			}
			else
				Close();
		}

		/// <summary>
		/// Event handler for Cancel button - The event handler method closes the window.
		/// </summary>
		/// <param name="sender">Sender object.</param>
		/// <param name="e">Event arguments.</param>
		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
