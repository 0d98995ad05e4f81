/*
 * Converts between decimal and text for Xamarin.Forms bindings: null shows as an empty string, and
 * text read back becomes zero when it is empty or cannot be parsed.
 */
using System;
using Xamarin.Forms;

/// <summary>
/// Convertir de decimal a string
/// </summary>
namespace zaldator.Utils {
    public class DecimalConverter : IValueConverter {
	    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null) {
                return "";
            }
            return ((decimal)value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A value that is not a string gives null here, so it is handled like empty input and
            // yields 0.
            string s = value as string;
            if (string.IsNullOrEmpty(s))
                s = "0";
            if (decimal.TryParse(s, out decimal d))
                return d;
            else
                return 0;
        }
    }
}
