/*
 * Describes the configuration set a protocol owns: touch settings, the active calibration table
 * and a list of them, chip-private settings, X and Y linearization tables for touch and for
 * stylus, configuration sub-packets and production values. Protocols subscribe to ConfigChanged
 * right after creating the set.
 */
using System;
using System.Collections.Generic;

namespace TouchController
{
    public interface IConfiguration
    {
        event EventHandler ConfigChanged;

        TouchConfigBase TouchConfig { get; set; }
        CalibrationTableBase CalibrationTable { get; set; }
        PrivateConfigBase PrivateConfig { get; set; }

        LinearizationLookUpTableBase LookupTableX { get; set; }
        LinearizationLookUpTableBase LookupTableY { get; set; }
        LinearizationLookUpTableBase StylusLookupTableX { get; set; }
        LinearizationLookUpTableBase StylusLookupTableY { get; set; }

        List<CalibrationTableBase> CalibrationTableList { get; set; }

        int DefaultFreqIndex { get; set; }

        List<ConfigSubPacket> ConfigList { get; set; }

        ProductionConfig Production { get; set; }

        void UpdateFrequency();

        void CloneConfigList(List<ConfigSubPacket> configlist, bool bUpdate = true);

        void UpdateData();
    }
}
