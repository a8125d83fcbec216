using System;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Configuration View Model
    /// </summary>
    public class ConfigMax11874P8ViewModel : ConfigViewModel        
    {
        /// <summary>
        /// Configuration View Model
        /// </summary>
        public ConfigMax11874P8ViewModel()
        {
            Configuration = new ConfigSetMax11874P8();
            // Subscribe after assigning, so edits to this set reach the view model's handler.
            Configuration.ConfigChanged += new EventHandler(ConfigChangedHandler);

        }
    }
}
