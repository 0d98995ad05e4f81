/*
 * Turns a door or PLC state into the image or colour shown for it, with the binding parameter
 * choosing the pair. Left, Right, Up, Down and PLC pick ON and OFF image files, while C and D pick
 * two fixed colours. ConvertBack goes the other way from any text that contains OFF.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace zaldator.Utils {
	/// <summary>
	/// Converter per als Sensors, l'estat de la porta i el collaisonador
	/// </summary>
	public class EstatSensorPLCConverter : IValueConverter {

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			object sensorTrue = null;
			object sensorFalse = null;
			// Any parameter not listed leaves both results null, so Convert then returns null.
			switch (parameter.ToString()) {
				case "Left":
					sensorTrue = ImageSource.FromFile("LeftPLC_ON.png");
					sensorFalse = ImageSource.FromFile("LeftPLC_OFF.png");
					break;
				case "Right":
					sensorTrue = ImageSource.FromFile("RightPLC_ON.png");
					sensorFalse = ImageSource.FromFile("RightPLC_OFF.png");
					break;
				case "Up":
					sensorTrue = ImageSource.FromFile("UpPLC_ON.png");
					sensorFalse = ImageSource.FromFile("UpPLC_OFF.png");
					break;
				case "Down":
					sensorTrue = ImageSource.FromFile("DownPLC_ON.png");
					sensorFalse = ImageSource.FromFile("DownPLC_OFF.png");
					break;
				case "PLC":
					sensorTrue = ImageSource.FromFile("PLC_ON.png");
					sensorFalse = ImageSource.FromFile("PLC_OFF.png");
					break;
				case "C":
					sensorTrue = Color.FromHex("#11A536");
					sensorFalse = Color.FromHex("#E52525");
					break;
				case "D":
					sensorTrue = Color.FromHex("#11A536");
					sensorFalse = Color.FromHex("#E52525");
					break;
            }
			// Both value and parameter must be non-null, since ToString is called on each of them.
			var val = value.ToString();
            var porta = false;
			// PLC reads a boolean, so "True" means on; every other parameter reads the door state
			// text, where "Obert" means on.
			if (parameter.ToString() == "PLC") {
				porta = val == "True";
			} else {
				porta = val == "Obert";
			}

            return porta ? sensorTrue : sensorFalse;
		}
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if (parameter.ToString() == "PLC") {
				// For PLC, text without OFF gives true; any other parameter gives the state text
				// "Tancat" or "Obert".
				return !value.ToString().Contains("OFF");
			} else {
				return value.ToString().Contains("OFF") ? "Tancat" : "Obert";
			}
		}
	}
}
