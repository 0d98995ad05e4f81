using zaldator.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace zaldator
{
    public partial class SeleccionarLlocCarregaPage : ContentPage
    {
        public SeleccionarLlocCarregaPage(SeleccionarLlocCarregaVM vm)
        {
            BindingContext = vm;
            InitializeComponent();
            // The view model is initialised after the XAML loads so it can build the page content
            // bound to layout.
            vm.inicialitza(this);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((SeleccionarLlocCarregaVM)BindingContext).subscriuPoligons();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ((SeleccionarLlocCarregaVM)BindingContext).desubscriuPoligons();
        }
    }
}
