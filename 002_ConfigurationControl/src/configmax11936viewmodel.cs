using System;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// View model for MAX11936
    /// </summary>
    public class ConfigMax11936ViewModel : ConfigViewModel
    {
        /// <summary>
        /// Reuses the MAX11925 P11 configuration set for this chip.
        /// </summary>
        public ConfigMax11936ViewModel()
        {
            // Create the config object
            Configuration = new ConfigSetMax11925P11();

            // Add ConfigChanged handler
            Configuration.ConfigChanged += new EventHandler(ConfigChangedHandler);
        }
    }
}
