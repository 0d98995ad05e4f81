using zaldator.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace zaldator.Views.TransportAutomaticContentViews
{
    /// <summary>
    /// Map and grouped list of places, where the driver says where he is loading or unloading.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapaLlistaLlocsView : ContentView
    {
        public MapaLlistaLlocsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The view model's command takes the tap's arguments as they come.
        /// </summary>
        private void clicItemLloc(object sender, ItemTappedEventArgs e)
        {
            ((TransportAutomaticVM)BindingContext).clicItemLlocCMD.Execute(e);
        }
    }
}
