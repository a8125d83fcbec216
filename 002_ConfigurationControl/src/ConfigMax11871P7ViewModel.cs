using System;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Configuration View Model
    /// </summary>
    public class ConfigMax11871P7ViewModel : ConfigViewModel        
    {
        /// <summary>
        /// Configuration View Model
        /// </summary>
        public ConfigMax11871P7ViewModel()
        {
            Configuration = new ConfigSetMax11871P7();
            // Subscribe after assigning, so edits to this set reach the view model's handler.
            Configuration.ConfigChanged += new EventHandler(ConfigChangedHandler);

        }
    }
}
