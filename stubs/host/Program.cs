// Stand-in for the Android head: the program's start (platform services, device services, the App) and the reader of typed commands.
using System;
using System.Text;
using System.Threading;
using Shiny;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using zaldator;
using zaldator.Utils;

namespace HostAndroid
{
    /// <summary>
    /// Engega l'App com ho faria el cap Android, i fa d'usuari: cada ordre (una línia) toca la pantalla
    /// o canvia l'estat d'un dispositiu, i després es mostra la pantalla com a text.
    /// </summary>
    public static class Host
    {
        public static FilPrincipal Fil { get; private set; }
        public static App App { get; private set; }
        public static PLC PLC { get; private set; }
        public static Funcions Funcions { get; private set; }
        public static Notificacions Notificacions { get; private set; }
        static Pantalla pantalla;
        static Ordres ordres;

        /// <summary>
        /// Engega el programa (o el torna a engegar, amb els dispositius com estiguin) i retorna la primera pantalla.
        /// </summary>
        public static string Inicia(string localPath = null)
        {
            if (Fil == null)
            {
                Fil = new FilPrincipal();
                Fil.AppTreballa = () => App.updatesBBDD + App.updatesLLC + App.updatesLLD > 0;
                Xarxa.Escolta();
                Device.PlatformServices = new Plataforma(Fil);
                Device.Info = new InfoDispositiu();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, RecursosSistema>();
                PLC = new PLC();
                Funcions = new Funcions();
                Notificacions = new Notificacions();
                DependencyService.RegisterSingleton<IBluetoothPLC>(PLC);
                DependencyService.RegisterSingleton<IFuncions>(Funcions);
                ShinyHost.Init(new BeaconShiny());
                ShinyHost.Registra<IApliPurGestionarNotificacions>(Notificacions);
                pantalla = Fil.Executa(() => new Pantalla());
                ordres = new Ordres(pantalla);
            }
            string servidor = Environment.GetEnvironmentVariable("ZALDATOR_SERVIDOR");
            if (!string.IsNullOrEmpty(servidor))
                Constants.urlServidor = servidor;
            string smtp = Environment.GetEnvironmentVariable("ZALDATOR_SMTP");
            if (!string.IsNullOrEmpty(smtp))
            {
                Constants.hostSMTP = smtp.Split(':')[0];
                Constants.portSMTP = int.Parse(smtp.Split(':')[1]);
            }
            Fil.Executa(() =>
            {
                while (Rg.Plugins.Popup.Services.PopupNavigation.PopupStack.Count > 0)
                    Rg.Plugins.Popup.Services.PopupNavigation.PopAsync();
                pantalla.dialegs.Clear();
                pantalla.segonPla = false;
                if (localPath != null)
                    App.localPath = localPath;
                App = new App();
                Application.Current = App;
                App.SendStart();
            });
            Assossega();
            return Pantalla();
        }

        /// <summary>
        /// Executa una ordre i retorna la pantalla que en resulta (precedida del missatge, si no s'ha pogut fer).
        /// </summary>
        public static string Executa(string ordre)
        {
            string resposta = null;
            var parts = Ordres.Parteix(ordre);
            try
            {
                if (parts.Count > 1 && parts[0] == "wait")
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
                else
                    resposta = Fil.Executa(() => ordres.Executa(ordre));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                var arrel = e.GetBaseException();
                resposta = "!! " + arrel.GetType().Name + ": " + arrel.Message;
            }
            Assossega();
            return (resposta != null ? resposta + "\n" : "") + Pantalla();
        }

        /// <summary>
        /// La pantalla tal com és ara.
        /// </summary>
        public static string Pantalla() => Fil.Executa(() => pantalla.Text(Fil));

        // Deixa córrer el fil principal i la feina de fons fins que tot reposa, fent de renderer entremig.
        static void Assossega()
        {
            for (int i = 0; i < 20; i++)
            {
                Fil.EsperaRepos();
                if (!Fil.Executa(() => pantalla.Renderitza()) && !Fil.Ocupat)
                    break;
            }
        }

        public static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine(Inicia(Environment.GetEnvironmentVariable("ZALDATOR_LOCALPATH")));
            string linia;
            while ((linia = Console.ReadLine()) != null && linia.Trim() != "quit")
            {
                if (linia.Trim() == "" || linia.TrimStart().StartsWith("#"))
                    continue;
                Console.WriteLine();
                Console.WriteLine("> " + linia.Trim());
                Console.WriteLine(Executa(linia));
            }
        }
    }
}
