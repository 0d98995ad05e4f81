// Stand-in for the phone's devices that the Android head gives the app: the tank controller (PLC) over Bluetooth, device functions and the launcher badge.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using zaldator;
using zaldator.Utils;

namespace HostAndroid
{
    /// <summary>
    /// El controlador de la cisterna (PLC). "plc connect ID" l'encén a l'abast i s'hi connecta (amb més d'un
    /// id, n'hi ha diversos a l'abast i l'app tria quan els busca). Connectat, la tasca de lectura corre i cada
    /// canvi dels sensors o lectures que posen les ordres "plc" és una trama nova (currentStringPLC i el
    /// missatge "novaTramaLlegida"). Guarda el que l'app envia a la tasca d'escriptura.
    /// </summary>
    public class PLC : IBluetoothPLC
    {
        // Bits de l'estat dels sensors (TramaPLC): el lateral va al revés (bit a 1 = tancat).
        public static readonly Dictionary<string, int> bitsSensors = new Dictionary<string, int>
        {
            ["posterior"] = 0x01, ["carrega"] = 0x02, ["descarrega"] = 0x04, ["lateral"] = 0x08,
        };

        public List<string> enAbast { get; private set; } = new List<string>();
        public string idConnectat { get; private set; }
        public int estatSensors { get; private set; } = 0x08; // tots tancats
        public int obertura, cabalimetre, conductimetre, litres, kgN, kmH;

        // El que rep la tasca d'escriptura (missatges de l'app).
        public int consigna, radiRoda, puntsRoda;
        public decimal ampladaBrac;
        public bool enMarxa;

        public bool connexioJaEstablerta { get; private set; }
        public string currentStringPLC { get; private set; }
        public bool lecturaEnProces { get; private set; }
        public bool escripturaEnProces { get; private set; }

        public PLC()
        {
            MessagingCenter.Subscribe<App, int>(this, "canviConsigna", (s, v) => consigna = v);
            MessagingCenter.Subscribe<App, bool>(this, "canviEnMarxa", (s, v) => enMarxa = v);
            MessagingCenter.Subscribe<App, decimal>(this, "canviAmpladaBrac", (s, v) => ampladaBrac = v);
            MessagingCenter.Subscribe<App, int>(this, "canviRadiRoda", (s, v) => radiRoda = v);
            MessagingCenter.Subscribe<App, int>(this, "canviPuntsRoda", (s, v) => puntsRoda = v);
            MessagingCenter.Subscribe<App, string>(this, "plcAVincular", (s, id) => Connecta(id));
        }

        // La trama en el format que llegeix TramaPLC: capçalera, bytes que segueixen, tipus ("01" estat,
        // "02" calibratge), id (4 bytes), dades.
        public string Trama(string tipus = "01")
        {
            string id = new string((idConnectat ?? "").Where(Uri.IsHexDigit).ToArray()).PadLeft(8, '0');
            int[] dades = { estatSensors, obertura, cabalimetre, conductimetre, litres, kgN, kmH, 0 };
            return "020D" + tipus + id.Substring(id.Length - 8).ToUpperInvariant() + string.Concat(dades.Select(b => b.ToString("X2")));
        }

        // Els PLC amb aquests ids s'encenen a l'abast; si només n'hi ha un, es connecta al telèfon.
        public void Encen(IEnumerable<string> ids)
        {
            enAbast = ids.ToList();
            if (enAbast.Count == 1)
                Connecta(enAbast[0]);
        }

        // S'apaga: perd la connexió i les lectures.
        public void Apaga()
        {
            tancaConnexio();
            enAbast.Clear();
            estatSensors = 0x08;
            obertura = cabalimetre = conductimetre = litres = kgN = kmH = 0;
        }

        public void PosaSensor(string sensor, bool obert)
        {
            int bit = bitsSensors[sensor];
            bool bitAUn = sensor == "lateral" ? !obert : obert;
            Canvia(() => estatSensors = bitAUn ? estatSensors | bit : estatSensors & ~bit);
        }

        // Una lectura nova del PLC: a la trama hi va en un byte (0-255).
        public void Canvia(Action canvi)
        {
            canvi();
            if (lecturaEnProces)
                LlegeixTrama();
        }

        // Busca els PLC dels vehicles: cap a l'abast, "noEmparellat"; sense Bluetooth no s'obre el socket
        // ("reiniciaPLC"); un, s'hi connecta; diversos, l'app tria ("seleccionaPLCVincular", resposta "plcAVincular").
        public void comprovaDisponibilitatPLCIEstablirConnexio(List<string> idsPLC)
        {
            var trobats = enAbast.Where(idsPLC.Contains).ToList();
            if (trobats.Count == 0)
                Envia("noEmparellat");
            else if (!Host.Funcions.permisBluetooth)
                Envia("reiniciaPLC");
            else if (trobats.Count == 1)
                Connecta(trobats[0]);
            else
                Device.BeginInvokeOnMainThread(() => MessagingCenter.Send((App)Application.Current, "seleccionaPLCVincular", trobats));
        }

        public void tancaConnexio()
        {
            bool eraConnectat = connexioJaEstablerta;
            connexioJaEstablerta = lecturaEnProces = escripturaEnProces = false;
            currentStringPLC = null;
            idConnectat = null;
            if (eraConnectat)
                Envia("dispositiuDesconnectat");
        }

        public void inicialitzaTascaDeLectura()
        {
            if (!connexioJaEstablerta)
            {
                Envia("connexioSocketNoEstablerta");
                return;
            }
            lecturaEnProces = true;
            Envia("canviEstatTascaLectura");
            LlegeixTrama();
        }

        public void aturaTascaDeLectura()
        {
            lecturaEnProces = false;
            Envia("canviEstatTascaLectura");
        }

        public void inicialitzaTascaDeEscriptura()
        {
            escripturaEnProces = connexioJaEstablerta;
            Envia("canviEstatTascaEscriptura");
        }

        public void aturaTascaDeEscriptura()
        {
            escripturaEnProces = false;
            Envia("canviEstatTascaEscriptura");
        }

        // La resposta de calibratge porta el zero de conductivitat on la d'estat porta el conductímetre.
        public Task<TramaPLC> calibraPLC(string direccioMAC)
            => Task.FromResult(connexioJaEstablerta ? new TramaPLC(Trama("02")) : null);

        // Connectat, el PLC comença a enviar trames (la tasca de lectura).
        void Connecta(string id)
        {
            if (!enAbast.Contains(id))
                return;
            idConnectat = id;
            connexioJaEstablerta = true;
            Device.BeginInvokeOnMainThread(() => MessagingCenter.Send((App)Application.Current, "dispositiuConnectat", id));
            inicialitzaTascaDeLectura();
        }

        void LlegeixTrama()
        {
            string trama = Trama();
            Device.BeginInvokeOnMainThread(() =>
            {
                currentStringPLC = trama;
                MessagingCenter.Send((App)Application.Current, "novaTramaLlegida");
            });
        }

        static void Envia(string missatge)
            => Device.BeginInvokeOnMainThread(() => MessagingCenter.Send((App)Application.Current, missatge));
    }

    /// <summary>
    /// Funcions del dispositiu: el permís de Bluetooth i la pantalla de configuració de l'app.
    /// </summary>
    public class Funcions : IFuncions
    {
        public bool permisBluetooth = true;

        public bool tePermisBluetooth() => permisBluetooth;

        public void obreAppSettings() => Pantalla.Avisa("(the phone opens the app's settings)");
    }

    /// <summary>
    /// La icona de l'app al llançador, amb el comptador de notificacions.
    /// </summary>
    public class Notificacions : IApliPurGestionarNotificacions
    {
        public int badge;

        public void EsborrarBadge() => badge = 0;
    }
}
