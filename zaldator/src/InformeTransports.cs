using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace zaldator
{
    /// <summary>
    /// Popup del perfil: envia per mail l'informe dels transports tancats del mes escollit, com
    /// l'informe del dia de LlistatTransportsPage.
    /// </summary>
    public class InformeTransports : PopupPage
    {
        private DatePicker dataMes;

        public InformeTransports()
        {
            // Qualsevol dia serveix: només se'n fan servir el mes i l'any
            dataMes = new DatePicker { Format = "MM/yyyy", Date = DateTime.Today };

            Button botoEnviar = new Button { Text = "Enviar informe", Style = (Style)Application.Current.Resources["Butons1"] };
            botoEnviar.Clicked += enviarInforme;

            Button botoTancar = new Button { Text = "Tancar", Style = (Style)Application.Current.Resources["GreyBtn"] };
            botoTancar.Clicked += tancar;

            Content = new StackLayout
            {
                Margin = 20,
                Padding = 10,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                Children = { new Label { Text = "Mes de l'informe" }, dataMes, botoEnviar, botoTancar }
            };
        }

        private async void enviarInforme(object sender, EventArgs e)
        {
            // Del primer dia del mes a les 00:00:00 fins al darrer dia a les 23:59:59
            DateTime dataInici = new DateTime(dataMes.Date.Year, dataMes.Date.Month, 1);
            DateTime dataFinal = dataInici.AddMonths(1).AddSeconds(-1);

            var transportsMes = App.BBDD.obtenirTransportsIntervalDeTemps(dataInici, dataFinal);
            if (transportsMes.Count > 0)
            {
                Mailer.enviarMailInformeTransports(transportsMes, App.transportistaLoguejat, "Del mes " + dataInici.ToString("MM/yyyy"));

                await DisplayAlert(App.traduirPerClau("Mail_Enviat"), App.traduirPerClau("Comprova_el_correu_per_veure_l_apos_informe"), "OK");
                await PopupNavigation.PopAsync();
            }
            else
            {
                await DisplayAlert(App.traduirPerClau("Error_al_enviar_mail"), App.traduirPerClau("No_s_apos_han_trobat_transports_tancats_al_mes_seleccionat"), "OK");
            }
        }

        private async void tancar(object sender, EventArgs e)
        {
            await PopupNavigation.PopAsync();
        }
    }
}
