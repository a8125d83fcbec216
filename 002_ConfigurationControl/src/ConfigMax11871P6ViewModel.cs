/*
 * Creates a ConfigSetMax11871P6 as the Configuration and wires its ConfigChanged events to the
 * inherited ConfigChangedHandler.
 */
using TouchController;
using Shared;

namespace ConfigurationControl
{
    public class ConfigMax11871P6ViewModel : ConfigViewModel
    {
        public ConfigMax11871P6ViewModel()
        {
            Configuration = new ConfigSetMax11871P6();
            Configuration.ConfigChanged += ConfigChangedHandler;
        }
    }
}
