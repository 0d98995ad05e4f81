/*
 * Shows the logged-in carrier's settings and maintenance actions: choosing the operating mode and
 * language, switching DARP sending and automatic site selection, comparing local data with the
 * server and resyncing it, showing permissions, PLC data and calibration, and a hidden debug
 * switch. Settings are read from InfoApp.instancia and App static state at construction, and each
 * change handler writes them back with guardaBBDD. The picker and checkbox handlers ignore the
 * first event they get, so the values preset before InitializeComponent are not handled as user
 * changes. A "novaTramaLlegida" subscription keeps tramaPLC in step with the PLC service until
 * OnDisappearing removes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using zaldator.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Plugin.Connectivity;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace zaldator
{
    public partial class InfoUsuariPage : ContentPage
    {
        /// <summary>
        /// Latest PLC frame. The first "novaTramaLlegida" message creates it, and later messages
        /// overwrite its string on the same object.
        /// </summary>
        private TramaPLC tramaPLC { get; set; }

        public Transportista transportista { get; set; }

        /// <summary>
        /// Count of taps on clicsDebug where each gap is at most 1000 ms; at 4 the debug buttons
        /// appear.
        /// </summary>
        private int clicsSeguitsRealitzats { get; set; }

        /// <summary>
        /// Time of the previous tap on clicsDebug; null until the first tap.
        /// </summary>
        public DateTime? momentUltimClic { get; set; }

        /// <summary>
        /// One-shot timer that hides the debug buttons again five minutes after they are revealed.
        /// A new unlock disposes the old timer before replacing it.
        /// </summary>
        public Timer timerTempsDebugMode { get; set; }

        public string versioActual { get { return App.traduirPerClau("Versió_sp") + App.versioActual; } }

        public bool esModeAutomatic { get { return App.modeFuncionamentApp != TipusTransport.Manual; } }
        
        public bool esModeAutomaticNoConductimetre { get { return esModeAutomatic && App.modeFuncionamentApp != TipusTransport.AutoConductimetre; } }

        /// <summary>
        /// True in Manual mode, or in an automatic mode when the PLC service exists but has no
        /// connection. In an automatic mode with no PLC service at all it is false.
        /// </summary>
        public bool modeAutomaticAturat { get { return 
                    (App.modeFuncionamentApp != TipusTransport.Manual && serveiPLC != null && !serveiPLC.connexioJaEstablerta) ||
                    App.modeFuncionamentApp == TipusTransport.Manual; } }

        /// <summary>
        /// True only in AutoConductimetre mode with the PLC service present and connected.
        /// </summary>
        public bool modeAutoConductimetreEnces { get { return App.modeFuncionamentApp == TipusTransport.AutoConductimetre && serveiPLC != null && serveiPLC.connexioJaEstablerta; } }

        /// <summary>
        /// For example, AutoAixeta with the PLC connected gives false, while AutoConductimetre
        /// connected or Manual gives true. This file raises no change notification for this
        /// property.
        /// </summary>
        public bool esPotCanviarMode { get { return modeAutomaticAturat || modeAutoConductimetreEnces; } }

        /// <summary>
        /// Picker position of the current mode. The 0 to 4 mapping matches the list order only when
        /// the four automatic modes have been appended on Android.
        /// </summary>
        public int selectedIndex { get; set; }

        /// <summary>
        /// 0 is Català and 1 is Castellà. For any other language code it stays at the int default
        /// of 0.
        /// </summary>
        public int selectedIndexLanguage { get; set; }

        public bool enviaDARP { get; set; }

        public bool seleccioAutomatica { get; set; }

        /// <summary>
        /// Starts with Manual only. The constructor appends the automatic modes in the order that
        /// preseleccionaModeFuncionamentApp and canviTipusTransport use as indexes.
        /// </summary>
        public List<string> llistaTipusFuncionamentApp { get; set; } = new List<string>
        {
            TipusTransport.Manual.ToString()
        };

        /// <summary>
        /// The labels are translated when the page is built, so handlers work by index: canviIdioma
        /// maps 0 to "ca" and 1 to "es".
        /// </summary>
        public List<string> llistaIdiomes { get; set; } = new List<string>
        {
            App.traduirPerClau("Català"),
            App.traduirPerClau("Castellà")
        };

        /// <summary>
        /// Resolved once per page; it can be null, and every use here checks for that.
        /// </summary>
        private IBluetoothPLC serveiPLC { get; set; } = DependencyService.Get<IBluetoothPLC>();

        public App appActual { get; set; } = ((App)Application.Current);

        /// <summary>
        /// True until the first SelectedIndexChanged of the mode picker, which is then ignored.
        /// </summary>
        public bool primeraAparicio { get; set; } = true;

        /// <summary>
        /// Starts equal to the stored DARP value. A stored true makes the checkbox raise
        /// CheckedChanged when bound, and that event is skipped; a stored false raises no change,
        /// so nothing is skipped.
        /// </summary>
        public bool primeraAparicioDARP { get; set; } = InfoApp.instancia.enviaDARP;

        public bool primeraAparicioSelecAuto { get; set; } = InfoApp.instancia.seleccioAutomatica;

        public bool primeraAparicioLanguage { get; set; } = true;

        /// <summary>
        /// The values are prepared and BindingContext is set before InitializeComponent, so the
        /// bindings read the final list, indexes and flags the first time they are evaluated.
        /// </summary>
        public InfoUsuariPage()
        {
            enviaDARP = InfoApp.instancia.enviaDARP;
            seleccioAutomatica = InfoApp.instancia.seleccioAutomatica;

            // On other platforms the picker offers Manual only, so index 0 is the only one it can
            // produce.
            if (Device.RuntimePlatform == "Android")
            {
                llistaTipusFuncionamentApp.Add(TipusTransport.AutoConductimetre.ToString());
                llistaTipusFuncionamentApp.Add(TipusTransport.AutoSensorsCD.ToString());
                llistaTipusFuncionamentApp.Add(TipusTransport.AutoAixeta.ToString());
                llistaTipusFuncionamentApp.Add(TipusTransport.AutoCaudalimetre.ToString());
            }

            // Finds the index of the translated label matching the carrier's language code. Codes
            // other than "ca" and "es" leave the index at 0.
            switch (App.transportistaLoguejat.llenguatge)
            {
                case "ca":
                    selectedIndexLanguage = llistaIdiomes.FindIndex(x => App.traduirPerClau("Català") == x);
                    break;
                case "es":
                    selectedIndexLanguage = llistaIdiomes.FindIndex(x => App.traduirPerClau("Castellà") == x);
                    break;
            }

            transportista = App.transportistaLoguejat;
            preseleccionaModeFuncionamentApp();

            BindingContext = this;
            InitializeComponent();

            // Canviem el text del botó debug si és que el debug també ho està
            botoDebug.Text = App.modeDebug ? App.traduirPerClau("Mode_Manual_2dots_Actiu") : App.traduirPerClau("Mode_Manual_2dots_Parat");

            // Raised with App as sender; the handler copies the service's current string into
            // tramaPLC.
            MessagingCenter.Subscribe<App>(this, "novaTramaLlegida", (sender) =>
            {
                // I optra per actualitzar la dada de l'string
                if (serveiPLC != null)
                {
                    // The first frame creates a TramaPLC; later frames only replace its
                    // currentStringPLC.
                    if (tramaPLC != null)
                    {
                        tramaPLC.currentStringPLC = serveiPLC.currentStringPLC;
                    }
                    else
                    {
                        tramaPLC = new TramaPLC(serveiPLC.currentStringPLC);
                    }
                }
            });
        }

        /// <summary>
        /// Maps the current mode to a picker position: Manual 0, AutoConductimetre 1, AutoSensorsCD
        /// 2, AutoAixeta 3, AutoCaudalimetre 4. Any other value leaves selectedIndex unchanged.
        /// </summary>
        private void preseleccionaModeFuncionamentApp()
        {
            switch (App.modeFuncionamentApp)
            {
                case TipusTransport.Manual:
                    selectedIndex = 0;
                    break;
                case TipusTransport.AutoConductimetre:
                    selectedIndex = 1;
                    break;
                case TipusTransport.AutoSensorsCD:
                    selectedIndex = 2;
                    break;
                case TipusTransport.AutoAixeta:
                    selectedIndex = 3;
                    break;
                case TipusTransport.AutoCaudalimetre:
                    selectedIndex = 4;
                    break;
            }
        }

        /// <summary>
        /// Sends BuidaTransportsMessage through WeakReferenceMessenger, dispatched to the main
        /// thread, for any recipient registered for it.
        /// </summary>
        private void buidaLlistes()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                WeakReferenceMessenger.Default.Send(new BuidaTransportsMessage("BuidaTransports"));
            });
        }

        // Operatives amb la bbdd interna
        private async void sincronitza(object sender, EventArgs e)
        {
            // The resync in comprovaDadesLocals calls the same refresh with false.
            await Sincronitza.refrescaBBDD(true);
        }

        private async void eliminaBBDDLocal(object sender, EventArgs e)
        {
            // The spinner stays visible for the whole clear and is hidden only in the main-thread
            // callback below.
            loading.IsRunning = true;
            loading.IsVisible = true;

            // Runs off the main thread between showing and hiding the spinner. The lists are
            // emptied only after the database is cleared.
            await Task.Run(App.BBDD.buidarBBDD);

            Device.BeginInvokeOnMainThread(() =>
            {
                buidaLlistes();

                loading.IsRunning = false;
                loading.IsVisible = false;
            });
        }

        /// <summary>
        /// Only runs after App.comprovaPermisos passes. It fetches the server's counts for this
        /// carrier, reads the local counts and shows both side by side. When they match it only
        /// informs the user; otherwise it offers a refresh that wipes the synced tables and
        /// downloads them again.
        /// </summary>
        private async void comprovaDadesLocals(object sender, EventArgs e)
        {
            if (await App.comprovaPermisos(this))
            {
                loading.IsRunning = true;

                // Cal comprovar nLlocs, nUltimesLectures i nVehicles
                NumeroDadesApp dadesApp = await App.TransportistaManager.comprovaDadesApp(App.transportistaLoguejat.id);
                NumeroDadesApp dadesLocals = NumeroDadesApp.obteDadesLocals();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(App.traduirPerClau("Llocs_al_Servidor_2dots_sp") + dadesApp.nLlocs + " --- " + App.traduirPerClau("Llocs_a_l_apos_App_2dots_sp") + dadesLocals.nLlocs);
                sb.AppendLine("");
                // The app-side reading count shown is the smaller of the two. For example, server
                // 120 and local 150 shows 120, while local 100 shows 100.
                sb.AppendLine(App.traduirPerClau("Lectures_al_Servidor_2dots_sp") + dadesApp.nUltimesLectures + " --- " + App.traduirPerClau("Lectures_a_l_apos_App_2dots_sp") + (dadesLocals.nUltimesLectures > dadesApp.nUltimesLectures ? dadesApp.nUltimesLectures : dadesLocals.nUltimesLectures));
                sb.AppendLine("");
                sb.AppendLine(App.traduirPerClau("Vehicles_al_Servidor_2dots_sp") + dadesApp.nVehicles + " --- " + App.traduirPerClau("Vehicles_a_l_apos_App_2dots_sp") + dadesLocals.nVehicles);
                sb.AppendLine("");
                sb.AppendLine(App.traduirPerClau("Transports_al_Servidor_2dots") + dadesApp.nTransports + " --- " + App.traduirPerClau("Transports_a_l_apos_App_2dots_sp") + dadesLocals.nTransports);

                // Sites, vehicles and transports must be equal, but local readings only need to be
                // at least the server's. So local 150 against server 120 counts as in sync, and
                // local 100 does not.
                if (dadesApp.nLlocs == dadesLocals.nLlocs && dadesApp.nVehicles == dadesLocals.nVehicles && dadesApp.nTransports == dadesLocals.nTransports &&
                    dadesLocals.nUltimesLectures >= dadesApp.nUltimesLectures)
                {
                    await DisplayAlert(App.traduirPerClau("Estat_dades_actuals"), sb.ToString(), "OK");
                    loading.IsRunning = false;
                }
                else
                {
                    // With two buttons, DisplayAlert returns true when the first (Refrescar_Dades)
                    // is chosen and false for "OK".
                    if (await DisplayAlert(App.traduirPerClau("Estat_dades_actuals"), sb.ToString(), App.traduirPerClau("Refrescar_Dades"), "OK"))
                    {
                        // Buidem lo que tinguem als desplegables
                        Device.BeginInvokeOnMainThread(() => buidaLlistes());

                        // Runs off the UI thread. Only rows of Transport with esLocal = 0 are
                        // deleted, so transports marked local are kept, while DataSync, Lloc,
                        // Lectura and Vehicle are emptied completely.
                        await Task.Run(async () =>
                        {
                            // Netejem el tipóndel operatiu intern de la app
                            App.BBDD.execSQL("DELETE FROM DataSync");
                            App.BBDD.execSQL("DELETE FROM Lloc");
                            App.BBDD.execSQL("DELETE FROM Lectura");
                            App.BBDD.execSQL("DELETE FROM Vehicle");
                            App.BBDD.execSQL("DELETE FROM Transport WHERE esLocal = 0");

                            // Descarreguem i processem totes les dependències pendents
                            await Sincronitza.refrescaBBDD(false).ContinueWith(
                                (param) =>
                                {
                                    // ContinueWith with default options runs whether the refresh
                                    // succeeded or faulted, so the counter is decremented and the
                                    // spinner stopped in either case.
                                    App.updatesBBDD--;
                                    // Finalment actualitzem els llistats
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        // Actualitzem les llistes de transports
                                        WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzarTransports"));

                                        // The spinner stops only after the transport lists have
                                        // been told to update.
                                        loading.IsRunning = false;
                                    });

                                }).ConfigureAwait(false);
                        });
                    }
                    else
                    {
                        // The user chose "OK", so nothing is refreshed.
                        loading.IsRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Counts rapid taps. For example, taps at 0, 0.6, 1.3 and 1.9 s all have gaps of 1000 ms
        /// or less, giving counts 1, 2, 3 and 4, which unlocks the debug buttons. A gap over 1000
        /// ms restarts the count at 1.
        /// </summary>
        private void procesSeleccioMode(object sender, EventArgs e)
        {
            if (momentUltimClic != null)
            {
                // Both times are converted to whole milliseconds before subtracting, so the
                // comparison works in ms.
                if (((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - (momentUltimClic.Value.Ticks / TimeSpan.TicksPerMillisecond)) <= 1000) // 1000 ms
                {
                    clicsSeguitsRealitzats += 1;
                }
                else
                {
                    clicsSeguitsRealitzats = 1;
                }
            }
            else
            {
                clicsSeguitsRealitzats = 1;
            }

            momentUltimClic = DateTime.Now;

            // The handler is detached so later taps cannot restart the timer while the buttons are
            // visible; reestablirProcesDebug attaches it again.
            if (clicsSeguitsRealitzats >= 4)
            {
                botoDebug.IsVisible = true;
                botoCheck.IsVisible = true;

                clicsDebug.Clicked -= procesSeleccioMode;

                if (timerTempsDebugMode != null)
                {
                    timerTempsDebugMode.Dispose();
                }

                // Programem una tasca que, durant 5 minuts, deixarà fer clics al botó del debug i passat aquest temps, es desactivarà
                timerTempsDebugMode = new Timer(reestablirProcesDebug, null, 300000, Timeout.Infinite); // 300000 ms = 5 min
            }

        }

        /// <summary>
        /// Called by the System.Threading.Timer on a thread-pool thread, so the button changes are
        /// posted to the main thread. Resetting the counter makes the next unlock need four fresh
        /// taps.
        /// </summary>
        private void reestablirProcesDebug(object state)
        {
            clicsSeguitsRealitzats = 0;

            // El que es vol en aquest cas, és el de desactivar completament la visualització del boto del debug i habilitar-ho amb la seqüència que marca el codi
            timerTempsDebugMode.Dispose(); // Per tal que no s'executi mes 

            // Hides both debug buttons and attaches the tap handler again, restoring the locked
            // state.
            Device.BeginInvokeOnMainThread(() =>
            {
                botoDebug.IsVisible = false;
                botoCheck.IsVisible = false;

                clicsDebug.Clicked += procesSeleccioMode;
            });
        }

        /// <summary>
        /// Flips App.modeDebug and updates the button text to match. The constructor uses the same
        /// two keys for the initial text.
        /// </summary>
        private void modeDebug(object sender, EventArgs e)
        {
            if (App.modeDebug)
            {
                App.modeDebug = false;
                botoDebug.Text = App.traduirPerClau("Mode_Manual_2dots_Parat");
            }
            else
            {
                App.modeDebug = true;
                botoDebug.Text = App.traduirPerClau("Mode_Manual_2dots_Actiu");
            }
        }

        /// <summary>
        /// Shows the raw PLC string. If the service is missing or no string has been read yet, a
        /// translated message is shown instead.
        /// </summary>
        private async void mostraDadesPLC(object sender, EventArgs e)
        {
            await DisplayAlert(
                App.traduirPerClau("Dades_PLC"), 
                serveiPLC != null ? (serveiPLC.currentStringPLC != null ? serveiPLC.currentStringPLC : App.traduirPerClau("PLC desconnectat")) : App.traduirPerClau("Servei no existent"), 
                "OK");
        }

        /// <summary>
        /// Calibrates using the Bluetooth MAC address stored in InfoApp. A null frame and an
        /// exception both give a "not calibrated" dialog, each with its own text key.
        /// </summary>
        private async void calibraPLC(object sender, EventArgs e)
        {
            try
            {
                if (serveiPLC != null)
                {
                    // On success the returned frame supplies the zero values shown: zeroCON in
                    // microsiemens and zeroREDOX in mV.
                    TramaPLC tramaCalibratge = await serveiPLC.calibraPLC(InfoApp.instancia.direccioMACBT);

                    if (tramaCalibratge != null)
                        await DisplayAlert(App.traduirPerClau("Es_ha_calibrat_el_PLC"), 
                            App.traduirPerClau("CON_Actual_2dots_sp") + tramaCalibratge.zeroCON.ToString() + App.traduirPerClau("_microSiemens") + "\n" +
                            App.traduirPerClau("REDOX_Zero_Actual_2dots_sp") + tramaCalibratge.zeroREDOX.ToString() + App.traduirPerClau("_mV"), 
                            "OK");
                    else
                        await DisplayAlert(App.traduirPerClau("Calibratge_no_realitzat"), App.traduirPerClau("Possible_avaria_o_no_estas_a_prop_del_PLC"), "OK");
                }
                else
                {
                    await DisplayAlert(App.traduirPerClau("Sistema_bluetooth_no_disponible"), App.traduirPerClau("No_pots_realitzar_calibratge_sense_bluetooth"), "OK");
                }
            }
            catch (Exception exc)
            {
                await DisplayAlert(App.traduirPerClau("Calibratge_no_realitzat"), App.traduirPerClau("Possible_avaria_o_no_estas_a_prop_del_PLC_2"), "OK");
            }
        }

        /// <summary>
        /// Passes this page's full type name to the vehicle list, and stops the spinner once the
        /// push has finished.
        /// </summary>
        private async void veureVehicles(object sender, EventArgs e)
        {
            if (await App.comprovaPermisos(this))
            {
                loading.IsRunning = true;

                await Navigation.PushAsync(new LlistatVehiclesPage(this.GetType().ToString()));
                loading.IsRunning = false;
            }
        }

        /// <summary>
        /// Blocks logout while any data is still pending upload. Otherwise it sets
        /// App.segSeguentCheckBigStat to -1 before asking the App to close the session.
        /// </summary>
        private async void tancarSessio(object sender, EventArgs e)
        {
            if (await App.TransportistaManager.ComprovaPendentsActualitzarAlMenysUnaCosa())
            {
                await DisplayAlert(App.traduirPerClau("Encara_existeixen_dades_pel_enviament"), App.traduirPerClau("Et_deixes_dades"), "OK");
            }
            else
            {
                App.segSeguentCheckBigStat = -1;
                ((App)(Application.Current)).TancarSessio(this);
            }
        }

        private void reportarIncidencia(object sender, EventArgs e)
        {
            // The navigation is not awaited.
            Navigation.PushAsync(new PaginaReport());
        }

        private async void obrePopUpInformeTransports(object sender, EventArgs e)
        {
            await PopupNavigation.PushAsync(new InformeTransports(), true);
        }

        /// <summary>
        /// Builds one text with internet connectivity, background location permission status and
        /// Bluetooth permission. The checks only read the status and never request a permission.
        /// </summary>
        private async void comprovaPermisos(object sender, EventArgs e)
        {
            string strPermisos = App.traduirPerClau("Connexió_Internet_2dots_sp"); // Connexió Internet

            strPermisos += CrossConnectivity.Current.IsConnected ? App.traduirPerClau("Connectat") : App.traduirPerClau("Desconnectat"); // Connectat/Desconnectat
            strPermisos += App.traduirPerClau("lbreak_lbreak_Ubicació_GPS_2dots_sp"); // dos salts de línia + "Ubicació GPS:

            // Checks LocationAlways, the background location permission, not when-in-use.
            PermissionStatus permisUbicacio = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();

            // Each of the five statuses has its own label. Any other value adds nothing after the
            // location heading.
            switch (permisUbicacio)
            {
                case PermissionStatus.Denied:
                    strPermisos += App.traduirPerClau("Denegada");
                    break;
                case PermissionStatus.Disabled:
                    strPermisos += App.traduirPerClau("Deshabilitada");
                    break;
                case PermissionStatus.Granted:
                    strPermisos += App.traduirPerClau("Habilitada");
                    break;
                case PermissionStatus.Restricted:
                    strPermisos += App.traduirPerClau("Restringida");
                    break;
                case PermissionStatus.Unknown:
                    strPermisos += App.traduirPerClau("Desconeguda");
                    break;
            }

            strPermisos += App.traduirPerClau("lbreak_lbreak_Bluetooth_2dots_sp"); // dos salts de línia + "Bluetooth:"
            strPermisos += DependencyService.Get<IFuncions>().tePermisBluetooth() ? App.traduirPerClau("Habilitada") : App.traduirPerClau("Deshabilitada");

            await DisplayAlert(App.traduirPerClau("Estat_Permisos_Zaldator"), strPermisos, App.traduirPerClau("D_apos_acord"));
        }

        // Gestions d'esdeveniments i botons

        private void noPermetreSeleccio(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }

        /// <summary>
        /// The map page gets true only when the pressed button is botoVeureMapaLLC, compared by
        /// element Id.
        /// </summary>
        private void veureMapa(object sender, EventArgs e)
        {
            Button boto = (Button)sender;

            Navigation.PushAsync(new PaginaMapaGeneral((boto.Id == botoVeureMapaLLC.Id)));
        }

        /// <summary>
        /// Saves the new value, then acts on it. In Manual mode, switching on starts nearby-vehicle
        /// monitoring if the background permission is confirmed, or saves false again if not, and
        /// switching off stops monitoring. In automatic modes it only recolours the navigation bar:
        /// green when on, the fixed hex colour when off.
        /// </summary>
        private async void canviEnviaDARP(object sender, CheckedChangedEventArgs e)
        {
            if (primeraAparicioDARP)
            {
                primeraAparicioDARP = false;
                return;
            }

            enviaDARP = e.Value;
            InfoApp info = InfoApp.instancia;
            info.enviaDARP = e.Value;
            info.guardaBBDD();

            OnPropertyChanged(nameof(enviaDARP));

            // Si estem en mode manual, ens sortim d'això i iniciem el procés de monitoritzar el vehicle a prop
            if (App.modeFuncionamentApp == TipusTransport.Manual)
            {
                if (e.Value) // e.Value = isToggled
                {
                    // Activarem la monitorització si tenim confirmació de que l'usuari accepta el permís per a la localització en segon pla
                    if (await ((App)Application.Current).comprovaPermisBTAlways())
                    {
                        App.iniciaMonitoritzacioVehicleAProp();
                    }
                    else
                    {
                        // Permission was not confirmed, so the value is set back to false, saved
                        // and pushed to the bound checkbox.
                        enviaDARP = false;
                        info        = InfoApp.instancia;
                        info.enviaDARP = enviaDARP;
                        info.guardaBBDD();

                        OnPropertyChanged(nameof(enviaDARP));
                    }
                }
                else
                {
                    App.aturaMonitoritzacioVehicleAProp();
                }
            }
            else
            { 
                // En mode automàtic, com que no sortim d'aquest mode, sombreigem la barra superior en funció del swtich Enviar DARP?
                NavigationPage paginaActual = (NavigationPage)Application.Current.MainPage;
                Device.BeginInvokeOnMainThread(() => paginaActual.BarBackgroundColor = (e.Value) ? Color.Green : Color.FromHex("#66503B")); // e.Value = isToggled
            }
        }

        /// <summary>
        /// Same first-event skip as canviEnviaDARP, then saves the new value to InfoApp.
        /// </summary>
        private void canviSeleccioAutomaticaRecinte(object sender, CheckedChangedEventArgs e)
        {
            if (primeraAparicioSelecAuto)
            {
                primeraAparicioSelecAuto = false;
                return;
            }

            seleccioAutomatica = e.Value;

            InfoApp info = InfoApp.instancia;
            info.seleccioAutomatica = e.Value;
            info.guardaBBDD();

            // No fan falta OnPropertyChanged perquè ja ho estableix el format check que es l'únic que el fa servir
        }

        /// <summary>
        /// Expects the tapped Image to sit in a Grid whose first child is the mode Picker; focusing
        /// the picker opens its list.
        /// </summary>
        private void obreDesplegable(object sender, EventArgs e)
        {
            Picker pickerTipusTransport = (((Image)sender).Parent as Grid).Children.First() as Picker; 

            pickerTipusTransport.Focus();
        }


        /// <summary>
        /// Ignores the first event. Leaving AutoConductimetre closes the PLC connection first, even
        /// when the same mode is picked again. Every known index stops nearby-vehicle monitoring,
        /// and only Manual may restart it. An unknown index keeps the current mode, and the result
        /// is saved by name.
        /// </summary>
        private async void canviTipusTransport(object sender, EventArgs e)
        {
            if (primeraAparicio)
            {
                primeraAparicio = false;
                return;
            }

            if (App.modeFuncionamentApp == TipusTransport.AutoConductimetre)
            {
                serveiPLC?.tancaConnexio();
            }

            Picker pickerTipusTransport   = (Picker)sender;
            TipusTransport seleccio     = App.modeFuncionamentApp;

            switch (pickerTipusTransport.SelectedIndex)
            {
                case 0:
                    App.aturaMonitoritzacioVehicleAProp();
                    seleccio = TipusTransport.Manual;
                    // The && stops at the stored DARP value, so the permission check only runs
                    // when DARP sending is on.
                    if (InfoApp.instancia.enviaDARP && await ((App)Application.Current).comprovaPermisBTAlways())
                    {
                        App.iniciaMonitoritzacioVehicleAProp();
                    }
                    break;
                case 1:
                    App.aturaMonitoritzacioVehicleAProp();
                    seleccio = TipusTransport.AutoConductimetre;
                    break;
                case 2:
                    App.aturaMonitoritzacioVehicleAProp();
                    seleccio = TipusTransport.AutoSensorsCD;
                    break;
                case 3:
                    App.aturaMonitoritzacioVehicleAProp();
                    seleccio = TipusTransport.AutoAixeta;
                    break;
                case 4:
                    App.aturaMonitoritzacioVehicleAProp();
                    seleccio = TipusTransport.AutoCaudalimetre;
                    break;
            }

            App.modeFuncionamentApp = seleccio;

            InfoApp info = InfoApp.instancia;
            info.modeFuncionamentApp = seleccio.ToString();
            info.guardaBBDD();

            // Only these two properties are notified. The stopped/connected properties and
            // esPotCanviarMode are not notified here.
            OnPropertyChanged(nameof(esModeAutomatic));
            OnPropertyChanged(nameof(esModeAutomaticNoConductimetre));
        }


        /// <summary>
        /// Ignores the first event, saves the new code locally (awaited) and then to the server
        /// (not awaited), and applies a culture for that code with English number formatting, so
        /// decimals use a point (3.5, not 3,5). It then rebuilds the navigation stack so the user
        /// returns to a fresh list in the new language.
        /// </summary>
        private async void canviIdioma(object sender, EventArgs e)
        {
            if (primeraAparicioLanguage)
            {
                primeraAparicioLanguage = false;
                return;
            }

            Picker pickerLlenguatge = (Picker)sender;

            // Index 0 gives "ca" and 1 gives "es"; any other index leaves the code unchanged, but
            // the rest of the method still runs.
            switch (pickerLlenguatge.SelectedIndex)
            {
                case 0:
                    App.transportistaLoguejat.llenguatge = "ca";
                    break;
                case 1:
                    App.transportistaLoguejat.llenguatge = "es";
                    break;
            }

            // Primer a la bbdd interna
            await App.BBDD.UpdateTransportistaAsync(App.transportistaLoguejat);

            // I després a la bbdd principal
            App.TransportistaManager.canviaLlenguatge(App.transportistaLoguejat);

            // Tot seguit, establim el canvi a la aplicació amb el nou idioma establert a la info del transportista loguejat
            ((App)Application.Current).canviaIdioma(new CultureInfo(App.transportistaLoguejat.llenguatge) { NumberFormat = CultureInfo.GetCultureInfo("en").NumberFormat });

            // Com que estem en aquesta pàgina, el que fem és reiniciar aquesta pàgina però amb la informació actualitzada
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            // The page below this one has just been removed, so a new LlistatTransportsPage takes
            // its place and the pop returns to it. This needs at least two pages on the stack.
            Navigation.InsertPageBefore(new LlistatTransportsPage(), this);
            Navigation.PopAsync();
        }

        /// <summary>
        /// Public, so code outside this page can remove the subscription too.
        /// </summary>
        public void desubscripcioMessagingCenter()
        {
            MessagingCenter.Unsubscribe<App>(this, "novaTramaLlegida");
        }

        /// <summary>
        /// Skips the check when the stack is null or empty. The subscription is removed only when
        /// the last page on the stack is an InfoUsuariPage; when another page type is pushed on
        /// top, it stays active and tramaPLC keeps updating while this page is hidden.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (Navigation.NavigationStack == null || Navigation.NavigationStack.Count == 0)
            {
                base.OnDisappearing();
                return;
            }
            if (Navigation.NavigationStack.Last().GetType() == GetType())
            {
                desubscripcioMessagingCenter();
            }
            base.OnDisappearing();
        }
    }
}
