/*
 * Sets up the P8 view model with a ConfigSetMax11876P8 for the chip passed in, MAX11876 unless the
 * caller names another.
 */
using System;
using Shared;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Configuration View Model
    /// </summary>
    public class ConfigMax11876P8ViewModel : ConfigViewModel        
    {
        /// <summary>
        /// Configuration View Model
        /// </summary>
        public ConfigMax11876P8ViewModel(ChipID simulatedChip = ChipID.MAX11876)
        {
            Configuration = new ConfigSetMax11876P8(simulatedChip);
            // Must follow the assignment above, so the inherited handler attaches to this new
            // configuration object.
            Configuration.ConfigChanged += new EventHandler(ConfigChangedHandler);

        }
    }
}
