/*
 * One image value with a normalized companion and a PixelType tag. Each property calls
 * OnPropertyChanged from Model only when its value changes, and Clear and Clone reset or copy all
 * three properties through those setters.
 */
using System;

namespace Shared
{
    [Serializable]
    public class Pixel : Model
    {
        private int _value;
        private double _normalizedValue;
        private PixelType _type;

        public Pixel()
        {
            _value = 0;
            _normalizedValue = 0.0;
            _type = PixelType.RawPixel;
        }

        /// <summary>
        /// Fields start at their type defaults, then Clone overwrites all three; the source must
        /// not be null.
        /// </summary>
        public Pixel(Pixel pixel)
        {
            Clone(pixel);
        }

        public int Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        public double NormalizedValue
        {
            get { return _normalizedValue; }
            set
            {
                if (_normalizedValue != value)
                {
                    _normalizedValue = value;
                    OnPropertyChanged("NormalizedValue");
                }
            }
        }

        public PixelType Type
        {
            get { return _type; }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

        public void Clear()
        {
            Value = 0;
            NormalizedValue = 0.0;
            Type = PixelType.RawPixel;
        }

        /// <summary>
        /// Copies through the setters, so only the properties that differ from the source raise a
        /// notification.
        /// </summary>
        public void Clone(Pixel pixel)
        {
            Value = pixel.Value;
            NormalizedValue = pixel.NormalizedValue;
            Type = pixel.Type;
        }
    }
}
