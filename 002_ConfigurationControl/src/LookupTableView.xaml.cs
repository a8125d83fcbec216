/*
 * Copies a linearization lookup table's entries to the clipboard as comma-separated numbers, and
 * pastes them back. Paste checks every token as a short and requires the token count to equal the
 * table size before writing, so a rejected paste leaves the table unchanged.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
	public partial class LookupTableView : UserControl
	{
		public LookupTableView()
		{
			InitializeComponent();
		}

		private void Copy_Click(object sender, RoutedEventArgs e)
		{
			Clipboard.Clear();
			LinearizationLookUpTableBase table = DataContext as LinearizationLookUpTableBase;
			if (table != null)
			{
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < table.Table.Count; i++)
				{
					// Each entry gets a trailing ", ", so entries 1, 2, 3 give "1, 2, 3, ".
					sb.AppendFormat("{0}, ", table.Table[i].Number);
				}
				Clipboard.SetText(sb.ToString());
			}
		}

		private void Paste_Click(object sender, RoutedEventArgs e)
		{
			LinearizationLookUpTableBase table = DataContext as LinearizationLookUpTableBase;
			if (table != null)
			{
				string text = Clipboard.GetText().Trim();
				if (string.IsNullOrEmpty(text))
				{
					MessageBox.Show("Clipboard is empty!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}

				while (text.Length > 0 && (text[text.Length - 1] == ',' || text[text.Length - 1] == '\t' || text[text.Length - 1] == ' '))
				{
					text = text.Remove(text.Length - 1);
				}

				// Commas, tabs and spaces all act as separators, so tab-separated text is accepted
				// too.
				string[] textValue = text.Split(new char[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				short value = 0;
				foreach (string item in textValue)
				{
					if (string.IsNullOrEmpty(item) || !short.TryParse(item, out value))
					{
						MessageBox.Show("Invalid table data in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
						return;
					}
				}
				// The size is checked after parsing, so a malformed token is reported before any
				// size mismatch.
				if (textValue.Count() != table.Table.Count)
				{
					MessageBox.Show("Invalid table data size in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}

				for (int i = 0; i < textValue.Count(); i++)
				{
					// Parsing cannot fail here because every token passed the earlier check.
					short.TryParse(textValue[i], out value);
					table.Table[i].Number = value;
				}
			}
		}

		private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Paste is enabled only while the clipboard holds text.
			PasteMenuItem.IsEnabled = Clipboard.ContainsText(TextDataFormat.Text);
		}
	}
}
