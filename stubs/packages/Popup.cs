// Stand-in for the Rg.Plugins.Popup package: popup pages kept on a stack that the host shows.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : Xamarin.Forms.ContentPage
    {
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        static readonly List<PopupPage> pila = new List<PopupPage>();

        // La darrera és la que es veu.
        public static IReadOnlyList<PopupPage> PopupStack => pila;

        public static Task PushAsync(PopupPage page, bool animate = true)
        {
            pila.Add(page);
            return Task.CompletedTask;
        }

        public static Task PopAsync(bool animate = true)
        {
            if (pila.Count > 0)
                pila.RemoveAt(pila.Count - 1);
            return Task.CompletedTask;
        }
    }
}
