/*
 * Xamarin.Forms converter that turns a bool into one of two Colors, with the pair chosen by the
 * view property named in the parameter string.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace zaldator.Utils
{
    public class OnOffColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object color_tancat_alt = null, color_obert_baix = null;
            bool p = (bool)value;
            var propietat = parameter as string;
            // A parameter outside these three cases leaves both colors null, so the converter
            // returns null.
            switch (propietat)
            {
                case "BackgroundColor":
                    color_tancat_alt = Color.FromHex("#E52525");
                    color_obert_baix = Color.FromHex("#11A536");
                    break;
                case "TextColor":
                    color_tancat_alt = Color.FromHex("#FFFFFF");
                    color_obert_baix = Color.FromHex("#FFFFFF");
                    break;
                case "BorderColor":
                    color_tancat_alt = Color.FromHex("#E52525");
                    color_obert_baix = Color.FromHex("#11A536");
                    break;
            }

            // False gives the second color of the pair and true the first, so BackgroundColor with
            // false yields #11A536.
            if (p == false)
            {
                return color_obert_baix;
            }
            return color_tancat_alt;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is handed back unchanged, but this cast throws first unless the value is a
            // Color.
            Color p = (Color)value;
            return value;
        }
    }
}
