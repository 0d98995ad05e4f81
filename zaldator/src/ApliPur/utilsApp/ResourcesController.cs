/*
 * Replaces several application resources, each holding a text-size marker string, with Span styles
 * whose font size comes from the textSizeSmall or textSizeBig resource. The constructor runs the
 * replacement, so creating an instance is enough, and each style is stored under the same key as
 * the marker it was built from.
 */
using zaldator;
using zaldator.Traduccions;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ApliPur.utilsApp
{
    public class ResourcesController
    {

        public ResourcesController()
        {
            UpdateValueLabels();  
        }

        #region Función para evitar el uso de converter en label que requieren un cambio a través del Converter

        public void UpdateValueLabels ()
        {
            // Each style is built from the key's current value before the key is replaced.
            Constants.myApp.Resources["keyValueLabelVistaLocation"] = createSpanWithStyle("keyValueLabelVistaLocation");
            Constants.myApp.Resources["keyValueLabelVistaLocationZoom"] = createSpanWithStyle("keyValueLabelVistaLocationZoom");
            Constants.myApp.Resources["keyValueLabelMesureDetailsZoom"] = createSpanWithStyle("keyValueLabelMesureDetailsZoom");
            Constants.myApp.Resources["keyValueLabelMesureDetails"] = createSpanWithStyle("keyValueLabelMesureDetails");
            Constants.myApp.Resources["keyValueLabelPeticioServeiInsercio"] = createSpanWithStyle("keyValueLabelPeticioServeiInsercio");
            Constants.myApp.Resources["keyValueLabelConfig"] = createSpanWithStyle("keyValueLabelConfig");
            Constants.myApp.Resources["keyValueLabelConfig"] = createSpanWithStyle("keyValueLabelConfig");
        }

        /// <summary>
        /// Only a value equal to VALOR_TEXT_PETIT selects the small size; any other value,
        /// including a non-string one that the cast turns into null, selects the big size.
        /// </summary>
        private Style createSpanWithStyle(string key)
        {
            return new Style(typeof(Span))
            {
                Setters = {
                        new Setter {
                            // Only the chosen branch is parsed, so a small marker with
                            // textSizeSmall set to "12" gives a font size of 12; int.Parse throws
                            // if that resource is missing or not numeric.
                            Property = Span.FontSizeProperty,

                            Value =  Constants.myApp.Resources[key] as string == Constants.VALOR_TEXT_PETIT ? int.Parse(Xamarin.Forms.Application.Current.Resources["textSizeSmall"] as string ) : int.Parse(Xamarin.Forms.Application.Current.Resources["textSizeBig"] as string )
                           }
                          }
            };
        }
        #endregion
    }
}
