using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using HostAndroid;
using Newtonsoft.Json.Linq;
using Xunit;
using zaldator;
using zaldator.Utils;

namespace Tests
{
    /// <summary>
    /// The automatic modes: the tank controller (PLC stand-in) drives the transport, the
    /// conductivity meter gives the reading, and the vehicle's beacon tells if the driver is in it.
    /// </summary>
    public class AutomaticTests : IDisposable
    {
        const string Beacon = "F7826DA6-BC5B-71E0-893E-4B6F4E6A0001";

        // The pages left by a test would go on answering the PLC's messages in the next one (the
        // shared maps and VMs keep them alive): they stop listening, as they do when they go.
        public void Dispose() => Host.Fil?.Executa(() =>
        {
            foreach (var mapa in new[] { MapaZaldator.instancia.mapaLLC, MapaZaldator.instancia.mapaLLD })
                ((mapa?.Parent as Xamarin.Forms.Element)?.Parent?.BindingContext as zaldator.ViewModels.TransportAutomaticVM)?.desubscripcioMessagingCenter();
            foreach (var pagina in Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack)
            {
                pagina.SendDisappearing();
                Xamarin.Forms.MessagingCenter.Unsubscribe<App, string>(pagina, "dispositiuConnectat");
                Xamarin.Forms.MessagingCenter.Unsubscribe<App>(pagina, "novaTramaLlegida");
                (pagina as LlistatTransportsPage)?.desubscripcioMessagingCenter();
                (pagina as TransportPage)?.desubscripcioMessagingCenter();
                (pagina as TransportAutomaticPage)?.vm.desubscripcioMessagingCenter();
            }
        });

        // Logs in with the PLC off and picks the working mode in the profile.
        static string Entra(string mode)
        {
            Entorn.Login();
            return Entorn.Executa("plc disconnect", "wait 2", "tap Perfil", $"pick \"Mode de funcionament\" {mode}", "back");
        }

        // At Bellavista (the only load place in range) with a reading of 30 µS: the load ends done.
        static string CarregaABellavista()
        {
            Entra("AutoSensorsCD");
            Entorn.Executa("gps 41.619 0.6185", "plc conductivity 30", "plc connect PLC001", "plc carrega open", "plc lateral open");
            return Entorn.Executa("plc lateral closed", "plc carrega closed");
        }

        static T AlFil<T>(Func<T> f) => Host.Fil.Executa(f);

        [Fact]
        public void UnTransportAutomaticSencerGuiatPerLesTrames()
        {
            Entra("AutoSensorsCD");
            string p = Entorn.Executa("gps 41.619 0.6185", "plc conductivity 30", "plc connect PLC001");
            Assert.Contains("[TransportAutomaticPage]", p);
            Assert.Contains("Pendent de càrrega", p);
            Assert.Equal(12m, Host.PLC.ampladaBrac);

            // Only Bellavista is in range: chosen without asking.
            p = Entorn.Executa("plc carrega open", "plc lateral open");
            Assert.Contains("Carregant...", p);
            Assert.Contains("Granja Bellavista - Bellavista", p);

            p = Entorn.Executa("plc lateral closed");
            Assert.Contains("Pendent de descàrrega", p);
            Assert.Contains("20m³ | 162 KgN", p);
            var lectura = AlFil(() => App.BBDD.GetLectures().Single(l => l.idLloc == 1 && l.esLocal == 1));
            Assert.Equal(30, lectura.CE);
            Assert.Equal(8.1, lectura.valorNitrogenTotal);

            // Inside Raimat Nord: the one field that holds the position.
            p = Entorn.Executa("plc carrega closed", "gps 41.6135 0.616", "plc descarrega open", "plc posterior open");
            Assert.Contains("Descarregant...", p);
            Assert.Contains("Raimat Nord - Finca Raimat", p);
            Assert.Contains("[button: STOP]", p);
            Assert.True(Host.PLC.enMarxa);
            Assert.True(Host.PLC.escripturaEnProces);

            p = Entorn.Executa("plc litres 4.5");
            Assert.Contains("Cuba: 15,5", p);
            // The shown list of unloads changes on the main thread only.
            bool foraDelFil = false;
            AlFil(() => { App.transportActual.descarreguesObs.CollectionChanged += (s, e) => foraDelFil |= !Host.Fil.EsAquest; return 0; });
            p = Entorn.Executa("plc litres 19", "plc posterior closed", "wait 1", "show");
            Assert.Contains("Pendent de càrrega", p);
            Assert.False(Host.PLC.enMarxa);
            Assert.False(foraDelFil);

            // Closed, booked on the field, sent to the server, and a new one open.
            Assert.Empty(AlFil(() => App.transportActual.carregues));
            Assert.Equal(162.0, AlFil(() => App.BBDD.GetLlocsAsync(false).Single(x => x.id == 12).nitrogen.Value));
            string servidor = Llegeix("transportistes/1/transports?pagina=0");
            Assert.Contains("\"tancat\":true", servidor);
            Assert.Contains("\"idLloc\":12", servidor);
            Assert.Contains("\"aplicacioM3\":20", servidor);
        }

        [Fact]
        public void IniciaIAturaElModeAutomaticDesDeLaLlista()
        {
            Entra("AutoSensorsCD");
            Entorn.Executa("plc connect PLC001", "back");
            string p = Entorn.Executa("tap botoAturaAutomatic");
            Assert.False(Host.PLC.connexioJaEstablerta);
            Assert.Contains("botoInciaAutomatic", p);

            p = Entorn.Executa("tap botoInciaAutomatic");
            Assert.Contains("[TransportAutomaticPage]", p);
            Assert.Contains("Connectat", p);
            Assert.Contains("Lectura: Activa", p);
            Assert.Equal("PLC001", AlFil(() => App.vehicleEscollit.idPLC));
            Assert.Equal(1, AlFil(() => App.transportActual.idVehicle));

            // Without a PLC in range the search says so.
            Entorn.Executa("back", "tap botoAturaAutomatic", "plc disconnect");
            p = Entorn.Executa("tap botoInciaAutomatic");
            Assert.Contains("No estàs emparellat", p);
        }

        [Fact]
        public void ElConductimetreObreElTransportIDonaLaLectura()
        {
            Entra("AutoConductimetre");
            string p = Entorn.Executa("plc conductivity 30", "plc connect PLC001");
            Assert.Contains("[TransportPage]", p);
            Assert.Contains("Cisterna 20", p);

            // Calibrated from the profile: the meter answers with its zero.
            p = Entorn.Executa("back", "tap Perfil", "tap \"Calibrar PLC\"");
            Assert.Contains("CON Actual: 30 µS", p);

            // Connecting again opens the transport; the reading page takes the meter's value.
            p = Entorn.Executa("answer OK", "back", "plc disconnect", "plc conductivity 30", "plc connect PLC001", "tap botoLlocCarrega", "row 1", "answer Sí");
            Assert.Contains("[NovaLecturaPage]", p);
            Assert.Contains("[entry entryLectura: \"30\"] (disabled)", p);
            Assert.Contains("8,1", p);
            p = Entorn.Executa("plc conductivity 12");
            Assert.Contains("[entry entryLectura: \"12\"] (disabled)", p);
            Assert.Contains("3,42", p);
        }

        [Fact]
        public void ElTransportDelConductimetreArribaAmbLaLecturaNovaIElPLCNoElTornaAObrir()
        {
            Entra("AutoConductimetre");
            Entorn.Executa("plc conductivity 25", "plc connect PLC001", "tap botoLlocCarrega", "row 1", "answer Sí", "tap botoGuardar", "tap OK",
                "tap botoLlocDescarrega", "row 3", "answer Sí", "tap OK");
            Entorn.Espera(_ => Llegeix("transportistes/1/transports") != "[]");
            var t = JArray.Parse(Llegeix("transportistes/1/transports")).Single();
            Assert.Equal((int)TipusTransport.AutoConductimetre, (int)t["tipusTransport"]);
            Assert.Equal(25, (double)t["carregues"][0]["lectura"]["lectura1"]);
            Func<Transport> local = () => AlFil(() => App.BBDD.GetTransportMontatAsync((long)t["id"]));
            Entorn.Espera(_ => local()?.esLocal == 0);
            Assert.Equal(TipusTransport.AutoConductimetre, local().tipusTransport);
            Assert.NotEmpty(local().descarregues);

            // Reconnecting opens a new transport: the closed one stays closed, its reading is the last one.
            Entorn.Executa("plc disconnect", "plc connect PLC001");
            Assert.True(local().tancat);
            string p = Entorn.Executa("tap botoLlocCarrega", "row 1", "answer Sí", "back");
            Assert.Contains("Última lectura: ", p);
            Assert.DoesNotContain("20/11/2026", p);
        }

        [Fact]
        public void LaCarregaDemanaSerAlVehicle()
        {
            Entra("Manual");
            Entorn.Executa("tap Perfil", "check #1 on", "back");
            // A manual transport with the seed's tanker, at the load place picker.
            AlFil(() =>
            {
                App.vehicleEscollit = App.BBDD.GetVehicleTransport(1);
                App.transportActual = new Transport { esLocal = 1, idTransportista = 1, idVehicle = 1, vehicle = App.vehicleEscollit };
                return App.Current.MainPage.Navigation.PushAsync(new SeleccionarLlocCarregaPage(App.vmLlocCarrega));
            });
            string p = Entorn.Executa("row 1", "answer Sí");
            Assert.Contains("Has d'estar al vehicle per poder carregar", p);
            Assert.False(App.estaAlVehicle);

            // Another vehicle's beacon does not count; this one's does.
            Entorn.Executa("answer OK", "beacon 11111111-2222-3333-4444-555555555555");
            Assert.False(App.estaAlVehicle);
            Entorn.Executa("beacon " + Beacon.ToLowerInvariant());
            Assert.True(App.estaAlVehicle);
            p = Entorn.Executa("row 1", "answer Sí");
            Assert.DoesNotContain("Has d'estar al vehicle", p);
            Assert.Contains("[SeleccionarSubTipusProductePage]", p);
        }

        [Fact]
        public void TriaElLlocALaLlistaOAlMapa()
        {
            Entra("AutoSensorsCD");
            // Two load places in range: the driver picks one in the list.
            string p = Entorn.Executa("plc conductivity 30", "plc connect PLC001", "plc carrega open", "plc lateral open");
            Assert.Contains("On estàs carregant?", p);
            p = Entorn.Executa("row 1", "answer Sí");
            Assert.Contains("Granja Bellavista - Bellavista", p);

            // Several fields in range and none holding the position: picked on the map.
            p = Entorn.Executa("plc lateral closed", "plc carrega closed", "plc descarrega open", "plc posterior open");
            Assert.Contains("On estàs descarregant?", p);
            var poligon = System.Text.RegularExpressions.Regex.Match(p, @"polygon (\d+): Sucs 1");
            Assert.True(poligon.Success);
            p = Entorn.Executa("polygon " + poligon.Groups[1].Value, "answer Sí");
            Assert.Contains("Sucs 1 - Finca Sucs", p);
            Assert.True(Host.PLC.enMarxa);
        }

        [Fact]
        public void UnTransportCarregatQueEsRepren()
        {
            CarregaABellavista();
            // Automatic mode stopped and started again: the loaded transport goes on to the fields.
            string p = Entorn.Executa("back", "tap botoAturaAutomatic", "tap botoInciaAutomatic", "gps 41.6176 0.6200", "plc descarrega open", "plc posterior open");
            Assert.Contains("On estàs descarregant?", p);
            Assert.Contains("Lloc descàrrega: Sucs 1", p);
            Assert.DoesNotContain("Lloc descàrrega: Granja", p);
        }

        [Fact]
        public void NomesUnLlocAlAbastEsTriaSolIUnaLecturaSenseValorTornaEnrere()
        {
            Entra("AutoSensorsCD");
            // Only Cal Ros is in range (Bellavista comes first in the list); its manure has no table.
            string p = Entorn.Executa("gps 41.615 0.6232", "plc conductivity 30", "plc connect PLC001", "plc carrega open", "plc lateral open");
            Assert.Contains("Granja Cal Ros - Cal Ros", p);
            p = Entorn.Executa("plc lateral closed");
            Assert.Contains("La lectura és errònea", p);
            Assert.Contains("Pendent de càrrega", p);
            // The load is to be redone: it is not kept, and one elsewhere gives the unload its KgN.
            Assert.DoesNotContain("Granja Cal Ros", p);
            Entorn.Executa("answer OK", "gps 41.619 0.6185", "plc lateral open", "plc lateral closed", "plc carrega closed");
            p = Entorn.Executa("gps 41.6135 0.616", "plc descarrega open", "plc posterior open", "plc posterior closed");
            Assert.Contains("Raimat Nord - Finca Raimat | 20m³ | 162 KgN", p);
        }

        [Fact]
        public void UnSensorQueEsTancaSenseLlocTornaEnrere()
        {
            Entra("AutoSensorsCD");
            string p = Entorn.Executa("plc connect PLC001", "plc carrega open", "plc lateral open", "plc carrega closed");
            Assert.Contains("no has informat d'on estàs carregant", p);
            Assert.Contains("Pendent de càrrega", p);

            p = Entorn.Executa("answer OK", "plc lateral closed", "gps 41.619 0.6185", "plc carrega open", "plc lateral open",
                "plc lateral closed", "plc carrega closed", "gps 41.6176 0.6200", "plc descarrega open", "plc posterior open");
            Assert.Contains("On estàs descarregant?", p);
            p = Entorn.Executa("plc descarrega closed");
            Assert.Contains("no has informat d'on estàs descarregant", p);
            Assert.Contains("Pendent de descàrrega", p);
            Assert.False(Host.PLC.escripturaEnProces);
        }

        [Fact]
        public void UnaAgrupacioReparteixElQueHaSortitIEsTanca()
        {
            CarregaABellavista();
            long idTransport = AlFil(() => App.transportActual.id);
            // Inside Sucs 1, of the group Partida Sucs (2.5 ha and 1.8 ha): 20 - 4.5 = 15.5 m³ out.
            Entorn.Executa("gps 41.6215 0.6215", "plc descarrega open", "plc posterior open", "plc litres 4.5", "plc posterior closed");
            var descarregues = AlFil(() => App.BBDD.GetDescarreguesTransportAsync(idTransport));
            Assert.Equal(9.01f, descarregues.Single(d => d.idLloc == 10).aplicacioM3);
            Assert.Equal(6.49f, descarregues.Single(d => d.idLloc == 11).aplicacioM3);

            // The load sensor opening after a pause ends the transport, and a new one starts.
            string p = Entorn.Executa("plc descarrega closed", "plc carrega open", "wait 1", "show");
            Assert.Contains("Pendent de càrrega", p);
            Assert.Empty(AlFil(() => App.transportActual.carregues));
            // Both shares reach the server, and nothing goes to DARP with "Enviar DARP" off.
            string servidor = Llegeix("transportistes/1/transports?pagina=0");
            Assert.Contains("\"aplicacioM3\":9.01", servidor);
            Assert.Contains("\"aplicacioM3\":6.49", servidor);
            Assert.DoesNotContain("\"sincronitzadaDARP\":true", servidor);
        }

        [Fact]
        public void MarxaResetIDosiPerKgNHa()
        {
            CarregaABellavista();
            // kg N/ha over the reading's N (8.1), rounded: 4 → 0, one more → 1.
            Entorn.Executa("type #1 4");
            Assert.Equal(0, Host.PLC.consigna);
            Entorn.Executa("tap +");
            Assert.Equal(1, Host.PLC.consigna);

            Entorn.Executa("tap START");
            Assert.True(Host.PLC.enMarxa);
            Entorn.Executa("tap STOP");
            Assert.False(Host.PLC.enMarxa);

            long idTransport = AlFil(() => App.transportActual.id);
            string p = Entorn.Executa("tap Reset", "answer D'acord");
            Assert.Contains("Pendent de càrrega", p);
            Assert.DoesNotContain("Granja Bellavista - Bellavista", p);
            Assert.Empty(AlFil(() => App.BBDD.GetCarreguesTransportAsync(idTransport)));

            // Before any frame, ± does nothing.
            Entorn.Executa("back", "tap botoAturaAutomatic");
            var pagina = AlFil(() => new TransportAutomaticPage());
            AlFil(() => { pagina.vm.modificaKgNHaCMD.Execute("+"); return 0; });
            Assert.Null(pagina.vm.tramaPLC);
        }

        [Fact]
        public void LaTramaDonaElsCampsIElsSensors()
        {
            // Sensors 0B: rear and load open, unload closed, side bit set (closed, inverted).
            var t = new TramaPLC("020D01PLC0000A0B801E1E2D050607");
            Assert.Equal(13, t.nDeBytesALlegir);
            Assert.Equal("01", t.tipusDeTrama);
            Assert.Equal("Obert", t.estatDescarregaPosterior);
            Assert.Equal("Obert", t.estatSensorCarrega);
            Assert.Equal("Tancat", t.estatSensorDescarrega);
            Assert.Equal("Tancat", t.estatSensorCarregaLateral);
            Assert.Equal(128, t.sensorLinealObertura);
            Assert.Equal(30, t.conductimetre);
            Assert.Equal(45, t.litres);
            Assert.Equal(7, t.D8);
        }

        static string Llegeix(string camí)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Entorn.Email + ":" + Entorn.Contrasenya)));
            return http.GetStringAsync(Entorn.Url + camí).Result;
        }
    }
}
