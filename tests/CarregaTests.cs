using System;
using System.Linq;
using HostAndroid;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using zaldator;
using zaldator.Utils;

namespace Tests
{
    /// <summary>
    /// Loading from a transport's screen: the load place, the product and reading, the load saved
    /// and, with DARP on, registered through the server.
    /// </summary>
    public class CarregaTests
    {
        const string BeaconCisterna = "F7826DA6-BC5B-71E0-893E-4B6F4E6A0001";

        static Xunit.Abstractions.ITestOutputHelper sortida;
        public CarregaTests(Xunit.Abstractions.ITestOutputHelper s) => sortida = s;
        static string E(params string[] ordres)
        {
            string p = null;
            foreach (var o in ordres) { p = Entorn.Executa(o); sortida?.WriteLine("> " + o + "\n" + p); }
            return p;
        }

        static T Principal<T>(Func<T> f) => Host.Fil.Executa(f);
        static void Principal(Action a) => Host.Fil.Executa(a);
        static string Text(string clau) => App.traduirPerClau(clau);
        // Un nombre com el mostra el programa (amb la cultura del fil principal)
        static string N(double x) => Principal(() => x.ToString());

        /// <summary>
        /// After login (and DARP switched on in the profile, if asked), a new transport with the
        /// 20 m³ tank chosen: the transport's screen.
        /// </summary>
        static string PantallaTransport(bool darp = false)
        {
            Entorn.Login();
            if (darp)
                E("tap Perfil", "check #1 on", "back");
            AvisosPLC(E("tap Nou transport"));
            E("tap vehicleNoSeleccionat");
            string p = AvisosPLC(E("row 1"));
            Assert.Contains("*** Carregar ara?", p);
            // "No": es queda a la pantalla del transport (els transports d'abans, de proves
            // anteriors en aquest procés, també ho pregunten)
            for (int i = 0; i < 30 && p.Contains("*** Carregar ara?"); i++)
                p = AvisosPLC(E("answer No"));
            return p;
        }

        // Cap PLC dels vehicles a l'abast: el programa ho avisa (tantes vegades com pàgines de
        // proves anteriors en aquest procés ho escolten)
        static string AvisosPLC(string p)
        {
            for (int i = 0; i < 30 && p.Contains("*** Error PLC"); i++)
                p = E("answer OK");
            return p;
        }

        // El color de fons de cada fila de la llista de llocs que es veu
        static Color[] ColorsFiles() => Principal(() =>
        {
            var lv = ((SeleccionarLlocCarregaPage)((NavigationPage)Application.Current.MainPage).CurrentPage).Content.LogicalChildren.OfType<ListView>().Single();
            var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            return Enumerable.Range(0, items.Count).SelectMany(g => items.GetGroup(g).Cast<ViewCell>()).Select(c => c.View.BackgroundColor).ToArray();
        });

        static int CompteCorreus() => System.Text.RegularExpressions.Regex.Matches(Entorn.Correus(), @"<h2>Lectura nova \(").Count;

        static Carrega[] Carregues() => Principal(() => App.BBDD.GetCarreguesTransportAsync(App.transportActual.id).ToArray());

        // Dos tocs seguits al botó o a l'element de la barra, sense esperar que el primer acabi: el
        // segon només arriba si encara es veu i està actiu
        static void DosTocs(string nom) => Principal(() =>
        {
            var pagina = ((NavigationPage)Application.Current.MainPage).CurrentPage;
            for (int i = 0; i < 2; i++)
            {
                var boto = pagina.FindByName<Button>(nom);
                var eina = pagina.ToolbarItems.FirstOrDefault(t => t.Text == nom);
                if (boto != null && boto.IsVisible && boto.IsEnabled)
                    ((IButtonController)boto).SendClicked();
                else if (eina != null)
                    ((IMenuItemController)eina).Activate();
            }
        });

        [Fact]
        public void EsTriaElLlocDeCarregaAlMapaOALaLlista()
        {
            PantallaTransport();
            // Sense cap posició encara (el GPS no ha donat res): la pantalla surt amb la de per defecte
            Principal(() => App.localitzacio = null);
            string p = E("tap botoLlocCarrega");
            Assert.StartsWith("[SeleccionarLlocCarregaPage]", p);
            Assert.Contains("polygon 1: Granja Bellavista", p);
            Assert.Contains("polygon 2: Granja Cal Ros", p);
            Assert.Contains("# Bellavista", p);
            Assert.Contains("Granja Bellavista", p.Substring(p.IndexOf("[list lv]")));
            Assert.Contains(N(199.45) + " m", p);
            Assert.Contains(N(392.87) + " m", p);
            Assert.All(ColorsFiles(), c => Assert.Equal(Color.FromHex("#00B450"), c));

            // Canvi: només el mapa, només la llista, tots dos
            p = E("tap " + Text("Canvi"));
            Assert.Contains("[map]", p);
            Assert.DoesNotContain("[list lv]", p);
            p = E("tap " + Text("Canvi"));
            Assert.DoesNotContain("[map]", p);
            Assert.Contains("[list lv]", p);
            p = E("tap " + Text("Canvi"));
            Assert.Contains("[map]", p);
            Assert.Contains("[list lv]", p);

            p = E("polygon 2");
            Assert.Contains("*** Cal Ros\nGranja Cal Ros\n    Carregar aquí?", p.Replace("\r", ""));
            p = E("answer No");
            Assert.StartsWith("[SeleccionarLlocCarregaPage]", p);

            // Tornar-hi: el mateix mapa passa a la pàgina nova
            E("back");
            p = E("tap botoLlocCarrega");
            Assert.Contains("polygon 1: Granja Bellavista", p);

            E("row 1");
            p = E("answer Sí");
            Assert.StartsWith("[SeleccionarSubTipusProductePage]", p);
            Assert.Contains("Producte: Purí", p);

            // Un toc al mapa de càrrega, ara que la seva pàgina no es veu, no fa res
            Principal(() => MapaZaldator.instancia.mapaLLC.Polygons[0].SendTap());
            p = E("show");
            Assert.DoesNotContain("Carregar aquí?", p);
        }

        [Fact]
        public void NoEsCarregaLlunyDelLlocNiEnManualAmbDARPForaDelVehicle()
        {
            PantallaTransport(darp: true);
            string p = E("gps 41.6300 0.6200", "tap botoLlocCarrega");
            Assert.Contains(N(1.23) + " km", p);
            Assert.All(ColorsFiles(), c => Assert.Equal(Color.FromHex("#EC3535"), c));
            E("row 1");
            p = E("answer Sí");
            Assert.Contains("*** No pots carregar\n    Has d'estar a menys de 500 m del punt de càrrega per carregar", p.Replace("\r", ""));

            // Al lloc, però fora del vehicle
            E("answer OK", "gps 41.6176 0.6200", "row 1");
            p = E("answer Sí");
            Assert.Contains("*** No pots carregar\n    Has d'estar al vehicle per poder carregar", p.Replace("\r", ""));

            // Dins el vehicle (el seu beacon a l'abast)
            E("answer OK", "beacon " + BeaconCisterna, "row 1");
            p = E("answer Sí");
            Assert.StartsWith("[SeleccionarSubTipusProductePage]", p);
        }

        [Fact]
        public void LaCarregaAmbElValorPredeterminatEsDesaIEsVeuAlTransport()
        {
            PantallaTransport();
            E("tap botoLlocCarrega", "row 1", "answer Sí");
            string p = E("tap Valor predeterminat: Porcí engreix");
            Assert.Contains("| 20", p);    // carreguem el que cap a la cisterna
            Assert.Contains("| 90", p);    // 20 m³ × 4,5 KgN/m³
            DosTocs("OK");
            p = E("show");
            Assert.StartsWith("[TransportPage]", p);
            Assert.Contains("Granja Bellavista | Bellavista | 20m³ | 90 KgN", p);

            var c = Assert.Single(Carregues());
            Assert.Equal(1, c.idLloc);
            Assert.Equal("Porcí engreix", c.subtipusProducte);
            var l = Principal(() => App.BBDD.GetLecturaCarrega(c.idLectura).Result);
            Assert.Equal(4.5, l.valorNitrogenTotal);
        }

        [Fact]
        public void ElValorDeNEntratAMaEsComprovaAbansDeDesar()
        {
            PantallaTransport();
            E("tap botoLlocCarrega", "row 1", "answer Sí");
            string p = E("tap Entrar valor manual");
            Assert.Contains("[entry entryValorNManual", p);
            string buit = Text("Entra_el_valor_de_sp") + Text("KgN_bar_M_manualment_com_si_no_el_tens_prem_el_botó_Valor_Predeterminat_conbar_dquo");
            Assert.Contains(buit, E("tap OK"));
            Assert.Contains(buit, E("type entryValorNManual 0", "tap OK"));
            p = E("type entryValorNManual 50", "tap OK");
            Assert.Contains(Text("El_valor_de_sp") + Text("KgN_bar_M_es_massa_gran"), p);
            // Un separador sol no és cap valor
            p = E("type entryValorNManual .", "tap OK");
            Assert.Contains(buit, p);
            Assert.DoesNotContain("!! ", p);
            Assert.Empty(Carregues());

            p = E("type entryValorNManual 3,5", "tap OK");
            Assert.StartsWith("[TransportPage]", p);
            Assert.Contains("20m³ | 70 KgN", p);
        }

        [Fact]
        public void PerAlPuriLesLecturesVenenDelServidor()
        {
            PantallaTransport();
            // Si només valen les lectures dels últims 0 mesos, la del lloc es veu però no es pot triar
            Principal(() => App.mesosUltimaLectura = 0);
            string p = E("tap botoLlocCarrega", "row 1", "answer Sí");
            Assert.Contains(Text("Última_lectura_2dots_sp") + "20/11/2026", p);
            p = E("tap botoUltimaLectura");
            Principal(() => App.mesosUltimaLectura = 6);
            Assert.Contains("?? botoUltimaLectura is disabled", p);
            Assert.DoesNotContain("!! ", p);

            p = E("tap <", "row 1", "answer Sí");
            Assert.Contains(Text("Última_lectura_2dots_sp") + "20/11/2026", p);

            // L'última lectura del lloc
            p = E("tap botoUltimaLectura");
            Assert.Contains("| 20/11/2026 09:30", p);
            Assert.Contains("| " + N(68.4), p);    // 20 m³ × 3,42 KgN/m³
            Assert.Contains("| 460", p);     // 20 m³ × 23 € (porcí d'engreix)

            // La lectura nova del transportista, i es desa la càrrega amb ella
            PantallaTransport();
            E("tap botoLlocCarrega", "row 1", "answer Sí");
            p = E("tap botoNovaLectura");
            Assert.Contains("| " + N(68.4), p);
            p = E("tap OK");
            Assert.Contains("Granja Bellavista | Bellavista | 20m³ | " + N(68.4) + " KgN", p);
            Assert.Equal(1, Assert.Single(Carregues()).idLectura);
        }

        [Fact]
        public void AmbElConductimetreLaLecturaNovaEsCalculaEsDesaIEsEnvia()
        {
            // Mode conductímetre: el transport s'obre quan el PLC del vehicle es connecta; després
            // el conductímetre es desconnecta i la lectura s'entra a mà
            Entorn.Login();
            string p = E("tap Perfil", "pick #1 AutoConductimetre", "back", "plc connect PLC001");
            Assert.Contains("[TransportPage]", p);
            p = E("plc disconnect", "tap botoLlocCarrega", "row 1", "answer Sí");
            Assert.StartsWith("[NovaLecturaPage]", p);
            Assert.Contains("Porcí engreix", p);

            p = E("type entryLectura 60");
            Assert.Contains("Lectura incorrecta. Possiblement s'hagi de calibrar el conductímetre.", p);
            p = E("type entryLectura 45");
            Assert.Contains("Lectura incorrecta. No existeix aquest valor en les taules.", p);
            // Un signe sol encara no és cap lectura; la coma decimal es llegeix com el punt
            p = E("type entryLectura -");
            Assert.Contains("Lectura incorrecta.\n", p);
            Assert.Contains("[button botoGuardar: Guardar lectura] (disabled)", p);
            Assert.DoesNotContain("!! ", p);
            p = E("type entryLectura 12,5");
            Assert.Contains("Nitrogen total\n" + N(3.42) + "\n", p);
            p = E("type entryLectura 12");
            Assert.Contains("Nitrogen total\n" + N(3.42) + "\n", p);
            Assert.Contains("Nitrogen amoniacal\n" + N(2.39) + "\n", p);
            Assert.Contains("Fòsfor\n" + N(1.08) + "\n", p);
            Assert.Contains("Potassi\n" + N(1.92) + "\n", p);
            Assert.Contains("Valor fertilitzant\n23\n", p);

            int correus = CompteCorreus();
            DosTocs("botoGuardar");
            p = E("show");
            Assert.StartsWith("[SeleccionarSubTipusProductePage]", p);
            Assert.Contains("| " + N(68.4), p);
            var lectures = Principal(() => App.BBDD.GetUltimaLecturaPuntCarregaAsync(1, 1));
            Assert.Equal(12f, lectures.lectura1);
            Assert.Equal(correus + 1, CompteCorreus());

            p = E("tap OK");
            Assert.Contains("20m³ | " + N(68.4) + " KgN", p);
            Assert.Equal(lectures.id, Assert.Single(Carregues()).idLectura);
        }

        [Fact]
        public void AmbDARPLaCarregaEsRegistraAlServidor()
        {
            PantallaTransport(darp: true);
            E("beacon " + BeaconCisterna, "tap botoLlocCarrega", "row 1", "answer Sí");
            E("tap Valor predeterminat: Porcí engreix");
            Assert.StartsWith("[TransportPage]", E("tap OK"));
            var c = Assert.Single(Carregues());
            Assert.True(c.sincronitzadaDARP);
            Assert.True(c.idOrigenDARP > 0);
        }

        [Fact]
        public void AmbDARPISenseXarxaLaCarregaEsGuardaIEsRegistraQuanTornaLaXarxa()
        {
            PantallaTransport(darp: true);
            E("beacon " + BeaconCisterna, "network off", "sleep", "resume", "tap botoLlocCarrega", "row 2", "answer Sí");
            E("tap Valor predeterminat: Vaca de llet");
            Assert.StartsWith("[TransportPage]", E("tap OK"));
            var c = Assert.Single(Carregues());
            Assert.False(c.sincronitzadaDARP);
            var cua = Principal(() => App.BBDD.GetSincronitzacionsAsync().Result).Single(s => s.taula == typeof(DadesDARP).ToString());
            var dd = Principal(() => App.BBDD.GetDadesDARP(long.Parse(cua.idObjecte)));
            Assert.Equal(c.id, dd.idCarrega);
            Assert.Equal(c.idLectura, dd.idLectura);

            E("sleep", "network on", "resume");
            Assert.DoesNotContain(Principal(() => App.BBDD.GetSincronitzacionsAsync().Result), s => s.taula == typeof(DadesDARP).ToString());
            // El servidor l'ha registrada: la càrrega té el seu origen DARP
            c = Assert.Single(Carregues());
            Assert.True(c.sincronitzadaDARP);
            Assert.True(c.idOrigenDARP > 0);
        }
    }
}
