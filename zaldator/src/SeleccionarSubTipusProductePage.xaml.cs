/*
 * Lets the user pick a product subtype for a load at a given place, or enter the nitrogen value by
 * hand, or use a slurry reading, and then saves the load locally and, when configured, to DARP.
 * The constructor loads the vehicle, the loads already on the transport and the subtypes, then
 * appends a Manual entry. Choosing a subtype or showing a reading fills lecturaEscollida and
 * unitatsACarregar, and calculsTaulaInfo fills the info table. The OK toolbar item runs
 * executaGuardat, which checks the input and then either saves a new reading plus load or links a
 * load to an existing reading, before dropping the page below and popping. A NovaLecturaMessage
 * subscription keeps the reading current until a save or leaving the page unregisters it.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using System.Linq;
using Plugin.Connectivity;
using System.Globalization;
using System.Windows.Input;
using zaldator.Traduccions;
using zaldator.Utils;
using CommunityToolkit.Mvvm.Messaging;

namespace zaldator
{
    public partial class SeleccionarSubTipusProductePage : ContentPage, INotifyPropertyChanged
    {
        #region  Variables
        /// <summary>
        /// True only while a slurry (Puri) place has no subtype chosen. mostraLectura always sets
        /// tipusEscollit, so showing a reading turns this false.
        /// </summary>
        public bool esPuriPorci => llocCarrega is { tipusProducte: (int)TipusProducte.EnumTipusProducte.Puri } && senseSubtipusEscollit; 
        
        /// <summary>
        /// Matches only the entry the constructor appends, whose subtipus is "Manual".
        /// </summary>
        public bool esManual => llocCarrega != null && tipusEscollit?.subtipus == "Manual";
        /// <summary>
        /// Mirrors esManual's test but also needs a chosen subtype, so it is false when nothing is
        /// selected.
        /// </summary>
        public bool mostraValorPredeterminat => hiHaSubtipusEscollit && tipusEscollit.subtipus != "Manual";
        public Lloc llocCarrega { get; set; }
        public List<TipusProducte> tipusProductes { get; set; }
        public string titolPagina { get; set; }
        /// <summary>
        /// Filled only for slurry places. obtenirLectura passes it to Lectura.calculaValors.
        /// </summary>
        public List<string> tipusLectura { get; set; } = new List<string>();
        public ICommand escullSubTipusCMD { get; private set; }

        #region  Dades Lectura
        public Lectura ultimaLectura { get; set; }
        public Lectura lecturaEscollida { get; set; }
        public List<Carrega> carreguesFetes { get; set; }
        public string textUltimaLectura { get; set; }
        public bool visualitzacio { get; set; }
        public string textValor { get; set; }
        public string valorNManual { get; set; }
        public string valorPManual { get; set; } = "0";
        /// <summary>
        /// Kept as text for binding. It is parsed with float.Parse or double.Parse wherever it is
        /// used, and obteUnitatsACarregarInicials resets it to the remaining capacity.
        /// </summary>
        public string unitatsACarregar { get; set; }
        public string textError { get; set; }
        public string textValorNManual { get; set; }
        public string textValorPManual { get; set; }
        public string textUnitatsOmplir { get; set; }

        private bool _isBusyUltimaLectura;
        public bool isBusyUltimaLectura
        {
            get => _isBusyUltimaLectura;
            set
            {
                _isBusyUltimaLectura = value;
                // Touches the XAML button directly, so this setter only works once
                // InitializeComponent has run. While busy, the button is hidden.
                botoUltimaLectura.IsVisible = !value;

                OnPropertyChanged(nameof(isBusyUltimaLectura));
            }
        }

        private bool _isBusyNovaLectura;
        public bool isBusyNovaLectura
        {
            get => _isBusyNovaLectura;
            set
            {
                _isBusyNovaLectura = value;
                // Same pattern as isBusyUltimaLectura: while a new reading is fetched,
                // botoNovaLectura is hidden.
                botoNovaLectura.IsVisible = !value;
                OnPropertyChanged(nameof(isBusyNovaLectura));
            }
        }
        #endregion Dades Lectura

        private TipusProducte _tipusEscollit;
        public TipusProducte tipusEscollit
        {
            get => _tipusEscollit;
            set
            {
                _tipusEscollit = value;
                OnPropertyChanged(nameof(tipusEscollit));
                // Every property that is computed from tipusEscollit is raised here. textValor is
                // raised too, so callers set textValor before assigning tipusEscollit for the new
                // text to reach the view.
                OnPropertyChanged(nameof(textValor));
                OnPropertyChanged(nameof(hiHaSubtipusEscollit));
                OnPropertyChanged(nameof(senseSubtipusEscollit));
                OnPropertyChanged(nameof(esPuriPorci));
                OnPropertyChanged(nameof(esManual));
                OnPropertyChanged(nameof(mostraValorPredeterminat));
            }
        }
        public bool hiHaSubtipusEscollit => tipusEscollit != null;
        public bool senseSubtipusEscollit => tipusEscollit == null;
        /// <summary>
        /// A reading that has never been saved (id 0) counts as no reading. Such a reading makes
        /// executaGuardat take the calculNitrogenRemolc path, which saves a new reading first.
        /// </summary>
        public bool senselectura => lecturaEscollida == null || lecturaEscollida.id == 0;
        /// <summary>
        /// Unit code "0" means cubic metres and "1" means tonnes. This matches the KgN/M3 and
        /// KgN/Tn labels chosen throughout.
        /// </summary>
        public bool vehicleDeM3 => App.vehicleEscollit.unitats == "0";
        public bool vehicleDeTones => App.vehicleEscollit.unitats == "1";
        #endregion  Variables

        public SeleccionarSubTipusProductePage(Lloc ll, bool _visualitzacio = false)
        {
            NavigationPage.SetHasBackButton(this, true);

            llocCarrega = ll;
            visualitzacio = _visualitzacio;

            // A vehicle with id 0 is treated as not loaded yet and is fetched for the current
            // transport.
            if (App.vehicleEscollit.id == 0)
            {
                App.vehicleEscollit = App.BBDD.GetVehicleTransport(App.transportActual.idVehicle);
            }

            // These are the loads already on this transport. They set the remaining capacity and
            // the total compared against vehicle volume when saving.
            carreguesFetes = App.BBDD.GetCarreguesTransportAsync(App.transportActual.id);

            var nomProducte = TipusProducte.obteNomProducteSegonsCodi(ll.tipusProducte);
            titolPagina = $"Producte: {nomProducte}" ;
            tipusProductes = App.BBDD.getSubTipusProductesSegonsTipus(nomProducte);
            // Appended last, so tipusProductes.Last() below is always the manual entry.
            tipusProductes.Add(new TipusProducte() { tipus = "Manual", subtipus = "Manual" });

            escullSubTipusCMD = new Command<TipusProducte>(escullSubTipus);

            // For mineral fertiliser (AdobMineral) the manual entry is selected straight away, so
            // the list is skipped.
            if (ll.tipusProducte == (int)TipusProducte.EnumTipusProducte.AdobMineral)
            {
                // This runs before InitializeComponent, when llistaTipus is still null. The null
                // checks in escullSubTipus cover this call.
                escullSubTipus(tipusProductes.Last());
            }

            textUnitatsOmplir = App.vehicleEscollit.unitats == "1" ? App.traduirPerClau("Quantes_Tn_vols_omplir_int") :
                                                                    App.traduirPerClau("Quants_M_vols_omplir_int");
            textValorNManual = App.vehicleEscollit.unitats == "1" ? App.traduirPerClau("Quin_és_el_valor_de_KgN_bar_Tn_int") :
                                                                    App.traduirPerClau("Quin_és_el_valor_de_KgN_bar_M_int");
            textValorPManual = App.vehicleEscollit.unitats == "1" ? App.traduirPerClau("Quin_és_el_valor_de_KgP_bar_Tn_int") :
                                                                    App.traduirPerClau("Quin_és_el_valor_de_KgP_bar_M_int");

            // Set before InitializeComponent so the XAML bindings resolve against this page.
            // obtenirUltimaLectura and mostraLectura need the XAML elements, so they come after.
            BindingContext = this;
            InitializeComponent();

            if (esPuriPorci)
            {
                tipusLectura = App.BBDD.obteTipusDePuri();

                if (!visualitzacio)
                {
                    // obtenirUltimaLectura is async void and does not set lecturaEscollida. So
                    // actualitzaToolbar finds no reading here and clears the toolbar; OK appears
                    // only once a reading or subtype is chosen.
                    obtenirUltimaLectura(ll.id, ll.idTipusLloc);
                    actualitzaToolbar();
                }
                else
                {
                    // This is view mode for an existing load. obtenirLectura shows the reading of
                    // App.carregaEscollida, and mostraLectura then clears the toolbar.
                    obtenirLectura();
                }
            }

            subscripcioMessageCenter();
        }

        #region  Seleccionar subtipus i crear càrrega
        /// <summary>
        /// Although async, this method contains no await, so it runs to the end before returning.
        /// The back button and the subtype list are disabled while it works, and the command is
        /// rebuilt at the end.
        /// </summary>
        public async void escullSubTipus(TipusProducte tipus)
        {
            NavigationPage.SetHasBackButton(this, false);

            if (llistaTipus != null)
                llistaTipus = FuncionsBotons.deshabilitaLlistaBotons(llistaTipus);

            escullSubTipusCMD = null;
            if (tipus.subtipus != "Manual")
            {
                // The manual entry gets no default-value text. The text is set before
                // tipusEscollit so that the setter's notification carries it.
                textValor = $"{App.traduirPerClau("Valor_Predeterminat_2dots_sp")}{Math.Round(tipus.valorNxTn, 2)} {(App.vehicleEscollit.unitats == "1" ? "KgN/Tn" : "KgN/M3")}";
            }
            
            tipusEscollit = tipus;
            // Remaining capacity. For example, with volume 20 and loads of 5 and 8 already on the
            // transport, it starts at "7".
            unitatsACarregar = obteUnitatsACarregarInicials();
            
            // This reading has no id, so senselectura stays true and the save creates a new
            // reading from the subtype values.
            lecturaEscollida = new Lectura {
                    valorNitrogenTotal = Math.Round(tipusEscollit.valorNxTn, 2),
                    valorFosfor = Math.Round(tipusEscollit.valorPxTn, 2),
                    valorPotassi = 0,
                    dataHora = DateTime.Now
            };

            // Total kg of nitrogen for the load. For example, 7 units × 3.5 KgN per unit = 24.5.
            calculsTaulaInfo(float.Parse(unitatsACarregar) * tipusEscollit.valorNxTn);
            OnPropertyChanged(nameof(unitatsACarregar));

            // executaGuardat replaces item 0 while saving, and desmarcaSubtipus removes item 0.
            ToolbarItems.Add(new ToolbarItem("OK", "", executaGuardat));

            NavigationPage.SetHasBackButton(this, true);

            if (llistaTipus != null)
                llistaTipus = FuncionsBotons.habilitaLlistaBotons(llistaTipus);

            escullSubTipusCMD = new Command<TipusProducte>(escullSubTipus);
        }

        private string obteUnitatsACarregarInicials()
        {
            // Uses lifted float? arithmetic. If the volume or any load quantity is null, the
            // result is null, and ToString then yields an empty string.
            float? unitatsRestants = App.vehicleEscollit.volum;

            foreach(var c in carreguesFetes)
            {
                unitatsRestants -= c.quantitatCarregada;
            }

            return unitatsRestants.ToString();
        }



        /// <summary>
        /// While the save runs, the first toolbar item shows a busy label. The OK item is put back
        /// only when a check fails, since a save leaves the page; ToolbarItems must already have
        /// an item at index 0.
        /// </summary>
        public void executaGuardat()
        {
            ToolbarItems[0] = new ToolbarItem(
                App.traduirPerClau("En_Procés_dot_dot_dot"), "", App.treureAccionsTI);

            // Named for tonnes, but it holds whatever unit the vehicle uses.
            // comprovaEstabilitatDades adds it to the requested amount and compares the sum with
            // the vehicle volume.
            float TnJaCarregades = 0;

            foreach (var c in carreguesFetes)
            {
                TnJaCarregades += c.quantitatCarregada.Value;
            }

            if (comprovaEstabilitatDades(TnJaCarregades))
            {
                // With no saved reading, calculNitrogenRemolc saves a new reading and then the
                // load. With a saved reading, escollirPuntCarrega links the load to that reading's
                // id.
                if (senselectura)
                {
                    calculNitrogenRemolc();
                }
                else
                {
                    escollirPuntCarrega();
                }
            }
            else
            {
                ToolbarItems[0] = new ToolbarItem("OK", "", executaGuardat);
            }
        }

        private async void obtenirLectura()
        {
            // App.lecturaEscollida is fetched from the server only when unset, using the reading
            // id of the load being viewed.
            if (App.lecturaEscollida == null)
            {
                App.lecturaEscollida = await App.LecturaManager.GetLecturaAsync(App.carregaEscollida.idLectura.Value);
            }

            App.vehicleEscollit = App.BBDD.GetVehicleTransport(App.transportActual.idVehicle);
            lecturaEscollida = App.lecturaEscollida;

            // Derived values are computed only when the reading has a first raw measurement
            // (lectura1).
            if (lecturaEscollida.lectura1 != null)
            {
                lecturaEscollida.calculaValors(tipusLectura);
            }

            mostraLectura(lecturaEscollida);
        }

        /// <summary>
        /// Fetches the latest reading of the logged-in transporter from the server, stores it
        /// locally and shows it. The back button stays hidden until it finishes.
        /// </summary>
        private async void novaLectura(object sender, EventArgs e)
        {
            NavigationPage.SetHasBackButton(this, false);

            isBusyUltimaLectura = false;
            isBusyNovaLectura = true;

            var novaLectura = await App.LecturaManager.GetUltimaLecturaTransportistaAsync(
                        App.transportistaLoguejat.id);
            
            await App.BBDD.SaveLecturaAsync(novaLectura);
            mostraLectura(novaLectura);

            NavigationPage.SetHasBackButton(this, true);

            isBusyUltimaLectura = false;
            isBusyNovaLectura = false;
        }

        private bool comprovaTempsLectura()
        {
            DateTime dataActual = DateTime.Now;
            // Shifts the reading date back by mesosUltimaLectura months. The method returns true
            // only when today's date is earlier than that shifted date.
            DateTime dataUltima = ultimaLectura.dataHora.Value.AddMonths(App.mesosUltimaLectura * -1);

            return dataActual.Date < dataUltima.Date;
        }

        private void calculsTaulaInfo(double? KgN)
        {
            // An empty quantity counts as 0 here, so only the total value below is affected.
            double unitats = string.IsNullOrEmpty(unitatsACarregar) ? 0 : double.Parse(unitatsACarregar);

            lecturaEscollida.kgnCarregats = Math.Round(KgN.Value, 2);
            
            // Each dose figure divides a fixed constant by the load's kg N. For example, KgN 24.5
            // gives 170/24.5 = 6.94 and 190/24.5 = 7.76.
            lecturaEscollida.cubesHAZV = Math.Round(170 / KgN.Value, 2);
            lecturaEscollida.cubesHAZNV = Math.Round(190 / KgN.Value, 2);

            // Uses the already rounded per-hectare figure. For example, 6.94 × volume 20 = 138.8.
            lecturaEscollida.dosiAplicacioZV = Math.Round(lecturaEscollida.cubesHAZV.Value * App.vehicleEscollit.volum, 2);
            lecturaEscollida.dosiAplicacioZNV = Math.Round(lecturaEscollida.cubesHAZNV.Value * App.vehicleEscollit.volum, 2);

            // Without a subtype, the price comes from the reading's own slurry type. mostraLectura
            // clears _tipusEscollit before calling this so that this branch is taken.
            if (tipusEscollit == null)
            {
                lecturaEscollida.calculaValorEconomicFertilitzant(lecturaEscollida.tipusPuri, "Purí");
            }
            else
            {
                lecturaEscollida.calculaValorEconomicFertilitzant(tipusEscollit.subtipus, tipusEscollit.tipus);
            }

            lecturaEscollida.costAdobZV = Math.Round(lecturaEscollida.dosiAplicacioZV.Value * lecturaEscollida.valorEconomicFertilitzant.Value, 2);
            lecturaEscollida.costAdobZNV = Math.Round(lecturaEscollida.dosiAplicacioZNV.Value * lecturaEscollida.valorEconomicFertilitzant.Value, 2);
            // The total value uses the quantity to load rather than the vehicle volume. For
            // example, 7 units × price 2.5 = 17.5.
            lecturaEscollida.valorEconomicTotal = Math.Round(unitats * lecturaEscollida.valorEconomicFertilitzant.Value, 2);

            OnPropertyChanged(nameof(lecturaEscollida));
        }
        #endregion  Seleccionar subtipus i crear càrrega

        private async Task registreCarregaDARP(Carrega carregaActual)
        {
            // Prefers the reading attached to the load and falls back to the page's current
            // reading.
            var dadesDARP = new Utils.DadesDARP(carregaActual, App.transportistaLoguejat, App.vehicleEscollit, carregaActual.lectura ?? lecturaEscollida);

            // Offline, the DARP data is saved locally and an upload INSERT is queued for later
            // sync. The queue entry is keyed by type name and id, and it is added only if an equal
            // one does not exist yet.
            if (!CrossConnectivity.Current.IsConnected)
            {
                await App.BBDD.SaveDadesDARPAsync(dadesDARP);

                new cLogger("Inici Crear Origen DARP", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

                var ddNoInet = new Sincronitza(dadesDARP.GetType().ToString(), dadesDARP.id.ToString(), Sincronitza.UPLOAD, servei: "INSERT");

                if (!App.BBDD.checkIfSincronitzaExists(ddNoInet))
                    await App.BBDD.SaveSincronitzaAsync(ddNoInet);

                new cLogger("Fi Crear Origen DARP", "Origen Creat a DARP correctament", ddNoInet, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            }
            else
            {
                // Online, the service reply becomes the load's DARP origin id, and the load is
                // saved again with that id.
                string origenDARP = await App.CarregaManager.SaveCarregaDARP(dadesDARP);
                // The service reply must be numeric (an empty one counts as -1), because
                // long.Parse throws otherwise. Only a value above −1 marks the load as synced.
                if (string.IsNullOrEmpty(origenDARP)) { origenDARP = "-1"; }
                carregaActual.idOrigenDARP = long.Parse(origenDARP);

                if (carregaActual.idOrigenDARP > -1)
                {
                    carregaActual.sincronitzadaDARP = true;
                }

                await App.BBDD.SaveCarregaAsync(carregaActual);
            }

            // Tells listeners that the transport changed and drops this page's reading
            // subscription, since the page is about to close.
            WeakReferenceMessenger.Default.Send(new ActualitzaTransportMessage("actualitzaTransport"));
            desubscripcioMessagingCenter();
        }

        #region  Funcions utilitzades en Seleccionar carrega
        private async void escollirPuntCarrega()
        {
            new cLogger("Inici Crear Càrrega", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

            // The reading of the transport's first load is kept as the app-wide current reading.
            if (carreguesFetes.Count == 0)
            {
                App.lecturaEscollida = lecturaEscollida;
            }


            var carregaActual = new Carrega(llocCarrega.id, llocCarrega.idTipusLloc, App.transportActual.id, 
                lecturaEscollida.id, float.Parse(unitatsACarregar))
            {
                esLocal = 1,
                valorNTotal = lecturaEscollida.valorNitrogenTotal,
                haDeSincronitzarDARP = InfoApp.instancia.enviaDARP
            };

            // The load is saved before the DARP step. registreCarregaDARP then updates this same
            // object and saves it again.
            await App.BBDD.SaveCarregaAsync(carregaActual);

            if (carregaActual.haDeSincronitzarDARP)
            {
                // ConfigureAwait(false) means the rest may run off the UI thread, which is why the
                // navigation below is marshalled with BeginInvokeOnMainThread.
                await registreCarregaDARP(carregaActual).ConfigureAwait(false);
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new ActualitzaTransportMessage("actualitzaTransport"));
                desubscripcioMessagingCenter();
            }

            new cLogger("Fi Crear Càrrega", "Salt a Transport amb càrrega feta", carregaActual, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

            Device.BeginInvokeOnMainThread(async () =>
            {
                // Removes the page directly below this one, which must be a
                // SeleccionarLlocCarregaPage or the cast throws, and then pops this page. For
                // example, a stack of 3 pages has index 1 removed, and the pop lands on index 0.
                int longitudNavStack = Navigation.NavigationStack.Count() - 2;
                //Eliminem les pàgines de la pila de navegabilitat
                var paginaAEliminar = (SeleccionarLlocCarregaPage)Navigation.NavigationStack[longitudNavStack];
                Navigation.RemovePage(paginaAEliminar);
                await Navigation.PopAsync();
            });
        }
        #endregion  Funcions utilitzades en Seleccionar carrega

        private void actualitzaToolbar()
        {
            // With no reading there is nothing to save, so all toolbar actions are removed.
            if (lecturaEscollida == null)
            {
                ToolbarItems.Clear();
                return;
            }

            // OK is added only when the toolbar is empty, so repeated calls leave a single item.
            if (ToolbarItems.Count == 0)
            {
                ToolbarItems.Add(new ToolbarItem("OK", "", executaGuardat));
            }
        }

        #region  Funcions de lectures
        /// <summary>
        /// Handler that asks the server for the place's latest reading within the last
        /// mesosUltimaLectura months. It reads ultimaLectura's place ids, so ultimaLectura must
        /// already be set.
        /// </summary>
        private async void mostraLectura(object sender, EventArgs e) {
            NavigationPage.SetHasBackButton(this, false);
        
            isBusyUltimaLectura = true;

            var lectura = await App.LecturaManager.GetUltimaLecturaAsync(
                        ultimaLectura.idLloc.Value, ultimaLectura.idTipusLloc.Value,
                        DateTime.Now.AddMonths(-App.mesosUltimaLectura));

            mostraLectura(lectura);
            NavigationPage.SetHasBackButton(this, true);
            isBusyUltimaLectura = false;
        }

        /// <summary>
        /// Shows a reading: the reading becomes lecturaEscollida, the quantity and the info table
        /// are recomputed, and a Purí pseudo-subtype is built from the reading's values. The
        /// toolbar then gets OK, or is cleared in view mode. If the reading has an id, senselectura
        /// is false, so saving links the load to it.
        /// </summary>
        public async void mostraLectura(Lectura lectura)
        {
            NavigationPage.SetHasBackButton(this, false);

            lecturaEscollida = lectura;
            // Marked local before any save path stores it.
            lectura.esLocal = 1;

            if (App.vehicleEscollit == null)
            {
                App.vehicleEscollit = App.BBDD.GetVehicleTransport(App.transportActual.idVehicle);
            }

            unitatsACarregar = obteUnitatsACarregarInicials();

            // The quantity is recomputed from remaining capacity, so any value typed earlier is
            // replaced. The price is the reading's own, not that of a subtype chosen before.
            double? kgNCarrega = float.Parse(unitatsACarregar) * lecturaEscollida.valorNitrogenTotal;
            // The backing field is set directly so that no notifications fire yet. The setter
            // below raises them all once textValor is ready.
            _tipusEscollit = null;
            calculsTaulaInfo(kgNCarrega);


            float valorNUltimaLectura = (float)lecturaEscollida.valorNitrogenTotal;
            float valorPUltimaLectura = (float)lecturaEscollida.valorFosfor;

            textValor = $"{App.traduirPerClau("Valor de la lectura:")}{Math.Round(valorNUltimaLectura, 2)} {(App.vehicleEscollit.unitats == "1" ? "KgN/Tn" : "KgN/M3")}";

            // Makes hiHaSubtipusEscollit true and esPuriPorci false, and carries the reading's N
            // and P values for validation and saving.
            tipusEscollit = new TipusProducte
            {
                tipus = "Purí",
                subtipus = lectura.tipusPuri,
                valorNxTn = valorNUltimaLectura,
                valorPxTn = valorPUltimaLectura
            };

            OnPropertyChanged(nameof(unitatsACarregar));

            if (!visualitzacio){
                actualitzaToolbar();
            }
            else
            {
                ToolbarItems.Clear();
            }

            NavigationPage.SetHasBackButton(this, true);
        }

        private async void obtenirUltimaLectura(long idLloc, int idTipusLloc)
        {
            // A lower bound far in the past, moved forward by mesosUltimaLectura months. This way
            // the server is asked for the latest reading without the recent-months limit that the
            // button's query applies.
            DateTime dataUltimaLectura = new DateTime(1900, 01, 01);
            dataUltimaLectura = dataUltimaLectura.AddMonths(App.mesosUltimaLectura);

            if (CrossConnectivity.Current.IsConnected)
            {
                ultimaLectura = await App.LecturaManager.GetUltimaLecturaAsync(idLloc, idTipusLloc, dataUltimaLectura);
                // The server has none (null) for a place with no reading yet.
                if (ultimaLectura != null)
                {
                    await App.BBDD.SaveLecturaAsync(ultimaLectura);
                }
            }
            
            // Always read back from the local database, so the offline path and the online path
            // show the same source.
            ultimaLectura = App.BBDD.GetUltimaLecturaPuntCarregaAsync(idLloc, idTipusLloc);
            ultimaLectura?.assignaTipusPuriSegonsValorIData();

            // Configuració del missatge de què mostra a última lectura
            if ((ultimaLectura != null) && (ultimaLectura.dataHora != null))
            {
                // The stored time is shown in the Europe/Madrid time zone.
                var dataHoraMadrid = TimeZoneInfo.ConvertTime(ultimaLectura.dataHora.Value, TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid"));
                textUltimaLectura = App.traduirPerClau("Última_lectura_2dots_sp") + dataHoraMadrid.ToString();
                // The button fetches only a reading of the last mesosUltimaLectura months, so an
                // older one is shown but cannot be chosen.
                botoUltimaLectura.IsEnabled = ultimaLectura.dataHora >= DateTime.Now.AddMonths(-App.mesosUltimaLectura);
            }
            else
            {
                textUltimaLectura = App.traduirPerClau("Última_lectura_2dots_No_disponible");
                botoUltimaLectura.IsEnabled = false;
            }

            OnPropertyChanged(nameof(textUltimaLectura));
            // Raised although not set here, so the bound reading view refreshes.
            OnPropertyChanged(nameof(lecturaEscollida));
        }
        #endregion  Funcions de lectures

        #region  Funcions que comprovades i guardades a BBDD abans d'intentar fer un SavePuntCarregaAsync
            private async Task guardarCarregaBBDD (Lectura lectura)
            {
                // The load's N value is taken from valorNitrogenAmoniacal, which
                // guardarLecturaBBDD sets equal to valorNitrogenTotal. The subtype name is stored
                // unless it is null or contains "lectura", in which case a translated
                // Sense_Subtipus text is stored instead.
                var carrega = new Carrega
                {
                    dataHora = App.obtenirDataHoraInici(),
                    esLocal = 1,
                    idLectura = lectura.id,
                    idLloc = llocCarrega.id,
                    idTipusLloc = llocCarrega.idTipusLloc,
                    idTransport = App.transportActual.id,
                    lectura = lectura,
                    quantitatCarregada = float.Parse(unitatsACarregar),
                    valorNTotal = lectura.valorNitrogenAmoniacal,
                    subtipusProducte = tipusEscollit?.subtipus != null && !tipusEscollit.subtipus.Contains("lectura")
                    ? tipusEscollit.subtipus
                    : App.traduirPerClau("Sense_Subtipus"),
                };

            // The same DARP branching as escollirPuntCarrega: with DARP, the load is registered
            // and the subscription is dropped there. Without DARP, only the transport update is
            // sent.
            carrega.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
            await App.BBDD.SaveCarregaAsync(carrega);

            if (carrega.haDeSincronitzarDARP)
            {
                await registreCarregaDARP(carrega).ConfigureAwait(false);
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new ActualitzaTransportMessage("actualitzaTransport"));
            }
        }

            private async Task<Lectura> guardarLecturaBBDD(double kgNCarrega)
            {
                // Manual values accept a comma or a point, since the comma is replaced and parsed
                // invariantly, so "3,5" and "3.5" both become 3.5. The type is "Adob Mineral" only
                // for mineral fertiliser with no subtype; otherwise it is the subtype's tipus.
                var lectura = new Lectura
                {
                    dataHora = App.obtenirDataHoraInici(),
                    esLocal = 1,
                    idLloc = llocCarrega.id,
                    idTipusLloc = llocCarrega.idTipusLloc,
                    idTransportista = App.transportistaLoguejat.id,
                    kgnCarregats = kgNCarrega,
                    tipusPuri = llocCarrega.tipusProducte == (int)TipusProducte.EnumTipusProducte.AdobMineral && tipusEscollit == null ? "Adob Mineral" : tipusEscollit.tipus,
                    valorNitrogenAmoniacal = esManual ? double.Parse(valorNManual.Replace(",", "."), CultureInfo.InvariantCulture) : tipusEscollit.valorNxTn,
                    valorNitrogenTotal = esManual ? double.Parse(valorNManual.Replace(",", "."), CultureInfo.InvariantCulture) : tipusEscollit.valorNxTn,
                    valorFosfor = esManual ? double.Parse(valorPManual.Replace(",", "."), CultureInfo.InvariantCulture): tipusEscollit.valorPxTn
                };

                // The id returned by the save is written back so the load can reference this
                // reading.
                lectura.id = await App.BBDD.SaveLecturaAsync(lectura);
                return lectura;
            }

            public async void calculNitrogenRemolc()
            {
                double kgNCarrega;

                // The manual rate is read from the entry's text. For example, 7 units × "3,5" =
                // 24.5 kg N.
                if (esManual)
                {
                    kgNCarrega = Math.Round(float.Parse(unitatsACarregar) *
                        float.Parse(entryValorNManual.Text.Replace(",", "."), CultureInfo.InvariantCulture), 2);
                }
                else
                {
                    kgNCarrega = Math.Round(float.Parse(unitatsACarregar) * (float)tipusEscollit.valorNxTn, 2);
                }

                // The reading must be saved first, because the load stores its id.
                var lectura = await guardarLecturaBBDD(kgNCarrega);
                await guardarCarregaBBDD(lectura);
                App.lecturaEscollida = lectura;              

                // Same stack handling as escollirPuntCarrega: the place-selection page below is
                // dropped, then this page pops, landing two levels back.
                int longitudNavStack = Navigation.NavigationStack.Count() - 2;
                var paginaAEliminar = (SeleccionarLlocCarregaPage)Navigation.NavigationStack[longitudNavStack];
                Navigation.RemovePage(paginaAEliminar);

                await Navigation.PopAsync();
            }

        #endregion Funcions que comprovades i guardades a BBDD abans d'intentar fer un SavePuntCarregaAsync

        private bool comprovaEstabilitatDades(float TnCarregades)
        {
            bool falla = false;

            // A non-manual subtype with a zero default cannot be used, and the message asks for a
            // manual value in the vehicle's unit.
            if (!esManual && tipusEscollit.valorNxTn == 0)
            {
                textError = App.traduirPerClau("No_existeix_cap_valor_predeterminat_per_aquest_producte_com_entra_el_valor_de_sp");

                if (App.vehicleEscollit.unitats == "0")
                {
                    textError += App.traduirPerClau("KgN_bar_M_manualment");
                }
                else
                {
                    textError += App.traduirPerClau("KgN_bar_Tn_manualment");
                }

                falla = true;
            } else { 
                // A blank value or one that is no number (a lone separator) gets the same message
                // as a value of 0 or less; the checks below parse only a value that passed here.
                if (esManual && (string.IsNullOrWhiteSpace(valorNManual) || !float.TryParse(valorNManual.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out float valorN) || valorN <= 0))
                {
                    textError = App.traduirPerClau("Entra_el_valor_de_sp");

                    if (App.vehicleEscollit.unitats == "0")
                    {
                        textError += App.traduirPerClau("KgN_bar_M_manualment_com_si_no_el_tens_prem_el_botó_Valor_Predeterminat_conbar_dquo");
                    }
                    else
                    {
                        textError += App.traduirPerClau("KgN_bar_Tn_manualment_com_si_no_el_tens_prem_el_botó_Valor_Predeterminat_conbar_dquo");
                    }

                    falla = true;
                }
                else if (esManual && (float.Parse(valorNManual.Replace(",", "."), CultureInfo.InvariantCulture) >= 50))
                {
                    textError = App.traduirPerClau("El_valor_de_sp");

                    if (App.vehicleEscollit.unitats == "0")
                    {
                        textError += App.traduirPerClau("KgN_bar_M_es_massa_gran");
                    }
                    else
                    {
                        textError += App.traduirPerClau("KgN_bar_Tn_es_massa_gran");
                    }

                    falla = true;
                }
                else if (string.IsNullOrWhiteSpace(unitatsACarregar) || float.Parse(unitatsACarregar) <= 0)
                {
                    if (App.vehicleEscollit.unitats == "0")
                    {
                        textError = App.traduirPerClau("Entra_quants_M_vols_carregar");
                    }
                    else
                    {
                        textError = App.traduirPerClau("Entra_quantes_Tn_vols_carregar");
                    }

                    falla = true;
                }
                else if ((float.Parse(unitatsACarregar) + TnCarregades) > App.vehicleEscollit.volum)
                {
                    if (App.vehicleEscollit.unitats == "0")
                    {
                        textError = App.traduirPerClau("No_pots_carregar_tants_M_en_aquest_remolc_lbreak_pe_M_Carregats_actualment_2dots_sp") + TnCarregades.ToString() + " de " + App.vehicleEscollit.volum.ToString() + " M³)";
                    }
                    else
                    {
                        textError = App.traduirPerClau("No_pots_carregar_tantes_Tn_en_aquest_remolc_lbreak_pe_Tn_Carregades_actualment_2dots_sp") + TnCarregades.ToString() + " de " + App.vehicleEscollit.volum.ToString() + " Tn)";
                    }

                    falla = true;
                }
            }
        

            if (falla)
            {
                // The label is shown here only on failure. textError is raised because it has no
                // setter notification.
                lblError.IsVisible = true;
                OnPropertyChanged(nameof(textError));
            }

            return !falla;
        }

        #region  Funcions que gestionen el MessageCenter
        private void subscripcioMessageCenter()
        {
            // Registered once, from the constructor. On a new reading, it reloads the place's last
            // reading without await and shows the message's reading on the main thread.
            WeakReferenceMessenger.Default.Register<NovaLecturaMessage>(this, (r, m) =>
            {
                obtenirUltimaLectura(llocCarrega.id, llocCarrega.idTipusLloc);
                // The text uses the reading's local time. obtenirUltimaLectura writes
                // textUltimaLectura again when it finishes.
                textUltimaLectura = App.traduirPerClau("Última_lectura_2dots_sp") + m.lectura.dataHora.Value.ToLocalTime().ToString();
                Device.BeginInvokeOnMainThread(() => 
                {
                    mostraLectura(m.lectura);
                });
            });
        }

        public void desubscripcioMessagingCenter()
        {
            // Called from both save paths and from OnDisappearing.
            WeakReferenceMessenger.Default.Unregister<NovaLecturaMessage>(this);
        }
        #endregion  Funcions que gestionen el MessageCenter

        protected override void OnDisappearing()
        {
            // The page unsubscribes here when it has been popped or the top page is still of this
            // type. The save paths unsubscribe on their own.
            var dalt = Navigation.NavigationStack.LastOrDefault();
            if (dalt == null || dalt.GetType() == GetType())
            {
                desubscripcioMessagingCenter();
            }

            base.OnDisappearing();
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so that key never pops this page.
        /// </summary>
        protected override bool OnBackButtonPressed() =>true;

        private void desmarcaSubtipus(object sender, EventArgs e)
        {
            // Drops the OK item added by escullSubTipus. Clearing tipusEscollit turns
            // hiHaSubtipusEscollit false, and for slurry places it turns esPuriPorci true again.
            if (ToolbarItems.Count > 0) { ToolbarItems.RemoveAt(0); }
            NavigationPage.SetHasBackButton(this, true);
            tipusEscollit = null;
        }
    }

}
