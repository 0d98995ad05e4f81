using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Messaging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using zaldator.Utils;

namespace zaldator
{
    public partial class NovaLecturaPage : ContentPage
    {
        Utils.TramaPLC tramaPLC { get; set; }
        Task tascaLectura { get; set; }

        public Lloc llocCarrega { get; set; }

        public Lectura lectura { get; set; }

        public string lectura1Text { get; set; }
        public string lectura2Text { get; set; }
        public string lectura3Text { get; set; }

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
                // The save button is hidden while busy so a second tap cannot insert and mail the
                // same reading twice.
                botoGuardar.IsVisible = !value;
                OnPropertyChanged(nameof(isBusy));
            }
        }

        //Propietats permetre màscara processant barra de càrregar - Fi

        private IBluetoothPLC serveiPLC { get; set; } = DependencyService.Get<IBluetoothPLC>();
        public List<string> tipusLectura { get; set; } = new List<string>();

        public NovaLecturaPage(Lloc ll)
        {
            lectura = new Lectura();
            llocCarrega = ll;

            // The picker list must be loaded before InitializeComponent so the binding to
            // tipusLectura sees the filled list.
            tipusLectura = App.BBDD.obteTipusDePuri();

            InitializeComponent();
            BindingContext = this;

            lectura.tipusPuri = ll.tipusPuri;
            // IndexOf gives -1 when the site's slurry type is not in the list, leaving no
            // selection; mostraResultats then keeps saving disabled.
            llistaTipusPuri.SelectedIndex = tipusLectura.IndexOf(ll.tipusPuri);

            // Si no té BT li posem la picker de tipus de purí per poder seleccionar manualment
            if (App.modeFuncionamentApp != TipusTransport.Manual)
            {
                llistaTipusPuri.IsEnabled = false;
            }
            else
            {
                llistaTipusPuri.IsEnabled = true;
            }

            OnPropertyChanged(nameof(lectura));
        }

        private async void guardarLectura(object sender, EventArgs e)
        {
            // The button is hidden from the first tap, so a second one while the check below is
            // awaited cannot insert and mail the same reading again.
            isBusy = true;
            long verificaconnexioWebService = await App.servei.GetVerificaConnexioWebService();

            // The web service check returns negative codes for registration problems; any other
            // value, including zero, is treated as a go-ahead to save.
            switch (verificaconnexioWebService)
            {
                case -200:
                    DisplayAlert("Connexió WebService", "Si us plau, contacta amb el teu Administrador de Plataforma per registrar el codi QR emès per l'APP entre els transportistes", "OK");
                    break;
                case -100:
                    DisplayAlert("Connexió WebService", "Si us plau, contacta amb el teu Administrador de Plataforma per donar d'alta l'App en aquest entorn", "OK");
                    break;
                case -50:
                    DisplayAlert("Connexió WebService", "Si us plau, contacta amb el teu Administrador de Plataforma per donar d'alta l'App en aquest entorn", "OK");
                    break;
                default: // Todo correcto enviamos
                    // The reading is stored locally before mailing, so the record is kept even if
                    // the mail step does not complete.
                    lectura.esLocal = 1;
                    await App.BBDD.SaveLecturaAsync(lectura);
                    Mailer.enviarCorreuLecturaNova(lectura, llocCarrega.tipusPuri);
                    // The page below (the product page) shows the new reading.
                    WeakReferenceMessenger.Default.Send(new NovaLecturaMessage("novaLectura", lectura));
                    if (Navigation.NavigationStack.Any(x => x.GetType() == typeof(PaginaMapaGeneral)))
                    {
                        // Only the first page that is not the map is removed, then the loop stops,
                        // because the stack must not change while it is being enumerated further.
                        foreach (Page item in Navigation.NavigationStack)
                        {
                            if (Navigation.NavigationStack.Contains(item))
                            {
                                if (item.GetType() != typeof(PaginaMapaGeneral))
                                {
                                    Navigation.RemovePage(item);
                                    break;
                                }
                            }
                        }
                        // A fresh map page is placed just below this one so that popping returns
                        // to a rebuilt map rather than the stale instance.
                        Navigation.InsertPageBefore(new PaginaMapaGeneral(false), this);
                    }
                    await Navigation.PopAsync();
                    break;
            }
            isBusy = false;
            
        }

        private void mostraResultats(object sender, EventArgs e)
        {
            // Results need both a reading and a selected slurry type; without either, saving stays
            // disabled.
            if (!string.IsNullOrEmpty(lectura1Text) && llistaTipusPuri.SelectedIndex >= 0)
            {
                botoGuardar.IsEnabled = true;
                pintaTaulaCalculs();
            }
            else
            {
                botoGuardar.IsEnabled = false;
                // Si el lloc de càrrega no té tipus de purí fixat des de la web
                if (lectura.tipusPuri == "NoDefinit" || string.IsNullOrEmpty(lectura.tipusPuri))
                {
                    labelError.Text = "Estebleix quin tipus de purí té aquest lloc de càrrega des de la web.";
                    nitrogenTotal.Text = "Error";
                    nitrogenAmoniacal.Text = "Error";
                    fosfor.Text = "Error";
                    potassi.Text = "Error";
                    fertilitzant.Text = "Error";
                    botoGuardar.IsEnabled = false; // Si tipus puri buit llavors no guardem res
                }
            }
        }

        private void pintaTaulaCalculs()
        {
            // A comma decimal reads like a point ("12,5" or "12.5") on any device locale. Text that
            // is no number yet, such as a lone "-", is an incorrect reading and cannot be saved.
            float valorLectura;
            if (!float.TryParse(lectura1Text.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out valorLectura))
            {
                labelError.Text = "Lectura incorrecta.";
                nitrogenTotal.Text = "Error";
                nitrogenAmoniacal.Text = "Error";
                fosfor.Text = "Error";
                potassi.Text = "Error";
                fertilitzant.Text = "Error";
                botoGuardar.IsEnabled = false;
                return;
            }
            lectura.lectura1 = valorLectura;
            lectura.dataHora = DateTime.Now;
            lectura.idLloc = llocCarrega.id;
            lectura.idTipusLloc = llocCarrega.idTipusLloc;
            lectura.idTransportista = App.transportistaLoguejat.id;

            lectura.calculaValors(tipusLectura);

            // The labels are updated on the main thread because this can be reached from the
            // Bluetooth message callback.
            _ = Task.Run(() =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // A zero conductivity or a missing nitrogen value means no result was found
                    // for the reading.
                    if (lectura.CE != 0 && lectura.valorNitrogenTotal != null)
                    {
                        labelError.Text = "";
                        nitrogenTotal.Text = lectura.valorNitrogenTotal.ToString();
                        nitrogenAmoniacal.Text = lectura.valorNitrogenAmoniacal.ToString();
                        fosfor.Text = lectura.valorFosfor.ToString();
                        potassi.Text = lectura.valorPotassi.ToString();
                        fertilitzant.Text = lectura.valorEconomicFertilitzant.ToString();
                        botoGuardar.IsEnabled = true;
                    }
                    else
                        if ((lectura.CE < 0 || lectura.CE > 50))
                    {
                        labelError.Text = "Lectura incorrecta. Possiblement s'hagi de calibrar el conductímetre.";
                        nitrogenTotal.Text = "Error";
                        nitrogenAmoniacal.Text = "Error";
                        fosfor.Text = "Error";
                        potassi.Text = "Error";
                        fertilitzant.Text = "Error";
                        botoGuardar.IsEnabled = false; // Lectura no válida por tanto subm es false
                    }
                    else
                    {
                        labelError.Text = "Lectura incorrecta. No existeix aquest valor en les taules.";
                        nitrogenTotal.Text = "Error";
                        nitrogenAmoniacal.Text = "Error";
                        fosfor.Text = "Error";
                        potassi.Text = "Error";
                        fertilitzant.Text = "Error";
                        botoGuardar.IsEnabled = false; // Lectura no válida por tanto subm es false
                    }
                });
            });

        }

        private async Task processaTramaRebudaPLC()
        {
            if (serveiPLC != null)
            {
                // Each new frame from the meter replaces the typed reading and recalculates the
                // results.
                tramaPLC = new Utils.TramaPLC(serveiPLC.currentStringPLC);

                lectura1Text = tramaPLC.conductimetre.ToString();
                OnPropertyChanged(nameof(lectura1Text));

                Device.BeginInvokeOnMainThread(() =>
                {
                    mostraResultats(null, null);
                });
                OnPropertyChanged(nameof(lectura));
            }
        }

        private void obreDesplegable(object sender, EventArgs e)
        {
            (((sender as Image).Parent as Grid).Children.First() as Picker).Focus();
        }

        protected override void OnAppearing()
        {
            // Live readings are only used when a meter is connected and the app is not in Manual
            // mode; otherwise the value is typed by hand.
            if (serveiPLC != null && serveiPLC.connexioJaEstablerta && App.modeFuncionamentApp != TipusTransport.Manual)
            {
                MessagingCenter.Subscribe<App>(this, "novaTramaLlegida", async (sender) =>
                {
                    await processaTramaRebudaPLC();
                });

                tascaLectura = Task.Run(serveiPLC.inicialitzaTascaDeLectura);
                // Si no null processem per rebre nova data
                entryLectura.IsEnabled = false;
                // A frame already received before the page appeared is shown straight away instead
                // of waiting for the next one.
                if (serveiPLC.currentStringPLC != null)
                {
                    _ = processaTramaRebudaPLC();
                }
            }
        }

        protected override void OnDisappearing()
        {
            // Must use the same condition as OnAppearing so only a subscription and read task that
            // were started get stopped.
            if (serveiPLC != null && serveiPLC.connexioJaEstablerta && App.modeFuncionamentApp != TipusTransport.Manual)
            {
                MessagingCenter.Unsubscribe<App>(this, "novaTramaLlegida");
                serveiPLC.aturaTascaDeLectura();
            }
        }
    }
}
