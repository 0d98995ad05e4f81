using CommunityToolkit.Mvvm.Messaging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Plugin.Connectivity;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Xamarin.Essentials.Permissions;


using zaldator.Utils;
using System.Diagnostics;
using Xamarin.Essentials;

namespace zaldator
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LlistatTransportsPage : ContentPage
    {
        #region Propietats
        private bool _estaRefrescant = false;
        private bool _isBusy = false;

        private bool _totsPermisosOk { get; set; }
        public bool totsPermisosOk
        {
            get
            {
                return _totsPermisosOk;
            }
            set
            {
                _totsPermisosOk = value;
                OnPropertyChanged("totsPermisosOk");
                OnPropertyChanged("totsPermisosNoOk");
            }
        }
        public bool totsPermisosNoOk { get { return !totsPermisosOk; } }

        private int _updatesTransports { get; set; }
        public int updatesTransports
        {
            get
            {
                return _updatesTransports;
            }
            set
            {
                if (value >= 0)
                {
                    _updatesTransports = value;
                }
                updateTextActualitza();
            }
        }

        public bool estaPaginant { get; set; } = false;

        public bool estaRefrescant
        {
            get
            {
                return _estaRefrescant;
            }
            set
            {
                _estaRefrescant = value;
                OnPropertyChanged("estaRefrescant");
            }
        }

        public bool isBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                OnPropertyChanged("esModeAutomatic");
                OnPropertyChanged("noEsModeAutomatic");
                OnPropertyChanged("iniciatModeAutomatic");
                OnPropertyChanged("aturatModeAutomatic");
                OnPropertyChanged("isBusy");
            }
        }


        public bool esModeAutomatic
        {
            get
            {
                return (App.modeFuncionamentApp != TipusTransport.Manual && App.modeFuncionamentApp != TipusTransport.AutoConductimetre && !isBusy);
            }

        }

        public bool noEsModeAutomatic
        {
            get
            {
                return ((App.modeFuncionamentApp == TipusTransport.Manual || App.modeFuncionamentApp == TipusTransport.AutoConductimetre) && !isBusy);
            }

        }

        public bool iniciatModeAutomatic
        {
            get
            {
                return (App.modeFuncionamentApp != TipusTransport.Manual && App.modeFuncionamentApp != TipusTransport.AutoConductimetre && (serveiPLC != null && serveiPLC.connexioJaEstablerta) && !isBusy);
            }

        }

        public bool aturatModeAutomatic
        {
            get
            {
                return (App.modeFuncionamentApp != TipusTransport.Manual && App.modeFuncionamentApp != TipusTransport.AutoConductimetre && (serveiPLC != null && !serveiPLC.connexioJaEstablerta) && !isBusy);
            }

        }

        TransportAutomaticPage paginaTransportAutomatic { get; set; }
        IBluetoothPLC serveiPLC { get; set; } = DependencyService.Get<IBluetoothPLC>();

        #endregion

        #region transports
        /// <summary>
        /// Llista de tots els transports a mostrar
        /// </summary>
        public List<Transport> transports { get; set; } = new List<Transport>();
        /// <summary>
        /// Llista de transports a mostrar amb la data com a clau per agrupar-los per dates
        /// </summary>
        public List<GroupingListTransportData> grupDataTransports { get; set; } = new List<GroupingListTransportData>();

        /// <summary>
        /// Llista de tots els vehicles
        /// </summary>
        public List<Vehicle> vehicles { get; set; } = new List<Vehicle>();
        #endregion

        #region constructor i init
        /// <summary>
        /// Constructor de la pàgina de llistat de transports
        /// </summary>
        public LlistatTransportsPage()
        {
            var currentApp = (App)Application.Current;
            currentApp.bucleComprovaPermisos();
            totsPermisosOk = currentApp.totsPermisosOk;
            BindingContext = this;



            InitializeComponent();
            llistaTransports.RefreshCommand = actualitzarInfoCommand;

            updatesTransports++;
            Task.Run(obtenirTransports);

            //Els viewmodels es comuniquen gracies al MessagingCenter
            subscripcioMessageCenter();



        }

        /// <summary>
        /// Comprova si hi ha algún transport sense tancar
        /// </summary>
        /// <returns>Retorna true si no hi ha cap transport sense tancar o si s'ha continuat el que hi havia</returns>
        async Task<bool> comprovarTransportIniciat()
        {

            var transportNotClosed = await App.BBDD.ThereIsTransportStarted();

            if (transportNotClosed == null || await hiHaTransportIniciat(transportNotClosed))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Funció que retorna un transport amb algunes dades ajustades per mostrar a la llista de transports
        /// </summary>
        /// <param name="t">Transport a formatar</param>
        /// <returns>Transport formatat</returns>
        private Transport formatDadesMostrar(Transport t)
        {

            string unitatPosarTransport = "³";
            string noCarregues = App.traduirPerClau("No_té_origen");
            string noDescarregues = App.traduirPerClau("No_té_destí");

            t.horaIniciFormatada = t.dataHoraInici.Value.ToString("HH:mm");
            t.duracio = App.traduirPerClau("En_curs");

            t.origens = "";
            t.destins = "";
            if (t.dataHoraInici.HasValue)
            {
                if (t.dataHoraFi.HasValue)
                {
                    t.duracio = "";
                    TimeSpan diff = (TimeSpan)(t.dataHoraFi - t.dataHoraInici);

                    if (diff.TotalHours >= 1)
                    {
                        t.duracio += (int)diff.TotalHours + "h";
                    }
                    if (diff.Minutes >= 1)
                    {
                        t.duracio += (diff.Minutes >= 10 ? " " + diff.ToString("mm'm'") : " " + diff.ToString("m'm'"));
                    }
                    if (t.duracio == "" && diff.Seconds <= 59.99999)
                    {
                        t.duracio = "< 1m";
                    }
                }

            }

            t.quantitat = 0;
            t.mitjanaN = 0;
            t.unitats = (t.vehicle != null && t.vehicle.unitats == "0") ? "m" + unitatPosarTransport : "Tn";
            List<string> idsLlocsCarrega = new List<string>();
            List<string> idsLlocsDescarrega = new List<string>();
            foreach (Carrega c in t.carregues)
            {
                t.quantitat += (c.quantitatCarregada != null ? (float)c.quantitatCarregada : 0);
                t.mitjanaN += (float)((c.quantitatCarregada != null ? (float)c.quantitatCarregada : 0) * (c.valorNTotal != null ? (double)c.valorNTotal : 0));

                if (!idsLlocsCarrega.Contains(c.idCompostaLloc))
                {
                    t.origens += c.nomLloc.TrimEnd() + ", ";
                    idsLlocsCarrega.Add(c.idCompostaLloc);
                }
            }
            if (t.origens.Length > 0)
            {
                t.origens = t.origens.Substring(0, t.origens.Length - 2);
            }
            else
            {
                t.origens = noCarregues;
            }

            foreach (Descarrega d in t.descarregues)
            {
                if (!idsLlocsDescarrega.Contains(d.idCompostaLloc))
                {
                    if (d.nomLloc != null)
                    {
                        t.destins += d.nomLloc.TrimEnd() + ", ";
                    }

                    idsLlocsDescarrega.Add(d.idCompostaLloc);
                }
            }
            if (t.destins.Length > 0)
            {
                t.destins = t.destins.Substring(0, t.destins.Length - 2);
            }
            else
            {
                t.destins = noDescarregues;
            }
            if (t.mitjanaN > 0 && t.quantitat > 0)
            {
                t.mitjanaN = (float)Math.Round(t.mitjanaN / t.quantitat, 2);
            }


            return t;
        }


        /// <summary>
        /// Funció que obté tots els transports i els formata per mostrar-los
        /// <para>Els ordena per data descendent</para>
        /// <para>Els agrupa per data, creant un grup per data </para>
        /// </summary>
        async Task obtenirTransports()
        {

            vehicles = App.BBDD.GetVehiclesAsync().Result;
            transports = App.BBDD.obtenirTransports();
            for (int i = 0; i < transports.Count(); i++)
            {
                transports[i] = formatDadesMostrar(transports[i]);
            }

            ordenaTransports();


            //tractem la llista
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    llistaTransports.ItemsSource = grupDataTransports;
                }
                catch (Exception)
                {

                }
            });

            updatesTransports--;
            estaPaginant = false;
        }



        /// <summary>
        /// De la llista de transports, els ordena de més nou a més antic
        /// I els agrupa en grups per data, incloenn'hi només la data, no l'hora
        /// </summary>
        void ordenaTransports()
        {
            transports = transports.OrderByDescending(x => x.dataHoraInici).ToList();

            grupDataTransports = new List<GroupingListTransportData>();
            for (int i = 0; i < transports.Count; i++)
            {
                if (grupDataTransports.Count() > 0 && grupDataTransports.Last().titol == transports[i].dataHoraInici.Value.ToString("dd/MM/yyyy"))
                {
                    grupDataTransports.Last().Add(transports[i]);
                }
                else
                {
                    GroupingListTransportData tr = new GroupingListTransportData(transports[i].dataHoraInici);

                    tr.Add(transports[i]);
                    grupDataTransports.Add(tr);
                }
            }
        }

        #endregion

        #region funcions crear nou transport

        /// <summary>
        /// Funció que afegeix un nou transport buit a la llista
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void afegirTransport(object sender, EventArgs e)
        {
            await afegeixTransport();
        }

        /// <summary>
        /// Comprova si ja hi ha algún transport sense tancar, si no hi és i el mode és normal, creem el nou transport
        /// </summary>
        /// <returns>Retorna true si no hi ha cap transport sense tancar o si s'ha continuat el que hi havia</returns>
        async Task<bool> afegeixTransport()
        {



            bool resultat = await comprovarTransportIniciat();

            // Only when no transport is left open: a continued one already has its screen.
            if (resultat && await App.BBDD.ThereIsTransportStarted() == null)
            {
                if (App.modeFuncionamentApp == TipusTransport.Manual)
                {

                    new cLogger("Inici Crear Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

                    Transport novaTransport = new Transport()
                    {
                        dataHoraInici = obtenirDataHoraIniciTransport(),
                        esLocal = 1,
                        idTransportista = (int)App.transportistaLoguejat.id,
                        tipusTransport = App.modeFuncionamentApp
                    };
                    App.transportActual = novaTransport;
                    App.transportActual.id = await App.BBDD.SaveTransportAsync(novaTransport);

                    new cLogger("Fi Crear Transport", "Ara es salta a omplir dades transport", novaTransport, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                    await Navigation.PushAsync(new TransportPage(false, false));
                    updatesTransports++;
                    await Task.Run(obtenirTransports);

                }


            }

            OnPropertyChanged("iniciatModeAutomatic");
            OnPropertyChanged("aturatModeAutomatic");
            OnPropertyChanged("noEsModeAutomatic");

            return resultat;
        }


        #endregion

        #region funcions comprovar i pedir permisos

        async void comprovaPermisos(object sender, EventArgs e)
        {
            App currentApp = (App)Application.Current;

            currentApp.bucleComprovaPermisos();

            if (totsPermisosNoOk)
            {
                PermissionStatus statusLocation = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                if (statusLocation != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.LocationAlways>();
                }

                currentApp.bucleComprovaPermisos();
                if (totsPermisosNoOk)
                {
                    IFuncions deviceSpecificCode = DependencyService.Get<IFuncions>();

                    deviceSpecificCode.obreAppSettings();
                }

            }
        }

        #endregion

        #region ModeAutomatic

        async void iniciaFuncionamentAutomatic(object sender, EventArgs e)
        {

            isBusy = true;
            OnPropertyChanged("iniciatModeAutomatic");
            OnPropertyChanged("aturatModeAutomatic");
            OnPropertyChanged("noEsModeAutomatic");



            await Task.Run(() =>
            {

                serveiPLC.tancaConnexio();

                try
                {
                    serveiPLC.comprovaDisponibilitatPLCIEstablirConnexio(vehicles.Where(x => x.idPLC != null && x.idPLC != "").Select(x => x.idPLC).ToList());

                }
                catch (Exception)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Error de connexió", "Sembla que hi ha hagut un problema al connectar amb el PLC, comprova que tot sigui correcte i tornar a intentar-ho", "OK");
                    });

                    isBusy = false;

                }


                OnPropertyChanged("iniciatModeAutomatic");
                OnPropertyChanged("aturatModeAutomatic");
                OnPropertyChanged("noEsModeAutomatic");
            });

        }

        async void aturaFuncionamentAutomatic(object sender, EventArgs e)
        {


            isBusy = true;
            OnPropertyChanged("iniciatModeAutomatic");
            OnPropertyChanged("aturatModeAutomatic");
            OnPropertyChanged("noEsModeAutomatic");

            serveiPLC.tancaConnexio();

            if (paginaTransportAutomatic != null)
            {
                paginaTransportAutomatic.vm.desubscripcioMessagingCenter();
                paginaTransportAutomatic = null;
            }

            OnPropertyChanged("iniciatModeAutomatic");
            OnPropertyChanged("aturatModeAutomatic");
            OnPropertyChanged("noEsModeAutomatic");

            isBusy = false;

        }
        async void veureFuncionamentAutomatic(object sender, EventArgs e)
        {
            procesConexioDispositiu(App.vehicleEscollit.idPLC);
        }


        /// <summary>
        /// Retorna la data actual o treiem si App.modeDebug activat, retornem la data triada del datepicker
        /// </summary>
        /// <returns></returns>
        DateTime? obtenirDataHoraIniciTransport()
        {
            DateTime dtn = DateTime.Now;
            if (App.modeDebug)
            {
                return new DateTime(dataTransportManual.Date.Year, dataTransportManual.Date.Month, dataTransportManual.Date.Day, dtn.Hour, dtn.Minute, dtn.Second);
            }
            else
            {
                return DateTime.Now;
            }
        }
        #endregion

        #region funcions pintar llista de transports
        /// <summary>
        /// Retorna true o false si hi ha un transport iniciat ara mateix i pregunta si s'ha de tancar abans de crear el nou
        /// </summary>
        /// <param name="transport"></param>
        /// <returns></returns>
        async Task<bool> hiHaTransportIniciat(Transport transport)
        {
            bool existeix = false;

            string dataFormatada = transport.dataHoraInici.Value.ToString("dd/MM/yyyy");
            string duracio = DateTime.Now.Subtract(transport.dataHoraInici.Value).Days >= 1 ? "" : DateTime.Now.Subtract(transport.dataHoraInici.Value).ToString(@"hh\:mm");

            string ruta = transport.carregues.Count == 0 ? App.traduirPerClau("En_curs_int") : transport.carregues[0].nomLloc + "-" + transport.descarregues.LastOrDefault()?.nomLloc;
            bool continuar = false;

            //Busquem el vehicle associat al transport i actualitzem les dades (sense vehicle, un de buit com a TransportPage)
            transport.vehicle = await App.BBDD.GetVehicleAsync(transport.idVehicle) ?? new Vehicle();

            continuar = await DisplayAlert(App.traduirPerClau("Tens_un_transport_iniciat"), String.Format(App.traduirPerClau("S_en_ha_detectat_un_transport_no_integrat_del_dia_dataFormatada_iniciat_a_les_transport_horaInici_fins_ara_esperant_la_seva_integracio_Vols_integrar_noTableta_Ruta_ruta_cognomConductor_vehicle_compost_idVehicle_noTableta_est___de___duracio_hh_mm_"), dataFormatada, transport.horaInici, ruta, transport.conductor, transport.idVehicle, App.nomTablet, transport.estatTransport, duracio, transport.codiReferencia), App.traduirPerClau("Sí"), App.traduirPerClau("No"));


            if (continuar)
            {

                //assignem el transport actual i el transport a edició
                App.transportActual = transport;
                App.transportActual.tipusTransport = App.transportActual.vehicle.tipusCarretó == 0 ? TipusTransport.Manual : App.transportActual.vehicle.tipusCarretó == 2 ? TipusTransport.Autonom : TipusTransport.AutoConductimetre;
                App.transportActual.finalitzatTransportManual = true;

                try
                {

                    await Navigation.PushAsync(new TransportPage(false, false));
                    updatesTransports++;


                    //Copiem el transport que continuem per enviar-lo per correu (es continua, no s'elimina)
                    Transport transportEliminat = new Transport(App.transportActual, false);
                    transportEliminat.idTransportExtern = App.transportActual.id;


                    await Task.Run(() =>
                    {
                        MessagingCenter.Send<TransportPage>(new TransportPage(), "guardarTransportHo");
                    }).ContinueWith(_ =>
                    {
                        Mailer.enviarMailTransportEliminat(transportEliminat, App.transportistaLoguejat, App.traduirPerClau("Continuas_el_transport_anterior"));
                    });

                    updatesTransports--;



                    existeix = true;
                }
                catch (Exception)
                {
                }




            }

            return existeix;
        }

        /// <summary>
        /// Quan es selecciona un transport, es carrega la seva informació i es posa com actual, cridant la vista de transport per visualitzar les dades
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void visualitzaTransport(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                Transport transport = (Transport)((ListView)sender).SelectedItem;
                //Busquem el transport i les seves carregues i descarregues
                transport = App.BBDD.GetTransportMontatAsync(transport.id);
                transport = await obteTransportAutomaticEnCursMontat(transport);



#if DEBUG
                Debug.WriteLine("--------");
                Debug.WriteLine("No Càrregues");
                Debug.WriteLine(transport.carregues.Count());
                Debug.WriteLine("No Descàrregues");
                Debug.WriteLine(transport.descarregues.Count());
                Debug.WriteLine("ID Transport");
                Debug.WriteLine(transport.carregues.First().idTransport);
                Debug.WriteLine("--------");
                Debug.WriteLine(transport.carregues.First().nomLloc);
                Debug.WriteLine("--------");
                Debug.WriteLine(transport.lecturaTransport);
                Debug.WriteLine("--------");
#endif


                //assignem el transport actual i el transport a edició
                App.transportActual = transport;
                App.transportActual.finalitzatTransportManual = true;

                try
                {

                    TransportPage tp = new TransportPage(transport.tancat, transport.esLocal == 1);
                    await Navigation.PushAsync(tp);
                }
                catch (Exception ex)
                {

#if DEBUG
                    Debug.WriteLine("ERROR NAVIGATION");
                    Debug.WriteLine(ex);
#endif

                }
            }


            ((ListView)sender).SelectedItem = null;
        }

        /// <summary>
        /// S'activa quan es fa tap a l'opció ELIMINAR d'un transport just abans de crear-ne un de nou
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void OnDeleteT(object sender, EventArgs e)
        {
            var mi = ((MenuItem)sender);
            var transport = (Transport)mi.CommandParameter;
            if (transport.carregues.Count > 0)
            {
                await DisplayAlert(App.traduirPerClau("Acció no permesa"), App.traduirPerClau("El transport ja té una càrrega feta no es pot eliminar"), "OK");
            }
            else
            {
                WeakReferenceMessenger.Default.Send<NoContinuaTransportMessage>(new NoContinuaTransportMessage("noContinuaTransport", transport));
            }
        }

        #endregion

        #region Actualitza llista transports
        public ICommand actualitzarInfoCommand
        {
            get
            {
                return new Command(() =>
                {
                    llistaTransports.IsRefreshing = true;


                    Task.Run(() =>
                    {

                        if (CrossConnectivity.Current.IsConnected)
                        {

                            Task.Run(() => Sincronitza.refrescaBBDD(true)).ContinueWith((result) =>
                            {

                                updatesTransports++;
                                Task.Run(obtenirTransports).ContinueWith(res =>
                                {

                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        llistaTransports.IsRefreshing = false;
                                    });
                                });

                            });

                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {

                                await DisplayAlert(App.traduirPerClau("No_pots_actualitzar_la_llista"), App.traduirPerClau("Has_d_apos_estar_connectat_a_Internet_per_poder_actualitzar_les_dades"), "OK");


                                llistaTransports.IsRefreshing = false;
                            });
                            return;
                        }
                    });

                });
            }
        }
        #endregion

        #region editar perfil

        async void editarPerfil(object sender, EventArgs e)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                await Navigation.PushAsync(new InfoUsuariPage());
            }
            else
            {
                await DisplayAlert(App.traduirPerClau("Internet_necessari_per_poder_fer_la_feina"), App.traduirPerClau("Connecta_a_internet_i_torna_a_provar"), "OK");
            }


        }
        #endregion


        #region subscripcions i desubscripcions
        private void subscripcioMessageCenter()
        {
            WeakReferenceMessenger.Default.Register<ActualitzaTransportsMessage>(this, (r, m) =>
            {

                updatesTransports++;

                Task.Run(obtenirTransports);
            });


            WeakReferenceMessenger.Default.Register<NoContinuaTransportMessage>(this, async (r, m) =>
            {

                if (m.transport == null)
                {
                    return;
                }

                await App.BBDD.DeleteTransportIniciatAsync(m.transport);
                Task.Run(async () =>
                {

                    updatesTransports++;
                    await obtenirTransports();
                    if (serveiPLC != null) { serveiPLC.tancaConnexio(); }

                });
            });



            WeakReferenceMessenger.Default.Register<ActualitzaRestriccionsPermissosMessage>(this, (r, m) =>
            {
                totsPermisosOk = m.valor;
            });

            WeakReferenceMessenger.Default.Register<ActualitzaTextActualitzaMessage>(this, (r, m) =>
            {

                updateTextActualitza();
            });

            WeakReferenceMessenger.Default.Register<BuidaTransportsMessage>(this, (r, m) =>
            {
                transports = new List<Transport>();
                llistaTransports.ItemsSource = transports;
            });

            MessagingCenter.Subscribe<zaldator.ViewModels.TransportAutomaticVM>(this, "saltaPaginaTransportAutomatic", (sender) =>
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (Application.Current.MainPage.Navigation.NavigationStack.Last().GetType().ToString() == "zaldator.LlistatTransportsPage")
                    {

                        if (paginaTransportAutomatic == null) { paginaTransportAutomatic = new TransportAutomaticPage(); }
                        Device.BeginInvokeOnMainThread(async () =>
                        {

                            await Application.Current.MainPage.Navigation.PushAsync(paginaTransportAutomatic);
                        });

                    }

                });

            });

            MessagingCenter.Subscribe<App>(this, "reiniciaPLC", (sender) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {

                    await Application.Current.MainPage.DisplayAlert("Error PLC", "Para i encen l'equip del Fontclar. Un cop encès torna a provar-ho", "OK");
                    isBusy = false;
                });
            });
            MessagingCenter.Subscribe<App>(this, "noEmparellat", (sender) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {

                    await Application.Current.MainPage.DisplayAlert("Error PLC", "No estàs emparellat a cap dispositiu proper i valid. Zaldator detecta sol els dispositius propers i vàlids, torna a provar-ho o emparellat manualment amb el PLC.", "OK");

                });
            });
        }

        public void desubscripcioMessagingCenter()
        {
            WeakReferenceMessenger.Default.Unregister<ActualitzaTransportsMessage>(this);
            WeakReferenceMessenger.Default.Unregister<NoContinuaTransportMessage>(this);

            WeakReferenceMessenger.Default.Unregister<ActualitzaRestriccionsPermissosMessage>(this);

            WeakReferenceMessenger.Default.Unregister<ActualitzaTextActualitzaMessage>(this);

            WeakReferenceMessenger.Default.Unregister<BuidaTransportsMessage>(this);

            MessagingCenter.Unsubscribe<zaldator.ViewModels.TransportAutomaticVM>(this, "saltaPaginaTransportAutomatic");
            MessagingCenter.Unsubscribe<App>(this, "reiniciaPLC");
            MessagingCenter.Unsubscribe<App>(this, "noEmparellat");
        }

        #endregion



        public async void Handle_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (estaPaginant)
            {
                return;
            }

            Transport trans;

            if (e.Item.GetType().ToString() == "zaldator.Transport")
            {

                trans = (Transport)e.Item;
            }
            else
            {
                trans = ((List<Transport>)e.Item).Last();
            }
            int pos = transports.IndexOf(trans);


            if (CrossConnectivity.Current.IsConnected && transports.Count() >= 20 && transports.Count() - pos <= 3)
            {
                estaPaginant = true;
                await Sincronitza.sincronitzaTransports(transports.Count() / 20);

                updatesTransports++;
                Task.Run(obtenirTransports);
            }

        }



        public void updateTextActualitza()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (updatesTransports > 0)
                {
                    labelActualitza.Text = App.traduirPerClau("Actualitzant_Transports_dot_dot_dot");
                    labelActualitza.TextColor = Color.YellowGreen;
                }
                else if (App.updatesBBDD > 0)
                {
                    labelActualitza.Text = App.traduirPerClau("Actualitzant_Base_de_Dades_dot_dot_dot");
                    labelActualitza.TextColor = Color.YellowGreen;
                }
                else if (App.updatesLLC > 0)
                {
                    labelActualitza.Text = App.traduirPerClau("Actualitzant_Llocs_de_Càrrega_dot_dot_dot");
                    labelActualitza.TextColor = Color.YellowGreen;
                }
                else if (App.updatesLLD > 0)
                {
                    labelActualitza.Text = App.traduirPerClau("Actualitzant_Llocs_de_Descàrrega_dot_dot_dot");
                    labelActualitza.TextColor = Color.YellowGreen;
                }
                else
                {
                    labelActualitza.Text = App.traduirPerClau("Tot_Actualitzat");
                    labelActualitza.TextColor = Color.LightGreen;
                }
            });

        }

        private async void obrePopUpOpcionsTransportsDia(object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            bool answer = await DisplayAlert(App.traduirPerClau("Estàs_segur_int"), App.traduirPerClau("S_apos_enviarà_un_mail_amb_els_transports_realitzats_el_dia_escollit"), App.traduirPerClau("No"), App.traduirPerClau("Sí"));
            if (!answer)
            {
                DateTime t = DateTime.ParseExact(btn.CommandParameter.ToString(), "dd/MM/yyyy", null);
                DateTime dataFinal = t.AddHours(23);
                dataFinal = dataFinal.AddMinutes(59);
                dataFinal = dataFinal.AddSeconds(59);
                var transportsDia = App.BBDD.obtenirTransportsIntervalDeTemps(t, dataFinal);
                if (transportsDia.Count > 0)
                {
                    Mailer.enviarMailInformeTransports(transportsDia, App.transportistaLoguejat, "Del dia " + btn.CommandParameter);

                    await DisplayAlert(App.traduirPerClau("Mail_Enviat"), App.traduirPerClau("Comprova_el_correu_per_veure_l_apos_informe"), "OK");

                }
                else
                {
                    await DisplayAlert(App.traduirPerClau("Error_al_enviar_mail"), App.traduirPerClau("No_s_apos_han_trobat_transports_tancats_al_mes_seleccionat"), "OK");

                }
            }
            else
            {
                return;
            }

        }


        private async Task<Transport> obteTransportAutomaticEnCursMontat(Transport t)
        {

            if (t.idVehicle != null)
            {
                if (t.idVehicle > 0)
                {
                    t.vehicle = await App.BBDD.GetVehicleAsync(t.idVehicle);
                }
            }

            t.carregues = App.BBDD.GetCarreguesTransportAsync(t.id);
            t.descarregues = App.BBDD.GetDescarreguesTransportAsync(t.id);
            foreach (Carrega x in t.carregues)
            {
                if (x.idLectura != null)
                {
                    if (x.idLectura > 0)
                    {
                        x.lectura = await App.BBDD.GetLecturaCarrega(x.idLectura);
                    }
                }
                t.carreguesObs.Add(x);
            }
            t.descarregues.ForEach(x => t.descarreguesObs.Add(x));


            return t;
        }

        private async void procesConexioDispositiu(string plc)
        {
           
            var vehicles = await App.BBDD.GetVehiclesAsync();

            var plcVehicle = vehicles.FirstOrDefault(x => x.idPLC == plc);


            App.vehicleEscollit = plcVehicle;




            new cLogger("Inici Crear Transport Automàtic", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
          
            var transportNotClosed = await App.BBDD.ThereIsTransportStarted();
            Transport novaTransport;

            if (transportNotClosed!=null)
            {
                novaTransport = transportNotClosed;
                novaTransport = await obteTransportAutomaticEnCursMontat(novaTransport) ;
            }
            else
            {
                novaTransport = new Transport()
                {
                    dataHoraInici = obtenirDataHoraIniciTransport(),
                    esLocal = 1,
                    idTransportista = Convert.ToInt32(App.transportistaLoguejat.id),
                    tipusTransport = App.modeFuncionamentApp,
                    vehicle = App.vehicleEscollit,
                    idVehicle = App.vehicleEscollit.id
                };
            }
           
            App.transportActual = novaTransport;
            App.transportActual.id = await App.BBDD.SaveTransportAsync(novaTransport);
            new cLogger("Fi Crear Transport Automàtic", "Ara es salta a omplir dades transport", novaTransport, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);

            Device.BeginInvokeOnMainThread(async () =>
            {

                
                isBusy = false;
                if (App.modeFuncionamentApp != TipusTransport.AutoConductimetre)
                {

                    if (paginaTransportAutomatic == null) { paginaTransportAutomatic = new TransportAutomaticPage(); }
                    await Navigation.PushAsync(paginaTransportAutomatic);


                }
                else
                {
                    await Navigation.PushAsync(new TransportPage(false, false));
                }



            });


            await Task.Run(obtenirTransports).ContinueWith(_ => Device.BeginInvokeOnMainThread(() =>
            {
                try
                {

                    llistaTransports.ScrollTo(llistaTransports.Header, ScrollToPosition.End, false);
                    isBusy = false;
                }
                catch (Exception)
                {
                }
            }));



        }

        protected override void OnAppearing()
        {
            OnPropertyChanged("iniciatModeAutomatic");
            OnPropertyChanged("aturatModeAutomatic");
            OnPropertyChanged("noEsModeAutomatic");

            if (App.modeDebug)
            {
                layoutDatePicker.IsVisible = true;
            }
            else
            {
                layoutDatePicker.IsVisible = false;
            }
            if (App.modeFuncionamentApp != TipusTransport.Manual)
            {
                MessagingCenter.Subscribe<App, string>(this, "dispositiuConnectat", async (sender, plc) =>
                {

                    procesConexioDispositiu(plc);
                });
                if (InfoApp.instancia.enviaDARP)
                {
                    var paginaActual = (NavigationPage)Application.Current.MainPage;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        paginaActual.BarBackgroundColor = Color.Green;
                    });
                }
            }



        }

        protected override void OnDisappearing()
        {
            if (App.modeFuncionamentApp != TipusTransport.Manual)
            {
                MessagingCenter.Unsubscribe<App, string>(this, "dispositiuConnectat");
            }

        }

    }
}
