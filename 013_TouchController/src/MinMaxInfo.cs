/*
 * Holds the coordinates and values of a largest and smallest pixel plus UMax, UMin and UAvg, all
 * reset by clear, which the constructor calls.
 */
namespace TouchController
{
    public class MinMaxInfo
    {
        public MinMaxInfo()
        {
            clear();
        }
        public void clear()
        {
            MaxPixelX = 0;
            MaxPixelY = 0;
            MinPixelX = 0;
            MinPixelY = 0;
            // Max starts at the lowest double and min at the highest, so any finite pixel value
            // lies above the first and below the second.
            MaxPixelValue = double.MinValue;
            MinPixelValue = double.MaxValue;
            UMax = 0;
            UMin = 0;
            UAvg = 0;
        }

        public int MaxPixelX { get; set; }
        public int MaxPixelY { get; set; }
        public int MinPixelX { get; set; }
        public int MinPixelY { get; set; }
        public double MaxPixelValue { get; set; }
        public double MinPixelValue { get; set; }
        public double UMax { get; set; }
        public double UMin { get; set; }
        public double UAvg { get; set; }
    }
}
