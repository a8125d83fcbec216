/*
 * Maps a value in 0..1 to a blue, green and red color ramp that follows quarter-circle curves.
 */
using System;
using System.Windows.Media;

namespace Shared
{
    public class PseudoColor
    {
        public static Color GetColor(double k)
        {
            k = k > 1 ? 1 : k;  //Max set point is 1
            k = k < 0 ? 0 : k;  //Minimum set point is zero

            double  a, b, c;

            if (k < 0.5)
            {
                c = Math.Sqrt(.25 - k * k);
                b = Math.Sqrt(.25 - (.5 - k) * (.5 - k));
                a = 0;
            }
            else
            {
                c = 0;
                b = Math.Sqrt(.25 - (k - .5) * (k - .5));
                a = Math.Sqrt(.25 - (1 - k) * (1 - k));
            }

            // Each channel peaks at sqrt(.25) = 0.5, and 0.5 * 510 = 255. For k = 0.25, blue and
            // green are both sqrt(.1875) * 510 ≈ 220.
            return Color.FromRgb((byte)(a * 510), (byte)(b * 510), (byte)(c * 510));
        }
    }
}
