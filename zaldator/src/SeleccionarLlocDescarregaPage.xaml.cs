using zaldator.ViewModels;
using Xamarin.Forms;

namespace zaldator
{
    public partial class SeleccionarLlocDescarregaPage : ContentPage
    {
        public SeleccionarLlocDescarregaPage(SeleccionarLlocDescarregaVM vm)
        {
            // Set before InitializeComponent so the XAML's Content binding to layout resolves on
            // load.
            BindingContext = vm;
            InitializeComponent();
            // Runs last, once the page's XAML is built.
            vm.inicialitza(this);
        }
    }
}
