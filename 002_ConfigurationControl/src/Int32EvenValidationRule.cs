/*
 * WPF validation rule that accepts a string only if it parses as a 32-bit integer and is even. Any
 * other input yields a failed ValidationResult with a message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace ConfigurationControl
{
    public class Int32EvenValidationRule : ValidationRule
    {
        private int _min;
        private int _max;

        public int Min
        {
            get { return _min; }
            set { _min = value; }
        }

        public int Max
        {
            get { return _max; }
            set { _max = value; }
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int rs = 0;
            try
            {
                // A value that is not a string throws InvalidCastException here, which the catch
                // turns into a failed result carrying the exception message.
                String str = (String)value;
                if (!Int32.TryParse(str, out rs))
                {
                    return new ValidationResult(false, "Illegal characters!");
                }
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, "Illegal characters or " + ex.Message);
            }

            // Negative odd numbers are rejected too, since -3 % 2 is -1; zero counts as even.
            if (rs % 2 != 0)
            {
                return new ValidationResult(false, "Value must be even number!");
            }

            return new ValidationResult(true, null);

        }
    }

}
