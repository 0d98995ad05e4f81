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
    /// El controlador de la cisterna (PLC): connectat només després de "plc connect ID". Guarda l'estat
    /// dels sensors i lectures que posen les ordres "plc" i, mentre la tasca de lectura corre, cada canvi
    /// és una trama nova (currentStringPLC i el missatge "novaTramaLlegida").
    /// </summary>
    public class PLC : IBluetoothPLC
    {
        // Bits de l'estat dels sensors (TramaPLC): el lateral va al revés (bit a 1 = tancat).
        public static readonly Dictionary<string, int> bitsSensors = new Dictionary<string, int>
        {
            ["posterior"] = 0x01, ["carrega"] = 0x02, ["descarrega"] = 0x04, ["lateral"] = 0x08,
        };

        public string idEnAbast { get; private set; }
        public int estatSensors { get; private set; } = 0x08; // tots tancats
        public int obertura, cabalimetre, conductimetre, litres, kgN, kmH;

        public bool connexioJaEstablerta { get; private set; }
        public string currentStringPLC { get; private set; }
        public bool lecturaEnProces { get; private set; }
        public bool escripturaEnProces { get; private set; }

        // La trama en el format que llegeix TramaPLC: capçalera, bytes que segueixen, tipus, id (4 bytes), dades.
        public string Trama()
        {
            string id = new string((idEnAbast ?? "").Where(Uri.IsHexDigit).ToArray()).PadLeft(8, '0');
            int[] dades = { estatSensors, obertura, cabalimetre, conductimetre, litres, kgN, kmH, 0 };
            return "020D01" + id.Substring(id.Length - 8).ToUpperInvariant() + string.Concat(dades.Select(b => b.ToString("X2")));
        }

        // El PLC amb aquest id s'encén a l'abast del telèfon, i el telèfon s'hi connecta.
        public void Encen(string id)
        {
            idEnAbast = id;
            Connecta();
        }

        public void Apaga()
        {
            idEnAbast = null;
            tancaConnexio();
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

        public void comprovaDisponibilitatPLCIEstablirConnexio(List<string> idsPLC)
        {
            if (idEnAbast != null && idsPLC.Contains(idEnAbast))
                Connecta();
        }

        public void tancaConnexio()
        {
            bool eraConnectat = connexioJaEstablerta;
            connexioJaEstablerta = lecturaEnProces = escripturaEnProces = false;
            currentStringPLC = null;
            if (eraConnectat)
                Envia("dispositiuDesconnectat");
        }

        public void inicialitzaTascaDeLectura()
        {
            if (!connexioJaEstablerta)
                return;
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

        public Task<TramaPLC> calibraPLC(string direccioMAC)
            => Task.FromResult(connexioJaEstablerta ? new TramaPLC(Trama()) : null);

        void Connecta()
        {
            connexioJaEstablerta = true;
            string id = idEnAbast;
            Device.BeginInvokeOnMainThread(() =>
            {
                MessagingCenter.Send((App)Application.Current, "dispositiuConnectat", id);
                MessagingCenter.Send((App)Application.Current, "dispositiuConnectat");
            });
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
