// Stand-in for the Xam.Plugin.Connectivity package: the phone's network state, set by the host.
using System;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public interface IConnectivity
    {
        bool IsConnected { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        static readonly Connexio connexio = new Connexio();

        public static IConnectivity Current => connexio;

        // El dispositiu es connecta o desconnecta de la xarxa.
        public static void Estableix(bool connectat)
        {
            if (connexio.IsConnected == connectat)
                return;
            connexio.IsConnected = connectat;
            connexio.Avisa();
        }

        class Connexio : IConnectivity
        {
            /// <summary>
            /// Starts connected and changes only through Estableix, whereas the plugin reports the
            /// device's actual network state.
            /// </summary>
            public bool IsConnected { get; set; } = true;
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

            public void Avisa() => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = IsConnected });
        }
    }
}
