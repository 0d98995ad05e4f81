/*
 * Drives an automatic transport screen from frames that a Bluetooth PLC service delivers through
 * MessagingCenter. 'novaTramaLlegida' refreshes tramaPLC, and 'canviStringPLC' runs
 * hiHaErrorsDeProces and then escullPantallaMostrar. escullPantallaMostrar moves estat through the
 * EstatTransport values from PendentCarrega to TransportAcabat, according to the sensor strings
 * 'Obert' and 'Tancat'. Each place the driver picks, automatically or by tapping the list or a
 * polygon, becomes a Carrega or Descarrega saved through App.BBDD. Ending a load stores a
 * conductivity reading, ending an unload splits the amount over the unload places, and closing
 * books nitrogen on each place, syncs, and starts a new transport. desubscripcioMessagingCenter
 * removes every subscription that the constructor and subscripcioMessageCenter make.
 */
using zaldator.Utils;
using zaldator.Views.TransportAutomaticContentViews;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;

namespace zaldator.ViewModels
{
    /// <summary>
    /// Holds the transport in progress, the load and unload being filled, and the last PLC frame.
    /// Many bindable properties are plain auto-properties, such as vistaEscollida,
    /// estaEscollintLloc and lvVisible, so the page sees a new value only when a matching
    /// OnPropertyChanged call follows the assignment.
    /// </summary>
    public class TransportAutomaticVM : NotifyPropertyChanged
    {
        /// <summary>
        /// Keeps escullPantallaMostrar from starting the close twice. It is set when
        /// TransportAcabat is first handled and cleared at the end of tancarTransport, once the new
        /// transport is in place.
        /// </summary>
        private bool tancantTransport { get; set; }
        private string _titolPagina { get; set; }
        /// <summary>
        /// Page title. The setter raises the change itself, so assignments need no extra
        /// OnPropertyChanged call, unlike vistaEscollida.
        /// </summary>
        public string titolPagina { 
            get
            {
                return _titolPagina;
            }
            set
            {
                _titolPagina = value;
                OnPropertyChanged(nameof(titolPagina));
            }
          }
        public TransportAutomaticEnCursView transportEnCursView { get; set; }
        public MapaLlistaLlocsView mapaLlistaLlocsView { get; set; }
        /// <summary>
        /// Which of the two content views the page shows: transportEnCursView for the running
        /// transport, or mapaLlistaLlocsView while the driver picks a place. It has no notification
        /// of its own, so each assignment is followed by OnPropertyChanged(nameof(vistaEscollida)).
        /// </summary>
        public ContentView vistaEscollida { get; set; }
        /// <summary>
        /// True while the place picker is shown. preSeleccionaEstatTransport reads it to tell a
        /// load or unload in progress from a pending one.
        /// </summary>
        public bool estaEscollintLloc { get; set; }
        public string textKgNHa { get; set; }
        /// <summary>
        /// Vehicle volume minus the PLC litres value divided by 10, rounded to 2 decimals. For
        /// example, volum 20 and litres 153 give 20 - 15.3 = 4.7. It returns 0 until both a vehicle
        /// and a frame exist. preSeleccionaEstatTransport and escullPantallaMostrar compare it with
        /// 2.
        /// </summary>
        public float litresCubaActuals
        {
            get
            {
                if (transportEnCurs.vehicle != null && tramaPLC != null)
                    return (float)Math.Round((decimal)transportEnCurs.vehicle.volum - (decimal.Divide(tramaPLC.litres, 10)), 2);
                return 0;
            }
        }

        /// <summary>
        /// IBluetoothPLC implementation from DependencyService. Its flags back the connection, read
        /// and write status properties, and those properties refresh only when the matching
        /// MessagingCenter messages arrive.
        /// </summary>
        private IBluetoothPLC serveiPLC { get; set; }
        public string tmp { get; set; }
        
        private TransportAutomaticPage delegatePage { get; set; }
        /// <summary>
        /// Transport being worked. It stays null until bindejaDadesEnCurs copies
        /// App.transportActual, and reset and close replace it with a fresh one. The plain lists
        /// carregues and descarregues hold the data, while carreguesObs and descarreguesObs are the
        /// observable lists the page binds.
        /// </summary>
        public Transport transportEnCurs { get; set; }
        /// <summary>
        /// Load being filled, from the moment its place is chosen until registraCarrega completes
        /// it and sets it back to null. registraLectura writes the reading into its lectura.
        /// </summary>
        public Carrega carregaActual { get; set; }
        /// <summary>
        /// Unload being filled. It is either an existing list entry for the same place, type and
        /// parcel, or a new object whose clones went into the lists. registraDescarrega clears it
        /// at the end.
        /// </summary>
        public Descarrega descarregaActual { get; set; }
        /// <summary>
        /// Maps the raw opening sensor onto a 0-100 scale between the vehicle's minimum and maximum
        /// calibration margins, rounding half away from zero. With min 100, max 500 and a reading
        /// of 300 it gives 200 / 400 * 100 = 50, and readings outside the margins fall outside
        /// 0-100. A maximum margin of 0 returns the raw reading, and no frame returns 0.
        /// </summary>
        public int sensorOberturaCalibrat
        {
            get
            {
                if (tramaPLC != null && App.vehicleEscollit.margeMaximCalibracio != 0)
                {
                    return Convert.ToInt32(Math.Round((decimal)(tramaPLC.sensorLinealObertura - App.vehicleEscollit.margeMinimCalibracio) / (decimal)(App.vehicleEscollit.margeMaximCalibracio - App.vehicleEscollit.margeMinimCalibracio) * 100, 0, MidpointRounding.AwayFromZero));
                }
                else if(tramaPLC == null)
                {
                    return 0;
                }
                return (tramaPLC.sensorLinealObertura);
            }
        }
        /// <summary>
        /// Parsed form of the latest frame. processaTramaRebudaPLC creates it on the first frame
        /// and then updates it in place by assigning currentStringPLC. Null means no frame has
        /// arrived yet, and most handlers return early on it.
        /// </summary>
        public TramaPLC tramaPLC { get; set; }

        private EstatTransport _estat { get; set; }
        /// <summary>
        /// Cycle state. The setter fills estatText from the switch and notifies both properties,
        /// and _estat is assigned nowhere else, so state changes go through this property.
        /// </summary>
        private EstatTransport estat
        {
            get
            {
                return _estat;
            }
            set
            {
                _estat = value;
                switch (estat)
                {
                    case EstatTransport.PendentCarrega:
                        estatText = "Pendent de càrrega";
                        break;
                    case EstatTransport.CarregaEnCurs:
                        estatText = "Carregant...";
                        break;
                    case EstatTransport.CarregaFeta:
                        estatText = "Pendent de descàrrega";
                        break;
                    case EstatTransport.DescarregaEnCurs:
                        estatText = "Descarregant...";
                        break;
                    case EstatTransport.DescarregaAturada:
                        estatText = "Descarrega aturada";
                        break;
                    case EstatTransport.TransportAcabat:
                        estatText = "Transport acabat";
                        break;
                }
                OnPropertyChanged(nameof(estat));
                OnPropertyChanged(nameof(estatText));
            }
        }
        /// <summary>
        /// Assigned only by the estat setter, which also raises its change.
        /// </summary>
        public string estatText { get; set; }
        /// <summary>
        /// Commands created in the constructor and bound by the page. canviEstatCMD runs
        /// canviEstat, clicItemLlocCMD runs clicItemLlocLV, canviEstatMarxaCMD toggles enMarxa,
        /// resetTransportCMD runs resetTransport, and modificaKgNHaCMD runs modificaKgNHa.
        /// </summary>
        public ICommand canviEstatCMD { get; private set; }
        public ICommand clicItemLlocCMD { get; private set; }
        public ICommand canviEstatMarxaCMD { get; private set; }
        public ICommand resetTransportCMD { get; private set; }
        public ICommand modificaKgNHaCMD { get; private set; }
        /// <summary>
        /// Grouped place list for the picker, which formatejaMapa switches between load and unload
        /// places. It is null until formatejaMapa first runs, and escullSiNomesUnLlocProxim uses
        /// that null to know the list and map are not set up yet.
        /// </summary>
        public ObservableCollection<GroupingListLL> llocsPareTitol { get; set; }        
        /// <summary>
        /// One of the two maps owned by MapaZaldator.instancia, the load map or the unload map, not
        /// a map of this view model's own. configuraVistaMapa moves it into this view's layout.
        /// </summary>
        public Map mapa { get; set; }
        public DataTemplate plantillaObjecteLlista { get; set; }
        /// <summary>
        /// Reading types loaded from App.BBDD in the constructor and passed to
        /// Lectura.calculaValors in registraLectura.
        /// </summary>
        public List<string> tipusLectura { get; set; }
        public bool lvVisible { get; set; }
        /// <summary>
        /// formatejaMapa turns uneven rows and grouping off while it swaps the list source and
        /// template, then turns them back on.
        /// </summary>
        public bool unevenRows { get; set; }
        public bool groupingEnabled { get; set; }
        // Visible from the start: a hidden map is never laid out, so its SizeChanged would never come.
        public bool mapaVisible { get; set; } = true;
        /// <summary>
        /// Counts the plain carregues list, so transportEnCurs must be set before the page reads
        /// it.
        /// </summary>
        public bool hiHaCarregues
        {
            get
            {
                return transportEnCurs.carregues.Count > 0;
            }
        }
        public bool hiHaDescarregues
        {
            get
            {
                return transportEnCurs.descarregues.Count > 0;
            }
        }
        /// <summary>
        /// Both properties mirror escripturaEnProces on the service and are refreshed only by the
        /// 'canviEstatTascaEscriptura' subscription.
        /// </summary>
        public bool enviamentDadesPLCArrencat
        {
            get
            {
                return serveiPLC.escripturaEnProces;
            }
        }
        public bool enviamentDadesPLCParat
        {
            get
            {
                return !serveiPLC.escripturaEnProces;
            }
        }

        private decimal? _ampladaBrac { get; set; }
        /// <summary>
        /// Every assignment, null included, is broadcast as 'canviAmpladaBrac' with null sent as 0,
        /// so listeners always receive a number. No OnPropertyChanged is raised.
        /// Application.Current must be an App for the cast to succeed.
        /// </summary>
        public decimal? ampladaBrac
        {
            get
            {
                return _ampladaBrac;
            }
            set
            {
                _ampladaBrac = value;
                MessagingCenter.Send((App)Xamarin.Forms.Application.Current, "canviAmpladaBrac", _ampladaBrac != null ? _ampladaBrac.Value : 0);
            }
        }
        private int? _radiRoda { get; set; }
        /// <summary>
        /// Same broadcast rule as ampladaBrac, under 'canviRadiRoda'. The constructor and
        /// resetTransport assign it from the chosen vehicle.
        /// </summary>
        public int? radiRoda
        {
            get
            {
                return _radiRoda;
            }
            set
            {
                _radiRoda = value;
                MessagingCenter.Send((App)Xamarin.Forms.Application.Current, "canviRadiRoda", _radiRoda != null ? _radiRoda.Value : 0);
            }
        }
        private int? _puntsRoda { get; set; }
        /// <summary>
        /// Same broadcast rule as ampladaBrac, under 'canviPuntsRoda'.
        /// </summary>
        public int? puntsRoda
        {
            get
            {
                return _puntsRoda;
            }
            set
            {
                _puntsRoda = value;
                MessagingCenter.Send((App)Xamarin.Forms.Application.Current, "canviPuntsRoda", _puntsRoda != null ? _puntsRoda.Value : 0);
            }
        }
        private bool _enMarxa { get; set; }
        /// <summary>
        /// Run flag. canviEstatMarxaCMD toggles it, and the state machine forces it to true when
        /// unloading starts and to false on reset or close. Each set broadcasts 'canviEnMarxa' and
        /// refreshes the START/STOP label.
        /// </summary>
        public bool enMarxa
        {
            get
            {
                return _enMarxa;
            }
            set
            {
                _enMarxa = value;
                MessagingCenter.Send((App)Xamarin.Forms.Application.Current, "canviEnMarxa", _enMarxa);
                OnPropertyChanged(nameof(enMarxa));
                OnPropertyChanged(nameof(textBotoMarxa));
            }
        }
        public string textBotoMarxa
        {
            get
            {
                if (!enMarxa)
                    return "START";
                else
                    return "STOP";
            }
        }
        /// <summary>
        /// The connection flag and its text and colour are read from the service at binding time.
        /// Only the 'dispositiuDesconnectat' subscription raises their change;
        /// 'dispositiuConnectat' only starts the read task.
        /// </summary>
        public bool estatConnexio
        {
            get
            {
                return serveiPLC.connexioJaEstablerta;
            }
        }
        public bool contrariEstatConnexio
        {
            get
            {
                return !serveiPLC.connexioJaEstablerta;
            }
        }
        public bool estatTascaLectura
        {
            get
            {
                return serveiPLC.lecturaEnProces;
            }
        }
        public bool contrariEstatTascaLectura
        {
            get
            {
                return !serveiPLC.lecturaEnProces;
            }
        }
        public bool estatTascaEscriptura
        {
            get
            {
                return serveiPLC.escripturaEnProces;
            }
        }
        public bool contrariEstatTascaEscriptura
        {
            get
            {
                return !serveiPLC.escripturaEnProces;
            }
        }
        /// <summary>
        /// The status texts and colours derive from the same three service flags and refresh
        /// together with them.
        /// </summary>
        public string textEstatConnexio
        {
            get
            {
                if (estatConnexio)
                    return "Connectat";
                else
                    return "No connectat";
            }
        }
        public string textEstatLectura
        {
            get
            {
                if (estatTascaLectura)
                    return "Activa";
                else
                    return "Aturada";
            }
        }
        public string textEstatEscriptura
        {
            get
            {
                if (estatTascaEscriptura)
                    return "Activa";
                else
                    return "Aturada";
            }
        }
        public Color colorEstatConnexio
        {
            get
            {
                if (!estatConnexio)
                    return Color.DarkRed;
                else
                    return Color.DarkGreen;
            }
        }
        public Color colorEstatLectura
        {
            get
            {
                if (!estatTascaLectura)
                    return Color.DarkRed;
                else
                    return Color.DarkGreen;
            }
        }
        public Color colorEstatEscriptura
        {
            get
            {
                if (!estatTascaEscriptura)
                    return Color.DarkRed;
                else
                    return Color.DarkGreen;
            }
        }
        /// <summary>
        /// The order matters. The views and commands exist before formatejaMapa(true) sets up the
        /// load map. The vehicle's arm width, wheel radius and wheel points go out through their
        /// setters. subscripcioMessageCenter runs last, because it restores the transport and may
        /// apply a frame the service already holds. App.vehicleEscollit, App.BBDD and
        /// App.transportActual must be set beforehand.
        /// </summary>
        public TransportAutomaticVM(TransportAutomaticPage page)
        {
            delegatePage = page;
            // Service whose currentStringPLC is copied into tramaPLC each time a frame message
            // arrives.
            serveiPLC = DependencyService.Get<IBluetoothPLC>();
            tipusLectura = App.BBDD.obteTipusDePuri();
            transportEnCursView = new TransportAutomaticEnCursView();
            mapaLlistaLlocsView = new MapaLlistaLlocsView();
            canviEstatCMD = new Command(canviEstat);
            clicItemLlocCMD = new Command(clicItemLlocLV);
            canviEstatMarxaCMD = new Command(canviEstatMarxa);
            resetTransportCMD = new Command(resetTransport);
            modificaKgNHaCMD = new Command(modificaKgNHa);
            ampladaBrac = App.vehicleEscollit.ampladaBrac;
            radiRoda = App.vehicleEscollit.radiRoda;
            puntsRoda = App.vehicleEscollit.puntsRoda;
            // Starts on the load places. preSeleccionaEstatTransport switches to the unload map
            // when the restored transport is past loading.
            formatejaMapa(true);
            vistaEscollida = transportEnCursView;
            titolPagina = "Transport Automàtic";
            // Polygon taps on either map arrive as messages and both go to Polygon_Clicked, which
            // asks for confirmation before seleccioLloc.
            WeakReferenceMessenger.Default.Register<clicPoligonLLCMessage>(this, (r, m) => Polygon_Clicked(m.poligon, EventArgs.Empty));
            WeakReferenceMessenger.Default.Register<clicPoligonLLDMessage>(this, (r, m) => Polygon_Clicked(m.poligon, EventArgs.Empty));
            subscripcioMessageCenter();
        }

        /// <summary>
        /// The map is inserted at the top of the list view's StackLayout, in place of the one shown
        /// before. A height of -1 means it has not been measured yet, so visibility waits for the
        /// first SizeChanged event.
        /// </summary>
        private async void configuraVistaMapa()
        {
            // Binds visibility to mapaVisible, so mostraAmagaMapa and formatejaMapa show the map
            // through that property.
            mapa.SetBinding(VisualElement.IsVisibleProperty, "mapaVisible");

            if (mapa.Height == -1)
            {
                // Each call with a map that is still unmeasured adds one more handler. Every
                // handler only sets mapaVisible to true.
                mapa.SizeChanged += mostraAmagaMapa;
            }
            // Captured in a local, so a later formatejaMapa that swaps mapa before the main-thread
            // block runs still has this map inserted.
            var mapaVist = mapa;
            Device.BeginInvokeOnMainThread(() =>
            {
                var fills = ((StackLayout)mapaLlistaLlocsView.Content).Children;
                // When this map is already a child of the layout, it is left in place.
                if (fills.Contains(mapaVist))
                    return;
                // Index 0 is the map slot: a map of the other kind found there is dropped first.
                // The StackLayout must have at least one child for fills[0] to be read.
                if (fills[0] is Map)
                    fills.RemoveAt(0);
                // The maps are shared with the manual place pickers: taken out of where they were.
                (mapaVist.Parent as Layout<View>)?.Children.Remove(mapaVist);
                fills.Insert(0, mapaVist);
            });
        }
        /// <summary>
        /// List tap handler. obj must be an ItemTappedEventArgs whose Item is a Lloc, and the pick
        /// goes through seleccioLloc with its confirmation dialog (clicPoligon false).
        /// </summary>
        public async void clicItemLlocLV(object obj)
        {
            ItemTappedEventArgs e = (ItemTappedEventArgs)obj;
            await seleccioLloc((Lloc)(e.Item), false);
        }
        /// <summary>
        /// Manual START/STOP toggle. It goes through the enMarxa setter, so the broadcast and the
        /// button text follow.
        /// </summary>
        private void canviEstatMarxa(object obj)
        {
            enMarxa = !enMarxa;
        }
        /// <summary>
        /// After confirmation, deletes the transport's loads and unloads from the database and
        /// rebuilds an empty transport under the same id. State goes back to PendentCarrega, then
        /// escullPantallaMostrar and processaTramaRebudaPLC apply the current frame, which can move
        /// the state on at once. For example, both load sensors at 'Obert' turn PendentCarrega into
        /// CarregaEnCurs.
        /// </summary>
        private async void resetTransport(object obj)
        {
            if (await App.Current.MainPage.DisplayAlert("Estàs segur que vols resetejar?", "Això farà que el transport torni a estar pendent de càrrega, i es perdran totes les accions fetes en aquest.", "D'acord", "Cancel·lar"))
            {
                // The id comes from App.transportActual. creaNouTransportEnCurs leaves the new
                // object without one, so the id is copied back afterwards.
                long id = App.transportActual.id;
                await App.BBDD.DeleteCarreguesTransportAsync(id);
                await App.BBDD.DeleteDescarreguesTransportAsync(id);
                creaNouTransportEnCurs();
                transportEnCurs.id = id;
                ampladaBrac = App.vehicleEscollit.ampladaBrac;
                radiRoda = App.vehicleEscollit.radiRoda;
                puntsRoda = App.vehicleEscollit.puntsRoda;
                carregaActual = null;
                descarregaActual = null;
                estat = EstatTransport.PendentCarrega;
                enMarxa = false;
                escullPantallaMostrar();
                await processaTramaRebudaPLC();
                // The map follows the state reached after the frame: PendentCarrega, CarregaEnCurs
                // and DescarregaAturada get the load places, and any other state gets the unload
                // places.
                if (estat == EstatTransport.PendentCarrega || estat == EstatTransport.CarregaEnCurs || estat == EstatTransport.DescarregaAturada)
                {
                    formatejaMapa(true);
                }
                else
                {
                    formatejaMapa(false);
                }
                OnPropertyChanged(nameof(hiHaCarregues));
                OnPropertyChanged(nameof(hiHaDescarregues));
                OnPropertyChanged(nameof(transportEnCurs));
            }
        }
        /// <summary>
        /// New local transport for the logged-in driver and the chosen vehicle, started at
        /// App.obtenirDataHoraInici() with App.modeFuncionamentApp as its type. Its id is left
        /// unset for the caller to assign or obtain by saving. The driver id is converted to int.
        /// </summary>
        private void creaNouTransportEnCurs()
        {
            transportEnCurs = new Transport()
            {
                dataHoraInici = App.obtenirDataHoraInici(),
                esLocal = 1,
                idTransportista = Convert.ToInt32(App.transportistaLoguejat.id),
                tipusTransport = App.modeFuncionamentApp,
                vehicle = App.vehicleEscollit,
                idVehicle = App.vehicleEscollit.id
            };
        }
        /// <summary>
        /// SizeChanged handler. Once the map has a size it is shown; it only ever sets mapaVisible
        /// to true.
        /// </summary>
        private void mostraAmagaMapa(object sender, EventArgs e)
        {
            mapaVisible = true;
            OnPropertyChanged(nameof(mapaVisible));
        }
        /// <summary>
        /// Switches the picker between load (true) and unload (false): list source, item template
        /// and map. It then moves the map into the layout and, on the main thread, filters the
        /// places in range, paints them and centres the map. The two templates are read by key from
        /// the application resources.
        /// </summary>
        private void formatejaMapa(bool esCarrega)
        {
            unevenRows = false;
            groupingEnabled = false;
            OnPropertyChanged(nameof(unevenRows));
            OnPropertyChanged(nameof(groupingEnabled));
            // esCarrega chooses between the load places and map and the unload places and map.
            // Both come from the shared MapaZaldator instance.
            llocsPareTitol = esCarrega ? MapaZaldator.instancia.llocsCarregaAmbPareTitol : MapaZaldator.instancia.llocsDescarregaAmbPareTitol;
            OnPropertyChanged(nameof(llocsPareTitol));
            plantillaObjecteLlista = esCarrega ? (DataTemplate)App.Current.Resources["plantillaInfoLLC"] : (DataTemplate)App.Current.Resources["plantillaInfoLLD"];
            OnPropertyChanged(nameof(plantillaObjecteLlista));
            mapa = esCarrega ? MapaZaldator.instancia.mapaLLC : MapaZaldator.instancia.mapaLLD;
            OnPropertyChanged(nameof(mapa));
            configuraVistaMapa();
            unevenRows = true;
            groupingEnabled = true;
            OnPropertyChanged(nameof(unevenRows));
            OnPropertyChanged(nameof(groupingEnabled));
            // The places in range are painted on the map, as the manual place pickers do.
            Device.BeginInvokeOnMainThread(async () => {
                MapaZaldator.instancia.pintaLlocs(await MapaZaldator.instancia.filtraLlocsPropers(esCarrega), esCarrega);
                MapaZaldator.instancia.centraMapa();
            });
            lvVisible = true;
            OnPropertyChanged(nameof(lvVisible));
            // A map that is already measured is shown now. An unmeasured one waits for
            // mostraAmagaMapa.
            if (mapa.Height != -1)
            {
                mapaVisible = true;
                OnPropertyChanged(nameof(mapaVisible));
            }
        }
        private async void Polygon_Clicked(object sender, EventArgs e)
        {
            // Taps are ignored while the general map page is on top of the navigation stack,
            // matched by its full type name.
            if (App.Current.MainPage.Navigation.NavigationStack.Last().GetType().ToString() == "zaldator.PaginaMapaGeneral")
                return;
            var polygon = (Polygon)sender;
            // DisplayAlert returns true for its first button, here 'No', so false means 'Sí'. The
            // pick then continues with clicPoligon true, which skips seleccioLloc's own dialog.
            // CarregaEnCurs asks about loading, and any other state asks about unloading.
            if (!(await App.Current.MainPage.DisplayAlert(((Lloc)polygon.Tag).mostraInfo(null), estat == EstatTransport.CarregaEnCurs ? "Carregar aquí?" : "Descarregar aquí?", "No", "Sí")))
            {
                await seleccioLloc((Lloc)polygon.Tag, true);
            }
        }
        private void assignaNousValorsUIMapa(bool esCarrega)
        {
            if (mapa.Height != -1)
            {
                mapaVisible = true;
            }
            llocsPareTitol = esCarrega ? MapaZaldator.instancia.llocsCarregaAmbPareTitol : MapaZaldator.instancia.llocsDescarregaAmbPareTitol;
            mapa = esCarrega ? MapaZaldator.instancia.mapaLLC : MapaZaldator.instancia.mapaLLD;
            OnPropertyChanged(nameof(mapaVisible));
            OnPropertyChanged(nameof(llocsPareTitol));
            OnPropertyChanged(nameof(mapa));
        }
        /// <summary>
        /// Index of the unload already recorded for this place, type and parcel, or -1 if there is
        /// none. The parcel id takes part in the match, so two parcels of one place count apart.
        /// For places not from SIGPAC, callers pass null, which matches entries stored with a null
        /// parcel.
        /// </summary>
        private int comprovarDescarregaFetaLlocDescarrega(long idLloc, int idTipusLloc, string idRecinteSIGPAC)
        {
            return transportEnCurs.descarregues.FindIndex(d => { return d.idLloc == idLloc && d.idTipusLloc == idTipusLloc && d.idRecinteSIGPAC == idRecinteSIGPAC; });
        }
        /// <summary>
        /// Handles the driver picking a place. A tap in the list (clicPoligon false) asks for
        /// confirmation here, while a polygon tap was already confirmed. Distance is checked
        /// against distanciaMinimaLlocCarrega for loading and distanciaMinimaLlocDescarrega for
        /// unloading. In debug mode the distance rule is skipped.
        /// </summary>
        private async Task seleccioLloc(Lloc ll, bool clicPoligon)
        {
            // Any state other than CarregaEnCurs is handled as unloading.
            bool esCarrega = estat == EstatTransport.CarregaEnCurs;
            // Whatever the names say, these settings act as the largest allowed distance in
            // metres: a place farther than this is refused unless App.modeDebug is on.
            int distanciaMaxima = esCarrega ? App.distanciaMinimaLlocCarrega : App.distanciaMinimaLlocDescarrega;
            if (ll.distanciaActual > distanciaMaxima && !App.modeDebug)
            {
                // A place out of range first refreshes App.localitzacio; the refusal that follows
                // still compares the place's stored distanciaActual.
                App.localitzacio = await App.locator.GetPositionAsync();
            }
            if (!clicPoligon)
            {
                // As in Polygon_Clicked, false means the driver pressed 'Sí'.
                if (!(await App.Current.MainPage.DisplayAlert(ll.mostraInfo(null), esCarrega ? "Carregar aquí?" : "Descarregar aquí?", "No", "Sí")))
                {
                    if (ll.distanciaActual > distanciaMaxima && !App.modeDebug)
                    {
                        if (esCarrega)
                        {
                            // The load message quotes App.distanciaMinimaLlocCarrega, which equals
                            // distanciaMaxima on this branch.
                            await App.Current.MainPage.DisplayAlert("No pots carregar", "Has d'estar a menys de " + App.distanciaMinimaLlocCarrega.ToString() + " m del punt de càrrega per carregar", "OK");
                        }
                        else
                        {
                            await App.Current.MainPage.DisplayAlert("No pots descarregar", "Has d'estar a menys de " + distanciaMaxima.ToString() + " m del lloc per descarregar", "OK");
                        }
                    }
                    else
                    {
                        // In the Auto and AutoConductimetre modes with DARP sending on, the driver
                        // must be at the vehicle (App.estaAlVehicle) unless debug mode is on.
                        // Otherwise the pick ends with a message and nothing is recorded.
                        if ((App.modeFuncionamentApp == TipusTransport.Auto || App.modeFuncionamentApp == TipusTransport.AutoConductimetre) && InfoApp.instancia.enviaDARP && !App.estaAlVehicle && !App.modeDebug)
                        {
                            if (esCarrega)
                            {
                                await App.Current.MainPage.DisplayAlert("No pots carregar", "Has d'estar al vehicle per poder carregar", "OK");
                                return;
                            }
                            else
                            {
                                await App.Current.MainPage.DisplayAlert("No pots descarregar", "Has d'estar al vehicle per poder descarregar", "OK");
                                return;
                            }
                        }
                        if (estat == EstatTransport.CarregaEnCurs)
                        {
                            if (ll.esPotCarregar)
                            {
                                // The load is saved straight away with an empty Lectura.
                                // registraLectura fills the reading when the lateral load sensor
                                // reports 'Tancat', and registraCarrega then completes the load.
                                carregaActual = new Carrega() { idLloc = ll.id, idTipusLloc = ll.idTipusLloc, idTransport = transportEnCurs.id, lectura = new Lectura(), dataHora = App.obtenirDataHoraInici(), llocCarrega = ll };
                                carregaActual.esLocal = 1;
                                carregaActual.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
                                await App.BBDD.SaveCarregaAsync(carregaActual);
                                // The same object goes into both lists, so later edits to
                                // carregaActual show in both until registraCarrega replaces the
                                // entries.
                                transportEnCurs.carregues.Add(carregaActual);
                                transportEnCurs.carreguesObs.Add(carregaActual);
                                OnPropertyChanged(nameof(transportEnCurs));
                                OnPropertyChanged(nameof(hiHaCarregues));
                            }
                            else
                            {
                                await App.Current.MainPage.DisplayAlert("Lloc erroni", "El lloc no es de càrrega, espera que es refresqui la vista", "OK");
                                return;
                            }
                        }
                        else
                        {
                            if (ll.esPotDescarregar)
                            {
                                // Coming back to a place already unloaded in this transport reuses
                                // its entry instead of adding a second one.
                                var indexDescarregaExistent = comprovarDescarregaFetaLlocDescarrega(ll.id, ll.idTipusLloc, ll.esDeSIGPAC ? ll.idRecinte : null);
                                if (indexDescarregaExistent > -1)
                                {
                                    descarregaActual = transportEnCurs.descarregues[indexDescarregaExistent];
                                }
                                else
                                {
                                    // Before a new place starts, the previous unload is sent to
                                    // the registry.
                                    if (transportEnCurs.descarreguesObs.Count > 0 && transportEnCurs.descarregues.Last().haDeSincronitzarDARP)
                                        await registreDescarregaDARP(transportEnCurs.descarregues.Last());
                                    // ll.superficie.Value requires the place to have an area. The
                                    // transport id is taken from App.transportActual.
                                    descarregaActual = new Descarrega(ll.id, ll.idTipusLloc, ll.superficie.Value, App.transportActual.id, ll.esDeSIGPAC ? ll.idRecinte : null);
                                    descarregaActual.esLocal = 1;
                                    // The sync flag is always true outside Auto mode; in Auto mode
                                    // it follows enviaDARP.
                                    descarregaActual.haDeSincronitzarDARP = (App.modeFuncionamentApp == TipusTransport.Auto && InfoApp.instancia.enviaDARP) || App.modeFuncionamentApp != TipusTransport.Auto;
                                    descarregaActual.zv = ll.zv != null ? ll.zv.Value : false;
                                    descarregaActual.llocDescarrega = ll;
                                    await App.BBDD.SaveDescarregaAsync(descarregaActual);
                                    // Clones go into the lists, so descarregaActual stays a
                                    // separate object. registraDescarrega writes the calculated
                                    // object back by index.
                                    transportEnCurs.descarregues.Add((Descarrega)descarregaActual.Clone());
                                    transportEnCurs.descarreguesObs.Add((Descarrega)descarregaActual.Clone());
                                }
                                OnPropertyChanged(nameof(transportEnCurs));
                                OnPropertyChanged(nameof(hiHaDescarregues));
                                // Choosing an unload place turns the run flag on and starts the
                                // service's write task at once.
                                enMarxa = true;
                                serveiPLC.inicialitzaTascaDeEscriptura();
                            }
                            else
                            {
                                await App.Current.MainPage.DisplayAlert("Lloc erroni", "El lloc no es de descàrrega, espera que es refresqui la vista", "OK");
                                return;
                            }
                        }
                        // Returns to the transport view. The state itself is left to
                        // escullPantallaMostrar as frames arrive.
                        estaEscollintLloc = false;
                        vistaEscollida = transportEnCursView;
                        OnPropertyChanged(nameof(vistaEscollida));
                        titolPagina = "Transport Automàtic";
                    }
                }
            }
            else
            {
                // A polygon tap was confirmed in Polygon_Clicked, so this branch checks the range
                // and records the place with the same steps as above, without the at-vehicle
                // check.
                if (ll.distanciaActual > distanciaMaxima && !App.modeDebug)
                {
                    if (esCarrega)
                    {
                        await App.Current.MainPage.DisplayAlert("No pots carregar", "Has d'estar a menys de " + App.distanciaMinimaLlocCarrega.ToString() + " m del punt de càrrega per carregar", "OK");
                    }
                    else
                    {
                        await App.Current.MainPage.DisplayAlert("No pots descarregar", "Has d'estar a menys de " + distanciaMaxima.ToString() + " m del lloc per descarregar", "OK");
                    }
                }
                else
                {
                    if (estat == EstatTransport.CarregaEnCurs)
                    {
                        if (ll.esPotCarregar)
                        {
                            carregaActual = new Carrega() { idLloc = ll.id, idTipusLloc = ll.idTipusLloc, idTransport = transportEnCurs.id, lectura = new Lectura(), dataHora = App.obtenirDataHoraInici(), llocCarrega = ll };
                            carregaActual.esLocal = 1;
                            carregaActual.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
                            await App.BBDD.SaveCarregaAsync(carregaActual);
                            transportEnCurs.carregues.Add(carregaActual);
                            transportEnCurs.carreguesObs.Add(carregaActual);
                            OnPropertyChanged(nameof(transportEnCurs));
                            OnPropertyChanged(nameof(hiHaCarregues));
                        }
                        else
                        {
                            await App.Current.MainPage.DisplayAlert("Lloc erroni", "El lloc no es de càrrega, espera que es refresqui la vista", "OK");
                            return;
                        }
                    }
                    else
                    {
                        if (ll.esPotDescarregar)
                        {
                            var indexDescarregaExistent = comprovarDescarregaFetaLlocDescarrega(ll.id, ll.idTipusLloc, ll.esDeSIGPAC ? ll.idRecinte : null);
                            if (indexDescarregaExistent > -1)
                            {
                                descarregaActual = transportEnCurs.descarregues[indexDescarregaExistent];
                            }
                            else
                            {
                                if (transportEnCurs.descarreguesObs.Count > 0 && transportEnCurs.descarregues.Last().haDeSincronitzarDARP)
                                    await registreDescarregaDARP(transportEnCurs.descarregues.Last());
                                descarregaActual = new Descarrega(ll.id, ll.idTipusLloc, ll.superficie.Value, App.transportActual.id, ll.esDeSIGPAC ? ll.idRecinte : null);
                                descarregaActual.esLocal = 1;
                                descarregaActual.haDeSincronitzarDARP = (App.modeFuncionamentApp == TipusTransport.Auto && InfoApp.instancia.enviaDARP) || App.modeFuncionamentApp != TipusTransport.Auto;
                                descarregaActual.zv = ll.zv != null ? ll.zv.Value : false;
                                descarregaActual.llocDescarrega = ll;
                                await App.BBDD.SaveDescarregaAsync(descarregaActual);
                                transportEnCurs.descarregues.Add((Descarrega)descarregaActual.Clone());
                                transportEnCurs.descarreguesObs.Add((Descarrega)descarregaActual.Clone());
                            }
                            OnPropertyChanged(nameof(transportEnCurs));
                            OnPropertyChanged(nameof(hiHaDescarregues));
                            enMarxa = true;
                            serveiPLC.inicialitzaTascaDeEscriptura();
                        }
                        else
                        {
                            await App.Current.MainPage.DisplayAlert("Lloc erroni", "El lloc no es de descàrrega, espera que es refresqui la vista", "OK");
                            return;
                        }
                    }
                    estaEscollintLloc = false;
                    vistaEscollida = transportEnCursView;
                    OnPropertyChanged(nameof(vistaEscollida));
                    titolPagina = "Transport Automàtic";
                }
            }
        }
        private async Task registreCarregaDARP(Carrega cDARP)
        {
            // Builds the DARP data from a clone of the load plus the driver, the vehicle and
            // carregaActual's reading. It reads carregaActual, so it must run before
            // registraCarrega clears it.
            var dd = new DadesDARP((Carrega)cDARP.Clone(), App.transportistaLoguejat, transportEnCurs.vehicle, carregaActual.lectura);

            // Offline, the data is stored and one upload Sincronitza entry is queued, with
            // duplicates checked, for a later sync. Online, the id returned by the service is
            // stored on the load.
            if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
            {
                await App.BBDD.SaveDadesDARPAsync(dd);
                new cLogger("Inici Crear Origen DARP", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                var ddNoInet = new Sincronitza(dd.GetType().ToString(), dd.id.ToString(), Sincronitza.UPLOAD, "INSERT");
                if (!App.BBDD.checkIfSincronitzaExists(ddNoInet))
                {
                    await App.BBDD.SaveSincronitzaAsync(ddNoInet);
                }
                new cLogger("Fi Crear Origen DARP", "Origen Creat a DARP correctament", ddNoInet, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            }
            else
            {
                var idCarregaDARP = await App.CarregaManager.SaveCarregaDARP(dd);
                // An empty reply becomes -1 and leaves sincronitzadaDARP unset. For example, a
                // reply '57' sets idOrigenDARP to 57 and marks the load as synced.
                if (string.IsNullOrEmpty(idCarregaDARP)) { idCarregaDARP = "-1"; }
                cDARP.idOrigenDARP = long.Parse(idCarregaDARP);
                if (cDARP.idOrigenDARP > -1)
                {
                    cDARP.sincronitzadaDARP = true;
                }
                // The load is saved again only on the online branch, where its DARP id changed.
                await App.BBDD.SaveCarregaAsync(cDARP);
            }
            // In both branches the transport lists are told to refresh.
            WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));
        }
        /// <summary>
        /// Registers an unload against the last load of the transport, using the same offline queue
        /// and online sync rules as loads. An online response other than a number or an empty id
        /// throws from long.Parse.
        /// </summary>
        private async Task registreDescarregaDARP(Descarrega dDARP)
        {
            // Pairs the unload with the transport's last load and App.lecturaEscollida, which
            // registraCarrega sets. The transport must have at least one load for Last() to
            // succeed.
            var dd = new DadesDARP((Carrega)transportEnCurs.carregues.Last().Clone(), App.transportistaLoguejat, App.vehicleEscollit, (Descarrega)dDARP.Clone(), App.lecturaEscollida);

            if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
            {
                await App.BBDD.SaveDadesDARPAsync(dd);
                new cLogger("Inici Crear Desti DARP", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                var ddNoInet = new Sincronitza(dd.GetType().ToString(), dd.id.ToString(), Sincronitza.UPLOAD, "INSERT");
                if (!App.BBDD.checkIfSincronitzaExists(ddNoInet))
                {
                    await App.BBDD.SaveSincronitzaAsync(ddNoInet);
                }
                new cLogger("Fi Crear Desti DARP", "Origen Creat a DARP correctament", ddNoInet, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            }
            else
            {
                // Same reply handling as for loads: an empty id becomes -1, and only an id above
                // -1 marks the unload as synced before it is saved.
                var idDescarregaDARP = await App.DescarregaManager.SaveDescarregaDARP(dd);
                if (string.IsNullOrEmpty(idDescarregaDARP)) { idDescarregaDARP = "-1"; }
                dDARP.idDestiDARP = long.Parse(idDescarregaDARP);
                if (dDARP.idDestiDARP > -1)
                {
                    dDARP.sincronitzadaDARP = true;
                }

                await App.BBDD.SaveDescarregaAsync(dDARP);
            }
            WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));
        }
        /// <summary>
        /// Builds the reading from the conductivity meter. A value under 8 is replaced by 15, and a
        /// second reading of 333 is added. A failure is told to the driver and, like a reading with
        /// no match, puts the transport back to PendentCarrega.
        /// </summary>
        private async Task registraLectura()
        {
            try
            {
                carregaActual.lectura.tipusPuri = carregaActual.llocCarrega.tipusPuri;
                // Worked case: conductimetre 5 gives lectura1 15 and lectura2 333. conductimetre
                // 12 gives lectura1 12 and leaves lectura2 as it was.
                carregaActual.lectura.lectura1 = tramaPLC.conductimetre < 8 ? 15 : tramaPLC.conductimetre;
                if (tramaPLC.conductimetre < 8)
                {
                    carregaActual.lectura.lectura2 = 333;
                }
                carregaActual.lectura.dataHora = DateTime.Now;
                carregaActual.lectura.idLloc = carregaActual.idLloc;
                carregaActual.lectura.idTipusLloc = carregaActual.idTipusLloc;
                carregaActual.lectura.idTransportista = App.transportistaLoguejat.id;
                // calculaValors derives the nutrient values from the readings and tipusLectura. A
                // null valorNitrogenTotal afterwards is treated as a failed lookup.
                carregaActual.lectura.calculaValors(tipusLectura);
                if (carregaActual.lectura.valorNitrogenTotal == null)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await App.Current.MainPage.DisplayAlert("Error", "La lectura és errònea, o bé perquè el teu conductímetre està mal calibrat, o bé perquè s'ha llegit un valor que no apareix a les taules.", "OK");
                    });

                    // Setting the state back is how failure is signalled: escullPantallaMostrar
                    // checks it after the call and drops the load.
                    estat = EstatTransport.PendentCarrega;
                    vistaEscollida = transportEnCursView;
                    titolPagina = "Transport Automàtic";
                    OnPropertyChanged(nameof(vistaEscollida));
                    return;
                }
                carregaActual.lectura.esLocal = 1;
                // dataHora is replaced with App.obtenirDataHoraInici() before saving. The id
                // returned by the save is kept on the reading so that registraCarrega can link it
                // to the load.
                carregaActual.lectura.dataHora = App.obtenirDataHoraInici();
                carregaActual.lectura.id = (await App.BBDD.SaveLecturaAsync(carregaActual.lectura));
                new cLogger("Fi Crear Lectura", "Salt a Detall PC amb lectura creada escollida", carregaActual.lectura, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await App.Current.MainPage.DisplayAlert("Error", "No s'ha pogut guardar la lectura, torna a fer la càrrega.", "OK");
                });
                estat = EstatTransport.PendentCarrega;
                vistaEscollida = transportEnCursView;
                titolPagina = "Transport Automàtic";
                OnPropertyChanged(nameof(vistaEscollida));
            }
        }
        private async Task registraCarrega()
        {
            // Completes the load after a good reading. The whole vehicle volume is booked as
            // loaded, the nitrogen value and reading id are copied, the place is re-read from
            // MapaZaldator's load places, and both the load and the transport are saved, the
            // transport taking its start time from the load. DARP registration may follow, then
            // the list entries are replaced and carregaActual is cleared.
            if (carregaActual == null)
                return;
            new cLogger("Inici Crear Càrrega", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            App.lecturaEscollida = carregaActual.lectura;
            carregaActual.quantitatCarregada = transportEnCurs.vehicle.volum;
            carregaActual.valorNTotal = carregaActual.lectura.valorNitrogenTotal;
            carregaActual.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
            // First requires the place to still be among MapaZaldator's load places.
            carregaActual.llocCarrega = MapaZaldator.instancia.llocsCarrega.First(x => x.id == carregaActual.idLloc && x.idTipusLloc == carregaActual.idTipusLloc);
            carregaActual.idLectura = carregaActual.lectura.id;
            await App.BBDD.SaveCarregaAsync(carregaActual);

            transportEnCurs.dataHoraInici = carregaActual.dataHora;
            await App.BBDD.SaveTransportAsync(transportEnCurs);

            if (carregaActual.haDeSincronitzarDARP)
                await registreCarregaDARP(transportEnCurs.carregues.Last()).ConfigureAwait(false);
            new cLogger("Fi Crear Càrrega", "Salt a Transport amb càrrega feta", carregaActual, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

            // Found by place and type, so the entry replaced is the first load from this place.
            var index = transportEnCurs.carregues.FindIndex(x => x.idLloc == carregaActual.idLloc && x.idTipusLloc == carregaActual.idTipusLloc);
            transportEnCurs.carregues[index] = carregaActual;
            transportEnCurs.carreguesObs[index] = carregaActual;
            
            carregaActual = null;

            OnPropertyChanged(nameof(transportEnCurs));
            OnPropertyChanged(nameof(hiHaCarregues));
            WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));
        }
        private async Task<float> recalculaProporcionalmentDescarreguesFetes(float supTotal)
        {
            // Shares the vehicle volume among all unloads by area. Every other place gets volum /
            // supTotal * its area, rounded to 2 decimals half to even, with nutrients taken from
            // the first load's reading. Example: volum 20, supTotal 4 and a place of 1 give 5;
            // with N at 3 per unit that is 15 kg N, and 15 kg N/ha when the unload's superficie is
            // 1. The current place's share is returned instead of stored.
            float aplicacioActual = 0;

            var llistaDescarregues = transportEnCurs.descarregues.ToList();
            foreach (var d in llistaDescarregues)
            {
                // Entries are matched to the current unload by an 'id-type' key of their place;
                // the parcel is not part of the key.
                if (d.llocDescarrega.id + "-" + d.llocDescarrega.idTipusLloc != descarregaActual.llocDescarrega.id + "-" + descarregaActual.llocDescarrega.idTipusLloc)
                {
                    // unitats '0' selects the m³ fields, and any other value selects the tonne
                    // fields.
                    if (App.vehicleEscollit.unitats == "0")
                    {
                        d.aplicacioM3 = (float)Math.Round((transportEnCurs.vehicle.volum / supTotal) * d.llocDescarrega.superficie.Value, 2, MidpointRounding.ToEven);
                        d.concentracioKgN_M3 = (float)transportEnCurs.carregues.First().lectura.valorNitrogenTotal.Value;
                        d.concentracioKgP_M3 = (float)transportEnCurs.carregues.First().lectura.valorFosfor.Value;
                        // A missing potassium value counts as 0, while nitrogen and phosphorus are
                        // read with .Value and must be present.
                        d.concentracioKgK_M3 = (float)(transportEnCurs.carregues.First().lectura.valorPotassi.HasValue ? transportEnCurs.carregues[0].lectura.valorPotassi.Value : 0);
                        d.aplicacioKgN = d.aplicacioM3 * d.concentracioKgN_M3;
                        d.aplicacioKgP = d.aplicacioM3 * d.concentracioKgP_M3;
                        d.aplicacioKgK = d.aplicacioM3 * d.concentracioKgK_M3;
                        d.aplicacioKgN_ha = d.aplicacioKgN / d.superficie;
                        d.aplicacioKgP_ha = d.aplicacioKgP / d.superficie;
                        d.aplicacioKgK_ha = d.aplicacioKgK / d.superficie;
                    }
                    else
                    {

                        d.aplicacioTones = (float)Math.Round((transportEnCurs.vehicle.volum / supTotal) * d.llocDescarrega.superficie.Value, 2, MidpointRounding.ToEven);
                        d.concentracioKgN_T = (float)transportEnCurs.carregues.First().lectura.valorNitrogenTotal.Value;
                        d.concentracioKgP_T = (float)transportEnCurs.carregues.First().lectura.valorFosfor.Value;
                        d.concentracioKgK_T = (float)(transportEnCurs.carregues.First().lectura.valorPotassi.HasValue ? transportEnCurs.carregues.First().lectura.valorPotassi.Value : 0);
                        d.aplicacioKgN = d.aplicacioTones * d.concentracioKgN_T;
                        d.aplicacioKgP = d.aplicacioTones * d.concentracioKgP_T;
                        d.aplicacioKgK = d.aplicacioTones * d.concentracioKgK_T;
                        d.aplicacioKgN_ha = d.aplicacioKgN / d.superficie;
                        d.aplicacioKgP_ha = d.aplicacioKgP / d.superficie;
                        d.aplicacioKgK_ha = d.aplicacioKgK / d.superficie;
                    }

                    // Only entries whose place has no group are re-saved here; group entries come
                    // from calculsAgrupacions_GuardaMultiplesDescarregues.
                    if (d.llocDescarrega.idAgrupacio == null)
                    {
                        d.data = App.obtenirDataHoraInici();
                        d.esLocal = 1;
                        d.nomLloc = string.IsNullOrWhiteSpace(d.llocDescarrega.nom) ? d.llocDescarrega.id.ToString() : d.llocDescarrega.nom;
                        d.nomPareLloc = string.IsNullOrWhiteSpace(d.llocDescarrega.idPare) ? null : d.llocDescarrega.nomPare;
                        d.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
                        d.zv = d.llocDescarrega.zv != null ? d.llocDescarrega.zv.Value : false;
                        await App.BBDD.SaveDescarregaAsync(d);
                    }
                    // Writes d back at the index found by place, type and parcel.
                    var index = transportEnCurs.descarregues.ToList().FindIndex(x => x.idLloc == d.idLloc && x.idTipusLloc == d.idTipusLloc && x.idRecinteSIGPAC == d.idRecinteSIGPAC);
                    transportEnCurs.descarregues[index] = d;
                }
                else
                {
                    aplicacioActual = (float)Math.Round((transportEnCurs.vehicle.volum / supTotal) * d.llocDescarrega.superficie.Value, 2, MidpointRounding.ToEven);
                }
            }

            return aplicacioActual;
        }
        private async Task registraDescarrega()
        {
            // The work runs on a worker thread through Task.Run. Outside AutoCaudalimetre, the
            // current place's amount is its area share from
            // recalculaProporcionalmentDescarreguesFetes. In AutoCaudalimetre, it is the PLC total
            // (litres / 10) minus what earlier entries booked. A grouped place is then spread over
            // its group; any other place gets the amount and nutrient values and is saved.
            await Task.Run(async () =>
            {
                float supTotal = 0;
                float aplicacioActual = 0;

                if (App.modeFuncionamentApp != TipusTransport.AutoCaudalimetre)
                {
                    foreach (var x in transportEnCurs.descarregues)
                    {
                        // A place without superficie falls back to parsing its sup_dun text with
                        // float.Parse.
                        supTotal += x.llocDescarrega.superficie != null ? x.llocDescarrega.superficie.Value : float.Parse(x.llocDescarrega.sup_dun);
                    }
                    aplicacioActual = await recalculaProporcionalmentDescarreguesFetes(supTotal);
                }
                else
                {
                    float descarregaAnterior = 0;
                    // The loop stops before the last entry. Example: litres 120 with earlier
                    // entries of 3.5 and 4 gives 12 - 7.5 = 4.5.
                    for (int i = 0; i < transportEnCurs.descarregues.Count - 1; i++)
                    {
                        descarregaAnterior += transportEnCurs.vehicle.unitats == "0" ? transportEnCurs.descarregues[i].aplicacioM3.Value : transportEnCurs.descarregues[i].aplicacioTones.Value;
                    }
                    aplicacioActual = (float)Math.Round(decimal.Divide(tramaPLC.litres, 10) - (decimal)descarregaAnterior, 2, MidpointRounding.ToEven);
                }
                

                new cLogger("Inici Crear Descàrrega", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

                // For a grouped place the amount is not stored on descarregaActual; the group
                // method books each place of the group separately.
                if (descarregaActual.llocDescarrega.idAgrupacio != null)
                {
                    await calculsAgrupacions_GuardaMultiplesDescarregues();
                }
                else
                {
                    if(App.vehicleEscollit.unitats == "0")
                    {
                        descarregaActual.aplicacioM3 = aplicacioActual;
                        descarregaActual.concentracioKgN_M3 = (float)transportEnCurs.carregues.First().lectura.valorNitrogenTotal;
                        descarregaActual.concentracioKgP_M3 = (float)transportEnCurs.carregues.First().lectura.valorFosfor;
                        descarregaActual.concentracioKgK_M3 = (float)(transportEnCurs.carregues.First().lectura.valorPotassi.HasValue ? transportEnCurs.carregues[0].lectura.valorPotassi.Value : 0);
                        descarregaActual.aplicacioKgN = descarregaActual.aplicacioM3 * descarregaActual.concentracioKgN_M3;
                        descarregaActual.aplicacioKgP = descarregaActual.aplicacioM3 * descarregaActual.concentracioKgP_M3;
                        descarregaActual.aplicacioKgK = descarregaActual.aplicacioM3 * descarregaActual.concentracioKgK_M3;
                        descarregaActual.aplicacioKgN_ha = descarregaActual.aplicacioKgN / descarregaActual.superficie;
                        descarregaActual.aplicacioKgP_ha = descarregaActual.aplicacioKgP / descarregaActual.superficie;
                        descarregaActual.aplicacioKgK_ha = descarregaActual.aplicacioKgK / descarregaActual.superficie;
                    }
                    else
                    {
                        descarregaActual.aplicacioTones = aplicacioActual;
                        descarregaActual.concentracioKgN_T = (float)transportEnCurs.carregues.First().lectura.valorNitrogenTotal;
                        descarregaActual.concentracioKgP_T = (float)transportEnCurs.carregues.First().lectura.valorFosfor;
                        descarregaActual.concentracioKgK_T = (float)(transportEnCurs.carregues.First().lectura.valorPotassi.HasValue ? transportEnCurs.carregues.First().lectura.valorPotassi.Value : 0);
                        descarregaActual.aplicacioKgN = descarregaActual.aplicacioTones * descarregaActual.concentracioKgN_T;
                        descarregaActual.aplicacioKgP = descarregaActual.aplicacioTones * descarregaActual.concentracioKgP_T;
                        descarregaActual.aplicacioKgK = descarregaActual.aplicacioTones * descarregaActual.concentracioKgK_T;
                        descarregaActual.aplicacioKgN_ha = descarregaActual.aplicacioKgN / descarregaActual.superficie;
                        descarregaActual.aplicacioKgP_ha = descarregaActual.aplicacioKgP / descarregaActual.superficie;
                        descarregaActual.aplicacioKgK_ha = descarregaActual.aplicacioKgK / descarregaActual.superficie;
                    }
                }
                if (descarregaActual.llocDescarrega.idAgrupacio == null)
                {
                    descarregaActual.data = App.obtenirDataHoraInici();
                    descarregaActual.esLocal = 1;
                    descarregaActual.nomLloc = !string.IsNullOrWhiteSpace(descarregaActual.llocDescarrega.nom) ? descarregaActual.llocDescarrega.nom : descarregaActual.llocDescarrega.id.ToString();
                    descarregaActual.nomPareLloc = !string.IsNullOrWhiteSpace(descarregaActual.llocDescarrega.idPare) ? descarregaActual.llocDescarrega.nomPare : null;
                    descarregaActual.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
                    descarregaActual.zv = descarregaActual.llocDescarrega.zv != null ? descarregaActual.llocDescarrega.zv.Value : false;
                    await App.BBDD.SaveDescarregaAsync(descarregaActual);
                }
                new cLogger("Fi Crear Descàrrega", "Salt a Transport amb descàrrega feta", descarregaActual, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

                // Replaces the list entry by place, type and parcel with the calculated object (a
                // group's entries already hold its calculated unloads). The caller then rebuilds
                // the observable list from this list.
                var index = transportEnCurs.descarregues.ToList().FindIndex(x => x.idLloc == descarregaActual.idLloc && x.idTipusLloc == descarregaActual.idTipusLloc && x.idRecinteSIGPAC == descarregaActual.idRecinteSIGPAC);
                if (descarregaActual.llocDescarrega.idAgrupacio == null)
                    transportEnCurs.descarregues[index] = descarregaActual;

                // Cleared so the next unload pick starts from nothing.
                descarregaActual = null;
            });
        }
        private async Task calculsAgrupacions_GuardaMultiplesDescarregues()
        {
            // Creem un clon de la descàrrega però amb els valors de reduir les superfícies d'aquells camps individuals
            Descarrega novaDescarregaAmbValorsSuperficie = new Descarrega();
            float totalHectarees = 0;
            var llocsDescarregaAgrupats = App.BBDD.getLlocsDescarregaAgrupats(descarregaActual.llocDescarrega.idAgrupacio);
            string idDescarregaAgrupada = Guid.NewGuid().ToString();
            foreach (var item in llocsDescarregaAgrupats)
            {
                // Places without an area add 0 to the group total.
                totalHectarees += item.superficie != null ? item.superficie.Value : 0;
            }
            foreach (var llocDescarrega in llocsDescarregaAgrupats)
            {
                // A place without an area takes no share (and no unload), which also keeps the
                // shares and the per-hectare values from dividing by zero.
                if (!(llocDescarrega.superficie > 0)) continue;
                float supDescarrega = llocDescarrega.superficie.Value;
                float quantitatTones = transportEnCurs.vehicle.volum - (tramaPLC.litres / 10f);
                float quantitatTonesSegonDescarrega = (float)Math.Round(quantitatTones * ((float)llocDescarrega.superficie / totalHectarees), 2, MidpointRounding.ToEven);

                if (App.vehicleEscollit.unitats == "0")
                {
                    novaDescarregaAmbValorsSuperficie = new Descarrega(llocDescarrega.id, llocDescarrega.idTipusLloc, supDescarrega, App.transportActual.id, llocDescarrega.esDeSIGPAC ? llocDescarrega.idRecinte : null, idDescarregaAgrupada);
                    novaDescarregaAmbValorsSuperficie.aplicacioM3 = quantitatTonesSegonDescarrega;
                    novaDescarregaAmbValorsSuperficie.concentracioKgN_M3 = (float)transportEnCurs.carregues[0].lectura.valorNitrogenTotal.Value;
                    novaDescarregaAmbValorsSuperficie.concentracioKgP_M3 = (float)transportEnCurs.carregues[0].lectura.valorFosfor.Value;
                    novaDescarregaAmbValorsSuperficie.concentracioKgK_M3 = (float)(transportEnCurs.carregues[0].lectura.valorPotassi.HasValue ? transportEnCurs.carregues[0].lectura.valorPotassi.Value : 0);
                    novaDescarregaAmbValorsSuperficie.aplicacioKgN = novaDescarregaAmbValorsSuperficie.aplicacioM3 * novaDescarregaAmbValorsSuperficie.concentracioKgN_M3;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgP = novaDescarregaAmbValorsSuperficie.aplicacioM3 * novaDescarregaAmbValorsSuperficie.concentracioKgP_M3;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgK = novaDescarregaAmbValorsSuperficie.aplicacioM3 * novaDescarregaAmbValorsSuperficie.concentracioKgK_M3;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgN_ha = novaDescarregaAmbValorsSuperficie.aplicacioKgN / supDescarrega;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgP_ha = novaDescarregaAmbValorsSuperficie.aplicacioKgP / supDescarrega;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgK_ha = novaDescarregaAmbValorsSuperficie.aplicacioKgK / supDescarrega;
                }
                else
                {
                    novaDescarregaAmbValorsSuperficie = new Descarrega(llocDescarrega.id, llocDescarrega.idTipusLloc, supDescarrega, App.transportActual.id, llocDescarrega.esDeSIGPAC ? llocDescarrega.idRecinte : null, idDescarregaAgrupada);
                    novaDescarregaAmbValorsSuperficie.aplicacioTones = quantitatTonesSegonDescarrega;
                    novaDescarregaAmbValorsSuperficie.concentracioKgN_T = (float)transportEnCurs.carregues[0].lectura.valorNitrogenTotal.Value;
                    novaDescarregaAmbValorsSuperficie.concentracioKgP_T = (float)transportEnCurs.carregues[0].lectura.valorFosfor.Value;
                    novaDescarregaAmbValorsSuperficie.concentracioKgK_T = (float)(transportEnCurs.carregues[0].lectura.valorPotassi.HasValue ? transportEnCurs.carregues[0].lectura.valorPotassi.Value : 0);
                    novaDescarregaAmbValorsSuperficie.aplicacioKgN = novaDescarregaAmbValorsSuperficie.aplicacioTones * novaDescarregaAmbValorsSuperficie.concentracioKgN_T;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgP = novaDescarregaAmbValorsSuperficie.aplicacioTones * novaDescarregaAmbValorsSuperficie.concentracioKgP_T;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgK = novaDescarregaAmbValorsSuperficie.aplicacioTones * novaDescarregaAmbValorsSuperficie.concentracioKgK_T;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgN_ha = novaDescarregaAmbValorsSuperficie.aplicacioKgN / supDescarrega;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgP_ha = novaDescarregaAmbValorsSuperficie.aplicacioKgP / supDescarrega;
                    novaDescarregaAmbValorsSuperficie.aplicacioKgK_ha = novaDescarregaAmbValorsSuperficie.aplicacioKgK / supDescarrega;
                }


                novaDescarregaAmbValorsSuperficie.data = App.obtenirDataHoraInici();
                novaDescarregaAmbValorsSuperficie.esLocal = 1;

                novaDescarregaAmbValorsSuperficie.nomLloc = string.IsNullOrWhiteSpace(llocDescarrega.nom) ? llocDescarrega.id.ToString() : llocDescarrega.nom;
                novaDescarregaAmbValorsSuperficie.nomPareLloc = !string.IsNullOrWhiteSpace(llocDescarrega.idPare) ? llocDescarrega.nomPare : null;
                novaDescarregaAmbValorsSuperficie.nomAgrupacio = !string.IsNullOrWhiteSpace(llocDescarrega.nomAgrupacio) ? llocDescarrega.nomAgrupacio : null;
                // Here the sync flag is true only in Auto mode with DARP sending on; single places
                // in seleccioLloc use a wider rule.
                novaDescarregaAmbValorsSuperficie.haDeSincronitzarDARP = (App.modeFuncionamentApp == TipusTransport.Auto && InfoApp.instancia.enviaDARP);
                novaDescarregaAmbValorsSuperficie.zv = llocDescarrega.zv != null ? llocDescarrega.zv.Value : false;
                await App.BBDD.SaveDescarregaAsync(novaDescarregaAmbValorsSuperficie);
                // The place is saved as well, before the new unload is linked to it.
                await App.BBDD.SaveLlocAsync(llocDescarrega);
                // The transport's list takes the calculated unload in place of the pick: the close
                // books the nitrogen and registers the last unload from that list.
                novaDescarregaAmbValorsSuperficie.llocDescarrega = llocDescarrega;
                int index = comprovarDescarregaFetaLlocDescarrega(llocDescarrega.id, llocDescarrega.idTipusLloc, novaDescarregaAmbValorsSuperficie.idRecinteSIGPAC);
                if (index > -1)
                    transportEnCurs.descarregues[index] = novaDescarregaAmbValorsSuperficie;
                else
                    transportEnCurs.descarregues.Add(novaDescarregaAmbValorsSuperficie);
            }
        }
        private async void tancarTransport()
        {
            // Closes the transport in the database with the close time in ticks. Then, on a worker
            // thread, it adds each unload's kg N to its place's nitrogen total, with null counted
            // as 0 and the sum rounded to 2 decimals, and saves the places. It then syncs and
            // makes a new saved transport that becomes App.transportActual. Example: 40.123 plus
            // 12.5 gives 52.62.
            new cLogger("Inici Tancar Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            var data = (DateTime)App.obtenirDataHoraInici();
            await App.BBDD.tancarTransportAsync(App.transportActual.id, App.vehicleEscollit.id, data.Ticks);
            await Task.Run(async () =>
            {
                foreach (var d in transportEnCurs.descarregues)
                {
                    d.llocDescarrega.nitrogen = (d.llocDescarrega.nitrogen ?? 0) + (d.aplicacioKgN ?? 0);
                    d.llocDescarrega.nitrogen = Math.Round(d.llocDescarrega.nitrogen.Value, 2);
                    await App.BBDD.SaveLlocAsync(d.llocDescarrega);
                }
                new cLogger("Fi Tancar Transport", "Salt a Llista Transports amb transport tancat", App.transportActual, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

                new cLogger("Inici Sync Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                // Blocks this worker thread until the closed transport has synced, so the new
                // transport is created only after that.
                Sincronitza.guardarTransport(App.transportActual.id).Wait();

                creaNouTransportEnCurs();
                transportEnCurs.id = await App.BBDD.SaveTransportAsync(transportEnCurs);
                App.transportActual = transportEnCurs;
                WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));
                OnPropertyChanged(nameof(transportEnCurs));
                OnPropertyChanged(nameof(hiHaCarregues));
                OnPropertyChanged(nameof(hiHaDescarregues));
                // tancantTransport is cleared last, so escullPantallaMostrar cannot start a second
                // close while this runs.
                estat = EstatTransport.PendentCarrega;
                estaEscollintLloc = false;
                tancantTransport = false;
            }).ConfigureAwait(false);
        }
        /// <summary>
        /// Picks a place without asking when exactly one is within range, or the first in range when
        /// automatic selection is on. If several are in range, the single one containing the current
        /// position is used instead. Returns false when the driver has to choose.
        /// </summary>
        private bool escullSiNomesUnLlocProxim(bool esCarrega)
        {
            var llocsDistanciaCorrecte = new List<Lloc>();
            // A null list means formatejaMapa has never run, so it runs now for this kind of
            // place.
            if (llocsPareTitol == null)
            {
                formatejaMapa(esCarrega);
            }
            double distanciaMaxima = esCarrega ? App.distanciaMinimaLlocCarrega : App.distanciaMinimaLlocDescarrega;
            List<Lloc> llocs = esCarrega ? MapaZaldator.instancia.llocsCarrega : MapaZaldator.instancia.llocsDescarrega;
            // Uses each place's stored distanciaActual. With a limit of 50 and places at 20, 35
            // and 80, two qualify, so unless automatic selection is on, the containment test below
            // decides.
            llocsDistanciaCorrecte.AddRange(llocs.Where(x => x.distanciaActual <= distanciaMaxima).ToList());
            if (llocsDistanciaCorrecte.Count == 1 || (InfoApp.instancia.seleccioAutomatica && llocsDistanciaCorrecte.Count > 0))
            {
                var ll = llocsDistanciaCorrecte[0];
                // escullLlocManeraAutomatica is async void, so true is returned before its
                // database saves finish.
                escullLlocManeraAutomatica(ll, esCarrega);
                return true;
            }
            else if (llocsDistanciaCorrecte.Count > 1)
            {
                var llocsDins = new List<Lloc>();
                // Tests against App.localitzacio, the last position fetched.
                llocsDistanciaCorrecte.ForEach(x => { if (x.ContainsLocation(App.localitzacio.Latitude, App.localitzacio.Longitude)) { llocsDins.Add(x); } }); 
                if (llocsDins.Count == 1)
                {
                    var ll = llocsDins[0];
                    escullLlocManeraAutomatica(ll, esCarrega);
                    return true;
                }
            }
            return false;
        }
        private async void escullLlocManeraAutomatica(Lloc ll, bool esCarrega)
        {
            // Records the place the same way seleccioLloc does, without dialogs or distance
            // checks. Unlike seleccioLloc, it leaves enMarxa, the write task and the shown view to
            // the caller.
            if (esCarrega)
            {
                if (ll.esPotCarregar)
                {
                    carregaActual = new Carrega() { idLloc = ll.id, idTipusLloc = ll.idTipusLloc, idTransport = transportEnCurs.id, lectura = new Lectura(), dataHora = App.obtenirDataHoraInici(), llocCarrega = ll };
                    carregaActual.esLocal = 1;
                    carregaActual.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
                    await App.BBDD.SaveCarregaAsync(carregaActual);
                    transportEnCurs.carregues.Add(carregaActual);
                    transportEnCurs.carreguesObs.Add(carregaActual);
                    OnPropertyChanged(nameof(transportEnCurs));
                    OnPropertyChanged(nameof(hiHaCarregues));
                }
                else
                {
                    await App.Current.MainPage.DisplayAlert("Lloc erroni", "El lloc no es de càrrega, espera que es refresqui la vista", "OK");
                    return;
                }
            }
            else
            {
                if (ll.esPotDescarregar)
                {
                    var indexDescarregaExistent = comprovarDescarregaFetaLlocDescarrega(ll.id, ll.idTipusLloc, ll.esDeSIGPAC ? ll.idRecinte : null);
                    if (indexDescarregaExistent > -1)
                    {
                        descarregaActual = transportEnCurs.descarregues[indexDescarregaExistent];
                    }
                    else
                    {
                        if (transportEnCurs.descarreguesObs.Count > 0 && transportEnCurs.descarregues.Last().haDeSincronitzarDARP)
                            await registreDescarregaDARP(transportEnCurs.descarregues.Last());
                        descarregaActual = new Descarrega(ll.id, ll.idTipusLloc, ll.superficie.Value, App.transportActual.id, ll.esDeSIGPAC ? ll.idRecinte : null);
                        descarregaActual.esLocal = 1;
                        descarregaActual.haDeSincronitzarDARP = (App.modeFuncionamentApp == TipusTransport.Auto && InfoApp.instancia.enviaDARP) || App.modeFuncionamentApp != TipusTransport.Auto;
                        descarregaActual.zv = ll.zv != null ? ll.zv.Value : false;
                        descarregaActual.llocDescarrega = ll;
                        await App.BBDD.SaveDescarregaAsync(descarregaActual);
                        transportEnCurs.descarregues.Add((Descarrega)descarregaActual.Clone());
                        transportEnCurs.descarreguesObs.Add((Descarrega)descarregaActual.Clone());
                    }
                    OnPropertyChanged(nameof(transportEnCurs));
                    OnPropertyChanged(nameof(hiHaDescarregues));
                    
                }
                else
                {
                    await App.Current.MainPage.DisplayAlert("Lloc erroni", "El lloc no es de descàrrega, espera que es refresqui la vista", "OK");
                    return;
                }
            }
        }
        public void canviEstat()
        {
            // Edits the two characters at offset 14 of the frame string according to the state:
            // '00' while loading or unloading runs, '04' once loading is done. PendentCarrega and
            // CarregaFeta also open the place picker. Other states change nothing. tramaPLC must
            // be set.
            StringBuilder tramaStr = null;
            switch (estat)
            {
                case EstatTransport.PendentCarrega:
                    tramaStr = new StringBuilder(tramaPLC.currentStringPLC);
                    tramaPLC.currentStringPLC = tramaStr.ToString();
                    vistaEscollida = mapaLlistaLlocsView;
                    estaEscollintLloc = true;
                    OnPropertyChanged(nameof(vistaEscollida));
                    titolPagina = "On estàs carregant?";
                    break;
                case EstatTransport.CarregaEnCurs:
                    tramaStr = new StringBuilder(tramaPLC.currentStringPLC);
                    // Remove followed by Insert at the same offset keeps the length, and the
                    // string must have at least 16 characters.
                    tramaStr.Remove(14, 2);
                    tramaStr.Insert(14, "00");
                    tramaPLC.currentStringPLC = tramaStr.ToString();
                    titolPagina = "Transport Automàtic";
                    break;
                case EstatTransport.CarregaFeta:
                    tramaStr = new StringBuilder(tramaPLC.currentStringPLC);
                    tramaStr.Remove(14, 2);
                    tramaStr.Insert(14, "04");
                    tramaPLC.currentStringPLC = tramaStr.ToString();
                    vistaEscollida = mapaLlistaLlocsView;
                    OnPropertyChanged(nameof(vistaEscollida));
                    titolPagina = "On estàs descarregant?";
                    break;
                case EstatTransport.DescarregaEnCurs:
                    tramaStr = new StringBuilder(tramaPLC.currentStringPLC);
                    tramaStr.Remove(14, 2);
                    tramaStr.Insert(14, "00");
                    tramaPLC.currentStringPLC = tramaStr.ToString();
                    titolPagina = "Transport Automàtic";
                    break;
            }
        }
        /// <summary>
        /// Takes the latest frame from the service but keeps the target value (consigna), which is
        /// set locally by modificaKgNHa and would otherwise be lost to the controller's value. The
        /// first frame also runs screen selection.
        /// </summary>
        private async Task processaTramaRebudaPLC()
        {
            // consigna is 0 when there is no frame yet.
            int consigna = tramaPLC != null ? tramaPLC.consigna : 0;

            // Actualitzem la trama amb l'última que ha arribat del robot
            if (tramaPLC != null)
            {
                tramaPLC.currentStringPLC = serveiPLC.currentStringPLC;
            }
            else
            {
                tramaPLC = new TramaPLC(serveiPLC.currentStringPLC);
                // On the first frame escullPantallaMostrar runs here, before consigna is applied.
                // The new frame's consigna is then overwritten with the saved value, 0.
                escullPantallaMostrar();
            }
            tramaPLC.consigna = consigna;

            // sensorOberturaCalibrat and litresCubaActuals are computed from the frame, so they
            // are refreshed with it.
            OnPropertyChanged(nameof(tramaPLC));
            OnPropertyChanged(nameof(sensorOberturaCalibrat));
            OnPropertyChanged(nameof(litresCubaActuals));
        }
        private void bindejaDadesEnCurs()
        {
            // Acts only while no transport is loaded: it takes App.transportActual and resumes the
            // open load and unload. The open load is the first one with no loaded quantity and
            // both place ids above 0, and it gets a fresh empty Lectura. The open unload is the
            // first one with no kg N booked and valid ids.
            if (transportEnCurs == null)
            {
                transportEnCurs = App.transportActual;
                if (carregaActual == null)
                {
                    carregaActual = transportEnCurs.carregues.FirstOrDefault(x => (x.quantitatCarregada == null || x.quantitatCarregada == 0) && (x.idLloc > 0 && x.idTipusLloc > 0));
                    if (carregaActual != null)
                    {
                        carregaActual.lectura = new Lectura();
                    }
                }
                if (descarregaActual == null)
                {
                    descarregaActual = transportEnCurs.descarregues.FirstOrDefault(x => (x.aplicacioKgN == null || x.aplicacioKgN == 0) && (x.idLloc > 0 && x.idTipusLloc > 0));
                }
            }
        }
        private void preSeleccionaEstatTransport()
        {
            // Infers the state of a resumed transport from what it holds, testing the cases in
            // order and stopping at the first match. For example, one load, no unload, nothing
            // being picked and no open unload gives CarregaFeta. Loads and unloads with none open
            // fall through to the tank test. If no case matches, estat keeps its current value.
            enMarxa = false;
            // Si no hi ha carregues i no estem escollint lloc -> Pendent de càrrega
            if (transportEnCurs.carreguesObs.Count == 0 && !estaEscollintLloc && carregaActual == null)
            {
                estat = EstatTransport.PendentCarrega;
            }
            // Si hi ha carregues i estem escollint lloc -> Carregant
            else if (transportEnCurs.carreguesObs.Count > 0 && (estaEscollintLloc || carregaActual != null))
            {
                estat = EstatTransport.CarregaEnCurs;
            }
            // Si hi ha carregues i no hi ha descarregues i no estem escollint lloc -> Pendent de descàrrega
            else if (transportEnCurs.carreguesObs.Count > 0 && transportEnCurs.descarreguesObs.Count == 0 && !estaEscollintLloc && descarregaActual == null)
            {
                estat = EstatTransport.CarregaFeta;
            }
            // Si hi ha descarregues i estem escollint lloc -> Descarregant...
            else if (transportEnCurs.carreguesObs.Count > 0 && transportEnCurs.descarreguesObs.Count > 0 && (estaEscollintLloc || descarregaActual != null))
            {
                estat = EstatTransport.DescarregaEnCurs;
                // A resumed unload restarts the run flag and the write task, as choosing an unload
                // place does.
                enMarxa = true;
                serveiPLC.inicialitzaTascaDeEscriptura();
            }
            else if (litresCubaActuals >= 2)
            {
                // 2 or more left in the tank counts as an unload that stopped partway.
                estat = EstatTransport.DescarregaAturada;
            }
            // A transport resumed past its load picks among the unload places, as after a load.
            if (estat == EstatTransport.CarregaFeta || estat == EstatTransport.DescarregaEnCurs || estat == EstatTransport.DescarregaAturada)
            {
                formatejaMapa(false);
            }
        }
        private bool hiHaErrorsDeProces()
        {
            // Runs before each frame change is handled. A closed sensor while the running load or
            // unload has no place means that step ended without a place. The load case falls back
            // to PendentCarrega, and the unload case stops the write task and falls back to
            // CarregaFeta. It returns true so the frame goes no further.
            if(estat == EstatTransport.CarregaEnCurs && tramaPLC.estatSensorCarrega == "Tancat")
            {
                // A load or unload whose place id and type id are both 0 counts as having no
                // place.
                if (carregaActual == null || (carregaActual.idLloc == 0 && carregaActual.idTipusLloc == 0))
                {
                    Device.BeginInvokeOnMainThread(async () => {
                        await App.Current.MainPage.DisplayAlert("Error", "La cuba ja ha acabat de carregar i no has informat d'on estàs carregant", "OK");
                    });
                    estat = EstatTransport.PendentCarrega;
                    vistaEscollida = transportEnCursView;
                    titolPagina = "Transport Automàtic";
                    OnPropertyChanged(nameof(vistaEscollida));
                    return true;
                }
            } else if(estat == EstatTransport.DescarregaEnCurs && tramaPLC.estatSensorDescarrega == "Tancat")
            {
                if (descarregaActual == null || (descarregaActual.idLloc == 0 && descarregaActual.idTipusLloc == 0))
                {
                    Device.BeginInvokeOnMainThread(async () => {
                        await App.Current.MainPage.DisplayAlert("Error", "La cuba ja ha acabat de descarregar i no has informat d'on estàs descarregant", "OK");
                    });
                    serveiPLC.aturaTascaDeEscriptura();
                    estat = EstatTransport.CarregaFeta;
                    vistaEscollida = transportEnCursView;
                    titolPagina = "Transport Automàtic";
                    OnPropertyChanged(nameof(vistaEscollida));
                    return true;
                }
            }
            return false;
        }
        private async void escullPantallaMostrar()
        {
            // State machine run for each frame change. Both load sensors 'Obert' start loading,
            // the lateral load sensor 'Tancat' ends it, both unload sensors 'Obert' start
            // unloading, and the rear unload sensor 'Tancat' stops it. The transport finishes when
            // under 2 remains after an unload, or when a load sensor opens after a stop. At most
            // one branch runs per call, then a finished transport is closed once.
            if (tramaPLC == null)
                return;
            // Loading with no place recorded and a load sensor already 'Tancat' cannot be tied to
            // a place, so the transport goes back to pending.
            if (estat == EstatTransport.CarregaEnCurs && carregaActual == null)
            {
                if(tramaPLC.estatSensorCarrega == "Tancat" || tramaPLC.estatSensorCarregaLateral == "Tancat")
                {
                    estat = EstatTransport.PendentCarrega;
                    vistaEscollida = transportEnCursView;
                    estaEscollintLloc = false;
                    titolPagina = "Transport Automàtic";
                    OnPropertyChanged(nameof(vistaEscollida));
                    return;
                }
            }
            if (estat == EstatTransport.PendentCarrega && tramaPLC.estatSensorCarrega == "Obert" && tramaPLC.estatSensorCarregaLateral == "Obert")
            {
                // With one place in range, or with automatic selection on, no picker is shown.
                // Otherwise the picker opens and 'saltaPaginaTransportAutomatic' is sent.
                if (escullSiNomesUnLlocProxim(true))
                {
                    estat = EstatTransport.CarregaEnCurs;
                    return;
                }
                estat = EstatTransport.CarregaEnCurs;
                plantillaObjecteLlista = (DataTemplate)App.Current.Resources["plantillaInfoLLC"];
                OnPropertyChanged(nameof(plantillaObjecteLlista));
                vistaEscollida = mapaLlistaLlocsView;
                estaEscollintLloc = true;
                OnPropertyChanged(nameof(vistaEscollida));
                titolPagina = "On estàs carregant?";
                MessagingCenter.Send<TransportAutomaticVM>(this, "saltaPaginaTransportAutomatic");
            }
            else if (estat == EstatTransport.CarregaEnCurs && tramaPLC.estatSensorCarregaLateral == "Tancat")
            {
                // The state moves to CarregaFeta before the reading, so registraLectura can signal
                // failure by setting it back.
                estat = EstatTransport.CarregaFeta;
                await registraLectura();
                // A failed reading has put the transport back to PendentCarrega: the load is not
                // completed but taken out of the transport, and the driver loads again.
                if (estat == EstatTransport.CarregaFeta)
                {
                    await registraCarrega();
                    formatejaMapa(false);
                }
                else
                {
                    // The failed load is deleted from the database and removed from both lists, so
                    // hiHaCarregues may become false.
                    await App.BBDD.DeleteCarregaAsync(carregaActual);
                    transportEnCurs.carregues.Remove(carregaActual);
                    transportEnCurs.carreguesObs.Remove(carregaActual);
                    carregaActual = null;
                    OnPropertyChanged(nameof(hiHaCarregues));
                }
                titolPagina = "Transport Automàtic";
            }
            else if ((estat == EstatTransport.CarregaFeta   || estat == EstatTransport.DescarregaAturada) && tramaPLC.estatSensorDescarrega == "Obert" && tramaPLC.estatDescarregaPosterior == "Obert")
            {
                if (escullSiNomesUnLlocProxim(false))
                {
                    estat = EstatTransport.DescarregaEnCurs;
                    enMarxa = true;
                    // The write task is started only when it is not already running.
                    if (!serveiPLC.escripturaEnProces)
                        serveiPLC.inicialitzaTascaDeEscriptura();
                    return;
                }
                estat = EstatTransport.DescarregaEnCurs;
                plantillaObjecteLlista = (DataTemplate)App.Current.Resources["plantillaInfoLLD"];
                OnPropertyChanged(nameof(plantillaObjecteLlista));
                vistaEscollida = mapaLlistaLlocsView;
                estaEscollintLloc = true;
                OnPropertyChanged(nameof(vistaEscollida));
                titolPagina = "On estàs descarregant?";
                MessagingCenter.Send<TransportAutomaticVM>(this, "saltaPaginaTransportAutomatic");
            }
            else if (estat == EstatTransport.DescarregaEnCurs && tramaPLC.estatDescarregaPosterior == "Tancat")
            {
                estat = EstatTransport.DescarregaAturada;
                // The observable list is rebuilt only after the calculation, because the
                // calculation replaces entries in the plain list, and on the main thread, as the
                // page's list is bound to it.
                await registraDescarrega().ContinueWith(x => Device.BeginInvokeOnMainThread(() => {
                    transportEnCurs.descarreguesObs.Clear();
                    transportEnCurs.descarregues.ForEach(transportEnCurs.descarreguesObs.Add);
                    OnPropertyChanged(nameof(transportEnCurs));
                    OnPropertyChanged(nameof(hiHaDescarregues));
                }));
                titolPagina = "Transport Automàtic";
                // Under 2 left in the tank finishes the transport. Otherwise it stays in
                // DescarregaAturada, waiting for the next unload or for a load sensor to open.
                if (litresCubaActuals < 2)
                {
                    estat = EstatTransport.TransportAcabat;
                    formatejaMapa(true);
                }
            }
            else if (estat == EstatTransport.DescarregaAturada && tramaPLC.estatSensorCarrega == "Obert")
            {
                estat = EstatTransport.TransportAcabat;
                formatejaMapa(true);
            }
            if (estat == EstatTransport.TransportAcabat && !tancantTransport)
            {
                // Set before any await, so a frame arriving during the DARP upload cannot start a
                // second close.
                tancantTransport = true;
                enMarxa = false;
                // The last unload is sent to the registry before the close, since it has no
                // later place to trigger its upload.
                if (transportEnCurs.descarregues.Last().haDeSincronitzarDARP)
                    await Task.Run(() => registreDescarregaDARP(transportEnCurs.descarregues.Last()));
                // The close runs in the background and is not awaited; tancantTransport stays set
                // until tancarTransport has made the new transport.
                _ = Task.Run(tancarTransport);

            }
        }
        private async void subscripcioMessageCenter()
        {
            // Subscribes to the frame and status messages, then restores the transport.
            // bindejaDadesEnCurs runs before preSeleccionaEstatTransport because the state is
            // inferred from the loaded transport. If the service already holds a frame, it is
            // applied, and escullPantallaMostrar runs once more when that was the first frame.
            MessagingCenter.Subscribe<App, string>(this, "dispositiuConnectat", (sender, plc) =>
            {
                // On connection, the service's read task starts on a worker thread.
                _ = Task.Run(serveiPLC.inicialitzaTascaDeLectura);
                
            });
            MessagingCenter.Subscribe<TramaPLC>(this, "canviStringPLC", async sender =>
            {
                // Frame changes are ignored until a frame exists, and also when hiHaErrorsDeProces
                // has already handled them.
                if (tramaPLC == null || hiHaErrorsDeProces())
                    return;
                escullPantallaMostrar();
            });
            MessagingCenter.Subscribe<App>(this, "novaTramaLlegida", async sender =>
            {
                // Copies the service's latest string into tramaPLC and refreshes the values
                // derived from it.
                await processaTramaRebudaPLC();
            });
            MessagingCenter.Subscribe<App>(this, "canviEstatTascaEscriptura", sender =>
            {
                OnPropertyChanged(nameof(enviamentDadesPLCArrencat));
                OnPropertyChanged(nameof(enviamentDadesPLCParat));
                OnPropertyChanged(nameof(estatTascaEscriptura));
                OnPropertyChanged(nameof(contrariEstatTascaEscriptura));
                OnPropertyChanged(nameof(textEstatEscriptura));
                OnPropertyChanged(nameof(colorEstatEscriptura));
            });
            MessagingCenter.Subscribe<App>(this, "canviEstatTascaLectura", sender =>
            {
                OnPropertyChanged(nameof(estatTascaLectura));
                OnPropertyChanged(nameof(contrariEstatTascaLectura));
                OnPropertyChanged(nameof(textEstatLectura));
                OnPropertyChanged(nameof(colorEstatLectura));
            });
            MessagingCenter.Subscribe<App>(this, "connexioSocketNoEstablerta", async sender =>
            {
                // When no PLC is reachable, the page is popped from the navigation stack after the
                // alert.
                Device.BeginInvokeOnMainThread (async () => { 
                    await App.Current.MainPage.DisplayAlert("Error de connexió", "No tens cap PLC a prop, o bé no t'has connectat correctament a ell", "Ok");
                    await App.Current.MainPage.Navigation.PopAsync();
                });
            });
            MessagingCenter.Subscribe<App>(this, "dispositiuDesconnectat", sender =>
            {
                OnPropertyChanged(nameof(estatConnexio));
                OnPropertyChanged(nameof(contrariEstatConnexio));
                OnPropertyChanged(nameof(textEstatConnexio));
                OnPropertyChanged(nameof(colorEstatConnexio));
            });
            bindejaDadesEnCurs();

            preSeleccionaEstatTransport();

            if (serveiPLC.currentStringPLC != null)
            {
                bool calExecutarEscullPantallaMostrar = tramaPLC == null;

                await processaTramaRebudaPLC();
                if (calExecutarEscullPantallaMostrar)
                    escullPantallaMostrar();   
            }
        }
        public void desubscripcioMessagingCenter()
        {
            // Once this runs, frames, status messages and polygon taps no longer reach this
            // instance.
            MessagingCenter.Unsubscribe<App, string>(this, "dispositiuConnectat");
            MessagingCenter.Unsubscribe<TramaPLC>(this, "canviStringPLC");
            MessagingCenter.Unsubscribe<App>(this, "novaTramaLlegida");
            MessagingCenter.Unsubscribe<App>(this, "canviEstatTascaEscriptura");
            MessagingCenter.Unsubscribe<App>(this, "canviEstatTascaLectura");
            MessagingCenter.Unsubscribe<App>(this, "connexioSocketNoEstablerta");
            MessagingCenter.Unsubscribe<App>(this, "dispositiuDesconnectat");
            WeakReferenceMessenger.Default.Unregister<clicPoligonLLCMessage>(this);
            WeakReferenceMessenger.Default.Unregister<clicPoligonLLDMessage>(this);
        }
        private void modificaKgNHa(object param)
        {
            // Steps the kg N/ha target by 1 for '+' or '-', then sets consigna to kgNHa divided by
            // the last load's nitrogen value, rounded half away from zero. kgNHa 60 with nitrogen
            // 4 gives 15, and 90 with 4 gives 22.5, rounded to 23. With no loads consigna is left
            // alone, and a nitrogen value of 0 or none gives 0.
            if (tramaPLC == null)
                return;
            if (param.ToString() == "+")
            {
                // A step up stops on reaching 100 and a step down stops on reaching 0. Any other
                // param changes nothing but still recomputes consigna.
                tramaPLC.kgNHa += tramaPLC.kgNHa != 100 ? 1 : 0;
            }
            else if (param.ToString() == "-")
            {
                tramaPLC.kgNHa -= tramaPLC.kgNHa != 0 ? 1 : 0;
            }
            if (transportEnCurs.carregues.Count > 0)
            {
                var nitrogenUltimaCarrega = transportEnCurs.carregues.Last().lectura != null ? Convert.ToDecimal(transportEnCurs.carregues.Last().lectura.valorNitrogenTotal) : 0;
                tramaPLC.consigna = nitrogenUltimaCarrega > 0 ? (int)Math.Round(tramaPLC.kgNHa / nitrogenUltimaCarrega, 0, MidpointRounding.AwayFromZero) : 0;
            }

            textKgNHa = tramaPLC.kgNHa.ToString();
            OnPropertyChanged(nameof(textKgNHa));
        }
    }
}
