using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HostAndroid;
using Newtonsoft.Json.Linq;
using Xunit;
using zaldator;
using zaldator.Utils;

namespace Tests
{
    /// <summary>Unloading from the transport screen: the field, the quantity, DARP and closing at empty.</summary>
    public class DescarregaTests
    {
        static T Principal<T>(Func<T> f) => Host.Fil.Executa(f);

        // Un transport obert amb 10 m³ carregats a la granja 1 (lectura 1: 3,42 kg N/m³), a la
        // pantalla del transport posada sobre la llista com ho fa la llista.
        static string TransportCarregat(bool darp = false)
        {
            Entorn.Login();
            // Les pàgines de les apps d'altres tests ja no són a la pantalla: que no escoltin més.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Espera(() => App.BBDD.GetLlocsAsync(false).Count > 0);
            // La BBDD des del fil del test: els mètodes async que continuen al fil principal s'hi encallarien.
            App.BBDD.execSQL("UPDATE InfoApp SET enviaDARP = " + (darp ? 1 : 0));
            var vehicle = App.BBDD.GetVehicleAsync(1).Result;
            var lectura = App.BBDD.GetLecturaCarrega(1).Result;
            var t = new Transport { dataHoraInici = DateTime.Now, esLocal = 1, idTransportista = 1, tipusTransport = TipusTransport.Manual, idVehicle = 1 };
            t.id = App.BBDD.SaveTransportAsync(t).Result;
            App.BBDD.SaveCarregaAsync(new Carrega(1, 1, t.id, 1, 10) { esLocal = 1, valorNTotal = 3.42 }).Wait();
            Principal(() =>
            {
                App.estaAlVehicle = darp;
                App.vehicleEscollit = vehicle;
                App.lecturaEscollida = lectura;
                App.transportActual = t;
                return App.Current.MainPage.Navigation.PushAsync(new TransportPage(false, false));
            });
            return Avisos(Entorn.Espera(p => p.Contains("\n*** ")));
        }

        // La pantalla del transport busca el PLC del vehicle, que no hi és: s'esperen i s'accepten
        // els avisos (un per cada llista de transports que l'escolta, també les d'altres tests).
        static string Avisos(string p)
        {
            for (int i = 0; i < 20 && p.Contains("\n*** "); i++)
                p = E("answer OK");
            return p;
        }

        // La feina de fons (la descàrrega de dades, el registre DARP) pot acabar una mica després.
        static void Espera(Func<bool> condicio)
        {
            for (int i = 0; i < 100 && !condicio(); i++)
                Thread.Sleep(100);
        }

        // Llegit de la BBDD fora del fil principal (els mètodes async de la BBDD hi tornarien).
        static List<Descarrega> Descarregues() => App.BBDD.GetDescarreguesAsync().Result;
        static Lloc Camp(long id) => App.BBDD.GetLlocsAsync(false).First(x => x.id == id);

        // Com Entorn.Executa, amb els decimals escrits amb punt sigui quin sigui l'idioma.
        static string E(params string[] ordres)
        {
            return Regex.Replace(Entorn.Executa(ordres), @"(\d),(\d)", "$1.$2");
        }

        static string T(string clau) => Principal(() => App.traduirPerClau(clau));

        // El número del polígon del lloc a la pantalla (l'ordre canvia quan se'n pinten de nous).
        static string Poligon(string pantalla, string nom) =>
            "polygon " + (1 + pantalla.Split('\n').Where(l => l.Trim().StartsWith("polygon ")).ToList().FindIndex(l => l.EndsWith(": " + nom)));

        // Descarrega N m³ a la fila o polígon indicat del mapa de camps.
        static string Descarrega(string seleccio, string quantitat) =>
            E("tap botoLlocDescarrega", seleccio, "answer Sí", "type qtatDescarrega " + quantitat, "tap OK");

        // Descàrregues a Raimat Nord i als recintes SIGPAC 201 i 204; retorna com es tria el 201.
        static string DescarreguesARaimatIRecintes(string m3Raimat, string m3201, string m3204)
        {
            string p = E("tap botoLlocDescarrega");
            string r201 = Poligon(p, "25:120:0:0:7:201:1"), r204 = Poligon(p, "25:120:0:0:7:204:1");
            E("back");
            Descarrega("row 3", m3Raimat);
            Descarrega(r201, m3201);
            Descarrega(r204, m3204);
            return r201;
        }

        [Fact]
        public void EsTriaElCampAlMapaIALaLlista()
        {
            TransportCarregat();
            // La capsa de la petició de recintes: a 0,6140 el recinte 205 queda fora (a l'est).
            string p = E("gps 41.6176 0.6140", "tap botoLlocDescarrega");
            Assert.Contains("25:120:0:0:7:201:1", p);
            Assert.DoesNotContain("25:120:0:0:7:205:1", p);
            p = E("back", "gps 41.6176 0.6200", "tap botoLlocDescarrega");
            Assert.StartsWith("[SeleccionarLlocDescarregaPage]", p);
            Assert.Contains("25:120:0:0:7:205:1", p);
            Assert.Contains("# Finca Sucs", p);
            Assert.Matches("Sucs 1 .*451.23 m .*2.5 ha .*425 KgN", p);
            Assert.Contains("# Finca Raimat", p);

            // "Canvi": només el mapa, només la llista, tots dos
            p = E("tap " + T("Canvi"));
            Assert.Contains("[map]", p);
            Assert.DoesNotContain("[list lv]", p);
            p = E("tap " + T("Canvi"));
            Assert.DoesNotContain("[map]", p);
            Assert.Contains("[list lv]", p);
            p = E("tap " + T("Canvi"));
            Assert.Contains("[map]", p);

            // Un recinte SIGPAC: la seva capacitat encara lliure i el nitrogen que porta el vehicle
            p = E(Poligon(p, "25:120:0:0:7:201:1"));
            Assert.Contains("Capacitat Disponible: 204 KgN", p);
            Assert.Contains("34.2 KgN", p);
            p = E("answer No");
            Assert.StartsWith("[SeleccionarLlocDescarregaPage]", p);

            // Massa lluny
            p = E(Poligon(p, "25:120:0:0:7:205:1"), "answer Sí");
            Assert.Contains("2000", p);
            p = E("answer OK");
            Assert.StartsWith("[SeleccionarLlocDescarregaPage]", p);

            // Una fila de la llista porta a la quantitat
            p = E("row 3");
            Assert.Contains("Camp: Raimat Nord", p);
            p = E("answer Sí");
            Assert.StartsWith("[SeleccionarQtatDescarregaPage]", p);

            // Un toc al mapa de camps, ara que la seva pàgina no es veu, no fa res
            Principal(() => { MapaZaldator.instancia.mapaLLD.Polygons[0].SendTap(); return 0; });
            p = E("show");
            Assert.DoesNotContain(T("Descarregar a:"), p);
        }

        [Fact]
        public void LaQuantitatEsDesaAlCampIEsRepateixPelGrup()
        {
            TransportCarregat();
            string p = E("tap botoLlocDescarrega", "row 3", "answer Sí");
            Assert.Contains("[entry qtatDescarrega: \"10\"]", p);
            // Sense quantitat no es desa res: es torna a preguntar
            p = E("type qtatDescarrega", "tap OK");
            Assert.Contains("*** " + T("Descàrrega") + "\n    " + T("Quants_m_has_descarregat_int"), p.Replace("\r", ""));
            Assert.Contains("toolbar: [OK]", E("answer OK"));
            Assert.Empty(Descarregues());
            p = E("type qtatDescarrega 4");
            Assert.Contains("13.68 KgN", p);
            p = E("tap OK");
            Assert.StartsWith("[TransportPage]", p);
            Assert.Contains(": 6 de 20 m³", p);
            Assert.Contains("Raimat Nord - 4 m³", p);
            Assert.Equal(13.68, Camp(12).nitrogen);

            // Sucs 1 és d'una agrupació: els 4,3 m³ es reparteixen per hectàrees (2,5 i 1,8 ha)
            p = Descarrega("row 1", "4.3");
            Assert.Contains("Sucs 1 - 2.5 m³", p);
            Assert.Contains("Sucs 2 - 1.8 m³", p);
            Assert.Equal(8.55, Camp(10).nitrogen);
            Assert.Equal(6.16, Camp(11).nitrogen);
            // La llista de camps té el nitrogen de cada camp del grup
            p = E("tap botoLlocDescarrega");
            Assert.Matches("Sucs 1 .*416.45 KgN", p);
            Assert.Matches("Sucs 2 .*299.84 KgN", p);
        }

        [Fact]
        public void UnCampDelGrupSenseSuperficieNoEnRepRes()
        {
            TransportCarregat();
            // Sucs 2 sense superfície: tot el que es descarrega a l'agrupació va a Sucs 1
            App.BBDD.execSQL("UPDATE Lloc SET superficie = NULL WHERE id = 11");
            string p = Descarrega("row 1", "4.3");
            Assert.StartsWith("[TransportPage]", p);
            Assert.Contains("Sucs 1 - 4.3 m³", p);
            Assert.DoesNotContain("Sucs 2 -", p);
        }

        [Fact]
        public void QuanEsBuidaElTransportEsTanca()
        {
            TransportCarregat();
            string p = E("tap botoLlocDescarrega", "row 3", "answer Sí", "tap OK");
            Assert.StartsWith("[LlistatTransportsPage]", p);
            Assert.Contains("< 1m", p);
            Assert.DoesNotContain(T("En_curs"), p);
            Assert.True(Principal(() => App.BBDD.GetTransportMontatAsync(App.transportActual.id)).tancat);
            var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Entorn.Email + ":" + Entorn.Contrasenya)));
            var transports = JArray.Parse(http.GetStringAsync(Entorn.Url + "transportistes/1/transports").Result);
            var t = Assert.Single(transports);
            Assert.Equal(10, (double)t["descarregues"][0]["aplicacioM3"]);

            // Un camp del pla (a la còpia que torna del servidor): la seva finca a la pantalla i el
            // seu recinte SIGPAC a l'informe
            Espera(() => Descarregues().Any(d => d.esLocal == 0));
            Assert.Contains("Raimat Nord - 10 m³ | Finca Raimat", Avisos(E("row 1")));
            E("back", "tap Perfil", "tap Informe de transports", "tap Enviar informe");
            string correus = Entorn.Correus();
            Assert.Contains("<td style='text-align:center;'>25:120:0:0:6:40:2</td>", correus.Substring(correus.LastIndexOf("Subject:")));
        }

        [Fact]
        public void ElNitrogenDelCampEsLaSumaDeLesSevesDescarregues()
        {
            TransportCarregat();
            Descarrega("row 3", "4");
            // Substituïda per 3 m³ (10,26 kg N): 779 − 10,26 per tirar
            string p = E("tap botoLlocDescarrega", "row 3", "answer Sí", "answer Sí", "type qtatDescarrega 3", "tap OK", "tap botoLlocDescarrega");
            Assert.Contains("KgN per tirar: 768.74 KgN", p);
            Assert.Equal(10.26, Camp(12).nitrogen);

            // Esborrada a la pantalla del transport (després d'haver vist els camps sense xarxa): el
            // mapa nou es mostra i la llista torna a tenir el que hi ha a la BBDD; la següent suma
            // al que queda
            p = E("back", "network off", "tap botoLlocDescarrega", "back", "network on", "action llistaDescarregues 1 Eliminar", "tap botoLlocDescarrega");
            Assert.Equal(0, Camp(12).nitrogen);
            Assert.Contains("KgN per tirar: 779 KgN", p);
            Assert.Contains("[map]", p);
            E("back");
            Descarrega("row 3", "5");
            Assert.Equal(17.1, Camp(12).nitrogen);
        }

        [Fact]
        public void UnTransportEnviatTornaAmbTotesLesDescarreguesALesParcelles()
        {
            TransportCarregat();
            DescarreguesARaimatIRecintes("4", "2", "4");
            Espera(() => Descarregues().Count(d => d.esLocal == 0) == 3);
            Assert.Equal(new float?[] { 4, 2, 4 }, Descarregues().Where(d => d.esLocal == 0).OrderBy(d => d.idRecinteSIGPAC).Select(d => d.aplicacioM3));
        }

        [Fact]
        public void CadaDescarregaEsRegistraAlDARP()
        {
            using (var darp = new PeticionsDARP())
            {
                TransportCarregat(darp: true);
                // Agrupació: un registre per recinte, cadascun amb el seu lloc
                Descarrega("row 1", "4.3");
                var llocs = darp.cossos.Select(c => (string)JObject.Parse(c)["descarrega"]["llocDescarrega"]["nom"]).OrderBy(x => x);
                Assert.Equal(new[] { "Sucs 1", "Sucs 2" }, llocs);
                Assert.All(Descarregues(), d => Assert.True(d.sincronitzadaDARP && d.idDestiDARP > 0));
            }

            // Sense connexió, cada descàrrega queda a la cua (el registre corre de fons: s'espera
            // com ho faria qui condueix abans de la següent)
            Func<int> encuades = () => App.BBDD.GetSincronitzacionsAsync().Result.Count(s => s.taula == typeof(DadesDARP).ToString());
            string p = E("tap botoLlocDescarrega", "network off");
            E(Poligon(p, "25:120:0:0:7:201:1"), "answer Sí", "type qtatDescarrega 1", "tap OK");
            Espera(() => encuades() == 1);
            Descarrega("row 3", "1");
            Espera(() => encuades() == 2);
            Assert.Equal(2, encuades());
        }

        [Fact]
        public void UnaAltraDescarregaAlMateixLlocSubstitueixLAnterior()
        {
            TransportCarregat(darp: true);
            string r201 = DescarreguesARaimatIRecintes("4", "1", "2");

            // El nitrogen que queda al vehicle: (10 − 7) × 3,42
            string p = E("tap botoLlocDescarrega", r201);
            Assert.Contains("10.26 KgN", p);
            p = E("answer Sí");
            Assert.Contains(T("Ja_has_fet_una_descàrrega_en_aquest_lloc_de_descàrrega_amb_aquest_transport_com_vols_eliminar_l_apos_anterior_i_afegir_aquesta_int"), p);
            p = E("answer Sí", "type qtatDescarrega 1.5", "tap OK");
            Assert.StartsWith("[TransportPage]", p);
            p = E("tap botoLlocDescarrega", "row 3", "answer Sí", "answer Sí", "type qtatDescarrega 3", "tap OK");
            Assert.Contains(": 3.5 de 20 m³", p);

            var d = Descarregues().OrderBy(x => x.idRecinteSIGPAC).ToList();
            Assert.Equal(new float?[] { 3, 1.5f, 2 }, d.Select(x => x.aplicacioM3));
            Assert.Equal(new[] { null, "25:120:0:0:7:201:1", "25:120:0:0:7:204:1" }, d.Select(x => x.idRecinteSIGPAC));
        }

        // Els cossos dels registres DARP de descàrrega que el programa envia al servidor.
        class PeticionsDARP : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
        {
            public readonly ConcurrentQueue<string> cossos = new ConcurrentQueue<string>();
            readonly List<IDisposable> subscripcions = new List<IDisposable>();

            public PeticionsDARP() => subscripcions.Add(DiagnosticListener.AllListeners.Subscribe(this));

            public void Dispose() => subscripcions.ForEach(s => s.Dispose());

            public void OnNext(DiagnosticListener l)
            {
                if (l.Name == "HttpHandlerDiagnosticListener")
                    subscripcions.Add(l.Subscribe(this));
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                var peticio = e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) as HttpRequestMessage;
                if (e.Key == "System.Net.Http.HttpRequestOut.Start" && peticio.RequestUri.AbsolutePath.EndsWith("darp/descarregues"))
                    cossos.Enqueue(peticio.Content.ReadAsStringAsync().Result);
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
    }
}
