/*
 * Backs the screen where the driver picks an unloading place from a shared map, a grouped list, or
 * both. The constructor registers two messenger handlers: one refreshes the list, and one treats a
 * tapped map polygon as a selection, but only while this page is on top of the navigation stack.
 * afegeixCarreguesDescarreguesFetes must supply the loads and unloads already done before any
 * place is picked, because the nitrogen total and the repeat-unload check read those lists.
 * inicialitza builds the list and layout and then starts loading the map. A choice from either the
 * list or the map goes through seleccioLlocDescarrega, which confirms it, applies the distance and
 * vehicle rules, handles a repeat unload at the same place and opens the quantity page.
 */
using zaldator.Utils;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Connectivity;
using CommunityToolkit.Mvvm.Messaging; // per passar dades entre classes
using System.Linq;

namespace zaldator.ViewModels
{
    public class SeleccionarLlocDescarregaVM : NotifyPropertyChanged
    {
        /// <summary>
        /// Loads done in this transport. calcularNitrogenVehicle sums them, and when no reading has
        /// been chosen the reading is fetched using the first load's idLectura, so this list must
        /// then hold at least one entry.
        /// </summary>
        public List<Carrega> carreguesFetes
        {
            get;
            set;
        }
        /// <summary>
        /// Unloads already done. It is subtracted in the nitrogen total and searched for repeats,
        /// and a replaced unload is removed from it.
        /// </summary>
        public List<Descarrega> descarreguesFetes
        {
            get;
            set;
        }
        public bool unevenRows { get; set; }
        public bool groupingEnabled { get; set; }
        /// <summary>
        /// Reads the shared instance on every get, so raising this property again picks up a list
        /// that MapaZaldator has rebuilt.
        /// </summary>
        public ObservableCollection<GroupingListLL> llocsDescarregaPareTitol
        {
            get
            {
                return MapaZaldator.instancia.llocsDescarregaAmbPareTitol;
            }
        }
        public Map mapa
        {
            get
            {
                return MapaZaldator.instancia.mapaLLD;
            }
        }
        /// <summary>
        /// These setters raise no notification, so each change below is followed by an explicit
        /// OnPropertyChanged call.
        /// </summary>
        public bool lvVisible { get; set; }
        public bool mapaVisible { get; set; } = true;
        public String kgnCarregats { get; set; }
        /// <summary>
        /// Created and added to the page only after the map has finished loading in
        /// inicialitzarMapa.
        /// </summary>
        ToolbarItem botoCanviarVista
        {
            get;
            set;
        }
        /// <summary>
        /// Holds "Mapa", "Llista" or "Multiple". It stays null until inicialitzarMapa or
        /// mostraAmagaMapa sets it.
        /// </summary>
        private String vistaActual
        {
            get;
            set;
        }
        /// <summary>
        /// Set while a list selection is being handled, so a second selection event that arrives
        /// during the awaits is ignored.
        /// </summary>
        private bool accioBotoEnCurs
        {
            get;
            set;
        }
        public SeleccionarLlocDescarregaPage pagina
        {
            get;
            set;
        }
        public StackLayout layout //layout del contingut
        {
            get;
            set;
        }
        public ListView lv //Llista amb es potencials llocs de descàrrega
        {
            get;
            set;
        }
        public SeleccionarLlocDescarregaVM()
        {
            //springat per actualitzar listview   
            WeakReferenceMessenger.Default.Register<UpLvLLDMessage>(this, (r, m) =>
            {
                OnPropertyChanged("llocsDescarregaPareTitol"); //actualitzazació de la LvLLD
            });
            // springat per si s'ha clicat un pin
            WeakReferenceMessenger.Default.Register<clicPoligonLLDMessage>(this, async (r, m) =>
            {
                // Only while its page is shown: the automatic transport shows the same map too.
                if (App.Current.MainPage.Navigation.NavigationStack.Last() == pagina)
                {
                    // The polygon's Tag must hold a Lloc, or this cast throws.
                    await seleccioLlocDescarrega((Lloc)m.poligon.Tag);
                }
            });
        }
        /// <summary>
        /// Stores the caller's list references, not copies, so a unload removed later in
        /// seleccioLlocDescarrega also disappears from the caller's list.
        /// </summary>
        public void afegeixCarreguesDescarreguesFetes(List<Carrega> _carreguesFetes, List<Descarrega> _descarreguesFetes)
        {
            this.carreguesFetes = _carreguesFetes;
            this.descarreguesFetes = _descarreguesFetes;
        }
        public void inicialitza(SeleccionarLlocDescarregaPage _pagina)
        {
            pagina = _pagina;
            // pagina is set first because inicialitzarMapa adds its toolbar button to that page.
            lv = new ListView { ItemTemplate = ((App)Application.Current).CrearPlantillaLlocsDescarrega() };
            lv.ItemSelected += escollirLlocDescarrega;
            layout = MapaZaldator.creaVistaMapaLlista(mapa, lv, nameof(llocsDescarregaPareTitol), mostraAmagaMapa);
            OnPropertyChanged(nameof(layout));
            // This call is async void and is not awaited, so inicialitza returns before the places
            // are filtered and painted, and any exception cannot be caught here.
            inicialitzarMapa();
        }
        async void inicialitzarMapa()
        {

            //el mapa sempre ha de ser visible
            unevenRows = false;
            groupingEnabled = false;
            // Setting both flags false, notifying, then setting them true and notifying again
            // gives each binding a real change to react to.
            OnPropertyChanged("unevenRows");
            OnPropertyChanged("groupingEnabled");
            OnPropertyChanged("llocsDescarregaPareTitol");
            OnPropertyChanged("mapa");
            unevenRows = true;
            groupingEnabled = true;
            OnPropertyChanged("unevenRows");
            OnPropertyChanged("groupingEnabled");
            // carrego el mapa i busco ubicació usuari al mapa
            List<Lloc> llocsLlDProp = await MapaZaldator.instancia.filtraLlocsPropers(false);
            // false selects unloading places; the loading screen passes true. The places are
            // painted and sorted before the map is centred.
            MapaZaldator.instancia.pintaLlocs(llocsLlDProp, false);
            MapaZaldator.instancia.ordenaLlocs(false);
            MapaZaldator.instancia.centraMapa();
            lvVisible = true;
            OnPropertyChanged("lvVisible");
            // Height is -1 until the map has been measured, so the view mode is chosen here only
            // for a map that has already been laid out. Otherwise mostraAmagaMapa chooses it
            // later.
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
            botoCanviarVista = new ToolbarItem(App.traduirPerClau("Canvi"), "", this.canviarVista);
            this.pagina.ToolbarItems.Add(this.botoCanviarVista);
        }
        /// <summary>
        /// Vehicle contents are the loaded quantities minus each unload's m3, or its tonnes when m3
        /// is null. The result is multiplied by the chosen reading's total nitrogen and rounded to
        /// 2 decimals. For example, loads of 20 and 10 with one 12 m3 unload at 3.5 give (30 − 12)
        /// × 3.5 = 63.
        /// </summary>
        public async Task<double> calcularNitrogenVehicle()
        {
            // vull saber el nitrogen que porta actualment el vehicle per mostrar-li més endavant a la propera pàgina
            float volumVehicle = 0;
            for (int i = 0; i < carreguesFetes.Count; i++)
            {
                // Each load must have a quantity, because reading .Value on a null throws.
                volumVehicle += carreguesFetes[i].quantitatCarregada.Value;
            }
            for (int i = 0; i < descarreguesFetes.Count; i++)
            {
                volumVehicle -= (descarreguesFetes[i].aplicacioM3 != null) ? descarreguesFetes[i].aplicacioM3.Value : descarreguesFetes[i].aplicacioTones.Value;
            }
            if (App.lecturaEscollida == null)
            {
                // Only when no reading has been chosen yet; this needs carreguesFetes to hold at
                // least one entry.
                App.lecturaEscollida = await App.BBDD.GetLecturaCarrega(carreguesFetes[0].idLectura);
            }
            return (Math.Round(volumVehicle * App.lecturaEscollida.valorNitrogenTotal.Value, 2));
        }
        /// <summary>
        /// Cycles the view Multiple → Mapa (list hidden) → Llista (map hidden) → Multiple. Offline
        /// it does nothing, and a null vistaActual matches no case, so only the notifications are
        /// raised.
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
        async void escollirLlocDescarrega(object sender, SelectedItemChangedEventArgs e)
        {
            if (accioBotoEnCurs)
            {
                return;
            }
            accioBotoEnCurs = true;
            var llSeleccionat = (Lloc)e.SelectedItem;
            // Clearing the selection raises ItemSelected again with a null item. The busy flag and
            // the null check both stop that second event from doing anything.
            this.lv.SelectedItem = null;
            if (llSeleccionat != null)
            {
                await seleccioLlocDescarrega(llSeleccionat);
            }
            accioBotoEnCurs = false;
        }
        async Task seleccioLlocDescarrega(Lloc lldSeleccionat)
        {
            // The first load's reading becomes the chosen one and is also attached to that load.
            if (App.lecturaEscollida == null && carreguesFetes.Count > 0)
            {
                App.lecturaEscollida = await App.BBDD.GetLecturaCarrega(carreguesFetes.First().idLectura);
                carreguesFetes[0].lectura = App.lecturaEscollida;
            }
            // A fresh position is fetched only when the stored distance is above the minimum, and
            // debug mode skips this.
            if (lldSeleccionat.distanciaActual > App.distanciaMinimaLlocDescarrega && !App.modeDebug)
            {
                App.localitzacio = await App.locator.GetPositionAsync();
            }
            double nitrogenVehicle = await calcularNitrogenVehicle();
            // Forces a dot as the decimal mark for display, whatever the culture, e.g. "63,5"
            // becomes "63.5".
            string qt = nitrogenVehicle.ToString().Replace(',', '.');// per la visualització posarem kgs de nitrogen en lloc de qtat final del vehicle

            bool confirmarDescarrega = await App.Current.MainPage.DisplayAlert(App.traduirPerClau("Descarregar a:"), lldSeleccionat.mostraInfo(qt), App.traduirPerClau("No"), App.traduirPerClau("Sí"));
            // The accept button reads "No" and the cancel button reads "Sí". DisplayAlert returns
            // true for accept, so this branch runs when the driver taps "Sí".
            if (!confirmarDescarrega)
            {
                // The distance and vehicle rules apply only after the driver confirms, and each
                // failing rule shows a message and stops.
                if (lldSeleccionat.distanciaActual > App.distanciaMinimaLlocDescarrega && !App.modeDebug) // si està a més d'app.distanciaMinimaLlocDescarrega no pot descarregar
                {
                    await App.Current.MainPage.DisplayAlert(App.traduirPerClau("No_pots_descarregar"), App.traduirPerClau("Has_d_apos_estar_a_menys_de_sp") + App.distanciaMinimaLlocDescarrega.ToString() + App.traduirPerClau("sp_m_del_lloc_de_descàrrega_per_descàrregar"), "OK");
                    return;
                }
                if (App.modeFuncionamentApp == TipusTransport.Manual && InfoApp.instancia.enviaDARP && !App.estaAlVehicle && !App.modeDebug)
                {   // si estarà solament online, comprovo que estigui al vehicle
                    await App.Current.MainPage.DisplayAlert(App.traduirPerClau("No_pots_descarregar"), App.traduirPerClau("Has_d_apos_estar_al_vehicle_per_poder_descarregar"), "OK");
                    return;
                }
                // A repeat is an earlier unload at the same place. When it is found, the driver is
                // asked whether to replace it, and the method returns either way.
                if (comprovarDescarregaFetaLlocDescarrega(lldSeleccionat))
                {
                    bool eliminarAnteriors =
                    await App.Current.MainPage.DisplayAlert(App.traduirPerClau("No_pots_descarregar"), App.traduirPerClau("Ja_has_fet_una_descàrrega_en_aquest_lloc_de_descàrrega_amb_aquest_transport_com_vols_eliminar_l_apos_anterior_i_afegir_aquesta_int"), App.traduirPerClau("No"), App.traduirPerClau("Sí"));
                    // Same inverted buttons: false means the driver tapped "Sí" and chose to
                    // replace the earlier unload.
                    if (!eliminarAnteriors)
                    {
                        // eliminaré l'anterior i desprès seguiré amb la cirtuació normal
                        Descarrega descarregaTrobada;
                        // SIGPAC places match on their parcel id. Other places match on the key
                        // "idTipusLloc-id", e.g. type 3 and id 17 give "3-17".
                        if (lldSeleccionat.esDeSIGPAC)  // del que s'ha descarregat mirar si és de SIGPAC cerca amb idRecinte, sino autogenerat cerca amb idTipllLloc + "-" + id
                        {
                            descarregaTrobada = descarreguesFetes.Find(d => d.idCompostaLloc.Trim() == lldSeleccionat.idTipusLloc.ToString() + "-" + lldSeleccionat.id.ToString() && d.idRecinteSIGPAC == lldSeleccionat.idRecinte);
                        }
                        else
                        {
                            descarregaTrobada = descarreguesFetes.Find(d => d.idCompostaLloc.Trim() == lldSeleccionat.idTipusLloc.ToString() + "-" + lldSeleccionat.id.ToString()); // busco si coincideix l'idComposta amb l'idCompostaLlocDesar
                        }
                        // The earlier unload's kg N is taken off its field, as the transport
                        // screen's delete does, and the unload is removed from the database and
                        // from the in-memory list. Then a message is sent so other views refresh
                        // before the new unload starts.
                        Lloc llocModificar = App.BBDD.obtenirLloc(descarregaTrobada);
                        // Subtracts the earlier kg N from the place and rounds to 2 decimals, e.g.
                        // 40.256 − 12.1 = 28.156 → 28.16. A null aplicacioKgN makes this cast
                        // throw.
                        llocModificar.nitrogen = Math.Round((double)(llocModificar.nitrogen - descarregaTrobada.aplicacioKgN), 2);
                        await App.BBDD.SaveLlocAsync(llocModificar);
                        await App.BBDD.DeleteDescarregaAsync(descarregaTrobada);
                        descarreguesFetes.Remove(descarregaTrobada);
                        WeakReferenceMessenger.Default.Send(new ActualitzaDescarreguesMessage("llocDescarregaDuplicat"));
                        // The parcel id is passed only for SIGPAC places; other places get null.
                        Descarrega descarregaActual = new Descarrega(lldSeleccionat.id, lldSeleccionat.idTipusLloc, lldSeleccionat.superficie.Value, App.transportActual.id, lldSeleccionat.esDeSIGPAC ? lldSeleccionat.idRecinte : null);
                        await App.Current.MainPage.Navigation.PushAsync(new SeleccionarQtatDescarregaPage(descarregaActual, carreguesFetes, descarreguesFetes, lldSeleccionat));
                    }
                    return;
                }
                // passo al següent pas
                Descarrega descarregaSeleccionada = new Descarrega(lldSeleccionat.id, lldSeleccionat.idTipusLloc, lldSeleccionat.superficie.Value, App.transportActual.id, lldSeleccionat.esDeSIGPAC ? lldSeleccionat.idRecinte : null);
                await App.Current.MainPage.Navigation.PushAsync(new SeleccionarQtatDescarregaPage(descarregaSeleccionada, carreguesFetes, descarreguesFetes, lldSeleccionat));
            }
        }
        /// <summary>
        /// An earlier unload matches when idLloc and idTipusLloc are equal and it either has no
        /// llocDescarrega or its llocDescarrega has the same idRecinte.
        /// </summary>
        private bool comprovarDescarregaFetaLlocDescarrega(Lloc lld)
        {
            return descarreguesFetes.FindIndex(d => d.idLloc == lld.id && d.idTipusLloc == lld.idTipusLloc && (d.llocDescarrega == null ||
                (d.llocDescarrega != null && (d.llocDescarrega.idRecinte == lld.idRecinte)))) > -1;
        }
        void mostraAmagaMapa(object sender, EventArgs e)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                mapaVisible = true;
                // An existing view mode is kept when connected. Only a null or empty one becomes
                // "Multiple".
                vistaActual = string.IsNullOrEmpty(vistaActual) ? "Multiple" : vistaActual;
            }
            else
            {
                mapaVisible = false;
                vistaActual = "Llista";
            }
            // Unhooks itself from SizeChanged, so the view mode is chosen at most once per
            // subscription.
            this.mapa.SizeChanged -= mostraAmagaMapa;
            OnPropertyChanged("mapaVisible");
        }
    }
}
