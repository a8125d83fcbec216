using System;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Configuration View Model
    /// </summary>
    public class ConfigHI01AViewModel : ConfigViewModel        
    {
        /// <summary>
        /// Configuration View Model
        /// </summary>
        public ConfigHI01AViewModel()
        {
            Configuration = new ConfigSetMax11925P11();
            // Subscribe after assigning, so edits to this set reach the view model's handler.
            Configuration.ConfigChanged += new EventHandler(ConfigChangedHandler);

        }
    }
}
