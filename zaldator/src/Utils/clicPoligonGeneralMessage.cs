/*
 * Messenger message pairing a string Value with a Google Maps Polygon, both given to the
 * constructor; poligon stays settable.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Xamarin.Forms.GoogleMaps;

namespace zaldator.Utils
{
    public class clicPoligonGeneralMessage : ValueChangedMessage<string>
    {
        public Polygon poligon { get; set; }
        public clicPoligonGeneralMessage(string value, Polygon p) : base(value)
        {
            poligon = p;
        }
    }
}
