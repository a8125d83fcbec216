/*
 * Picks the WPF data template for each row of configuration data. It builds a resource key from
 * the entry's Type, adds an "RO_" marker when the entry is not editable, ends with "Template", and
 * looks that key up from the container element. Items that are not ConfigEntry objects get the
 * shared empty template.
 */
using System.Windows;
using System.Windows.Controls;
using Shared;
using TouchController;

namespace ConfigurationControl
{
    public class ConfigItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            if (element == null || item == null)
            {
                return null;
            }

            ConfigEntry contents = item as ConfigEntry;
            if (contents == null)
            {
                return element.FindResource("empty_Template") as DataTemplate;
            }

            // For example, a non-editable entry whose Type reads "int" gives "int_RO_Template".
            // TryFindResource returns null instead of throwing when no such resource exists.
            string template = contents.Type + "_";
            if (!contents.IsEditable)
            {
                template += "RO_";
            }
            template += "Template";

            return element.TryFindResource(template) as DataTemplate;

        }
    }
}
