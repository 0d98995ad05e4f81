// Stand-in for the Xamarin.Forms.GoogleMaps package: map view, polygons and the map geometry (no rendering).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.GoogleMaps
{
    public enum MapType { Street, Satellite, Hybrid, Terrain, None }

    public sealed class UiSettings
    {
        public bool MyLocationButtonEnabled { get; set; }
    }

    public class Map : View
    {
        public bool MyLocationEnabled { get; set; }
        public MapType MapType { get; set; }
        public UiSettings UiSettings { get; } = new UiSettings();
        public IList<Polygon> Polygons { get; } = new ObservableCollection<Polygon>();
        // Darrera regió demanada amb MoveToRegion (la que el mapa mostraria).
        public MapSpan Region { get; private set; }

        /// <summary>
        /// Only records the span and ignores animate, whereas in the package the platform renderer
        /// moves the camera, animated when asked.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan, bool animate = true) => Region = mapSpan;
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0);
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        public Distance(double meters) => Meters = meters;

        public double Meters { get; }
        public double Kilometers => Meters / 1000.0;

        public static Distance FromMeters(double meters) => new Distance(meters);
    }

    public sealed class MapSpan
    {
        const double EarthRadiusKm = 6371;
        const double MinimumRangeDegrees = 0.001 / 111; // ~1 m

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, MinimumRangeDegrees), 90.0);
            LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, MinimumRangeDegrees), 180.0);
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        // Amplades senceres = 2 × radi en graus (la longitud dividida pel cos de la latitud).
        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double lat = radius.Kilometers / (EarthRadiusKm * 2 * Math.PI) * 360;
            double lng = radius.Kilometers / (EarthRadiusKm * Math.Cos(center.Latitude * Math.PI / 180.0) * 2 * Math.PI) * 360;
            return new MapSpan(center, 2 * lat, 2 * lng);
        }

        // Centre i amplades de la capsa que conté totes les posicions.
        public static MapSpan FromPositions(IEnumerable<Position> positions)
        {
            double minLat = double.MaxValue, minLng = double.MaxValue, maxLat = double.MinValue, maxLng = double.MinValue;
            foreach (var p in positions)
            {
                minLat = Math.Min(minLat, p.Latitude);
                maxLat = Math.Max(maxLat, p.Latitude);
                minLng = Math.Min(minLng, p.Longitude);
                maxLng = Math.Max(maxLng, p.Longitude);
            }
            return new MapSpan(new Position((minLat + maxLat) / 2, (minLng + maxLng) / 2), maxLat - minLat, maxLng - minLng);
        }
    }

    public sealed class Bounds
    {
        public Bounds(Position southWest, Position northEast)
        {
            SouthWest = southWest;
            NorthEast = northEast;
        }

        public Position SouthWest { get; }
        public Position NorthEast { get; }

        public bool Contains(Position position)
        {
            bool lat = SouthWest.Latitude <= position.Latitude && position.Latitude <= NorthEast.Latitude;
            bool lng = SouthWest.Longitude <= NorthEast.Longitude
                ? SouthWest.Longitude <= position.Longitude && position.Longitude <= NorthEast.Longitude
                : SouthWest.Longitude <= position.Longitude || position.Longitude <= NorthEast.Longitude; // travessa l'antimeridià
            return lat && lng;
        }
    }

    public class Polygon
    {
        public IList<Position> Positions { get; } = new List<Position>();
        public Color FillColor { get; set; }
        public Color StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
        public bool IsClickable { get; set; }
        public object Tag { get; set; }

        /// <summary>
        /// Raised only when the host calls SendTap, even if IsClickable is false, whereas in the
        /// package taps on the drawn map raise it, and only for clickable polygons.
        /// </summary>
        public event EventHandler Clicked;

        // El toc de l'usuari sobre el polígon (el host el crida).
        public void SendTap() => Clicked?.Invoke(this, EventArgs.Empty);
    }
}
