/*
 * Checks login, the data download, the offline sync queue, the log and mail by driving the host
 * with text commands and asserting on the screen text each returns. Every test first calls
 * Entorn.Login or Entorn.Inicia, which restart the server from its seed and the program on a new
 * local folder, so no test inherits another's data. Servidor reads what the server holds, and Cua
 * reads what is still waiting locally. Switching the network off and on decides whether a change
 * is sent at once or queued.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using HostAndroid;
using Newtonsoft.Json.Linq;
using Xunit;
using zaldator;

namespace Tests
{
    /// <summary>Login, the download, the offline queue, the log and mail, against the server stand-in.</summary>
    public class LoginSyncTests
    {
        static JToken Servidor(string ruta)
        {
            // A new client per call, with Basic auth built from the seed haulier's email and
            // password; the body is parsed as a JToken because some routes return an object and
            // others an array.
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Entorn.Email + ":" + Entorn.Contrasenya)));
            return JToken.Parse(http.GetStringAsync(Entorn.Url + ruta).Result);
        }

        /// <summary>
        /// Counts every queued row, of any table, on the host's thread; 0 means nothing is still
        /// waiting to reach the server.
        /// </summary>
        static int Cua() => Host.Fil.Executa(() => App.BBDD.GetSincronitzacionsAsync().Result.Count);

        [Fact]
        public void ElLoginAcceptatObreLaLlistaActualitzadaEnLIdiomaDelTransportistaIEngegaElGPS()
        {
            string pantalla = Entorn.Login();
            Assert.StartsWith("[LlistatTransportsPage]", pantalla);
            Assert.Contains("Tot Actualitzat", pantalla);
            Assert.Equal(1, Host.Fil.Executa(() => App.transportistaLoguejat.id));

            Entorn.Executa("gps 41.63 0.64");
            // The gps command moves the simulated position; the latitude is compared to six
            // decimal places.
            Assert.Equal(41.63, Host.Fil.Executa(() => App.localitzacio.Latitude), 6);
        }

        [Fact]
        public void ElLoginRebutjatHoDiu()
        {
            string pantalla = Entorn.Login("malament");
            Assert.StartsWith("[LoginPage]", pantalla);
            Assert.Contains("Mail i/o contrasenya incorrectes", pantalla);
        }

        [Fact]
        public void SenseXarxaDemanaConnectarSe()
        {
            Entorn.Inicia();
            string pantalla = Entorn.Executa("network off", "type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar");
            Assert.StartsWith("[LoginPage]", pantalla);
            Assert.Contains("Connectat a Internet per poder fer login", pantalla);
        }

        [Fact]
        public void UnaCridaFallidaMostraLErrorSenseLlancar()
        {
            Entorn.Inicia();
            // Nothing listens on port 1 of the loopback, so the login request fails; the test
            // checks that the failure ends as an error on the screen.
            Constants.urlServidor = "http://127.0.0.1:1/api/";
            string pantalla = Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar");
            Assert.StartsWith("[LoginPage]", pantalla);
            Assert.Contains("Error Entrant", pantalla);
        }

        [Fact]
        public void UnSegonLoginDelMateixTransportistaConservaElModeIElDUnAltreNoHeretaRes()
        {
            Entorn.Login();
            Entorn.Executa("tap Perfil", "pick \"Mode de funcionament\" AutoSensorsCD", "back");
            // Host.Inicia over the same App.localPath restarts the program on the local folder it
            // already has, as reopening the app would, unlike Entorn.Inicia, which takes a new
            // folder.
            Host.Inicia(App.localPath);
            string pantalla = Entorn.Executa("type emailUsuari " + Entorn.Email, "type pass " + Entorn.Contrasenya, "tap Entrar");
            Assert.StartsWith("[LlistatTransportsPage]", pantalla);
            Assert.Contains("Tot Actualitzat", pantalla);
            Assert.Equal(TipusTransport.AutoSensorsCD, App.modeFuncionamentApp);

            // Un altre transportista al mateix telèfon, sense tancar la sessió del primer
            Host.Inicia(App.localPath);
            // A second haulier logs in on that same folder; only their own vehicle may be listed
            // and the mode must fall back to Manual.
            pantalla = Entorn.Executa("type emailUsuari altre@agromap.example", "type pass altre2026", "tap Entrar", "tap Perfil", "tap Vehicles");
            Assert.Contains("Camio Altre", pantalla);
            Assert.DoesNotContain("Cisterna 20", pantalla);
            Assert.Equal(TipusTransport.Manual, App.modeFuncionamentApp);
            Assert.Equal(2, Host.Fil.Executa(() => App.BBDD.GetTransportista().id));
        }

        [Fact]
        public void LaBaixadaPortaLesDadesDelServidor()
        {
            Entorn.Login();
            // The counts the server reports are compared with what the login's download stored
            // locally.
            var servidor = Servidor("transportistes/1/numeroDades");
            Host.Fil.Executa(() =>
            {
                Assert.Equal((int)servidor["nVehicles"], App.BBDD.GetVehiclesAsync().Result.Count);
                Assert.Equal((int)servidor["nLlocs"], App.BBDD.totalLlocsApp());
                Assert.Equal((int)servidor["nUltimesLectures"], App.BBDD.GetLectures().Count);
                Assert.NotEmpty(App.BBDD.GetTipusProducte());
                Assert.NotEmpty(App.BBDD.GetValorsConcentracio());
            });
        }

        [Fact]
        public void UnVehicleEsborratSenseXarxaSEsborraAlServidorEnTornar()
        {
            Entorn.Login();
            // Deleting offline queues exactly one entry, and the server's dataBaixa for vehicle 2
            // stays null until that entry is sent.
            Entorn.Executa("tap Perfil", "tap Vehicles", "network off", "action llistaVehicles 2 Eliminar");
            Assert.Equal(1, Cua());
            Assert.Null((string)Servidor("transportistes/1/vehicles").Single(v => (long)v["id"] == 2)["dataBaixa"]);

            // Going to sleep and resuming with the network back sends the queue; afterwards the
            // server has a dataBaixa for vehicle 2.
            Entorn.Executa("network on", "sleep", "resume");
            Assert.Equal(0, Cua());
            Assert.NotNull((string)Servidor("transportistes/1/vehicles").Single(v => (long)v["id"] == 2)["dataBaixa"]);
        }

        [Fact]
        public void ElLogVaAlServidorEnLiniaIEsGuardaSenseXarxaFinsASincronitzar()
        {
            Entorn.Login();
            // An entry that the server refuses or can't be reached for is queued.
            Host.Fil.Executa(() => new cLogger("Amb xarxa", DateTime.Now, 1, 1));
            Entorn.Executa("show");
            Assert.Equal(0, Cua());

            Entorn.Executa("network off");
            Host.Fil.Executa(() => new cLogger("Sense xarxa", DateTime.Now, 1, 1));
            Entorn.Executa("show");
            // Single fails unless exactly one entry is queued; its taula holds the cLogger type
            // name.
            var entrada = Host.Fil.Executa(() => App.BBDD.GetSincronitzacionsAsync().Result.Single());
            Assert.Equal(typeof(cLogger).ToString(), entrada.taula);

            Entorn.Executa("network on", "tap Perfil", "tap Sincronitzar");
            Assert.Equal(0, Cua());
            // After syncing, the queued log row is gone from the local database as well.
            Assert.Null(Host.Fil.Executa(() => App.BBDD.GetLogAsync(long.Parse(entrada.idObjecte))));
        }

        [Fact]
        public void SisEntradesDelLogSenseXarxaEsCuenCadascunaAmbElSeuIdIEsEnvienTotes()
        {
            Entorn.Login();
            Entorn.Executa("network off");
            Host.Fil.Executa(() => { for (int i = 0; i < 6; i++) new cLogger("Sense xarxa " + i, DateTime.Now, 1, 1); });
            Entorn.Executa("show");
            // The local folder is new, so the six queued entries carry ids 1 to 6.
            var cua = Host.Fil.Executa(() => App.BBDD.GetSincronitzacionsAsync().Result.Select(s => long.Parse(s.idObjecte)).OrderBy(id => id).ToArray());
            Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, cua);

            Entorn.Executa("network on", "tap Perfil", "tap Sincronitzar");
            Assert.Equal(0, Cua());
            Assert.All(cua, id => Assert.Null(Host.Fil.Executa(() => App.BBDD.GetLogAsync(id))));
        }

        [Fact]
        public void LIncidenciaArribaPerCorreu()
        {
            Entorn.Login();
            // The SMTP output file is shared by the whole run, so a unique marker keeps mail from
            // earlier tests from satisfying the check.
            string marca = "Incidencia " + Guid.NewGuid().ToString("N");
            Entorn.Executa("tap Perfil", "tap \"Reportar incidència\"", "type textReport \"" + marca + "\"", "tap Enviar", "answer OK");
            string correus = Entorn.Correus();
            Assert.Contains(marca, correus);
            Assert.Contains("Subject: Problema Zaldator", correus);
        }
    }
}
