using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Globalization;
using zaldator.Utils;
using Plugin.Connectivity;
using CommunityToolkit.Mvvm.Messaging;

namespace zaldator
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SeleccionarQtatDescarregaPage : ContentPage
	{
		private bool _isBusy;
        private IBluetoothPLC serveiPLC { get; set; }
        public float? qtat { get; set; }
        public string qtatString { get; set; }
        public string qtatNString { get; set; }
        public Descarrega descarregaEnCurs { get; set; }
        private List<Carrega> carreguesFetes { get; set; }
        private List<Descarrega> descarreguesFetes { get; set; }
        public Lectura lecturaEnCurs { get; set; }
        public Lloc llocDescarregaEscollit { get; set; }
        private bool accioBotoEnCurs { get; set; }
        private bool transportQuedaraTancat { get; set; }


        public SeleccionarQtatDescarregaPage(Descarrega descarrega, List<Carrega> _carreguesFetes, List<Descarrega> _descarreguesFetes, Lloc llocDescarrega)
        {
            descarregaEnCurs = descarrega;
            carreguesFetes = _carreguesFetes;
            descarreguesFetes = _descarreguesFetes;
            llocDescarregaEscollit = llocDescarrega;
            lecturaEnCurs = App.lecturaEscollida ?? carreguesFetes[0].lectura;
            serveiPLC = DependencyService.Get<IBluetoothPLC>();

            // The entry starts with all that is on board, which would close the transport.
            calcularQtat();
            calcularQtatN(qtat);
            transportQuedaraTancat = true;
            BindingContext = this;
            InitializeComponent();
            ToolbarItems.Add(new ToolbarItem("OK", "", () => guardarDescarrega()));

            lm3.IsVisible = App.vehicleEscollit.unitats == "0";
            lTones.IsVisible = !lm3.IsVisible;
            lblAvisAgrupacio.IsVisible = llocDescarrega.idAgrupacio != null;
        }

        /// <summary>
        /// The kg N of the typed amount; unloading all that is on board closes the transport.
        /// </summary>
        private void canviQtat(object sender, TextChangedEventArgs e)
        {
            float qtatEscrita;
            if (float.TryParse(e.NewTextValue?.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out qtatEscrita))
            {
                calcularQtatN(qtatEscrita);
                transportQuedaraTancat = qtatEscrita >= qtat - 0.01;
                OnPropertyChanged(nameof(qtatNString));
            }
        }

        private void calcularQtatN(float? quantitat)
        {
            qtatNString = Math.Round((double)quantitat * (lecturaEnCurs.valorNitrogenTotal ?? 0), 2).ToString() + " KgN";
        }

        public bool isBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                if (value == true)
                {
                    // Toolbar slot 0 is swapped rather than disabled: while busy it shows the
                    // in-progress text, with the action App.treureAccionsTI, instead of the OK
                    // button.
                    ToolbarItems[0] = new ToolbarItem(App.traduirPerClau("En_Procés_dot_dot_dot"), "", App.treureAccionsTI);
                }
                else {
                    ToolbarItems[0] = new ToolbarItem("OK", "", () => guardarDescarrega());
                }
                OnPropertyChanged(nameof(isBusy));
            }
        }

        /// <summary>
        /// Calcula la quantitat de càrrega que porta el vehicle en aquell moment
        /// </summary>
        private void calcularQtat() {
            qtat = 0;
            foreach (Carrega cActual in carreguesFetes)
            {
                qtat = qtat + cActual.quantitatCarregada;
            }
            foreach (Descarrega dActual in descarreguesFetes)
            {
                // Units "0" means the vehicle is measured in m3; anything else is read as tonnes.
                // Only the matching field of each unloading is subtracted.
                if (App.vehicleEscollit.unitats == "0") {
                    qtat = qtat - dActual.aplicacioM3;
                } else {
                    qtat = qtat - dActual.aplicacioTones;
                }
            }
            // Current load = sum loaded − sum unloaded, rounded to 2 decimals. Example: 20 + 15
            // loaded, 12.5 unloaded gives 22.5. The string form always uses a dot for the entry
            // field.
            qtat = (float) Math.Round(qtat.Value, 2);
            qtatString = qtat.ToString().Replace(',','.');
        }

        /// <summary>
        /// Funció per tancar un transport gràficament en el cas de que s'hi col·loqui a 0 la quantitat del transport.
        /// </summary>
        /// <returns></returns>
        private async Task tancarTransport() {



            new cLogger("Inici Tancar Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

            DateTime? dataFi = App.obtenirDataHoraInici();
            // Closes the transport in the local database with the start time from
            // App.obtenirDataHoraInici as its end time, before syncing.
            await App.BBDD.tancarTransportAsync(App.transportActual.id, App.vehicleEscollit.id, dataFi.Value.Ticks);

            
            await Task.Run(() =>
            {
                new cLogger("Fi Tancar Transport", "Salt a Llista Transports amb transport tancat", App.transportActual, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

                new cLogger("Inici Sync Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                // Blocks a worker thread until the closed transport has synced; only then is the
                // PLC connection closed and the transport list refreshed.
                Sincronitza.guardarTransport(App.transportActual.id).Wait();

                if (serveiPLC != null) {
                    serveiPLC.tancaConnexio();
                }
                
                WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzarTransports"));
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Funció per guardar la descàrrega feta a la BBDD i desar els canvis realitzats al llista de descarregues i llocs de descarrega.
        /// </summary>
        private async void guardarDescarrega()
        {
            // Busy is set before the re-entry check, so a second tap that returns early still
            // leaves the toolbar in its busy state until the first save finishes.
            isBusy = true;

            // Comprovem que no estem calculant la descàrrega
            if (accioBotoEnCurs)
            {
                return;
            }
            accioBotoEnCurs = true;

            // An empty or non-numeric amount saves nothing: the page asks for it again.
            float qtatEscrita;
            if (!float.TryParse(qtatDescarrega.Text?.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out qtatEscrita))
            {
                await DisplayAlert(Title, lm3.IsVisible ? lm3.Text : lTones.Text, "OK");
                accioBotoEnCurs = false;
                isBusy = false;
                return;
            }

            await Task.Run(async () =>
            {
                // Iniciem descàrrega nova a BBDD
                new cLogger("Inici Crear Descàrrega", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

                //Establim la quantitat real descarregada
                qtat = qtatEscrita;

                // Si el lloc de descarrega escollit no és d'agrupació, fem la descàrrega normal
                if (llocDescarregaEscollit.idAgrupacio == null)
                {
                    // Generem valors per 1
                    if (App.vehicleEscollit.unitats == "0")
                    {
                        descarregaEnCurs.aplicacioM3 = (float)Math.Round(qtat.Value, 2);
                        // Nitrogen and phosphorus readings must be present (.Value), while a
                        // missing potassium reading counts as 0.
                        descarregaEnCurs.concentracioKgN_M3 = (float)lecturaEnCurs.valorNitrogenTotal.Value; //kgnem3
                        descarregaEnCurs.concentracioKgP_M3 = (float)lecturaEnCurs.valorFosfor.Value; //kgpem3
                        descarregaEnCurs.concentracioKgK_M3 = (float)(lecturaEnCurs.valorPotassi == null ? 0 : lecturaEnCurs.valorPotassi.Value); //kgkem3
                        descarregaEnCurs.aplicacioKgN = descarregaEnCurs.aplicacioM3 * descarregaEnCurs.concentracioKgN_M3;
                        descarregaEnCurs.aplicacioKgP = descarregaEnCurs.aplicacioM3 * descarregaEnCurs.concentracioKgP_M3;
                        descarregaEnCurs.aplicacioKgK = descarregaEnCurs.aplicacioM3 * descarregaEnCurs.concentracioKgK_M3;
                        // Per-hectare values divide by the plot area, so a zero area gives
                        // infinity. Example: 12 m3 × 3.5 kg N/m3 = 42 kg N; on 2 ha that is 21 kg
                        // N/ha.
                        descarregaEnCurs.aplicacioKgN_ha = descarregaEnCurs.aplicacioKgN / descarregaEnCurs.superficie;
                        descarregaEnCurs.aplicacioKgP_ha = descarregaEnCurs.aplicacioKgP / descarregaEnCurs.superficie;
                        descarregaEnCurs.aplicacioKgK_ha = descarregaEnCurs.aplicacioKgK / descarregaEnCurs.superficie;
                    }
                    else
                    {
                        descarregaEnCurs.aplicacioTones = (float)Math.Round(qtat.Value, 2);
                        descarregaEnCurs.concentracioKgN_T = (float)lecturaEnCurs.valorNitrogenTotal.Value; //kgntones
                        descarregaEnCurs.concentracioKgP_T = (float)lecturaEnCurs.valorFosfor.Value;  //kgptones
                        descarregaEnCurs.concentracioKgK_T = (float)(lecturaEnCurs.valorPotassi == null ? 0 : lecturaEnCurs.valorPotassi.Value); //kgktones
                        descarregaEnCurs.aplicacioKgN = descarregaEnCurs.aplicacioTones * descarregaEnCurs.concentracioKgN_T;
                        descarregaEnCurs.aplicacioKgP = descarregaEnCurs.aplicacioTones * descarregaEnCurs.concentracioKgP_T;
                        descarregaEnCurs.aplicacioKgK = descarregaEnCurs.aplicacioTones * descarregaEnCurs.concentracioKgK_T;
                        descarregaEnCurs.aplicacioKgN_ha = descarregaEnCurs.aplicacioKgN / descarregaEnCurs.superficie;
                        descarregaEnCurs.aplicacioKgP_ha = descarregaEnCurs.aplicacioKgP / descarregaEnCurs.superficie;
                        descarregaEnCurs.aplicacioKgK_ha = descarregaEnCurs.aplicacioKgK / descarregaEnCurs.superficie;
                    }
                }
                // Si el lloc de descarrega escollit és d'agrupació, es reparteix entre els llocs del grup
                else {
                    // For groups, each plot gets its own saved unloading inside this call;
                    // descarregaEnCurs keeps no amounts and is not saved by the steps below.
                    await calculsAgrupacions_GuardaMultiplesDescarregues();
                    // The maps and place lists are rebuilt from the db, which now holds each plot's nitrogen
                    MapaZaldator.netejaInfo();
                }

                descarregaEnCurs.zv = llocDescarregaEscollit.zv != null ? llocDescarregaEscollit.zv.Value : false;
                
                // Si el lloc no és d'agrupació
                if(llocDescarregaEscollit.idAgrupacio == null) {

                    // Calculem nitrogen
                    sumaKgNLloc(descarregaEnCurs.aplicacioKgN);

                    // Es registra la descàrrega a la BBDD i s'indica que el lloc és local
                    descarregaEnCurs.data = App.obtenirDataHoraInici();
                    descarregaEnCurs.esLocal = 1;
                    descarregaEnCurs.nomLloc = !string.IsNullOrWhiteSpace(llocDescarregaEscollit.nom) ? llocDescarregaEscollit.nom : llocDescarregaEscollit.id.ToString();
                    descarregaEnCurs.nomPareLloc = !string.IsNullOrWhiteSpace(llocDescarregaEscollit.idPare) ? llocDescarregaEscollit.nomPare : null;
                    descarregaEnCurs.haDeSincronitzarDARP = InfoApp.instancia.enviaDARP;
                    await App.BBDD.SaveDescarregaAsync(descarregaEnCurs);
                    await App.BBDD.SaveLlocAsync(llocDescarregaEscollit);

                    // Si s'ha de registrar la descàrrega a DARP, es fa async/sync
                    if (descarregaEnCurs.haDeSincronitzarDARP)
                    {
                        // Depenent de si el transport quedarà tancat o no, es fa de manera assíncrona o sincrona
                        if (!transportQuedaraTancat)
                        {
                            // Not awaited, so saving the screen returns while registration runs; a
                            // failure inside it is not observed here. When the transport is about
                            // to close, the await below makes registration finish first.
                            Task.Run(() => registreDescarregaDARP(descarregaEnCurs, llocDescarregaEscollit));
                        }
                        else
                        {
                            await registreDescarregaDARP(descarregaEnCurs, llocDescarregaEscollit);
                        }
                    }
                }


                new cLogger("Fi Crear Descàrrega", "Salt a Transport amb descàrrega feta", descarregaEnCurs, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            });

            


            // Eliminem pàgines de la pila de pàgines fins arribar a la pàgina del transport
            ContentPage pagActual = (ContentPage)Navigation.NavigationStack[Navigation.NavigationStack.Count - 2];
            // Nav stack cleanup: Count - 2 is the page just below this one, which stays on top
            // until the PopAsync at the end. Pages are removed beneath it until TransportPage is
            // next, so that PopAsync lands on the transport screen. If no TransportPage sits
            // below, the index eventually drops below zero.
            while (pagActual.GetType().ToString() != "zaldator.TransportPage")
            {
                Navigation.RemovePage(pagActual);
                pagActual = (ContentPage)Navigation.NavigationStack[Navigation.NavigationStack.Count - 2];
            }

            // Si al transport ja no queda càrrega, el tanquem
            if (transportQuedaraTancat)
            {
                Task.Run(tancarTransport);

                // Second pass reuses the same pattern: with TransportPage now directly below, it
                // is removed too, along with anything else, until the transport list is next. The
                // cast to TransportPage holds because the first loop stopped exactly there.
                pagActual = (TransportPage)Navigation.NavigationStack[Navigation.NavigationStack.Count - 2];
                // A removed page gets no Disappearing: the closed transport's page stops listening here
                ((TransportPage)pagActual).desubscripcioMessagingCenter();
                while (pagActual.GetType().ToString() != "zaldator.LlistatTransportsPage")
                {
                    Navigation.RemovePage(pagActual);
                    pagActual = (ContentPage)Navigation.NavigationStack[Navigation.NavigationStack.Count - 2];
                }
            }





            WeakReferenceMessenger.Default.Send(new ActualitzaDescarreguesMessage("novaDescarrega"));


            await Navigation.PopAsync();

            // The flags are cleared only after navigation, so taps made during the save and pop
            // are ignored. An exception before this point leaves both flags set.
            accioBotoEnCurs = false;
            isBusy = false;
        }

        /// <summary>
        /// Suma al lloc de descàrrega el nitrogen aplicat amb la descàrrega.
        /// </summary>
        /// <param name="aplicacioKgN"></param>
        private void sumaKgNLloc(float? aplicacioKgN) {
            bool haDeBuscarElLlocAlPare = false;
            // The applied nitrogen is added to the plot's running total, as the database holds it
            // (an unload deleted or replaced has been taken off there).
            Lloc llocBBDD = App.BBDD.obtenirLloc(descarregaEnCurs);
            llocDescarregaEscollit.nitrogen = (llocBBDD ?? llocDescarregaEscollit).nitrogen + (double?)aplicacioKgN;
            llocDescarregaEscollit.nitrogen = Math.Round(llocDescarregaEscollit.nitrogen.Value, 2);

            GroupingListLL pare = MapaZaldator.instancia.llocsDescarregaGeneralAmbPareTitol.FirstOrDefault(x => x.titol == llocDescarregaEscollit.nomPare);
            if (pare == null)
            {
                haDeBuscarElLlocAlPare = true;
            }

            if (!haDeBuscarElLlocAlPare) {
                Lloc parcelaT = pare.FirstOrDefault(x => x.idComposta == llocDescarregaEscollit.idComposta);
                if (parcelaT != null)
                {
                    // The entry in the map list (usually the selected plot itself) takes the
                    // selected plot's updated total, so the kg N is not added twice.
                    parcelaT.nitrogen = Math.Round(llocDescarregaEscollit.nitrogen.Value, 2);

                    // Fem calcul del N per tirar
                    parcelaT.calculaNitrogenPerTirar();
                }
            }


        }



        /// <summary>
        /// Registra la descàrrega a DARP, o la deixa pendent de sincronitzar si no hi ha connexió.
        /// </summary>
        /// <param name="descarregaActual"></param>
        /// <param name="llocActual">El lloc on s'ha fet (a una agrupació, el recinte de la descàrrega)</param>
        /// <returns></returns>
        private async Task registreDescarregaDARP(Descarrega descarregaActual, Lloc llocActual)
        {
            // The registration carries a copy of the plot with the map info removed, so the
            // payload does not include map data.
            descarregaActual.llocDescarrega = (Lloc)llocActual.Clone();
            descarregaActual.llocDescarrega.infoMaps = null;

            DadesDARP ddActual = new DadesDARP(carreguesFetes[0], App.transportistaLoguejat, App.vehicleEscollit, descarregaActual, App.lecturaEscollida);
            if (!CrossConnectivity.Current.IsConnected)
            {
                await App.BBDD.SaveDadesDARPAsync(ddActual);

                new cLogger("Inici Crear Desti DARP", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                Sincronitza ddNoInet = new Sincronitza(ddActual.GetType().ToString(), ddActual.id.ToString(), Sincronitza.UPLOAD, "INSERT");
                // Offline: the data is stored and queued for upload once; an existing queue entry
                // for the same record is not duplicated.
                if (!App.BBDD.checkIfSincronitzaExists(ddNoInet)) {
                    await App.BBDD.SaveSincronitzaAsync(ddNoInet);
                }
                new cLogger("Fi Crear Desti DARP", "Origen Creat a DARP correctament", ddNoInet, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
            }
            else
            {
                string strIdDestiDarp = await App.DescarregaManager.SaveDescarregaDARP(ddActual);

                // The returned id is parsed as a number (an empty one as -1); the unloading counts
                // as registered only when the id is 0 or greater.
                if (string.IsNullOrEmpty(strIdDestiDarp)) { strIdDestiDarp = "-1"; }
                descarregaActual.idDestiDARP = long.Parse(strIdDestiDarp);
                if ((descarregaActual.idDestiDARP ?? -1) > -1)
                {
                    descarregaActual.sincronitzadaDARP = true;
                }

                await App.BBDD.SaveDescarregaAsync(descarregaActual);

                // Enviem missatge per tal d'actualitzar pàgines carregades amb descarregues
                WeakReferenceMessenger.Default.Send(new ActualitzaDescarreguesMessage("novaDescarrega"));
            }
        }


        /// <summary>
        /// Pren una descàrrega grup i la distribueix en els llocs que pertanyen al grup.
        /// </summary>
        /// <returns></returns>
        private async Task calculsAgrupacions_GuardaMultiplesDescarregues() {
            Descarrega descarregaTemp = new Descarrega();
            float totalHectarees = 0;
            
            List<Lloc> llocsDescarrega = App.BBDD.getLlocsDescarregaAgrupats(llocDescarregaEscollit.idAgrupacio);

            // One identifier shared by every per-plot unloading created from this grouped
            // unloading, so they can be recognised as one operation.
            string idDescarregaAgrupada = Guid.NewGuid().ToString();
            foreach (Lloc llocActual in llocsDescarrega) {
                // A null area counts as 0 here, and the split below gives such a plot no share.
                totalHectarees = totalHectarees + ((llocActual.superficie != null) ? llocActual.superficie.Value : 0);
            }

            foreach (Lloc llocActual in llocsDescarrega) {
                // A plot without an area takes no part of the amount (and no unload), which also
                // keeps the shares and the per-hectare values from dividing by zero.
                if (!(llocActual.superficie > 0)) continue;

                float supActual = llocActual.superficie.Value;
                float resTotActual = qtat.Value;


                // Depenent de les unitats del vehicle, calculem en m3 o en tones
                if (App.vehicleEscollit.unitats == "0")
                {
                    descarregaTemp = new Descarrega(llocActual.id, llocActual.idTipusLloc, supActual, App.transportActual.id, (llocActual.esDeSIGPAC ? llocActual.idRecinte : null), idDescarregaAgrupada);
                    // Share of the total by area: qtat × (plot area / total area of the group),
                    // rounded to 2 decimals. Example: 10 m3 over plots of 2 ha and 3 ha gives 4
                    // and 6. Because each share is rounded separately, the shares can differ from
                    // qtat by a few hundredths.
                    descarregaTemp.aplicacioM3 = (float)Math.Round((resTotActual * (supActual / totalHectarees)),2);
                    descarregaTemp.concentracioKgN_M3 = (float)lecturaEnCurs.valorNitrogenTotal; //kgnem3
                    descarregaTemp.concentracioKgP_M3 = (float)lecturaEnCurs.valorFosfor; //kgpem3
                    descarregaTemp.concentracioKgK_M3 = (float)(lecturaEnCurs.valorPotassi == null ? 0 : lecturaEnCurs.valorPotassi); //kgkem3
                    descarregaTemp.aplicacioKgN = descarregaTemp.aplicacioM3 * descarregaTemp.concentracioKgN_M3;
                    descarregaTemp.aplicacioKgP = descarregaTemp.aplicacioM3 * descarregaTemp.concentracioKgP_M3;
                    descarregaTemp.aplicacioKgK = descarregaTemp.aplicacioM3 * descarregaTemp.concentracioKgK_M3;
                    descarregaTemp.aplicacioKgN_ha = descarregaTemp.aplicacioKgN / supActual;
                    descarregaTemp.aplicacioKgP_ha = descarregaTemp.aplicacioKgP / supActual;
                    descarregaTemp.aplicacioKgK_ha = descarregaTemp.aplicacioKgK / supActual;
                }
                else
                {
                    descarregaTemp = new Descarrega(llocActual.id, llocActual.idTipusLloc, supActual, App.transportActual.id, (llocActual.esDeSIGPAC ? llocActual.idRecinte : null), idDescarregaAgrupada);
                    descarregaTemp.aplicacioTones = (float)Math.Round((resTotActual * (supActual / totalHectarees)),2);
                    descarregaTemp.concentracioKgN_T = (float)lecturaEnCurs.valorNitrogenTotal; //kgntones
                    descarregaTemp.concentracioKgP_T = (float)lecturaEnCurs.valorFosfor;  //kgptones
                    descarregaTemp.concentracioKgK_T = (float)(lecturaEnCurs.valorPotassi == null ? 0 : lecturaEnCurs.valorPotassi); //kgktones
                    descarregaTemp.aplicacioKgN = descarregaTemp.aplicacioTones * descarregaTemp.concentracioKgN_T;
                    descarregaTemp.aplicacioKgP = descarregaTemp.aplicacioTones * descarregaTemp.concentracioKgP_T;
                    descarregaTemp.aplicacioKgK = descarregaTemp.aplicacioTones * descarregaTemp.concentracioKgK_T;
                    descarregaTemp.aplicacioKgN_ha = descarregaTemp.aplicacioKgN / supActual;
                    descarregaTemp.aplicacioKgP_ha = descarregaTemp.aplicacioKgP / supActual;
                    descarregaTemp.aplicacioKgK_ha = descarregaTemp.aplicacioKgK / supActual;
                }


                // Sumem el nitrogen aplicat al lloc actual
                llocActual.nitrogen = llocActual.nitrogen + (double?)descarregaTemp.aplicacioKgN;
                llocActual.nitrogen = Math.Round(llocActual.nitrogen.Value, 2);
                descarregaTemp.data = App.obtenirDataHoraInici();
                descarregaTemp.esLocal = 1;
                descarregaTemp.nomLloc = !string.IsNullOrWhiteSpace(llocActual.nom) ? llocActual.nom : llocActual.id.ToString();
                descarregaTemp.nomPareLloc = !string.IsNullOrWhiteSpace(llocActual.idPare) ? llocActual.nomPare : null;
                descarregaTemp.nomAgrupacio = !string.IsNullOrWhiteSpace(llocActual.nomAgrupacio) ? llocActual.nomAgrupacio : null;
                // Unlike the single-plot path, grouped unloadings are registered with the
                // authority only when the app mode is 0.
                descarregaTemp.haDeSincronitzarDARP = App.modeFuncionamentApp == TipusTransport.Manual && InfoApp.instancia.enviaDARP;
                descarregaTemp.zv = llocActual.zv != null ? llocActual.zv.Value : false;


                await App.BBDD.SaveDescarregaAsync(descarregaTemp);
                await App.BBDD.SaveLlocAsync(llocActual);
                if (descarregaTemp.haDeSincronitzarDARP)
                {
                    // Registration runs one plot at a time, so with a connection each plot waits
                    // for its own call before the next is saved.
                    await registreDescarregaDARP(descarregaTemp, llocActual).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Tornar arrere, no s'accepta la càrrega i es finalitza sense cap modificació.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void tornar(System.Object sender, System.EventArgs e)
		{
			// Comprovem que el botó no estigui ja pitjat
			if (accioBotoEnCurs)
			{
				return;
			}
			accioBotoEnCurs = true;

			// Anem a la pàgina anterior
			await Navigation.PopAsync();

			accioBotoEnCurs = false;
		}
	}
}
