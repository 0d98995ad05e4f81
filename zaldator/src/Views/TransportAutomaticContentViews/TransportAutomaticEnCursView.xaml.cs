/*
 * Passes integers typed into an Entry to the bound TransportAutomaticVM: the text-changed handler
 * stores the parsed value in tramaPLC.kgNHa, then executes modificaKgNHaCMD.
 */
using zaldator.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace zaldator.Views.TransportAutomaticContentViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransportAutomaticEnCursView : ContentView
    {
        public TransportAutomaticEnCursView()
        {
            InitializeComponent();
        }

        private void kgNHaCanvi(object sender, TextChangedEventArgs e)
        {
            Entry entry = (Entry)sender;
            int valorConvertit = 0;
            // Blank or non-integer text such as "12a" is ignored, leaving kgNHa unchanged.
            if (!string.IsNullOrWhiteSpace(entry.Text) && int.TryParse(entry.Text, out valorConvertit))
            {
                // The cast throws unless BindingContext is a TransportAutomaticVM.
                TransportAutomaticVM transpVM = (TransportAutomaticVM)this.BindingContext;
                transpVM.tramaPLC.kgNHa = valorConvertit;
                transpVM.modificaKgNHaCMD.Execute("x");
            }
        }
    }
}
