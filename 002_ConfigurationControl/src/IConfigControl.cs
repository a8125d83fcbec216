/*
 * Declares what a configuration control exposes: configuration identity, protocol, chip and CRC,
 * plus binding a device, cloning a configuration and refreshing.
 */
using Shared;
using TouchController;

namespace ConfigurationControl
{
    public interface IConfigControl
    {
        string ConfigName { get; }

        ProtocolVersion Protocol { get; }

        ChipID ChipID { get; }

        IConfiguration Configuration { get; }

        string CRC { get; }

        void SetDevice(Device device);

        void CloneConfig(IConfiguration config);

        void Refresh(bool bClearDirtyFlag = false);
    }
}
