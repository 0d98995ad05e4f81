/*
 * Shows the current transport (App.transportActual): its vehicle, its loads and unloads, how full
 * the vehicle is, and buttons to pick a vehicle, a load place or an unload place, or to repeat the
 * day's previous loads. The constructor reads the day's previous transport, then
 * obtenirInfoTransport reads the vehicle, loads and unloads from App.BBDD and, on the main thread,
 * calls repintaButoVehicle, which derives the loaded quantity and fill fraction and sets every
 * button's visibility, enabled state and style. Child pages and other code report changes through
 * WeakReferenceMessenger and MessagingCenter messages; OnAppearing registers the handlers once,
 * and OnDisappearing or view mode removes them. The button handlers share accioBotoEnCurs, so only
 * one button action runs at a time. In view mode (visualitzacio) the page shows read-only tables,
 * and for a local transport it adds a toolbar item that closes and syncs the transport.
 */
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using zaldator.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Plugin.Connectivity;
using zaldator;

namespace zaldator {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransportPage : ContentPage {
        /// <summary>
        /// Backing fields for the isBusy properties. Each setter also recomputes the visibility of
        /// one button, so the button hides while its action runs.
        /// </summary>
        private bool _isBusyRepetirCarrega;
        private bool _isBusyLlistatVehicles;
        private bool _isBusySeleccionarPuntCarrega;
        private bool _isBusySeleccionarRecinte;

        /// <summary>
        /// Platform PLC service from DependencyService. OnAppearing checks it for null before using
        /// it.
        /// </summary>
        private IBluetoothPLC serveiPLC { get; set; } = DependencyService.Get<IBluetoothPLC>();
        public List<Carrega> carreguesFetes { get; set; }
        public List<Descarrega> descarreguesFetes { get; set; }

        /// <summary>
        /// Also supplies the loads and vehicle that repetirCarrega copies, and decides whether the
        /// repeat button is shown.
        /// </summary>
        public Transport ultimTransportDelDia { get; set; }  // ultim transport que no sigui el transport actual
        /// <summary>
        /// Starts true. The first OnAppearing registers the message handlers and sets it to false,
        /// because registering the same recipient twice for a message type makes
        /// WeakReferenceMessenger throw.
        /// </summary>
        private bool esNecessariSubscripcio { get; set; } = true;
        public Vehicle vehicleEscollit { get; set; }
        public string textVehicle { get; set; }
        public string unitatsVehicle { get; set; }
        public float percentatgeVehicle { get; set; }
        public float quantitatCarregada { get; set; }
        public bool esLocal { get; set; }
        /// <summary>
        /// Read-only view mode: the action buttons are hidden, the title and table views are shown,
        /// and row context actions are cleared.
        /// </summary>
        public bool visualitzacio { get; set; }
        /// <summary>
        /// Cleared when OnDisappearing unsubscribes. resincronitzarTransport pops the page only
        /// while it is still true.
        /// </summary>
        private bool estaActivaAquestaPagina { get; set; } = true;
        /// <summary>
        /// Guard shared by all button handlers. While it is set, a second tap returns at once.
        /// </summary>
        private bool accioBotoEnCurs { get; set; }
        public ToolbarItem botoFinalitzar { get; set; }

        /// <summary>
        /// The repeat button shows only when not busy and when a previous transport of the day
        /// exists that is not the current one. For example, with previous id 5 and current id 7 it
        /// shows once busy is cleared; with both at 7 it stays hidden.
        /// </summary>
        public bool isBusyRepetirCarrega {
            get => _isBusyRepetirCarrega;
            set {
                _isBusyRepetirCarrega = value;
                botoRepetirCarrega.IsVisible = !value && (ultimTransportDelDia != null) && (App.transportActual.id != ultimTransportDelDia.id);
                OnPropertyChanged();
            }
        }

        public bool isBusyLlistatVehicles {
            get => _isBusyLlistatVehicles;
            set {
                _isBusyLlistatVehicles = value;
                // An id of 0 means no vehicle is chosen (obtenirInfoTransport puts an empty
                // Vehicle in place of a missing one), so when not busy and not in view mode
                // exactly one of the two vehicle buttons is visible.
                vehicleSeleccionat.IsVisible = !value && (vehicleEscollit.id > 0) && !visualitzacio;
                vehicleNoSeleccionat.IsVisible = !value && (vehicleEscollit.id == 0) && !visualitzacio;
                OnPropertyChanged();
            }
        }


        public bool isBusySeleccionarPuntCarrega {
            get => _isBusySeleccionarPuntCarrega;
            set {
                _isBusySeleccionarPuntCarrega = value;
                botoLlocCarrega.IsVisible = !value && (vehicleEscollit.id > 0) && !visualitzacio;
                OnPropertyChanged();
            }
        }

        public bool isBusySeleccionarRecinte {
            get => _isBusySeleccionarRecinte;
            set {
                _isBusySeleccionarRecinte = value;
                // Unloading is offered only with a chosen vehicle, at least one load and a
                // positive fill fraction, so an empty vehicle never shows the unload button.
                botoLlocDescarrega.IsVisible = !value
                    && (vehicleEscollit.id > 0)
                    && (carreguesFetes.Count > 0)
                    && (percentatgeVehicle > 0)
                    && !visualitzacio;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The order matters. App.lecturaEscollida and App.vehicleEscollit are first taken from the
        /// day's previous transport. The asynchronous obtenirInfoTransport then overwrites
        /// App.vehicleEscollit with the current transport's vehicle, or with an empty one.
        /// </summary>
        public TransportPage(bool _visualitzacio = false, bool _esLocal = false) {
            visualitzacio = _visualitzacio;
            esLocal = _esLocal;

            // The sync toolbar item exists only for a local transport opened in view mode, and it
            // must be the first toolbar item, since resincronitzarTransport replaces
            // ToolbarItems[0].
            if(esLocal && visualitzacio) {
                botoFinalitzar = new ToolbarItem(App.traduirPerClau("Sincronitzar"), "", resincronitzarTransport, ToolbarItemOrder.Default, 0);
                ToolbarItems.Add(botoFinalitzar);
            }

            ultimTransportDelDia = App.BBDD.obtenirUltimTransportDelDia();

            if(ultimTransportDelDia != null) {
                // Uses the reading of the previous transport's last load, or null when that
                // transport has no loads.
                App.lecturaEscollida = (ultimTransportDelDia.carregues.Count() > 0) ? ultimTransportDelDia.carregues.Last().lectura : null;
                App.vehicleEscollit = ultimTransportDelDia.vehicle;
            }
            InitializeComponent();
            // async void, so the constructor carries on before the data arrives. The controls are
            // updated later on the main thread.
            obtenirInfoTransport();

            if(visualitzacio) {
                // Apaguem la subscripció de missatges per a que no generin problemes en un transport finalitzat
                desubscripcioMessagingCenter();
            }
            // Auto-conductimeter transports get a title built from two translated keys.
            if(App.transportActual.tipusTransport == TipusTransport.AutoConductimetre) {
                Title = App.traduirPerClau("Nou_Transport") + " - " + App.traduirPerClau("Conductimetre_Connectat");
            }

        }

        /// <summary>
        /// Reads all vehicles and passes the service the PLC ids of those whose idPLC is neither
        /// null nor empty. For example, vehicles with idPLC "A", null and "" yield the list ["A"].
        /// </summary>
        async private void InicialitzacioBusquedaIConnexioPLCs() {
            List<Vehicle> vehicles = await App.BBDD.GetVehiclesAsync();
            this.serveiPLC.comprovaDisponibilitatPLCIEstablirConnexio(
                vehicles
                    .Where(x => x.idPLC != null && x.idPLC != "")
                    .Select(x => x.idPLC).ToList()
                );
        }
        /// <summary>
        /// Rebuilds the whole button and label state from carreguesFetes, descarreguesFetes and
        /// vehicleEscollit. It touches controls, so every caller runs it inside
        /// Device.BeginInvokeOnMainThread or a message handler, and none awaits it.
        /// </summary>
        async Task repintaButoVehicle() {
            // Establir per defecte els botons de color gris
            botoRepetirCarrega.Style = (Style)Application.Current.Resources["GreyBtn"];
            botoLlocCarrega.Style = (Style)Application.Current.Resources["GreyBtn"];
            botoLlocDescarrega.Style = (Style)Application.Current.Resources["GreyBtn"];

            BindingContext = this;

            //Si s'ha carregat i/o descarregat alque no es pot modificar el vehicle
            if(carreguesFetes.Count > 0 || descarreguesFetes.Count > 0) {
                // The vehicle buttons are disabled but keep their visibility, so the chosen
                // vehicle stays readable.
                vehicleNoSeleccionat.IsEnabled = false;
                vehicleSeleccionat.IsEnabled = false;
            }

            if(vehicleEscollit.id == 0 && !visualitzacio) {  // Encara no s'ha seleccionat vehicle   
                botoRepetirCarrega.IsEnabled = true;
                vehicleNoSeleccionat.IsVisible = true;
                vehicleSeleccionat.IsVisible = false;
                carregaVehicle.IsVisible = false;
                progresCarregaVehicle.IsVisible = false;
                botoLlocCarrega.IsVisible = false;
                botoLlocDescarrega.IsVisible = false;
                llistaCarregues.IsVisible = false;
                llistaDescarregues.IsVisible = false;
                titolCarregues.IsVisible = false;
                titolDescarregues.IsVisible = false;
                titolVehicle.IsVisible = false;
                nomVehicle.IsVisible = false;
                textVehicle = "";

            } else if(vehicleEscollit.id > 0) {
                // Ja s'ha seleccionat vehicle        
                if(!visualitzacio) {
                    vehicleNoSeleccionat.IsVisible = false;
                    vehicleSeleccionat.IsVisible = true;
                    carregaVehicle.IsVisible = true;
                    progresCarregaVehicle.IsVisible = true;
                    botoLlocCarrega.IsVisible = true;
                    llistaCarregues.IsVisible = true;
                    titolCarregues.IsVisible = false;
                    titolDescarregues.IsVisible = false;
                    titolVehicle.IsVisible = false;
                    nomVehicle.IsVisible = false;
                }

                //Obtenim la quantitat i percentatge
                quantitatCarregada = 0;
                // Each load is rounded to two decimals before it is summed. For example, 3.456 and
                // 2.004 give 3.46 + 2.00 = 5.46.
                foreach (var item in carreguesFetes) {
                    quantitatCarregada += (float) Math.Round((float) item.quantitatCarregada, 2);
                }
                // Units "0" means cubic metres, which matches the m³ label below, so unloads
                // subtract aplicacioM3; any other unit subtracts aplicacioTones.
                if(vehicleEscollit.unitats == "0") {
                    foreach (var item in descarreguesFetes) {
                        quantitatCarregada -= (float) item.aplicacioM3;
                    }
                } else {
                    foreach (var item in descarreguesFetes) {
                        quantitatCarregada -= (float) item.aplicacioTones;
                    }
                }
                quantitatCarregada = (float) Math.Round((double) quantitatCarregada, 2);
                // Once any unload exists, a remainder of 0.01 or less, negatives included, is
                // snapped to 0, so rounding leftovers do not leave the vehicle looking partly
                // full. For example, 10.00 loaded and 9.99 unloaded gives 0.01, which becomes 0.
                if(quantitatCarregada <= 0.01 && descarreguesFetes.Count() > 0) quantitatCarregada = 0;

                // The fill ratio is a fraction, not a percent: 7.5 loaded in a 10 vehicle gives
                // 0.75. The progress bar and the >=1 / ==0 branches below rely on this range.
                // Unloads can push it below 0 or loads above 1. It is rounded to two decimals so
                // that exact equality with 0 or 1 can match.
                percentatgeVehicle = (float) Math.Round((double) (quantitatCarregada / vehicleEscollit.volum), 2);

                // Ja s'ha seleccionat vehicle i carregues         
                if(carreguesFetes.Count == 0 && !visualitzacio) {
                    botoRepetirCarrega.IsEnabled = true;
                    botoLlocCarrega.IsEnabled = true;
                    botoLlocDescarrega.IsVisible = false;
                    llistaDescarregues.IsVisible = false;
                    botoLlocDescarrega.IsEnabled = false;
                } else if(carreguesFetes.Count > 0 && percentatgeVehicle == 0 && !visualitzacio) {
                    botoLlocCarrega.IsEnabled = false;
                    botoLlocDescarrega.IsEnabled = false;
                } else if(carreguesFetes.Count > 0 && percentatgeVehicle >= 1 && !visualitzacio) {
                    botoRepetirCarrega.IsEnabled = false;
                    botoLlocCarrega.IsEnabled = false;
                    botoLlocDescarrega.IsVisible = true;
                    llistaDescarregues.IsVisible = true;
                    botoLlocDescarrega.IsEnabled = true;
                } else if(carreguesFetes.Count > 0 && !visualitzacio) {
                    botoRepetirCarrega.IsEnabled = false;
                    botoLlocCarrega.IsEnabled = true;
                    botoLlocDescarrega.IsVisible = true;
                    llistaDescarregues.IsVisible = true;
                    botoLlocDescarrega.IsEnabled = true;
                } else if(visualitzacio) {
                    botoLlocCarrega.IsVisible = false;
                    botoLlocDescarrega.IsVisible = false;
                }

                // ProgressBar omplert segons el percentatge de les carreggues
                progresCarregaVehicle.Progress = percentatgeVehicle;

                // Label segons el volum descarregat
                string exp = "³";
                // Units 0 gives m³; any other number gives Tn.
                if(int.Parse(vehicleEscollit.unitats) == 0) {
                    unitatsVehicle = "m" + exp;
                } else {
                    unitatsVehicle = "Tn";
                }
                // For example, 7.5 loaded in a vehicle of 10 m³ gives a fraction of 0.75, and the
                // label reads the translated prefix, then "7.5 de 10 m³ - 75 %".
                carregaVehicle.Text = App.traduirPerClau("Càrrega_2dots_sp") + quantitatCarregada + " de " + vehicleEscollit.volum + " " + unitatsVehicle + " - " +
                    Math.Round((decimal) (percentatgeVehicle * 100), 2) + " %";
            }

            //Taules dades
            if(visualitzacio) {
                botoLlocCarrega.IsVisible = false;
                botoLlocDescarrega.IsVisible = false;
                botoRepetirCarrega.IsVisible = false;
                vehicleNoSeleccionat.IsVisible = false;
                vehicleSeleccionat.IsVisible = false;
                titolCarregues.IsVisible = true;
                titolDescarregues.IsVisible = true;
                titolVehicle.IsVisible = true;
                nomVehicle.IsVisible = true;
                llistaCarregues.ItemsSource = carreguesFetes;
                llistaDescarregues.ItemsSource = descarreguesFetes;
            }

            // For auto-conductimeter transports the vehicle cannot be changed and loads cannot be
            // repeated, whatever the branches above decided.
            if(App.transportActual.tipusTransport == TipusTransport.AutoConductimetre) {
                vehicleSeleccionat.IsEnabled = false;
                botoRepetirCarrega.IsVisible = false;
            }

            // Definims els valors que activaran o no el patró de colors dels botons
            bool destacaRepetirCarrega = carreguesFetes.Count == 0;
            bool destacaLlocCarrega = vehicleEscollit != null && percentatgeVehicle < 1 && descarreguesFetes.Count == 0;
            bool destacaLlocDescarrega = descarreguesFetes.Count > 0 || (vehicleEscollit != null && percentatgeVehicle > 0 && descarreguesFetes.Count == 0);

            // Activem o desactivem segons els valors els colors dels botons
            if(destacaRepetirCarrega) {
                botoRepetirCarrega.Style = (Style)Application.Current.Resources["Butons1"];
            }
            if(destacaLlocCarrega) {
                botoLlocCarrega.Style = (Style)Application.Current.Resources["Butons1"];
            }
            if(destacaLlocDescarrega) {
                botoLlocDescarrega.Style = (Style)Application.Current.Resources["Butons1"];
            }
        }
        /// <summary>
        /// Reloads this transport's vehicle, loads and unloads, then refreshes the repeat button,
        /// the tables and the button state on the main thread. Called from the constructor, from
        /// UltimTransportDelDiaMessage and from dispositiuConnectat.
        /// </summary>
        private async void obtenirInfoTransport() {
            // Empty values are set first, so code that reads these members before the await
            // completes finds empty objects rather than null.
            vehicleEscollit = new Vehicle();
            carreguesFetes = new List<Carrega>();
            descarreguesFetes = new List<Descarrega>();

            vehicleEscollit = await App.BBDD.GetVehicleAsync(App.transportActual.idVehicle);
            carreguesFetes = App.BBDD.GetCarreguesTransportAsync(App.transportActual.id);
            descarreguesFetes = App.BBDD.GetDescarreguesTransportAsync(App.transportActual.id);
            // A missing vehicle becomes an empty Vehicle with id 0, which every "no vehicle
            // chosen" test on this page relies on.
            vehicleEscollit = (vehicleEscollit == null) ? new Vehicle() : vehicleEscollit;
            App.vehicleEscollit = vehicleEscollit;

            if(carreguesFetes.Count > 0) {
                // .Result blocks until the last load's reading has been read.
                App.lecturaEscollida = App.BBDD.GetLecturaCarrega(carreguesFetes[carreguesFetes.Count - 1].idLectura).Result;
            }

            OnPropertyChanged("vehicleEscollit");
            OnPropertyChanged("carreguesFetes");
            OnPropertyChanged("descarreguesFetes");

            BindingContext = this;
            Device.BeginInvokeOnMainThread(() =>
            {
                // Same rule as the isBusyRepetirCarrega setter: repeating is offered only from a
                // different, earlier transport of the day.
                if(ultimTransportDelDia != null) {

                    if(App.transportActual.id == ultimTransportDelDia.id) {
                        botoRepetirCarrega.IsVisible = false;
                    } else {
                        botoRepetirCarrega.IsVisible = true;
                    }
                } else {
                    botoRepetirCarrega.IsVisible = false;
                }
                llistaCarregues.ItemsSource = carreguesFetes;
                llistaDescarregues.ItemsSource = descarreguesFetes;
                repintaButoVehicle();
            });

        }

        /// <summary>
        /// Registers one load with the DARP service. Offline, it stores the DARP data and queues an
        /// INSERT upload. Online, it sends the data, parses the returned id into idOrigenDARP,
        /// marks the load as synchronised when that id is above -1, and saves the load again. For
        /// example, a returned "-1" is saved without the synchronised mark.
        /// </summary>
        private async Task registreCarregaDARP(Carrega carregaActual) {
            DadesDARP dadesDARP = new DadesDARP(carregaActual, App.transportistaLoguejat, App.vehicleEscollit, carregaActual.lectura);
            if(!CrossConnectivity.Current.IsConnected) {
                //Sense connexió guardem les dades per sincronitzar-les més tard
                await App.BBDD.SaveDadesDARPAsync(dadesDARP);
                new cLogger("Inici Crear Origen DARP", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                // Built after the save, from the record's type name and id.
                Sincronitza syncDARP = new Sincronitza(dadesDARP.GetType().ToString(), dadesDARP.id.ToString(), Sincronitza.UPLOAD, "INSERT", null);
                // The existence check keeps the same upload from being queued twice.
                if(!App.BBDD.checkIfSincronitzaExists(syncDARP)) {
                    await App.BBDD.SaveSincronitzaAsync(syncDARP);
                }
                new cLogger("Fi Crear Origen DARP", "Origen Creat a DARP correctament", syncDARP, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            } else {
                string idOrigen = await App.CarregaManager.SaveCarregaDARP(dadesDARP);
                carregaActual.idOrigenDARP = long.Parse(idOrigen);
                if(carregaActual.idOrigenDARP > -1) {
                    carregaActual.sincronitzadaDARP = true;
                }
                await App.BBDD.SaveCarregaAsync(carregaActual);
            }
        }

        /// <summary>
        /// Returns true only when every load place of the previous transport has distanciaActual no
        /// greater than App.distanciaMinimaLlocCarrega, and it stops at the first place that is too
        /// far. With a minimum of 200 and distances of 50 and 250 it returns false. An empty load
        /// list returns true. It needs ultimTransportDelDia to be non-null; the repeat button shows
        /// only then.
        /// </summary>
        private async Task<bool> comprovaApropLlocCarrega() {
            for(int i = 0; i < ultimTransportDelDia.carregues.Count; i++) {
                Lloc llocCarrega = await App.BBDD.GetLlocCarregaAsync(ultimTransportDelDia.carregues[i].idLloc, ultimTransportDelDia.carregues[i].idTipusLloc);
                if(llocCarrega.distanciaActual > App.distanciaMinimaLlocCarrega) {
                    return false;
                }
            }
            return true;
        }

        #region "Missatges" 
        /// <summary>
        /// Repeats the loads of the day's previous transport on this one, when all its load places
        /// are near.
        /// </summary>
        private async void repetirCarrega(object sender, EventArgs e) {
            if(accioBotoEnCurs) {
                return;
            }

            accioBotoEnCurs = true;
            isBusyRepetirCarrega = true;
            // The distances come from location, so GPS permission is checked first. When it is
            // refused, nothing is copied and the flags are still reset below.
            if(await App.comprovaPermisos(this, "GPS")) {
                if(await comprovaApropLlocCarrega()) {
                    // Without a chosen vehicle the transport takes the previous one's, as
                    // App.vehicleEscollit does when the page opens.
                    if(vehicleEscollit.id == 0) {
                        vehicleEscollit = App.vehicleEscollit = ultimTransportDelDia.vehicle;
                        OnPropertyChanged(nameof(vehicleEscollit));
                        App.transportActual.idVehicle = vehicleEscollit.id;
                        await App.BBDD.SaveTransportAsync(App.transportActual);
                    }
                    // Each previous load is copied onto this transport, marked as local. A missing
                    // idLectura becomes 0, and the quantity, nitrogen, subtype and reading are
                    // carried over. Each copy is saved before its DARP registration, which saves
                    // it again with the DARP id.
                    foreach (Carrega c in ultimTransportDelDia.carregues) {
                        Carrega carrega = new Carrega(c.idLloc, c.idTipusLloc, App.transportActual.id, c.idLectura ?? 0, c.quantitatCarregada) {
                            esLocal = 1,
                            valorNTotal = c.valorNTotal,
                            subtipusProducte = c.subtipusProducte,
                            lectura = c.lectura,
                            haDeSincronitzarDARP = InfoApp.instancia.enviaDARP
                        };
                        await App.BBDD.SaveCarregaAsync(carrega);
                        if(carrega.haDeSincronitzarDARP) {
                            await registreCarregaDARP(carrega);
                        }
                    }
                    // Its handler forwards a transport-list refresh and re-reads the loads, which
                    // repaints the page.
                    WeakReferenceMessenger.Default.Send(new ActualitzaTransportMessage("actualitzaTransport"));
                } else {
                    // The distance in the message is App.distanciaMinimaLlocCarrega, in metres.
                    await DisplayAlert("No pots carregar", "Has d'estar a menys de " + App.distanciaMinimaLlocCarrega + " m del punt de càrrega per carregar", "OK");
                }
            }

            isBusyRepetirCarrega = false;
            accioBotoEnCurs = false;
        }

        /// <summary>
        /// The choice comes back through App.vehicleEscollit in the VehicleSeleccionatMessage and
        /// NouVehicleMessage handlers. PushAsync completes once the page is shown, so the flags
        /// clear right after navigation, not when the list closes.
        /// </summary>
        private async void seleccionarVehicle(object sender, EventArgs e) {
            isBusyLlistatVehicles = true;

            if(accioBotoEnCurs) {
                return;
            }

            accioBotoEnCurs = true;

            await Navigation.PushAsync(new LlistatVehiclesPage("TransportPage"));

            isBusyLlistatVehicles = false;
            accioBotoEnCurs = false;
        }

        private async void seleccionarLlocCarrega(object sender, EventArgs e) {
            isBusySeleccionarPuntCarrega = true;

            if(accioBotoEnCurs) {
                return;
            }

            accioBotoEnCurs = true;
            bool resultat = await App.comprovaPermisos(this, "GPS");
            if(resultat) {
                // Passes the shared App.vmLlocCarrega view model, so the load page works on
                // application-wide state.
                SeleccionarLlocCarregaPage seleccionarLlocCarregaPage = new SeleccionarLlocCarregaPage(App.vmLlocCarrega);
                await Navigation.PushAsync(seleccionarLlocCarregaPage);
            }

            isBusySeleccionarPuntCarrega = false;
            accioBotoEnCurs = false;
        }

        private async void seleccionarLlocDescarrega(object sender, EventArgs e) {
            isBusySeleccionarRecinte = true;

            if(accioBotoEnCurs) {
                return;
            }

            accioBotoEnCurs = true;
            bool resultat = await App.comprovaPermisos(this, "GPS");
            if(resultat) {
                // The shared unload view model receives this transport's loads and unloads before
                // the page opens, so the unload page works from current data.
                App.vmLlocDescarrega.afegeixCarreguesDescarreguesFetes(carreguesFetes, descarreguesFetes);
                await Navigation.PushAsync(new SeleccionarLlocDescarregaPage(App.vmLlocDescarrega));
            }

            isBusySeleccionarRecinte = false;
            accioBotoEnCurs = false;
        }

        /// <summary>
        /// Re-reads the unloads and updates the table and buttons on the main thread, because it is
        /// called from a message handler.
        /// </summary>
        public void actualitzarDescarregues() {

            descarreguesFetes = App.BBDD.GetDescarreguesTransportAsync(App.transportActual.id);
            Device.BeginInvokeOnMainThread(() =>
            {
                llistaDescarregues.ItemsSource = descarreguesFetes;
                repintaButoVehicle();
            });
        }
        public async void actualitzarCarregues() {
            // The count from before the reload is kept to detect the first load of the trip.
            int carreguesAbans = carreguesFetes.Count;
            carreguesFetes = App.BBDD.GetCarreguesTransportAsync(App.transportActual.id);

            // A count going from none to exactly one means this is the first load of the trip,
            // which is the trigger for the first-of-day notice.
            if(carreguesFetes.Count() == 1 && carreguesAbans == 0) {
                enviarMailInfoSiEsPrimerTransportDelDia();
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                llistaCarregues.ItemsSource = carreguesFetes;
                repintaButoVehicle();
            });
        }

        /// <summary>
        /// The notice goes out only when there is no earlier transport today. Online it is sent at
        /// once; offline a "MailPrimerTransport" upload is queued with the current time, and
        /// .Wait() blocks until it is stored.
        /// </summary>
        async void enviarMailInfoSiEsPrimerTransportDelDia() {
            if(ultimTransportDelDia == null) {
                if(CrossConnectivity.Current.IsConnected) {
                    new cLogger("Inici Enviament Email Primer transport del dia", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                    await App.TransportistaManager.enviaMailInfoPrimerTransportDia(App.transportistaLoguejat, DateTime.Now, App.versioActual);
                    new cLogger("Fi Enviament Email Primer transport del dia", "Email enviat correctament", App.transportistaLoguejat, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                } else {
                    new cLogger("Inici Crear Sincronització Email Primer transport del dia", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                    Sincronitza syncTransport = new Sincronitza(App.transportistaLoguejat.GetType().ToString(), "0", Sincronitza.UPLOAD, "MailPrimerTransport", DateTime.Now);
                    App.BBDD.SaveSincronitzaAsync(syncTransport).Wait();
                    new cLogger("Fi Crear Sincronització Email Primer transport del dia", "L'email s'enviarà quan torni l'Internet", syncTransport, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                }
            }
        }

        private async void veuLectura(object sender, SelectedItemChangedEventArgs e) {
            // Clearing the selection at the end raises this event again with null, which returns
            // here. Clearing it lets the same row be tapped again.
            if(e.SelectedItem == null) {
                return;
            }

            // Stored in App state so that the subtype page opened below can work on this load.
            App.carregaEscollida = (Carrega) e.SelectedItem;

            // Manual loads have no reading to show. Only slurry (Puri) sites open the
            // subtype screen.
            if(App.carregaEscollida.subtipusProducte != "Manual") {
                Lloc pcActual = await App.BBDD.GetLlocCarregaAsync(App.carregaEscollida.idLloc, App.carregaEscollida.idTipusLloc);

                if(pcActual != null) {
                    if(pcActual.tipusProducte.GetValueOrDefault() == (int)TipusProducte.EnumTipusProducte.Puri) {
                        App.lecturaEscollida = await App.BBDD.GetLecturaCarrega(App.carregaEscollida.idLectura);
                        await Navigation.PushAsync(new SeleccionarSubTipusProductePage(pcActual, true));
                    }
                }
            }
            ((ListView) sender).SelectedItem = null;
        }

        /// <summary>
        /// Deletes the load carried in the context menu item's CommandParameter.
        /// </summary>
        public async void OnDeleteC(object sender, EventArgs e) {
            var mi = ((MenuItem) sender);
            Carrega toDelete = (Carrega) mi.CommandParameter;
            // Deleted before the message, whose handler reads the loads again.
            await App.BBDD.DeleteCarregaAsync(toDelete);
            WeakReferenceMessenger.Default.Send(new ActualitzaTransportMessage("actualitzaTransport"));

        }

        /// <summary>
        /// Deleting an unload also gives its nitrogen back to the place. A grouped unload can only
        /// be deleted together with the rest of its group in this transport, after confirmation.
        /// </summary>
        public async void OnDeleteD(object sender, EventArgs e) {
            //Esborrem la seleccionada
            var mi = ((MenuItem) sender);
            Descarrega dAEliminar = (Descarrega) mi.CommandParameter;
            //Comprovem si pertany a l'agrupació,
            if(dAEliminar.idDescarregaAgrupada != null) {
                //Si pertany, lios demanem si està segur que s'han d'esborrar totes.
                var noEliminar = await DisplayAlert(App.traduirPerClau("Eliminació_Múltiple"), App.traduirPerClau("Aquesta_descàrrega_s_apos_ha_fet_a_una_agrupació_com_si_s_apos_elimina_com_s_apos_eliminaràn_les_altres_també_dot_Vols_continuar_int"), App.traduirPerClau("No"), App.traduirPerClau("Sí"));
                // The alert's accept button says "No" and its cancel button says "Sí", so
                // DisplayAlert returns false when the user picks "Sí". That is why the grouped
                // deletion runs on !noEliminar. Swapping the button texts without flipping this test
                // would delete on "No".
                if(!noEliminar) {
                    await eliminarDescarreguesAgrupades(dAEliminar);
                }
            } else {
                //Si no pertany, esborrem només la descarrega.
                Lloc llocModificar = App.BBDD.obtenirLloc(dAEliminar);
                llocModificar.nitrogen = llocModificar.nitrogen - (double?) dAEliminar.aplicacioKgN;
                llocModificar.nitrogen = Math.Round((double) llocModificar.nitrogen, 2);
                await App.BBDD.SaveLlocAsync(llocModificar);
                await App.BBDD.DeleteDescarregaAsync(dAEliminar);
            }
            // Runs even when the grouped deletion was declined. The message handler re-reads the
            // unloads and, because the value is not "llocDescarregaDuplicat", also refreshes the
            // transport list.
            MapaZaldator.netejaInfo();
            WeakReferenceMessenger.Default.Send(new ActualitzaDescarreguesMessage("descarregaEliminada"));
        }

        /// <summary>
        /// Deletes every unload of this transport that shares the group id, undoing each one's
        /// nitrogen on its place with the same rounding as a single deletion.
        /// </summary>
        private async Task eliminarDescarreguesAgrupades(Descarrega dAEliminar) {
            //Agafem les descàrregues.
            List<Descarrega> dAEliminarList = App.BBDD.getDescarreguesAgrupadesTransport(dAEliminar.idDescarregaAgrupada, App.transportActual.id);
            foreach (Descarrega item in dAEliminarList) {
                //Fem el mateix codi que abans.
                Lloc llocModificar = App.BBDD.obtenirLloc(item);
                llocModificar.nitrogen = llocModificar.nitrogen - item.aplicacioKgN;
                llocModificar.nitrogen = Math.Round((double) llocModificar.nitrogen, 2);
                await App.BBDD.SaveLlocAsync(llocModificar);
                await App.BBDD.DeleteDescarregaAsync(item);
            }
        }

        /// <summary>
        /// Runs for each table cell. In view mode it removes the delete context actions, so rows
        /// cannot be deleted.
        /// </summary>
        private void deshabilitaAccions(object sender, EventArgs e) {
            var viewCell = (ViewCell) sender;
            if(visualitzacio) {
                viewCell.ContextActions.Clear();
            }
        }

        /// <summary>
        /// With tancaAra true the close time is App.obtenirDataHoraInici(); with false the stored
        /// dataHoraFi is kept, as the re-sync does. The time is stored as Ticks. The sync runs on a
        /// background task, and because of ConfigureAwait(false) the caller may resume off the UI
        /// thread.
        /// </summary>
        async Task tancarTransport(bool tancaAra = true) {
            new cLogger("Inici Tancar Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            DateTime? dataHoraTancarTransport = tancaAra ? App.obtenirDataHoraInici() : App.transportActual.dataHoraFi;
            await App.BBDD.tancarTransportAsync(App.transportActual.id, App.vehicleEscollit.id, dataHoraTancarTransport.Value.Ticks);
            await Task.Run(() =>
            {
                new cLogger("Fi Tancar Transport", "Salt a Llista Transports amb transport tancat", App.transportActual, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                new cLogger("Inici Sync Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                Sincronitza.guardarTransport(App.transportActual.id).Wait();

                WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));

            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Shows a busy toolbar item, asks for confirmation, closes the transport with its stored
        /// end time, unsubscribes, and pops the page if it is still active. On every path it then
        /// restores the sync item on the main thread.
        /// </summary>
        private async void resincronitzarTransport() {
            //Posem en procés el botó.
            ToolbarItems[0] = new ToolbarItem("En procés...", "", App.treureAccionsTI, ToolbarItemOrder.Default, 0);
            //Manegem la resposta.
            if(!await DisplayAlert(App.traduirPerClau("Sincronitzar_Transport"), App.traduirPerClau("Estàs_segur_que_vols_sincronitzar_aquest_transport_int"), App.traduirPerClau("No"), App.traduirPerClau("Sí"))) {
                await tancarTransport(false);

                desubscripcioMessagingCenter();
                if(estaActivaAquestaPagina) {
                    // Navigation is marshalled to the main thread because the awaited close may
                    // resume on a background thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopAsync();
                    });
                }
            }


            Device.BeginInvokeOnMainThread(() =>
            {
                ToolbarItems[0] = new ToolbarItem(App.traduirPerClau("Sincronitzar"), "", () => resincronitzarTransport(), ToolbarItemOrder.Default, 0);
            });
        }

        #endregion
        #region "MessageCenter"
        /// <summary>
        /// Registers all message handlers for this page. Called only once, from OnAppearing,
        /// guarded by esNecessariSubscripcio.
        /// </summary>
        private void subscripcioMessageCenter() {
            WeakReferenceMessenger.Default.Register<NouVehicleMessage>(this, (r, m) => {
                vehicleEscollit = App.vehicleEscollit;
                vehicleSeleccionat.Text = vehicleEscollit.nom;
                repintaButoVehicle();
            });

            // After a vehicle is chosen, it is saved on the transport and the page repaints. The
            // user is then asked whether to go straight to loading; a false result means "Sí" and
            // opens the load place page.
            WeakReferenceMessenger.Default.Register<VehicleSeleccionatMessage>(this, async (r, m) => {

                vehicleEscollit = App.vehicleEscollit;
                App.transportActual.idVehicle = App.vehicleEscollit.id;
                // The new vehicle is stored before the list refresh message is sent.
                await App.BBDD.SaveTransportAsync(App.transportActual);
                WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));

                vehicleSeleccionat.Text = vehicleEscollit.nom;
                repintaButoVehicle();

                //Preguntem si volem anar directament a la pantalla de càrrega.
                if(!await DisplayAlert(App.traduirPerClau("Carregar ara?"), App.traduirPerClau("Aniràs directament a la pantalla de càrrega."), "No", "Sí")) {
                    // The handler does not use its sender or arguments, so null is passed for
                    // both.
                    seleccionarLlocCarrega(null, null);
                }
            });

            //Missatge actualitzar transport
            WeakReferenceMessenger.Default.Register<ActualitzaTransportMessage>(this, (r, m) => {
                WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));
                actualitzarCarregues();
            });

            //Missatge actualitzar descàrregues
            WeakReferenceMessenger.Default.Register<ActualitzaDescarreguesMessage>(this, (r, m) => {
                actualitzarDescarregues();
                if(m.Value != "llocDescarregaDuplicat") {
                    WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));
                }
            });

            //Missatge actualitzar última carrega del dia
            WeakReferenceMessenger.Default.Register<UltimTransportDelDiaMessage>(this, (r, m) => {
                ultimTransportDelDia = App.BBDD.obtenirUltimTransportDelDia();
                if(ultimTransportDelDia != null) {
                    App.lecturaEscollida = (ultimTransportDelDia.carregues.Count() > 0) ? ultimTransportDelDia.carregues.Last().lectura : null;
                    App.vehicleEscollit = ultimTransportDelDia.vehicle;
                }
                obtenirInfoTransport();
            });

            //Missatge per a actualitzar la pantalla quan un dispositiu es connecta.
            MessagingCenter.Subscribe<App, string>(this, "dispositiuConnectat", async (sender, plc) => {
                List<Vehicle> vehicles = await App.BBDD.GetVehiclesAsync();
                Vehicle vehicleVinculat = vehicles.FirstOrDefault(x => x.idPLC == plc);
                if(vehicleVinculat != null) {
                    App.transportActual.idVehicle = vehicleVinculat.id;
                    App.transportActual.vehicle = vehicleVinculat;
                }
                await App.BBDD.SaveTransportAsync(App.transportActual);
                obtenirInfoTransport();
                WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));
            });

            // Offers the vehicles whose PLC id is in the list and replies with "plcAVincular" and
            // the chosen PLC id. Dismissing the sheet matches no vehicle, so nothing is sent. With
            // duplicate names, the first vehicle wins.
            MessagingCenter.Subscribe<App, List<string>>(this, "seleccionaPLCVincular", async (sender, plcs) => {
                //Mostrem modal amb els conductimetres que hi ha connectats avui.
                List<Vehicle> vehicles = await App.BBDD.GetVehiclesAsync();
                vehicles = vehicles.Where(x => plcs.Contains(x.idPLC)).ToList();
                string[] nomsVehicles = vehicles.Select(x => x.nom).ToArray();
                string nomVehicleEscollit = await DisplayActionSheet("A quin vehicle et vols vincular?", null, null, nomsVehicles);
                Vehicle vehicleAVincular = vehicles.FirstOrDefault(x => x.nom == nomVehicleEscollit);
                if(vehicleAVincular != null) {
                    MessagingCenter.Send((App) Application.Current, "plcAVincular", vehicleAVincular.idPLC);
                }
            });
        }
        /// <summary>
        /// Removes the five messenger registrations and the two MessagingCenter subscriptions made
        /// in subscripcioMessageCenter.
        /// </summary>
        public void desubscripcioMessagingCenter() {
            WeakReferenceMessenger.Default.Unregister<VehicleSeleccionatMessage>(this);
            WeakReferenceMessenger.Default.Unregister<NouVehicleMessage>(this);
            WeakReferenceMessenger.Default.Unregister<ActualitzaTransportMessage>(this);
            WeakReferenceMessenger.Default.Unregister<ActualitzaDescarreguesMessage>(this);
            WeakReferenceMessenger.Default.Unregister<UltimTransportDelDiaMessage>(this);
            MessagingCenter.Unsubscribe<App, string>(this, "dispositiuConnectat");
            MessagingCenter.Unsubscribe<App, List<string>>(this, "seleccionaPLCVincular");
        }

        #endregion
        /// <summary>
        /// Handlers are registered only on the first appearance. The PLC search starts only when
        /// the service exists, is not yet connected, and the app mode is neither ManualGPS nor
        /// AutoConductimetre.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();
            if(esNecessariSubscripcio) {
                subscripcioMessageCenter();
                esNecessariSubscripcio = false;
                if(serveiPLC != null && !serveiPLC.connexioJaEstablerta && (App.modeFuncionamentApp != TipusTransport.ManualGPS) && (App.modeFuncionamentApp != TipusTransport.AutoConductimetre)) {
                    InicialitzacioBusquedaIConnexioPLCs();
                }
            }
        }
        protected override void OnDisappearing() {
            // Unsubscribing happens when this page has left the stack or is still on top of it, as
            // when a popup covers it. Pushing a child page keeps the subscriptions so its messages
            // update this page.
            if(!Navigation.NavigationStack.Contains(this) || Navigation.NavigationStack.Last().GetType() == this.GetType()) {
                desubscripcioMessagingCenter();
                estaActivaAquestaPagina = false;
            }
            base.OnDisappearing();
        }
    }
}
