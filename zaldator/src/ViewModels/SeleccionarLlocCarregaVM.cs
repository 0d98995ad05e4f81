using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using zaldator.Utils;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using CommunityToolkit.Mvvm.Messaging; // per passar dades entre classes
namespace zaldator.ViewModels
{
    /// <summary>
    /// Lets the driver pick a loading place from a map, a list, or both. It is refreshed through
    /// messenger messages, and the shared map and grouped list come from MapaZaldator.instancia.
    /// </summary>
    public class SeleccionarLlocCarregaVM : NotifyPropertyChanged
    {
        public bool unevenRows { get; set; }
        public bool groupingEnabled { get; set; }
        /// <summary>
        /// Reads the shared instance every time, so raising this property again picks up a list
        /// that MapaZaldator has rebuilt.
        /// </summary>
        public ObservableCollection<GroupingListLL> llocsCarregaPareTitol
        {
            get
            {
                return MapaZaldator.instancia.llocsCarregaAmbPareTitol;
            }
        }
        public Map mapa
        {
            get
            {
                return MapaZaldator.instancia.mapaLLC;
            }
        }
        public bool lvVisible { get; set; }
        public bool mapaVisible { get; set; } = true;
        ToolbarItem botoCanviarVista
        {
            get;
            set;
        }
        private String vistaActual
        {
            get;
            set;
        }
        private Boolean accioBotoEnCurs
        {
            get;
            set;
        }
        public SeleccionarLlocCarregaPage pagina
        {
            get;
            set;
        }
        public StackLayout layout //layout del contingut
        {
            get;
            set;
        }
        public ListView lv //Llista amb es potencials llocs de càrrega
        {
            get;
            set;
        }
        /// <summary>
        /// The messenger holds this view model weakly. The handlers only run while it is still
        /// alive.
        /// </summary>
        public SeleccionarLlocCarregaVM()
        {
            //springat per actualitzar listview
            WeakReferenceMessenger.Default.Register<UpLvLLCMessage>(this, (r, m) =>
            {
                OnPropertyChanged("llocsCarregaPareTitol"); //actualitzazació de la LvLLC
            });
        }
        /// <summary>
        /// The page listens for polygon taps only while it is shown (OnAppearing/OnDisappearing),
        /// since the same map is shown by other screens too.
        /// </summary>
        public void subscriuPoligons()
        {
            // springat per si s'ha clicat un pin
            WeakReferenceMessenger.Default.Register<clicPoligonLLCMessage>(this, async (r, m) =>
            {
                // The tapped polygon's Tag must hold a Lloc, or this cast throws.
                await seleccioLlocCarrega((Lloc)m.poligon.Tag);
            });
        }
        public void desubscriuPoligons()
        {
            WeakReferenceMessenger.Default.Unregister<clicPoligonLLCMessage>(this);
        }
        public void inicialitza(SeleccionarLlocCarregaPage _pagina)
        {
            pagina = _pagina;
            lv = new ListView { ItemTemplate = App.PlantillaLlocsCarrega };
            lv.ItemSelected += detallLlocCarrega;
            layout = MapaZaldator.creaVistaMapaLlista(mapa, lv, nameof(llocsCarregaPareTitol), mostraAmagaMapa);
            OnPropertyChanged(nameof(layout));
            inicialitzarMapa();
        }
        /// <summary>
        /// The toggles below run off and then on, notifying each time, so bindings always see a
        /// change. After that, the nearby loading places are filtered, drawn, sorted and centred,
        /// in that order.
        /// </summary>
        async void inicialitzarMapa()
        {
            //el mapa sempre ha de ser visible
            unevenRows = false;
            groupingEnabled = false;
            OnPropertyChanged("unevenRows");
            OnPropertyChanged("groupingEnabled");
            OnPropertyChanged("llocsCarregaPareTitol");
            OnPropertyChanged("mapa");
            unevenRows = true;
            groupingEnabled = true;
            OnPropertyChanged("unevenRows");
            OnPropertyChanged("groupingEnabled");
            // carrego el mapa i busco ubicació usuari al mapa
            List<Lloc> llocsLlCProp = await MapaZaldator.instancia.filtraLlocsPropers(true);
            MapaZaldator.instancia.pintaLlocs(llocsLlCProp, true);
            MapaZaldator.instancia.ordenaLlocs(true);
            MapaZaldator.instancia.centraMapa();
            lvVisible = true;
            OnPropertyChanged("lvVisible");
            // Xamarin.Forms reports -1 before a view is laid out. The visibility choice waits
            // until the map has a size.
            if (this.mapa.Height != -1)
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    this.mapaVisible = true;
                    this.vistaActual = "Multiple";
                }
                else
                {
                    this.mapaVisible = false;
                    this.vistaActual = "Llista";
                }
                OnPropertyChanged("mapaVisible");
            }
            // Each call adds another toolbar button to the page. This needs pagina to be set
            // before the call.
            botoCanviarVista = new ToolbarItem(App.traduirPerClau("Canvi"), "", this.canviarVista);
            this.pagina.ToolbarItems.Add(this.botoCanviarVista);
        }
        /// <summary>
        /// Cycles through the views in the order Llista, Multiple, Mapa, Llista. Nothing changes
        /// while offline, because the map needs the network.
        /// </summary>
        void canviarVista()
        {
            if (!CrossConnectivity.Current.IsConnected) //si no hi ha connexió a internet no es pot veure el mapa
            {
                return;
            }
            switch (this.vistaActual)
            {
                case "Mapa":
                    this.lvVisible = true;
                    this.mapaVisible = false;
                    this.vistaActual = "Llista";
                    break;
                case "Llista":
                    this.lvVisible = true;
                    this.mapaVisible = true;
                    this.vistaActual = "Multiple";
                    break;
                case "Multiple":
                    this.lvVisible = false;
                    this.vistaActual = "Mapa";
                    break;
            }
            OnPropertyChanged("mapa");
            OnPropertyChanged("lvVisible");
            OnPropertyChanged("mapaVisible");
        }
        /// <summary>
        /// Shows the place's info and asks whether to load here. Only the "Sí" answer goes on to
        /// check distance and vehicle, and then to navigate.
        /// </summary>
        async Task seleccioLlocCarrega(Lloc ll)
        {
            Page paginaDesti = new SeleccionarSubTipusProductePage(ll, false); // passarem la pàgina pertinent en funció de si s'ha seleccionat un lloc de gestió d'estocatge o un de càrrega

            if (ll.distanciaActual > App.distanciaMinimaLlocCarrega && !App.modeDebug)
            {
                App.localitzacio = await App.locator.GetPositionAsync();
            }

            // The "No" button is passed as accept and "Sí" as cancel. DisplayAlert therefore
            // returns false when the driver taps "Sí".
            bool confirmarSeleccio =
            await App.Current.MainPage.DisplayAlert(ll.mostraInfo(null), "Carregar aquí?", "No", "Sí");
            if (!confirmarSeleccio)
            {
                if (ll.distanciaActual > App.distanciaMinimaLlocCarrega && !App.modeDebug) // si està a més d'app.distanciaMinimaLlocCarrega no pot carregar
                {
                    await App.Current.MainPage.DisplayAlert("No pots carregar", "Has d'estar a menys de " + App.distanciaMinimaLlocCarrega.ToString() +
                        " m del punt de càrrega per carregar", "OK");
                    return;
                }
                // Only in Client mode with DARP sending on does the driver have to be in the
                // vehicle. Debug mode skips both this check and the distance check.
                if (App.modeFuncionamentApp == TipusTransport.Manual && InfoApp.instancia.enviaDARP && !App.estaAlVehicle && !App.modeDebug)
                {   // si estarà solament online, comprovo que estigui al vehicle
                    await App.Current.MainPage.DisplayAlert("No pots carregar", "Has d'estar al vehicle per poder carregar", "OK");
                    return;
                }
                // navego sino, dono l'opció a qu'hagi seleccionat mal el lloc o se n'hagi penedit
                await App.Current.MainPage.Navigation.PushAsync(paginaDesti);
                // A liquid product (type 1) also opens the reading page straight away, but not in
                // Client mode.
                if (ll.tipusProducte == (int)TipusProducte.EnumTipusProducte.Puri) // si el tipus de producte és líquid anire a la pàgina d'introduir lectura de dorada, la mostraré directament
                {

                    if (App.modeFuncionamentApp != TipusTransport.Manual)
                    {
                        await App.Current.MainPage.Navigation.PushAsync(new NovaLecturaPage(ll));
                    }

                }
            }
        }
        /// <summary>
        /// The flag ignores further taps while a selection is still being handled. The selection is
        /// cleared afterwards so the same row can be tapped again.
        /// </summary>
        public async void detallLlocCarrega(object sender, SelectedItemChangedEventArgs e)
        {
            if (accioBotoEnCurs)
            {
                return;
            }
            accioBotoEnCurs = true;
            var ll = (Lloc)e.SelectedItem;
            await seleccioLlocCarrega(ll);
            // des-seleccionar l'element al quitar de la pàgina
            this.lv.SelectedItem = null;
            accioBotoEnCurs = false;
        }

        void mostraAmagaMapa(object sender, EventArgs e)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                mapaVisible = true;
                vistaActual = string.IsNullOrEmpty(vistaActual) ? "Multiple" : vistaActual;
            }
            else
            {
                mapaVisible = false;
                vistaActual = "Llista";
            }
            OnPropertyChanged("mapaVisible");
        }
    }
}
