/*
 * Copies and pastes the entries of the lookup table bound as DataContext through the clipboard, as
 * a list of short integers. Paste validates all clipboard values before writing any, so the table
 * is either fully replaced or left unchanged. The paste menu item is enabled only while the
 * clipboard holds text.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
    public partial class LookupTableViewTC800P13 : UserControl
    {
        public LookupTableViewTC800P13()
        {
            InitializeComponent();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.Clear();
            LinearizationLookUpTableBase table = this.DataContext as LinearizationLookUpTableBase;
            if (table == null)
                return;

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < table.Table.Count; i++)
            {
                // Each value gets a trailing comma and space, e.g. 3, -7, 12, which paste trims
                // off.
                builder.AppendFormat("{0}, ", table.Table[i].Number);
            }
            Clipboard.SetText(builder.ToString());
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            LinearizationLookUpTableBase table = this.DataContext as LinearizationLookUpTableBase;
            if (table == null)
                return;

            string text = Clipboard.GetText().Trim();
            if (string.IsNullOrEmpty(text))
            {
                MessageBox.Show("Clipboard is empty!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            text = text.TrimEnd(',', '\t', ' ');

            // Commas, tabs and spaces all separate values, so tab-separated text also parses.
            string[] values = text.Split(new char[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            short number = 0;
            foreach (string value in values)
            {
                if (string.IsNullOrEmpty(value) || !short.TryParse(value, out number))
                {
                    MessageBox.Show("Invalid table data in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            // The count must match the table exactly; fewer or more values are rejected.
            if (values.Count() != table.Table.Count)
            {
                MessageBox.Show("Invalid table data size in clipboard!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            for (int i = 0; i < values.Count(); i++)
            {
                // Every value was already parsed above, so this TryParse result needs no check.
                short.TryParse(values[i], out number);
                table.Table[i].Number = number;
            }
        }

        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The enabled state is refreshed each time the menu's visibility changes.
            PasteMenuItem.IsEnabled = Clipboard.ContainsText(TextDataFormat.Text);
        }
    }
}
