using System;

using TouchController;
using Shared;

namespace ConfigurationControl
{
    /// <summary>
    /// View model for the generic control that builds each configuration part from its base class.
    /// It creates no chip-specific configuration set and subscribes to no ConfigChanged event.
    /// </summary>
    public class ConfigGenericViewModel : ConfigViewModel
    {

        // this is a generic viewmodel
        // with basic configuration
        public ConfigGenericViewModel()
        {
            TouchConfig = new TouchConfigBase();
            CalibrationTable = new CalibrationTableBase();
            PrivateConfig = new PrivateConfigBase();
            LookupTableX = new LinearizationLookUpTableBase();
            // Both tables share one class; only TableType marks X versus Y.
            LookupTableX.TableType = LinearizationLookUpTableBase.X_EDGE_CORRECTION_TABLE;
            LookupTableY = new LinearizationLookUpTableBase();
            LookupTableY.TableType = LinearizationLookUpTableBase.Y_EDGE_CORRECTION_TABLE;
        }
    }
}
