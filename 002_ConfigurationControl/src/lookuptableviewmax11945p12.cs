/*
 * Code-behind for one lookup table editor that copies its values to the clipboard and pastes them
 * back. The DataContext is expected to be a LinearizationLookUpTableBase, and copy and paste do
 * nothing if it is not. The context menu enables Paste only while the clipboard holds text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
    public partial class LookupTableViewMax11945P12 : UserControl
    {
        public LookupTableViewMax11945P12()
        {
            this.InitializeComponent();                        
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // The clipboard is emptied before the DataContext check, so it is cleared even when
            // nothing is then copied.
            Clipboard.Clear();
            var table = this.DataContext as LinearizationLookUpTableBase;
            if (table != null)
            {
                var str = new System.Text.StringBuilder();
                for (int i = 0; i < table.Table.Count; i++)
                {
                    // Each entry is followed by ", ", so values 1, 2 and 3 produce "1, 2, 3, ".
                    str.AppendFormat("{0}, ", table.Table[i].Number);
                }
                Clipboard.SetText(str.ToString());
            }
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            var table = this.DataContext as LinearizationLookUpTableBase;
            if (table != null)
            {
                var str = Clipboard.GetText().Trim();
                if (string.IsNullOrEmpty(str))
                {
                    MessageBox.Show("Clipboard is empty!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Trailing commas, tabs and spaces are removed, so "1, 2, 3, " becomes "1, 2, 3".
                while (str.Length > 0 && (str[str.Length - 1] == ',' || str[str.Length - 1] == '\t' || str[str.Length - 1] == ' '))
                {
                    str = str.Remove(str.Length - 1);
                }

                // Every separator splits. Empty entries between adjacent separators are dropped.
                var strArray = str.Split(new char[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                short n = 0;
                foreach (var s in strArray)
			    {
                    // Every token is checked before any entry is written, so a single bad token
                    // leaves the table unchanged.
                    if (string.IsNullOrEmpty(s) || !short.TryParse(s, out n))
                    {
                        MessageBox.Show("Invalid table data in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }

                // The token count must equal the table size exactly; both shorter and longer lists
                // are rejected without changes.
                if(strArray.Count() != table.Table.Count)
                {
                    MessageBox.Show("Invalid table data size in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                for (int i = 0; i < strArray.Count(); i++)
                {
                    // This parse cannot fail here, because every token already passed the check
                    // above.
                    short.TryParse(strArray[i], out n);
                    table.Table[i].Number = n;
                }
            }
        }
        
        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-evaluated on every visibility change of the menu, so Paste follows the
            // clipboard's state each time the menu opens.
            PasteMenuItem.IsEnabled = Clipboard.ContainsText(TextDataFormat.Text);
        }
    }
}
