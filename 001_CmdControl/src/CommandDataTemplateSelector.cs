/*
 * A WPF template selector that maps each RuntimeCmd to one of eight templates by its Type; the
 * templates are assigned to the properties, typically from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;


namespace CmdControl
{
    public class CommandDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ComboBoxDataTemplate { get; set; }
        public DataTemplate EditComboBoxDataTemplate { get; set; }
        public DataTemplate EditComboBoxDoubleDataTemplate { get; set; }
        public DataTemplate EditListBoxDataTemplate { get; set; }
        public DataTemplate ButtonDataTemplate { get; set; }
        public DataTemplate EditBoxDataTemplate { get; set; }
        public DataTemplate EditBoxDoubleDataTemplate { get; set; }
        public DataTemplate ComboBoxSimpleDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            RuntimeCmd p = item as RuntimeCmd;
            // Items that are not RuntimeCmd, such as other list entries or null, fall back to the
            // base selector's choice.
            if (p == null)
                return base.SelectTemplate(item, container);
            if (p.Type ==  RuntimeCmd.Types.ComboBox)
            {
                return ComboBoxDataTemplate;
            }
            else if (p.Type == RuntimeCmd.Types.EditComboBox)
            {
                return EditComboBoxDataTemplate;
            }
            else if (p.Type == RuntimeCmd.Types.EditComboBoxDouble)
            {
                return EditComboBoxDoubleDataTemplate;
            }
            else if (p.Type == RuntimeCmd.Types.EditListBox)
            {
                return EditListBoxDataTemplate;
            }
            else if (p.Type == RuntimeCmd.Types.Button)
            {
                return ButtonDataTemplate;
            }
            else if (p.Type == RuntimeCmd.Types.EditBox)
            {
                return EditBoxDataTemplate;
            }
            else if (p.Type == RuntimeCmd.Types.EditBoxDouble)
            {
                return EditBoxDoubleDataTemplate;
            }
            else if (p.Type == RuntimeCmd.Types.ComboBoxSimple)
            {
                return ComboBoxSimpleDataTemplate;
            }
            else
            {
                // An unrecognised Type gets no template, so WPF falls back to its default
                // presentation for the item.
                return null;
            }
            
        }
    }
}
