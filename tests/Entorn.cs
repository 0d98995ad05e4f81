using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HostAndroid;
using zaldator;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the program as the README's start does: the server stand-in and the SMTP server on
    /// 127.0.0.1, and the host with a fresh local folder for each test.
    /// </summary>
    public static class Entorn
    {
        public const string Email = "transportista@agromap.example";
        public const string Contrasenya = "purins2026";
        static readonly string arrel = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static Process servidor, smtp;
        static readonly string sortidaSmtp = Path.Combine(Path.GetTempPath(), "zaldator-smtp-" + Guid.NewGuid().ToString("N"));

        public static string Url { get; private set; }

        /// <summary>
        /// Restarts the server from its seed and the program on a new local folder; returns the
        /// login screen.
        /// </summary>
        public static string Inicia()
        {
            IniciaSmtp();
            servidor?.Kill(true);
            servidor?.WaitForExit();
            int port = PortLliure();
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            servidor = Vigilat($"dotnet {arrel}/stubs/server/bin/{config}/net10.0/Server.dll --urls http://127.0.0.1:{port} > /dev/null 2>&1");
            Url = $"http://127.0.0.1:{port}/api/";
            EsperaPort(port);
            Environment.SetEnvironmentVariable("ZALDATOR_SERVIDOR", Url);
            string carpeta = Path.Combine(Path.GetTempPath(), "zaldator-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            // The earlier run ends as its process would: its pages and their view models stop
            // listening (a page under another one keeps its subscriptions while it is left).
            Host.Fil?.Executa(() =>
            {
                var pagines = Application.Current.MainPage.Navigation;
                foreach (var o in pagines.NavigationStack.Concat(pagines.ModalStack).SelectMany(p => new object[] { p, p.BindingContext }))
                    o?.GetType().GetMethod("desubscripcioMessagingCenter")?.Invoke(o, null);
            });
            Host.Inicia(carpeta);
            // What a new process starts with: the program's statics as declared and the PLC out of
            // reach. Pages of an earlier run are collected once nothing holds them.
            Host.Fil.Executa(() =>
            {
                App.aturaMonitoritzacioVehicleAProp();
                App.vehicleEscollit = new Vehicle();
                App.transportActual = null;
                App.lecturaEscollida = null;
                App.carregaEscollida = null;
                App.modeFuncionamentApp = TipusTransport.Manual;
                App.modeDebug = false;
                App.localitzacio = null;
            });
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return Executa("plc disconnect", "network on", "gps 41.6176 0.6200", "permission LocationAlways granted", "bluetooth on");
        }

        /// <summary>Logs in with the seed's haulier and returns the transport list.</summary>
        public static string Login(string contrasenya = Contrasenya)
        {
            Inicia();
            Host.Executa("type emailUsuari " + Email);
            Host.Executa("type pass " + contrasenya);
            return Host.Executa("tap Entrar");
        }

        /// <summary>Runs the commands in order and returns the last screen.</summary>
        public static string Executa(params string[] ordres)
        {
            string pantalla = Host.Pantalla();
            foreach (string ordre in ordres)
                pantalla = Host.Executa(ordre);
            return pantalla;
        }

        /// <summary>
        /// The screen once the condition holds (background work can outlast the host's rest), or
        /// after a minute.
        /// </summary>
        public static string Espera(Func<string, bool> condicio)
        {
            string pantalla = Executa("show");
            for (int i = 0; i < 120 && !condicio(pantalla); i++)
                pantalla = Executa("wait 0.5", "show");
            return pantalla;
        }

        /// <summary>What the SMTP server has received so far.</summary>
        public static string Correus()
        {
            Thread.Sleep(500);
            return File.ReadAllText(sortidaSmtp);
        }

        static void IniciaSmtp()
        {
            if (smtp != null)
                return;
            int port = PortLliure();
            smtp = Vigilat($"/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:{port} > {sortidaSmtp} 2>&1");
            EsperaPort(port);
            Environment.SetEnvironmentVariable("ZALDATOR_SMTP", "127.0.0.1:" + port);
        }

        // The command ends with the test run, even when the test host is ended without notice.
        static Process Vigilat(string ordre)
        {
            return Process.Start("bash", $"-c \"{ordre} & p=$!; while kill -0 {Environment.ProcessId} 2>/dev/null && kill -0 $p 2>/dev/null; do sleep 1; done; kill $p\"");
        }

        static int PortLliure()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void EsperaPort(int port)
        {
            for (int i = 0; i < 200; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("port " + port);
        }
    }
}
