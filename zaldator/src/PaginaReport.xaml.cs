/*
 * Sends the text typed on this page as an incident by mail, confirms it with an alert, then closes
 * the page. The isBusy flag hides the send button while the send and the alert are in progress.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace zaldator
{
    public partial class PaginaReport : ContentPage
    {
        //Propietats permetre màscara processant barra de càrregar - Inici
        private bool _isBusy;
        public bool isBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                _isBusy = value;
                // Hiding the button while busy keeps a second tap from sending the same incident
                // twice.
                botoReportar.IsVisible = !value;
                OnPropertyChanged(nameof(isBusy));
            }
        }

        //Propietats permetre màscara processant barra de càrregar - Fi

        public PaginaReport()
        {
            BindingContext = this;
            InitializeComponent();
        }

        private async void enviarIncidencia(object sender, EventArgs e)
        {
            isBusy = true;
            Mailer.enviarMailIncidenciaBBDD(textReport.Text);
            await DisplayAlert("Incidència enviada", "La teva incidència s'ha enviat correctament al nostre servei tècnic.", "OK");
            await Navigation.PopAsync();
            isBusy = false;
        }
    }
}
