/*
 * Drives the app's profile page end to end through a scripted host. Each test logs in with the
 * shared test account, sends text commands through Entorn.Executa and asserts on the returned
 * screen text, on the InfoApp settings the app has stored, or on static App state read on the
 * host's main thread. A small HTTP helper talks to the test server directly with Basic
 * credentials, so a test can change server data behind the app's back and then check that syncing,
 * the counter comparison or the language setting picks it up. Order inside a test matters: server
 * changes come before the tap that should fetch them, and Desat pauses briefly before reading
 * stored settings.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using HostAndroid;
using Xunit;
using zaldator;

namespace Tests
{
    /// <summary>
    /// The profile page (the transport list's "Perfil") and what it opens.
    /// </summary>
    public class PerfilTests
    {
        /// <summary>
        /// Logs in and opens the profile page. The returned profile screen is mostly ignored by
        /// callers, which send their own commands next.
        /// </summary>
        static string Perfil()
        {
            Entorn.Login();
            return Entorn.Executa("tap Perfil");
        }

        /// <summary>
        /// Sends one request straight to the test server. Basic auth is built from the shared
        /// account's email and password, joined by a colon and Base64-encoded as the scheme
        /// requires. A body is attached only when json is given, so GET calls send none. The call
        /// blocks on Send and on reading the body, and it returns the response text whatever the
        /// status code, so a rejected request does not stop the test here.
        /// </summary>
        static string Envia(HttpMethod metode, string ruta, string json = null)
        {
            using var client = new HttpClient();
            var peticio = new HttpRequestMessage(metode, Entorn.Url + ruta);
            peticio.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Entorn.Email + ":" + Entorn.Contrasenya)));
            if (json != null)
                peticio.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return client.Send(peticio).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Creates one more vehicle on the server under the test account, so the server then holds
        /// one vehicle the app has not downloaded. The counter test depends on this to move the
        /// server count from 2 to 3.
        /// </summary>
        static string NouVehicleAlServidor() => Envia(HttpMethod.Post, "vehicles", "{\"matricula\":\"L9999ZZ\",\"nom\":\"Remolc\",\"alias\":\"9\",\"volum\":10}");

        /// <summary>
        /// Runs f on the host's main thread through Host.Fil and returns its result. Settings, the
        /// database and App flags are read this way in these tests.
        /// </summary>
        static T App<T>(Func<T> f) => Host.Fil.Executa(f);

        static InfoApp Desat()
        {
            // Pauses 300 ms so a setting just changed on screen has time to be stored, then reads
            // the current InfoApp instance on the main thread.
            Thread.Sleep(300);
            return App(() => InfoApp.instancia);
        }

        [Fact]
        public void MostraLaVersioElTransportistaIElQueHiHaDesat()
        {
            Entorn.Login();
            // Sets enviaDARP directly in the database before the page opens. The checked switch on
            // screen can then only come from the stored value.
            App(() => { zaldator.App.BBDD.execSQL("UPDATE InfoApp SET enviaDARP = 1"); return 0; });
            string pantalla = Entorn.Executa("tap Perfil");
            Assert.StartsWith("[InfoUsuariPage]", pantalla);
            Assert.Contains("Versió 1.0.0", pantalla);
            Assert.Contains("Transports Segrià", pantalla);
            Assert.Contains("[picker \"Mode de funcionament\": Manual]", pantalla);
            Assert.Contains("[picker \"Idioma\": Català]", pantalla);
            Assert.Contains("[check: on]", pantalla);
            // El valor desat es mostra sense tornar-lo a desar
            Assert.True(Desat().enviaDARP);
        }

        [Fact]
        public void ElModeEsDesaILaLlistaElFaServir()
        {
            Perfil();
            // Picks entry 3 of the first picker, the mode picker. The stored mode must become
            // AutoSensorsCD, and back on the transport list the automatic-mode text must replace
            // the new-transport button.
            Entorn.Executa("pick #1 3");
            Assert.Equal("AutoSensorsCD", Desat().modeFuncionamentApp);
            string llista = Entorn.Executa("back");
            Assert.Contains("el mode automàtic", llista);
            Assert.DoesNotContain("Nou transport", llista);
        }

        [Fact]
        public void LIdiomaCanviaElsTextosAvisaElServidorIEsConservaAlTornarAEngegar()
        {
            Perfil();
            // Choosing entry 2 of the language picker returns straight to the transport list,
            // which must already be in Spanish. The server's login response must then carry the
            // code es, which shows the choice was sent to the server.
            string llista = Entorn.Executa("pick Idioma 2");
            Assert.StartsWith("[LlistatTransportsPage]", llista);
            Assert.Contains("Todo Actualizado", llista);
            Assert.Contains("\"llenguatge\":\"es\"", Envia(HttpMethod.Get, "transportistes/login"));

            // Restarts the app through the host, then looks up a translation on the new instance.
            // The Spanish choice must therefore survive the restart, and the picker must still
            // show it after a fresh login.
            Host.Inicia();
            Assert.Equal("Sincronizar", App(() => zaldator.App.traduirPerClau("Sincronitzar")));
            Assert.Contains("[picker \"Idioma\": Castellano]", Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar", "tap Perfil"));
        }

        [Fact]
        public void ElsInterruptorsEsDesenIAmbDARPEnModeManualEsVigilaElVehicle()
        {
            Perfil();
            // Triar el vehicle amb beacon (torna al perfil)
            Entorn.Executa("tap Vehicles", "row 1");
            // Turns on the first switch, which stores enviaDARP. With the mode left as it is, a
            // signal from the chosen vehicle's beacon must set estaAlVehicle. After the switch is
            // turned off, the same beacon signal must leave it false.
            Entorn.Executa("check #1 on");
            Assert.True(Desat().enviaDARP);
            Entorn.Executa("beacon F7826DA6-BC5B-71E0-893E-4B6F4E6A0001");
            Assert.True(App(() => zaldator.App.estaAlVehicle));

            Entorn.Executa("check #1 off");
            Assert.False(Desat().enviaDARP);
            Entorn.Executa("beacon F7826DA6-BC5B-71E0-893E-4B6F4E6A0001");
            Assert.False(App(() => zaldator.App.estaAlVehicle));

            // La selecció automàtica només es veu en els modes automàtics sense conductímetre
            Entorn.Executa("pick #1 3", "check #2 on");
            Assert.True(Desat().seleccioAutomatica);
        }

        [Fact]
        public void SincronitzarBaixaElQueHaCanviatAlServidor()
        {
            Perfil();
            // The server gets a new vehicle after login, so only the explicit sync can bring it
            // into the vehicle list.
            NouVehicleAlServidor();
            Entorn.Executa("tap Sincronitzar");
            Assert.Contains("Remolc", Entorn.Executa("tap Vehicles"));
        }

        [Fact]
        public void EliminarLesDadesLocalsBuidaLaLlista()
        {
            // Starts the app without logging in, so the transport posted next is already on the
            // server when the login download runs.
            Entorn.Inicia();
            string avui = DateTime.Today.ToString("yyyy-MM-dd");
            // Posts a closed one-hour transport dated today, so the list shows an entry numbered 1
            // once the refresh has finished.
            Envia(HttpMethod.Post, "transports", "{\"dataHoraInici\":\"" + avui + "T08:00:00\",\"dataHoraFi\":\"" + avui + "T09:00:00\",\"idVehicle\":1,\"carregues\":[],\"descarregues\":[]}");
            Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar", "refresh");
            // Waits until the screen text no longer shows the refreshing marker before checking
            // the entry.
            string llista = Entorn.Espera(p => !p.Contains("(refreshing)"));
            Assert.Contains("  1. ", llista);

            // Deleting the local database from the profile and going back must leave the list with
            // no numbered entry and the vehicle table empty.
            llista = Entorn.Executa("tap Perfil", "tap Eliminar BBDD local", "back");
            Assert.DoesNotContain("  1. ", llista);
            Assert.Empty(App(() => zaldator.App.BBDD.GetVehiclesAsync().Result));
        }

        [Fact]
        public void ElsComptadorsEsComparenIEsRefrescaQuanNoQuadren()
        {
            Perfil();
            // Four quick taps on clicsDebug reveal the debug controls, and botoCheck compares the
            // server and app counts. With equal counts the dialog offers no refresh answer.
            string pantalla = Entorn.Executa("tap clicsDebug", "tap clicsDebug", "tap clicsDebug", "tap clicsDebug", "tap botoCheck");
            Assert.Contains("Vehicles al Servidor: 2 --- Vehicles a l'App: 2", pantalla);
            Assert.DoesNotContain("[Refrescar Dades]", pantalla);
            Entorn.Executa("answer OK");

            // Més lectures a l'App que al servidor també quadra
            zaldator.App.BBDD.SaveLecturaAsync(new Lectura { id = 999, dataHora = DateTime.Now }).Wait();
            Assert.DoesNotContain("[Refrescar Dades]", Entorn.Executa("tap botoCheck"));
            Entorn.Executa("answer OK");

            // After a server-only vehicle is added, the counts are 3 against 2 and the mismatch
            // must show. Answering the refresh option downloads again, and the counts then match
            // at 3.
            NouVehicleAlServidor();
            pantalla = Entorn.Executa("tap botoCheck");
            Assert.Contains("Vehicles al Servidor: 3 --- Vehicles a l'App: 2", pantalla);
            // La pàgina gira fins que la baixada acaba.
            Entorn.Executa("answer Refrescar Dades");
            Entorn.Espera(p => !p.Contains("[busy"));
            pantalla = Entorn.Executa("tap botoCheck");
            Assert.Contains("Vehicles al Servidor: 3 --- Vehicles a l'App: 3", pantalla);
        }

        [Fact]
        public void ObreElsVehicles()
        {
            Perfil();
            // The vehicle list must list both plates the test account has.
            string pantalla = Entorn.Executa("tap Vehicles");
            Assert.StartsWith("[LlistatVehiclesPage]", pantalla);
            Assert.Contains("L1234AB", pantalla);
            Assert.Contains("L5678CD", pantalla);
        }

        [Fact]
        public void ElMapaDeLlocsDeCarregaMostraLaInfoIElsCampsDelMateixPla()
        {
            Perfil();
            // The loading-site map shows one line per polygon and a heading per group. Tapping
            // polygon 1 opens a popup whose body is the text between the first two *** markers.
            // That body must name the site and a field on the same plan, but not a field from
            // another plan.
            string pantalla = Entorn.Executa("tap Llocs de càrrega");
            Assert.Contains("polygon 1: Granja Bellavista", pantalla);
            Assert.Contains("# Bellavista", pantalla);
            pantalla = Entorn.Executa("polygon 1");
            Assert.Contains("Granja Bellavista", pantalla.Split("***")[1]);
            Assert.Contains("Sucs 1", pantalla.Split("***")[1]);
            Assert.DoesNotContain("Raimat Nord", pantalla.Split("***")[1]);
        }

        [Fact]
        public void CadaLlocTeUnSolPoligonDespresDeCadaSincronitzacio()
        {
            Perfil();
            // Checks the map twice and syncs twice after each check. Each pass must still show
            // exactly two polygon lines, so a repeated download must replace polygons rather than
            // add copies.
            for (int i = 0; i < 2; i++)
            {
                string mapa = Entorn.Executa("tap Llocs de càrrega");
                Assert.Equal(2, mapa.Split('\n').Count(l => l.StartsWith("  polygon ")));
                Entorn.Executa("back", "tap Sincronitzar", "tap Sincronitzar");
            }
        }

        [Fact]
        public void ElMapaDeCampsMostraLaInfoDeCadaFilaILaLlistaSegueixLesRecarregues()
        {
            Perfil();
            // The unloading-site map. Row 1 is opened twice so that reopening the same row must
            // show the same popup body.
            string pantalla = Entorn.Executa("tap Llocs de descàrrega");
            Assert.Contains("polygon 1: Sucs 1", pantalla);
            Assert.Contains("# Finca Sucs", pantalla);
            // La mateixa fila dues vegades
            for (int i = 0; i < 2; i++)
            {
                pantalla = Entorn.Executa("row 1");
                Assert.Contains("Granja Bellavista", pantalla.Split("***")[1]);
                Assert.DoesNotContain("Granja Cal Ros", pantalla.Split("***")[1]);
                Entorn.Executa("answer D'acord");
            }

            // Deletes one field and clears another field's surface directly in the database on the
            // main thread. After a 200 ms pause it reloads the places into the map's single
            // instance, and the list under the map must follow.
            App(() =>
            {
                zaldator.App.BBDD.execSQL("DELETE FROM Lloc WHERE nom = 'Raimat Nord'");
                zaldator.App.BBDD.execSQL("UPDATE Lloc SET superficie = NULL WHERE nom = 'Sucs 1'");
                Thread.Sleep(200);
                zaldator.Utils.MapaZaldator.instancia.carregaLlocs();
                return 0;
            });
            // Only the text after the llistaGeneral list marker is checked, so names in the map
            // section above cannot satisfy the asserts.
            pantalla = Entorn.Executa("show").Split("[list llistaGeneral]")[1];
            Assert.Contains("Sucs 1", pantalla);
            Assert.DoesNotContain("Raimat Nord", pantalla);
            // Un camp sense superfície també mostra la seva info
            pantalla = Entorn.Executa("row 1");
            Assert.Contains("Superfície: N.D.", pantalla.Split("***")[1]);
        }

        [Fact]
        public void LaIncidenciaArribaAlServidorDeCorreu()
        {
            Perfil();
            // A unique text from a new GUID lets the check find this report among every mail the
            // test mail server has received.
            string text = "Incidencia " + Guid.NewGuid().ToString("N");
            Entorn.Executa("tap Reportar incidència", "type textReport " + text, "tap botoReportar");
            // After the confirmation the app stays on the profile page, and the mail body must
            // hold the text as one HTML paragraph.
            Assert.StartsWith("[InfoUsuariPage]", Entorn.Executa("answer OK"));
            Assert.Contains("<p>" + text + "</p>", Entorn.Correus());
        }

        [Fact]
        public void LInformeMensualEnviaElsTransportsTancatsDelMesODiuQueNoNhiHa()
        {
            Entorn.Inicia();
            // One closed transport runs from 20:15 on one day to 22:30 the next, which is 26 h 15
            // min. The month before has no closed transport.
            Envia(HttpMethod.Post, "transports", "{\"dataHoraInici\":\"2026-11-10T20:15:00\",\"dataHoraFi\":\"2026-11-11T22:30:00\",\"idVehicle\":1,\"carregues\":[],\"descarregues\":[]}");
            Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar", "tap Perfil", "tap Informe de transports");

            // A day in October selects that month, which holds no closed transport, so only the
            // notice appears and no mail is sent.
            string pantalla = Entorn.Executa("date dataMes 2026-10-20", "tap Enviar informe");
            Assert.Contains("No s'han trobat transports tancats al mes seleccionat", pantalla);
            Entorn.Executa("answer OK");

            pantalla = Entorn.Executa("date dataMes 2026-11-20", "tap Enviar informe");
            Assert.Contains("Mail Enviat", pantalla);
            string correus = Entorn.Correus();
            // Only the last mail, from its Subject header on, is checked, so earlier mails cannot
            // satisfy the asserts.
            string correu = correus.Substring(correus.LastIndexOf("Subject:"));
            Assert.Contains("Del mes 11/2026", correu);
            Assert.Contains("26h 15m", correu);
        }

        [Fact]
        public void LEstatDelsPermisosDiuElQueHiHa()
        {
            Perfil();
            // Denies the always-on location permission and turns Bluetooth off before opening the
            // status page, while the network stays connected.
            string pantalla = Entorn.Executa("permission LocationAlways denied", "bluetooth off", "tap Estat Permisos Zaldator");
            Assert.Contains("Connexió Internet: Connectat", pantalla);
            Assert.Contains("Ubicació GPS: Denegada", pantalla);
            Assert.Contains("Bluetooth: Deshabilitada", pantalla);
        }

        [Fact]
        public void QuatreTocsRapidsObrenElModeDepuracio()
        {
            Perfil();
            // Three taps leave the debug button hidden, and the fourth shows it as stopped.
            // Tapping it switches manual debug mode on, and the app's modeDebug flag must reflect
            // that.
            Assert.DoesNotContain("botoDebug", Entorn.Executa("tap clicsDebug", "tap clicsDebug", "tap clicsDebug"));
            Assert.Contains("[button botoDebug: Mode Manual: Parat]", Entorn.Executa("tap clicsDebug"));
            Assert.Contains("[button botoDebug: Mode Manual: Actiu]", Entorn.Executa("tap botoDebug"));
            Assert.True(App(() => zaldator.App.modeDebug));
        }

        [Fact]
        public void LaTramaIElCalibratgeDelPLC()
        {
            Perfil();
            // Picks mode entry 2 and connects the simulated PLC, then leaves and reopens the
            // profile page.
            Entorn.Executa("pick #1 2", "plc connect PLC001", "back", "tap Perfil");
            // El PLC llegeix trames mentre el mode automàtic treballa
            App(() => { Host.PLC.inicialitzaTascaDeLectura(); return 0; });
            Entorn.Executa("plc conductivity 42");
            // The frame the simulated PLC builds after conductivity 42 must appear whole in the
            // PLC data dialog, and the calibration screen must show the same reading in µS.
            string trama = Host.PLC.Trama();
            Assert.Contains(trama, Entorn.Executa("tap Dades PLC"));
            Entorn.Executa("answer OK");
            Assert.Contains("CON Actual: 42 µS", Entorn.Executa("tap Calibrar PLC"));
        }

        [Fact]
        public void TancarSessioBuidaLesDadesITornaAlLogin()
        {
            Perfil();
            // Logging out after visiting the loading-site map returns to the login page and clears
            // both the transporter row and the vehicles.
            Assert.StartsWith("[LoginPage]", Entorn.Executa("tap Llocs de càrrega", "back", "tap Tancar sessió"));
            Assert.Null(App(() => zaldator.App.BBDD.GetTransportista()));
            Assert.Empty(App(() => zaldator.App.BBDD.GetVehiclesAsync().Result));

            // Un altre transportista, sense llocs, no veu els del primer
            Entorn.Executa("type emailUsuari altre@agromap.example", "type pass altre2026", "tap Entrar");
            // A second account with no places must see no polygon at all, so the map keeps nothing
            // from the previous user.
            Assert.DoesNotContain("polygon", Entorn.Executa("tap Perfil", "tap Llocs de càrrega"));
        }

        [Fact]
        public void NoEsPotTancarLaSessioAmbCosesPerEnviar()
        {
            Perfil();
            // Un vehicle esborrat sense connexió queda a la cua
            Entorn.Executa("tap Vehicles", "network off", "action 2 Eliminar", "back");
            // While the deletion is still queued, logout is refused. The page stays open with a
            // warning, and the transporter row is kept.
            string pantalla = Entorn.Executa("tap Tancar sessió");
            Assert.StartsWith("[InfoUsuariPage]", pantalla);
            Assert.Contains("Encara existeixen dades per a l'enviament", pantalla);
            Assert.NotNull(App(() => zaldator.App.BBDD.GetTransportista()));
        }
    }
}
