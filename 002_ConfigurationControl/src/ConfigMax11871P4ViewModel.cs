/*
 * Creates a ConfigSetMax11871P4 as the Configuration and routes its ConfigChanged events to the
 * inherited ConfigChangedHandler.
 */
using TouchController;
using Shared;

namespace ConfigurationControl
{
    public class ConfigMax11871P4ViewModel : ConfigViewModel
    {
        public ConfigMax11871P4ViewModel()
        {
            Configuration = new ConfigSetMax11871P4();
            Configuration.ConfigChanged += ConfigChangedHandler;
        }
    }
}
