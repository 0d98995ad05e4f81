/*
 * Drives the transport list, a single transport's page and the vehicle pages through the scripted
 * host. Tests mix screen commands with direct writes to the app's database and direct calls to the
 * test server. Helpers store data the way the app does: transports, loads, and unloads that also
 * add nitrogen to their field. They then send the refresh message so the list re-reads it.
 * ObreTransport and Respon clear the dialogs that are not under test before a screen is checked.
 * Inicia forces garbage collection before each fresh start so pages from earlier tests stop
 * receiving messages.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using HostAndroid;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;
using zaldator;
using zaldator.Utils;

namespace Tests
{
    /// <summary>The manual transport's screens: the list, one transport's screen and the vehicles.</summary>
    public class TransportsTests
    {
        /// <summary>
        /// Runs f on the host's main thread and returns its result. It reads App state such as
        /// transportActual, vehicleEscollit and the current culture.
        /// </summary>
        static T Principal<T>(Func<T> f) => Host.Fil.Executa(f);

        /// <summary>
        /// A new client with Basic auth for the shared test account. Callers dispose it with using.
        /// </summary>
        static HttpClient Http()
        {
            var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Entorn.Email + ":" + Entorn.Contrasenya)));
            return http;
        }

        // Un transport desat a la BBDD com ho fa el programa (tancat si té hora de fi). Les crides a la
        // BBDD es fan des del fil del test: les que continuen al fil principal s'hi encallarien.
        static long Transport(DateTime inici, DateTime? fi, long? idVehicle) => App.BBDD.SaveTransportAsync(new Transport
        {
            dataHoraInici = inici,
            dataHoraFi = fi,
            tancat = fi != null,
            esLocal = 1,
            idTransportista = 1,
            idVehicle = idVehicle,
            tipusTransport = TipusTransport.Manual
        }).Result;

        /// <summary>
        /// Stores a local load of quantitat at place idLloc for transport idTransport, with
        /// valorNTotal as its nitrogen value. The list's N figure is the average of these values
        /// weighted by quantity.
        /// </summary>
        static void Carrega(long idTransport, long idLloc, float quantitat, double n)
            => App.BBDD.SaveCarregaAsync(new Carrega(idLloc, 1, idTransport, 1, quantitat) { esLocal = 1, valorNTotal = n }).Wait();

        /// <summary>
        /// Reads one place by id from the database. First throws if no place has that id.
        /// </summary>
        static Lloc Camp(long id) => App.BBDD.GetLlocsAsync(false).First(x => x.id == id);

        // Una descàrrega al camp, que hi suma el nitrogen com fa la pantalla de quantitat.
        static void Descarrega(long idTransport, long idCamp, float m3, float tones, float kgN, string grup = null)
        {
            // The field is read first because the unload copies its id, type, surface and name.
            // superficie.Value throws if the field has no surface.
            Lloc camp = App.BBDD.GetLlocsAsync(false).First(x => x.id == idCamp);
            App.BBDD.SaveDescarregaAsync(new Descarrega(camp.id, camp.idTipusLloc, camp.superficie.Value, idTransport, null, grup)
            {
                aplicacioM3 = m3,
                aplicacioTones = tones,
                aplicacioKgN = kgN,
                nomLloc = camp.nom,
                esLocal = 1
            }).Wait();
            // Adds kgN to the field's stored nitrogen, starting from 0 when none is set. For
            // example, field 12 goes from 0 to 20.52, so deleting the unload later must bring it
            // back to 0.
            camp.nitrogen = (camp.nitrogen ?? 0) + kgN;
            App.BBDD.SaveLlocAsync(camp).Wait();
        }

        // El que fan les pàgines quan canvien els transports: la llista es torna a llegir.
        static string Actualitza()
        {
            // Sends the transports-refresh message on the main thread, then returns the screen
            // through show.
            Principal(() => WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports")));
            return Entorn.Executa("show");
        }

        // Les pàgines d'una App anterior del mateix procés (un test anterior) encara reben missatges fins
        // que el recol·lector les treu: es treuen abans d'engegar.
        static void Inicia()
        {
            // Collect, wait for finalizers, then collect again. Objects that are freed only after
            // their finalizer runs are reclaimed in the second pass. Pages held only weakly by the
            // messenger are then gone before the new app starts.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Entorn.Inicia();
        }

        // Un nombre com el mostra el programa (en la cultura de l'idioma del transportista).
        static string N(double x) => x.ToString(Principal(() => System.Globalization.CultureInfo.CurrentCulture));

        // La llista, un cop acabada la baixada del login (els llocs hi han de ser).
        static string Login()
        {
            Inicia();
            Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar");
            return Entorn.Espera(p => p.Contains("Tot Actualitzat"));
        }

        // Obre una pàgina de transport: en mode manual, la pàgina busca el PLC dels vehicles i, sense cap
        // a l'abast, la llista avisa "Error PLC" (quan la cerca acaba).
        static string ObreTransport(params string[] ordres)
        {
            // Runs the commands, then waits for the PLC error dialog that opening a manual
            // transport produces. The screen is handed to Respon, which answers that dialog and
            // any that follow it.
            Entorn.Executa(ordres);
            return Respon(Entorn.Espera(p => p.Contains("*** Error PLC")));
        }

        // Els avisos que no són del que es prova: "Carregar ara?" en escollir vehicle i, en obrir un
        // transport en mode manual, la cerca de PLC que no en troba cap.
        static string Respon(string pantalla)
        {
            // Answers at most ten dialogs in a row. Only the text after the last *** marker is
            // checked, since that is the newest dialog. A load-now question gets No and a PLC
            // error gets OK. Anything else, including no dialog at all, ends the loop and returns
            // that screen. For example, a load-now question followed by a PLC error takes two
            // rounds.
            for (int i = 0; i < 10; i++)
            {
                int d = pantalla.LastIndexOf("*** ");
                if (d >= 0 && pantalla.Substring(d).StartsWith("*** Carregar ara?"))
                    pantalla = Entorn.Executa("answer No");
                else if (d >= 0 && pantalla.Substring(d).StartsWith("*** Error PLC"))
                    pantalla = Entorn.Executa("answer OK");
                else
                    break;
            }
            return pantalla;
        }

        [Fact]
        public void LaLlistaAgrupaPerDiaIEsRefrescaNomesAmbXarxa()
        {
            Login();
            DateTime ahir = DateTime.Today.AddDays(-1);
            // Three transports are stored. Yesterday's runs 08:00 to 09:30, is closed and has two
            // loads and one unload. Today's starts at 07:00, is open and has no vehicle. The third
            // runs from 06:00 the day before yesterday to 08:30 yesterday, which is 26 h 30 min.
            long t = Transport(ahir.AddHours(8), ahir.AddHours(9).AddMinutes(30), 1);
            Carrega(t, 1, 12, 3.42);
            Carrega(t, 2, 8, 4);
            Descarrega(t, 10, 20, 0, 70);
            Transport(DateTime.Today.AddHours(7), null, null);
            Transport(ahir.AddDays(-1).AddHours(6), ahir.AddHours(8).AddMinutes(30), 1);

            string pantalla = Actualitza();
            Assert.Contains("Tot Actualitzat", pantalla);
            Assert.Contains("# " + DateTime.Today.ToString("dd/MM/yyyy"), pantalla);
            Assert.Contains("07:00 | En curs | No té origen | No té destí", pantalla);
            Assert.Contains("# " + ahir.ToString("dd/MM/yyyy"), pantalla);
            // Mitjana N = (12·3,42 + 8·4) / 20 = 3,652.
            Assert.Contains("08:00 | 1h 30m | Granja Bellavista, Granja Cal Ros | Sucs 1 | 20 | m³ | N: " + N(3.65), pantalla);
            // Today's 07:00 entry must come before yesterday's 08:00 entry, so the newest day is
            // listed first.
            Assert.True(pantalla.IndexOf("07:00") < pantalla.IndexOf("08:00"));
            Assert.Contains("06:00 | 26h 30m", pantalla);

            // Without network the pull-to-refresh is refused with a notice. After the network
            // returns, a second refresh must finish and keep the entries.
            pantalla = Entorn.Executa("network off", "refresh");
            Assert.Contains("No pots actualitzar la llista", pantalla);
            Entorn.Executa("answer OK", "network on");
            Entorn.Executa("refresh");
            pantalla = Entorn.Espera(p => !p.Contains("(refreshing)"));
            Assert.DoesNotContain("(refreshing)", pantalla);
            Assert.Contains("08:00 | 1h 30m", pantalla);
            Assert.DoesNotContain("No pots actualitzar", pantalla);
        }

        [Fact]
        public void EnBaixarLaLlistaEsDemanenElsTransportsMesVells()
        {
            Inicia();
            // Posts 23 closed one-hour transports to the server before logging in, one per day
            // going back from yesterday. EnsureSuccessStatusCode stops the test at the first
            // rejected post.
            using (var http = Http())
                for (int i = 0; i < 23; i++)
                {
                    DateTime inici = DateTime.Today.AddDays(-i - 1).AddHours(8);
                    string cos = "{\"dataHoraInici\":\"" + inici.ToString("s") + "\",\"dataHoraFi\":\"" + inici.AddHours(1).ToString("s") + "\",\"idVehicle\":1,\"carregues\":[],\"descarregues\":[]}";
                    http.PostAsync(Entorn.Url + "transports", new StringContent(cos, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
                }
            // La llista es torna a llegir quan acaba la baixada del login, sense estirar-la.
            Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar");
            Assert.Contains("  20. ", Entorn.Espera(p => p.Contains("  20. ")));
            // Only 20 transports are stored after login, so the remaining three can only come from
            // the scroll below.
            Assert.Equal(20, App.BBDD.obtenirTransports().Count);

            // Scrolling to the end of the list fetches the older transports. The oldest one,
            // posted with i = 22, starts AddDays(-23), so its day heading must appear once entry
            // 23 is shown.
            Entorn.Executa("scroll");
            Assert.Contains("# " + DateTime.Today.AddDays(-23).ToString("dd/MM/yyyy"), Entorn.Espera(p => p.Contains("  23. ")));
            Assert.Equal(23, App.BBDD.obtenirTransports().Count);
        }

        [Fact]
        public void SenseElPermisDeLocalitzacioElBotoDePermisosElDemana()
        {
            Inicia();
            // Location is denied before login, so the list shows the permissions button and
            // disables the new-transport button.
            Entorn.Executa("permission LocationAlways denied");
            string pantalla = Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar");
            Assert.Contains("[button botoPermisos: Revisa els permisos]", pantalla);
            Assert.Contains("[button botoNou: Nou transport] (disabled)", pantalla);

            // Encara denegat: s'obre la configuració de l'app; un cop concedit, el botó desapareix.
            pantalla = Entorn.Executa("tap Revisa els permisos");
            Assert.Contains("the phone opens the app's settings", pantalla);
            Assert.Contains("[button botoNou: Nou transport] (disabled)", pantalla);
            // Granting the permission and tapping again enables new transport and removes the
            // permissions button.
            pantalla = Entorn.Executa("permission LocationAlways granted", "tap Revisa els permisos");
            Assert.Contains("[button botoNou: Nou transport]", pantalla);
            Assert.DoesNotContain("(disabled)", pantalla);
            Assert.DoesNotContain("Revisa els permisos", pantalla);
        }

        [Fact]
        public void NouTransportElCreaIObreLaSevaPantallaOContinuaElQueEsObert()
        {
            Login();
            string pantalla = ObreTransport("tap Nou transport");
            Assert.StartsWith("[TransportPage]", pantalla);
            Assert.Contains("[button vehicleNoSeleccionat: Escull el vehicle]", pantalla);
            // The open transport in the database must be the one the app holds as current.
            Transport obert = App.BBDD.ThereIsTransportStarted().Result;
            Assert.Equal(obert.id, Principal(() => App.transportActual.id));

            // Asking for a new transport while one is open brings up a prompt. Answering Sí
            // reopens that same transport, and the database still holds only it.
            pantalla = Entorn.Executa("back", "tap Nou transport");
            Assert.Contains("Tens un transport iniciat", pantalla);
            pantalla = ObreTransport("answer Sí");
            Assert.StartsWith("[TransportPage]", pantalla);
            Assert.Equal(obert.id, Principal(() => App.transportActual.id));
            var transports = App.BBDD.obtenirTransports();
            Assert.Equal(new[] { obert.id }, transports.Select(x => x.id));
        }

        [Fact]
        public void UnTransportTancatSObreNomesPerLlegirAmbLaResincronitzacio()
        {
            Login();
            // A closed transport today from 08:00 to 09:00 with vehicle 1, one load and one
            // unload.
            long t = Transport(DateTime.Today.AddHours(8), DateTime.Today.AddHours(9), 1);
            Carrega(t, 1, 12, 3.42);
            Descarrega(t, 12, 12, 0, 41);
            Actualitza();

            // A closed transport opens with the resync toolbar item and without any button that
            // changes the vehicle or places. The app must also mark it as a finished manual
            // transport.
            string pantalla = ObreTransport("row 1");
            Assert.StartsWith("[TransportPage]", pantalla);
            Assert.Contains("toolbar: [Sincronitzar]", pantalla);
            Assert.Contains("Cisterna 20", pantalla);
            Assert.Contains("Granja Bellavista", pantalla);
            Assert.Contains("Raimat Nord", pantalla);
            Assert.DoesNotContain("Escull el vehicle", pantalla);
            Assert.DoesNotContain("[button botoLlocCarrega", pantalla);
            Assert.DoesNotContain("[button botoLlocDescarrega", pantalla);
            Assert.DoesNotContain("[button vehicleSeleccionat", pantalla);
            Assert.True(Principal(() => App.transportActual.finalitzatTransportManual));

            // Un transport obert s'obre per editar.
            Entorn.Executa("back");
            // An open transport at 10:00 is listed above the closed 08:00 one, so row 1 now opens
            // it for editing.
            Transport(DateTime.Today.AddHours(10), null, null);
            Actualitza();
            pantalla = ObreTransport("row 1");
            Assert.Contains("[button vehicleNoSeleccionat: Escull el vehicle]", pantalla);
            Assert.DoesNotContain("Sincronitzar", pantalla);
        }

        [Fact]
        public void NomesEsPotEliminarUnTransportSenseCarrega()
        {
            Login();
            // The 08:00 transport has a load and the 10:00 one has none. The newer one is listed
            // first, so row 2 is the loaded one and its deletion is refused, while row 1 is
            // deleted.
            long ambCarrega = Transport(DateTime.Today.AddHours(8), null, 1);
            Carrega(ambCarrega, 1, 12, 3.42);
            long buit = Transport(DateTime.Today.AddHours(10), null, null);
            Actualitza();

            string pantalla = Entorn.Executa("action 2 Eliminar");
            Assert.Contains("Acció no permesa", pantalla);
            Entorn.Executa("answer OK");
            pantalla = Entorn.Executa("action 1 Eliminar");
            Assert.DoesNotContain("10:00", pantalla);
            Assert.Contains("08:00", pantalla);
            Assert.Equal(new[] { ambCarrega }, App.BBDD.obtenirTransports().Select(x => x.id));
        }

        [Fact]
        public void ElVehicleEscollitArribaAlTransportIALaBarraDeCarrega()
        {
            Login();
            ObreTransport("tap Nou transport");
            Entorn.Executa("tap Escull el vehicle");
            // Choosing vehicle row 2 asks whether to load now, and Respon answers No. The page
            // then shows the vehicle with an empty load bar in tonnes, and both the stored
            // transport and App.vehicleEscollit must point to vehicle 2.
            string pantalla = Entorn.Executa("row 2");
            Assert.Contains("Carregar ara?", pantalla);
            pantalla = Respon(pantalla);
            Assert.StartsWith("[TransportPage]", pantalla);
            Assert.Contains("[button vehicleSeleccionat: Bolquet]", pantalla);
            Assert.Contains("Càrrega: 0 de 12 Tn - 0 %", pantalla);
            long id = Principal(() => App.transportActual.id);
            Assert.Equal(2, App.BBDD.GetTransportMontatAsync(id).idVehicle);
            Assert.Equal(2, Principal(() => App.vehicleEscollit.id));

            // Esborrat el vehicle sense xarxa amb el transport ja descarregat en part: en tornar la
            // xarxa la cua s'envia, i el transport s'obre i en demana un altre.
            Carrega(id, 1, 12, 3.42);
            Descarrega(id, 12, 5, 0, 17);
            // Deleting the vehicle offline queues the deletion. Turning the network on and running
            // the sleep and resume commands sends the queue, which must then be empty. The two
            // final backs return from the vehicle list and the profile to the transport list.
            Entorn.Executa("back", "tap Perfil", "tap Vehicles", "network off", "action 2 Eliminar", "network on", "sleep", "resume", "back", "back");
            Assert.Empty(App.BBDD.GetSincronitzacionsAsync().Result);
            pantalla = ObreTransport("row 1");
            Assert.StartsWith("[TransportPage]", pantalla);
            Assert.Contains("[button vehicleNoSeleccionat: Escull el vehicle]", pantalla);
        }

        [Fact]
        public void LaLlistaDeVehiclesCreaIEsborraVehiclesAmbXarxaISenseXarxa()
        {
            Login();
            ObreTransport("tap Nou transport");
            // Creates a vehicle with network from a transport. The plate is typed with spaces and
            // must be stored without them, so L 9999 ZZ becomes L9999ZZ. Unit 7 must reach the
            // server as alias 7.
            Entorn.Executa("tap Escull el vehicle", "tap Nou vehicle", "type #1 L 9999 ZZ", "type entryVolum 14", "pick unitatsVehicle 7");
            string pantalla = Entorn.Executa("tap Crear vehicle");
            Assert.Contains("Vehicle creat", pantalla);
            // Answering Sí after creation leads to the VehicleHoraris page for the new vehicle.
            pantalla = Respon(Entorn.Executa("answer Sí"));
            Assert.StartsWith("[VehicleHoraris]", pantalla);
            Assert.Contains("Matrícula: L9999ZZ / Volum: 14m³", pantalla);
            using (var http = Http())
                Assert.Contains(JArray.Parse(http.GetStringAsync(Entorn.Url + "transportistes/1/vehicles").Result), v => (string)v["matricula"] == "L9999ZZ" && (string)v["alias"] == "7");

            // Sense xarxa, el vehicle es desa al telèfon i s'envia més tard.
            Assert.Contains("Matrícula: L9999ZZ | Capacitat: 14m³", Entorn.Executa("back", "back"));
            // Offline, the second vehicle is stored on the phone and a POST for the Vehicle table
            // waits in the sync queue.
            pantalla = Respon(Entorn.Executa("network off", "tap Nou vehicle", "type #1 L 8888 YY", "type entryVolum 10", "pick unitatsVehicle 8", "tap Crear vehicle"));
            pantalla = Respon(Entorn.Executa("answer D'acord"));
            Assert.StartsWith("[LlistatVehiclesPage]", pantalla);
            Assert.Contains("Matrícula: L8888YY", pantalla);
            var cua = App.BBDD.GetSincronitzacionsAsync().Result;
            Assert.Contains(cua, s => s.taula == "zaldator.Vehicle" && s.servei == "POST");

            // Esborrar: fora del telèfon i, amb xarxa, del servidor.
            pantalla = Entorn.Executa("network on", "action 2 Eliminar");
            Assert.DoesNotContain("Bolquet", pantalla);
            using (var http = Http())
                Assert.Contains(JArray.Parse(http.GetStringAsync(Entorn.Url + "transportistes/1/vehicles").Result), v => (long)v["id"] == 2 && v["dataBaixa"].Type != JTokenType.Null);
        }

        [Fact]
        public void UnVehicleNouAmbXarxaTornaALaLlistaIAmbUnaUnitatRepetidaOSenseVolumEsPotTornarAProvar()
        {
            Login();
            // A vehicle created with network from the profile's vehicle list returns to that list
            // after answering No and then D'acord.
            Entorn.Executa("tap Perfil", "tap Vehicles", "tap Nou vehicle", "type #1 L 9999 ZZ", "type entryVolum 14", "pick unitatsVehicle 7", "tap Crear vehicle", "answer No");
            string pantalla = Entorn.Executa("answer D'acord");
            Assert.StartsWith("[LlistatVehiclesPage]", pantalla);
            Assert.Contains("Matrícula: L9999ZZ", pantalla);

            // La unitat 7 ja existeix: l'avís, i la pàgina resta oberta amb el botó.
            pantalla = Entorn.Executa("tap Nou vehicle", "type #1 L 7777 XX", "type entryVolum 11", "pick unitatsVehicle 7", "tap Crear vehicle");
            Assert.Contains("La unitat indicada ja existeix", pantalla);
            pantalla = Entorn.Executa("answer D'acord");
            Assert.StartsWith("[NouVehiclePage]", pantalla);
            Assert.Contains("[button botoCrearVehicle: Crear vehicle]", pantalla);

            // Sense volum: l'avís d'error, i el botó torna.
            pantalla = Entorn.Executa("type entryVolum ", "pick unitatsVehicle 6", "tap Crear vehicle");
            Assert.Contains("*** Error Vehicle", pantalla);
            Assert.Contains("[button botoCrearVehicle: Crear vehicle]", Entorn.Executa("answer D'acord"));
        }

        [Fact]
        public void UnVehicleNouSenseXarxaDesDUnTransportSenseVehicleTeLaSevaCapacitatIArribaAlServidor()
        {
            Login();
            ObreTransport("tap Nou transport");
            // Offline creation from a transport without a vehicle. After D'acord, the vehicle list
            // shows the new vehicle with its capacity, and no load-now question follows.
            string pantalla = Entorn.Executa("tap Escull el vehicle", "network off", "tap Nou vehicle", "type #1 L 8888 YY", "type entryVolum 14", "pick unitatsVehicle 8", "tap Crear vehicle", "answer D'acord");
            Assert.Contains("Matrícula: L8888YY | Capacitat: 14m³", pantalla);
            Assert.DoesNotContain("Carregar ara?", pantalla);

            // Amb xarxa, la cua s'envia i el transport (encara sense vehicle) s'obre.
            Entorn.Executa("back", "back", "network on", "sleep", "resume");
            using (var http = Http())
            {
                // The server's vehicle list must contain the plate with volume 14. The assert
                // repeats the check after Espera, so the test fails if waiting ended without it.
                Func<bool> arribat = () => JArray.Parse(http.GetStringAsync(Entorn.Url + "transportistes/1/vehicles").Result).Any(v => (string)v["matricula"] == "L8888YY" && (double)v["volum"] == 14);
                Entorn.Espera(_ => arribat());
                Assert.True(arribat());
            }
            Assert.Contains("[button vehicleNoSeleccionat: Escull el vehicle]", ObreTransport("row 1"));
        }

        [Fact]
        public void LesPantallesDeTransportQueEsDeixenNoPreguntenEnEscollirVehicle()
        {
            Login();
            // Opens three transport pages in turn and leaves each one. Choosing a vehicle on the
            // last page must ask once, and after answering No, the pages left behind must not ask
            // again.
            ObreTransport("tap Nou transport");
            Entorn.Executa("back");
            ObreTransport("row 1");
            Entorn.Executa("back");
            ObreTransport("row 1");
            Assert.Contains("*** Carregar ara?", Entorn.Executa("tap Escull el vehicle", "row 1"));
            Assert.DoesNotContain("*** Carregar ara?", Entorn.Executa("answer No"));
        }

        [Fact]
        public void RepetirLaCarregaSenseVehiclePrenElDelTransportAnterior()
        {
            Login();
            // An earlier closed transport of today used vehicle 1 and loaded 12 m³ at place 1.
            long anterior = Transport(DateTime.Today.AddHours(6), DateTime.Today.AddHours(7), 1);
            Carrega(anterior, 1, 12, 3.42);
            // Un lloc de càrrega sense coordenades no té distància: no impedeix repetir.
            App.BBDD.execSQL("UPDATE Lloc SET latitud = NULL, longitud = NULL WHERE id = 1");
            ObreTransport("tap Nou transport");
            // With no vehicle chosen, repeating takes vehicle 1 from the earlier transport and
            // shows 12 of 20 m³. The unload button line must end right after its label.
            string pantalla = Entorn.Executa("tap Repeteix l'última càrrega");
            Assert.Contains("[button vehicleSeleccionat: Cisterna 20]", pantalla);
            Assert.Contains("Càrrega: 12 de 20 m³", pantalla);
            Assert.Contains("[button botoLlocDescarrega: Lloc Descàrrega]\n", pantalla);
            Assert.Equal(1, App.BBDD.GetTransportMontatAsync(Principal(() => App.transportActual.id)).idVehicle);
        }

        [Fact]
        public void UnTransportAmbDataTriadaDesaLesCarreguesAlSeuDia()
        {
            Login();
            DateTime dia = DateTime.Today.AddDays(-3);
            // Four taps and the debug button switch on debug mode. Then the manual transport date
            // is set to three days back.
            Entorn.Executa("tap Perfil", "tap clicsDebug", "tap clicsDebug", "tap clicsDebug", "tap clicsDebug", "tap botoDebug", "back", "date dataTransportManual " + dia.ToString("yyyy-MM-dd"));
            ObreTransport("tap Nou transport");
            Respon(Entorn.Executa("tap Escull el vehicle", "row 1"));
            // Picks a load place, confirms, and takes the last reading, which stores exactly one
            // load. Its date must be the chosen day, not today.
            Entorn.Executa("tap botoLlocCarrega", "row 1", "answer Sí", "tap botoUltimaLectura", "tap OK");
            var carrega = Assert.Single(App.BBDD.GetCarreguesTransportAsync(Principal(() => App.transportActual.id)));
            Assert.Equal(dia, carrega.dataHora.Value.Date);
        }

        [Fact]
        public void LaBarraDeCarregaRestaLesDescarreguesEnLaUnitatDelVehicle()
        {
            Login();
            // m³: 12 + 3,456 (3,46) − 5 m³ (les 99 t no compten) = 10,46 de 20.
            long t = Transport(DateTime.Today.AddHours(8), null, 1);
            Carrega(t, 1, 12, 3.42);
            Carrega(t, 2, 3.456f, 3.42);
            Descarrega(t, 12, 5, 99, 17);
            Actualitza();
            string pantalla = ObreTransport("row 1");
            // 10.46 of 20 m³ is 52.3 %, shown as 52. N formats the number in the app's culture, so
            // the decimal separator matches the screen.
            Assert.Contains("Càrrega: " + N(10.46) + " de 20 m³ - 52", pantalla);
            Assert.Contains("[progress progresCarregaVehicle: 52%]", pantalla);

            // Tones: 12 − 3 t (els 99 m³ no compten) = 9 de 12.
            Entorn.Executa("back");
            long t2 = Transport(DateTime.Today.AddHours(9), null, 2);
            Carrega(t2, 1, 12, 3.42);
            Descarrega(t2, 12, 99, 3, 10);
            Actualitza();
            pantalla = ObreTransport("row 1");
            // 12 − 3 = 9 of 12 t, which is 75 %.
            Assert.Contains("Càrrega: 9 de 12 Tn - 75", pantalla);
        }

        [Fact]
        public void EliminarCarreguesIDescarreguesTornaElNitrogenAlsCamps()
        {
            Login();
            // Two loads of 12 and 4 m³ are stored. There is one single unload on field 12, and two
            // unloads grouped as grup-1 on fields 10 and 11. Each unload adds its kgN to its own
            // field.
            long t = Transport(DateTime.Today.AddHours(8), null, 1);
            Carrega(t, 1, 12, 3.42);
            Carrega(t, 2, 4, 3.42);
            Descarrega(t, 12, 6, 0, 20.52f);
            Descarrega(t, 10, 3, 0, 10.26f, "grup-1");
            Descarrega(t, 11, 2, 0, 6.84f, "grup-1");
            Actualitza();
            ObreTransport("row 1");

            // Descàrrega sola: el seu nitrogen torna al camp.
            string pantalla = Entorn.Executa("action llistaDescarregues 1 Eliminar");
            // Field 12 held 20.52 kg N and must be back to 0 within two decimals. Two unloads are
            // left.
            Assert.Equal(0, Camp(12).nitrogen.Value, 2);
            Assert.Equal(2, App.BBDD.GetDescarreguesTransportAsync(t).Count);

            // Descàrrega d'una agrupació: es pregunta i s'eliminen totes les del grup.
            pantalla = Entorn.Executa("action llistaDescarregues 1 Eliminar");
            Assert.Contains("Eliminació Múltiple", pantalla);
            Entorn.Executa("answer Sí");
            Assert.Empty(App.BBDD.GetDescarreguesTransportAsync(t));
            Assert.Equal(0, Camp(10).nitrogen.Value, 2);
            Assert.Equal(0, Camp(11).nitrogen.Value, 2);

            // Deleting the first load of 12 m³ leaves one load. With no unloads left, the bar
            // drops to 4 of 20 m³.
            pantalla = Entorn.Executa("action llistaCarregues 1 Eliminar");
            Assert.Single(App.BBDD.GetCarreguesTransportAsync(t));
            Assert.Contains("Càrrega: 4 de 20 m³", pantalla);
        }

        [Fact]
        public void EsRepeteixenLesCarreguesDelTransportAnteriorDelDia()
        {
            Login();
            // An earlier closed transport of today with vehicle 1. It loaded 12 m³ at place 1 and
            // 6 m³ at place 2.
            long anterior = Transport(DateTime.Today.AddHours(6), DateTime.Today.AddHours(7), 1);
            Carrega(anterior, 1, 12, 3.42);
            Carrega(anterior, 2, 6, 4);
            ObreTransport("tap Nou transport");
            Entorn.Executa("tap Escull el vehicle");
            string pantalla = Respon(Entorn.Executa("row 1"));
            Assert.Contains("[button botoRepetirCarrega: Repeteix l'última càrrega]", pantalla);

            // Lluny dels llocs de càrrega del transport anterior no es repeteix.
            pantalla = Entorn.Executa("gps 41.70 0.70", "tap Repeteix l'última càrrega");
            Assert.Contains("No pots carregar", pantalla);
            // Moves the GPS back near the loading places. The refused attempt must have stored no
            // load.
            Entorn.Executa("answer OK", "gps 41.6176 0.6200");
            Assert.Empty(App.BBDD.GetCarreguesTransportAsync(Principal(() => App.transportActual.id)));

            // Repeating copies both loads, 12 and 6 m³ when ordered by place, which gives 18 of 20
            // m³, or 90 %.
            pantalla = Entorn.Executa("tap Repeteix l'última càrrega");
            long id = Principal(() => App.transportActual.id);
            var carregues = App.BBDD.GetCarreguesTransportAsync(id);
            Assert.Equal(new[] { 12f, 6f }, carregues.OrderBy(c => c.idLloc).Select(c => c.quantitatCarregada.Value));
            Assert.Contains("Càrrega: 18 de 20 m³ - 90", pantalla);
        }

        [Fact]
        public void LaPrimeraCarregaDelDiaSenseXarxaDeixaElCorreuEnCua()
        {
            Login();
            ObreTransport("tap Nou transport");
            // The network goes off after the transport opens, so the first load of the day is
            // stored offline.
            Entorn.Executa("network off");
            long id = Principal(() => App.transportActual.id);
            Carrega(id, 1, 12, 3.42);
            // The single-transport refresh message makes the app react to the new load. A
            // MailPrimerTransport entry must then wait in the sync queue.
            Principal(() => WeakReferenceMessenger.Default.Send(new ActualitzaTransportMessage("actualitzaTransport")));
            Entorn.Executa("show");
            Assert.Contains(App.BBDD.GetSincronitzacionsAsync().Result, s => s.servei == "MailPrimerTransport");
        }

        [Fact]
        public void LInformeDelDiaEnviaPerCorreuElsTransportsTancatsDelDia()
        {
            Login();
            DateTime ahir = DateTime.Today.AddDays(-1);
            // Yesterday holds one closed transport with a load and an unload, plus one open
            // transport. The day header's report button asks for confirmation, then mails the
            // day's closed transports. The mail must name the day and the unload field.
            long t = Transport(ahir.AddHours(8), ahir.AddHours(9), 1);
            Carrega(t, 1, 12, 3.42);
            Descarrega(t, 12, 12, 0, 41);
            Transport(ahir.AddHours(11), null, null);
            string pantalla = Actualitza();

            // El botó de la capçalera del dia
            pantalla = Entorn.Executa("tap Informe");
            Assert.Contains("Estàs segur?", pantalla);
            pantalla = Entorn.Executa("answer Sí");
            Assert.Contains("Mail Enviat", pantalla);
            string correus = Entorn.Correus();
            Assert.Contains("Del dia " + ahir.ToString("dd/MM/yyyy"), correus);
            Assert.Contains("Raimat Nord", correus);
        }
    }
}
