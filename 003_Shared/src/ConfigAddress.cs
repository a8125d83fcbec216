/*
 * Maps a chip type to the memory ranges of named configuration segments, each returned as a new
 * AddressesSegment whose Text is a "start-end" pair of hex addresses. MAX11874 and MAX11876 share
 * one layout, and every other ChipID falls to the default layout. The image-factor range is the
 * exception: only MAX11871 gets a real range there. In both layouts the X_LT, Y_LT, Touch, Calib_T
 * and Private ranges follow one another in that order, each ending where the next begins.
 */
using Shared;
namespace Shared
{
    public class ConfigAddress
    {
        /// <summary>
        /// A fresh object is built on every call, so callers can modify the result without
        /// affecting later calls.
        /// </summary>
        public static AddressesSegment GetTouchAddress(ChipID chipID)
        {
            AddressesSegment retVal = new AddressesSegment();
            switch (chipID)
            {
                case ChipID.MAX11874:
                case ChipID.MAX11876:
                    retVal.Text = "BE22-BEA2";
                    break;
                default:
                    retVal.Text = "7E20-7E72";
                    break;
            }

            return retVal;
        }

        public static AddressesSegment GetX_LTAddress(ChipID chipID)
        {
            AddressesSegment retVal = new AddressesSegment();
            switch (chipID)
            {
                case ChipID.MAX11874:
                case ChipID.MAX11876:
                    retVal.Text = "BE06-BE14";
                    break;
                default:
                    retVal.Text = "7E04-7E12";
                    break;
            }

            return retVal;
        }

        public static AddressesSegment GetY_LTAddress(ChipID chipID)
        {
            AddressesSegment retVal = new AddressesSegment();
            switch (chipID)
            {
                case ChipID.MAX11874:
                case ChipID.MAX11876:
                    retVal.Text = "BE14-BE22";
                    break;
                default:
                    retVal.Text = "7E12-7E20";
                    break;
            }

            return retVal;
        }

        public static AddressesSegment GetCalib_TAddress(ChipID chipID)
        {
            AddressesSegment retVal = new AddressesSegment();
            switch (chipID)
            {
                case ChipID.MAX11874:
                case ChipID.MAX11876:
                    retVal.Text = "BEA2-BF34";
                    break;
                default:
                    retVal.Text = "7E72-7ED4";
                    break;
            }

            return retVal;
        }

        public static AddressesSegment GetPrivateAddress(ChipID chipID)
        {
            AddressesSegment retVal = new AddressesSegment();
            switch (chipID)
            {
                case ChipID.MAX11874:
                case ChipID.MAX11876:
                    retVal.Text = "BF34-BF76";
                    break;
                default:
                    retVal.Text = "7ED4-7F00";
                    break;
            }

            return retVal;
        }

        public static AddressesSegment GetImageFactor_TAddress(ChipID chipID)
        {
            AddressesSegment retVal = new AddressesSegment();

            // Unlike the other methods, this tests only for MAX11871, not for MAX11874/MAX11876.
            // Every other chip, those two included, gets "0000-0000", a range that starts and ends
            // at the same address.
            if (chipID == ChipID.MAX11871)
            {
                retVal.Text = "7A68-7E00";    //Address range: 0x7A68 ~ 0x7DFF(inclusive) not 0x7E00
            }
            else
            {
                retVal.Text = "0000-0000";
            }

            return retVal;
        }
    }
}
