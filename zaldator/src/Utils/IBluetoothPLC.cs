using System.Collections.Generic;
using System.Threading.Tasks;
using zaldator.Utils;

namespace zaldator
{
    /// <summary>
    /// The tank controller (PLC) reached over Bluetooth: the platform head implements it and
    /// registers it with DependencyService. After each frame read it sets currentStringPLC and
    /// sends MessagingCenter "novaTramaLlegida" from the App.
    /// </summary>
    public interface IBluetoothPLC
    {
        bool connexioJaEstablerta { get; }
        string currentStringPLC { get; }
        bool lecturaEnProces { get; }
        bool escripturaEnProces { get; }

        void comprovaDisponibilitatPLCIEstablirConnexio(List<string> idsPLC);
        void tancaConnexio();
        void inicialitzaTascaDeLectura();
        void aturaTascaDeLectura();
        void inicialitzaTascaDeEscriptura();
        void aturaTascaDeEscriptura();
        Task<TramaPLC> calibraPLC(string direccioMAC);
    }
}
