/*
 * Creates a ConfigSetMax11871P5 as the Configuration and hooks its ConfigChanged events to the
 * inherited ConfigChangedHandler.
 */
using TouchController;
using Shared;

namespace ConfigurationControl
{
    public class ConfigMax11871P5ViewModel : ConfigViewModel
    {
        public ConfigMax11871P5ViewModel()
        {
            Configuration = new ConfigSetMax11871P5();
            Configuration.ConfigChanged += ConfigChangedHandler;
        }
    }
}
