// Stand-in for the Xam.Plugin.Geolocator package: the phone's GPS, whose position the host sets.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position() { }

        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) => Position = position;

        public Position Position { get; }
    }

    public class ListenerSettings
    {
    }

    public interface IGeolocator
    {
        bool IsListening { get; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null);
        Task<bool> StopListeningAsync();
    }

    public static class GeolocatorUtils
    {
        public enum DistanceUnits { Kilometers, Miles }

        // Distància sobre l'esfera terrestre (haversine).
        public static double CalculateDistance(Position start, Position end, DistanceUnits units)
        {
            const double radiKm = 6371;
            double rad = Math.PI / 180;
            double dLat = (end.Latitude - start.Latitude) * rad;
            double dLng = (end.Longitude - start.Longitude) * rad;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(start.Latitude * rad) * Math.Cos(end.Latitude * rad) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            double km = 2 * radiKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
            return units == DistanceUnits.Kilometers ? km : km / 1.609344;
        }
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        static readonly Gps gps = new Gps();

        public static IGeolocator Current => gps;

        // El GPS del dispositiu rep una nova posició.
        public static void EstableixPosicio(double latitud, double longitud)
        {
            gps.Posicio = new Position(latitud, longitud);
            if (gps.IsListening)
                gps.Avisa();
        }

        class Gps : IGeolocator
        {
            public Position Posicio;

            public bool IsListening { get; private set; }
            /// <summary>
            /// Both are fixed to true, whereas the plugin reports whether the device has a location
            /// provider and whether it is on.
            /// </summary>
            public bool IsGeolocationAvailable => true;
            public bool IsGeolocationEnabled => true;
            public event EventHandler<PositionEventArgs> PositionChanged;

            // Darrera posició coneguda, o null si el GPS encara no en té cap.
            public Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
            {
                // Timeout, token and heading are ignored and the last set position comes back at
                // once, whereas the plugin waits for a fix from the device.
                var p = Posicio;
                return Task.FromResult(p == null ? null : new Position(p.Latitude, p.Longitude));
            }

            public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null)
            {
                // Minimum time and distance are ignored, so each EstableixPosicio raises
                // PositionChanged while listening, whereas the plugin filters updates by them.
                IsListening = true;
                return Task.FromResult(true);
            }

            public Task<bool> StopListeningAsync()
            {
                IsListening = false;
                return Task.FromResult(true);
            }

            public void Avisa() => PositionChanged?.Invoke(this, new PositionEventArgs(new Position(Posicio.Latitude, Posicio.Longitude)));
        }
    }
}
