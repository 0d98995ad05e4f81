using zaldator.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace zaldator
{
    /// <summary>
    /// Automatic transport screen: the controller's state above, and below it the view that the
    /// view model picks (transport in progress, or map and list of places).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransportAutomaticPage : ContentPage
    {
        public TransportAutomaticVM vm { get; private set; }

        public TransportAutomaticPage()
        {
            vm = new TransportAutomaticVM(this);
            BindingContext = vm;
            InitializeComponent();
        }
    }
}
