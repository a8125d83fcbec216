/*
 * Copies the lookup table in the DataContext to the clipboard as separated text, and pastes such
 * text back into the table. Paste writes nothing unless every entry parses as a short and the
 * entry count equals the table length. If the DataContext is not a LinearizationLookUpTableBase,
 * neither handler touches any table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TouchController;
using Shared;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for LookupTableViewMax11925P11.xaml
    /// </summary>
    public partial class LookupTableViewMax11925P11 : UserControl
    {
        public LookupTableViewMax11925P11()
        {
            InitializeComponent();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // The clipboard is cleared before the DataContext check, so with no table it is left
            // empty.
            Clipboard.Clear();

            LinearizationLookUpTableBase table = this.DataContext as LinearizationLookUpTableBase;
            if (table != null)
            {
                StringBuilder strHexNumbers = new StringBuilder();
                for (int num = 0; num < table.Table.Count; num++)
                {                    
                    // Every value, the last one included, is followed by ", ", so the values 3 and
                    // -7 give "3, -7, ".
                    strHexNumbers.AppendFormat("{0}, ", table.Table[num].Number);
                }

                Clipboard.SetText(strHexNumbers.ToString());
            }
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            LinearizationLookUpTableBase table = this.DataContext as LinearizationLookUpTableBase;
            if (table != null)
            {
                string strHexNumbers = Clipboard.GetText().Trim();
                if (string.IsNullOrEmpty(strHexNumbers))
                {
                    MessageBox.Show("Clipboard is empty!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Trim has already removed whitespace at both ends; this loop also strips trailing
                // commas, so "3, -7, " becomes "3, -7".
                while (strHexNumbers.Length > 0 && (strHexNumbers[strHexNumbers.Length - 1] == ',' || strHexNumbers[strHexNumbers.Length - 1] == '\t' || strHexNumbers[strHexNumbers.Length - 1] == ' '))
                {
                    strHexNumbers = strHexNumbers.Remove(strHexNumbers.Length - 1);
                }

                // Every comma, tab or space splits, and two separators in a row give no extra
                // entry, so "1, 2" yields two entries.
                string[] strNumbers = strHexNumbers.Split(new char[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                short number = 0;
                foreach (string str in strNumbers)
                {
                    // All entries are checked before any is written, so "5, x" shows an error and
                    // leaves the table unchanged.
                    if (string.IsNullOrEmpty(str) || !short.TryParse(str, out number))
                    {
                        MessageBox.Show("Invalid table data in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }

                // Three clipboard entries for a four-entry table are rejected.
                if (strNumbers.Count() != table.Table.Count)
                {
                    MessageBox.Show("Invalid table data size in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                for (int num = 0; num < strNumbers.Count(); num++)
                {
                    // Each entry passed the check above, so this parse succeeds.
                    short.TryParse(strNumbers[num], out number);
                    table.Table[num].Number = number;
                }
            }
        }

        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Paste is enabled only if the clipboard holds text at the moment the menu's
            // visibility changes.
            PasteMenuItem.IsEnabled = Clipboard.ContainsText(TextDataFormat.Text);
        }
    }
}
