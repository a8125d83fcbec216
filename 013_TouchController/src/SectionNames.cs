/*
 * Groups five string constants, each holding the same text as its own name.
 */
namespace TouchController
{
    public class SectionNames
    {
        public const string Description = "Description";
        public const string Panel = "Panel";
        public const string Firmware = "Firmware";
        public const string SensorTuning = "SensorTuning";
        public const string Production = "Production";
    }
}
