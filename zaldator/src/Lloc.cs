/*
 * Models a site that loads can be taken from or unloaded to, stored in a local SQLite table and
 * drawn on a Google map. Its polygon comes from the JSON in infoMaps, which getGoogleMapsPolygon
 * turns into a Polygon; ContainsLocation and assignaPuntsClauPoligon both build on that result,
 * and the second caches the bounding box and centre in east, west, north, south, latitud and
 * longitud. The nitrogen figures form a chain: capacitatNTotal comes from superficie and zv,
 * calculaNitrogenPerTirar subtracts nitrogen and stores the remainder, and mostraInfo shows it.
 * The site type is not a column of its own but is parsed from idComposta. Properties marked Ignore
 * live only in memory and are never written to the table.
 */
using Newtonsoft.Json;
using Plugin.Geolocator.Abstractions;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;

namespace zaldator
{
    public class Lloc : ICloneable
    {
        /// <summary>
        /// The composite key is the table's primary key, and its second dash-separated part carries
        /// the site type read by tipusLlocEnum, so every key must contain that part.
        /// </summary>
        [PrimaryKey]
        public string idComposta { get; set; }
        public long id { get; set; }
        /// <summary>
        /// Computed from idComposta through tipusLlocEnum on each read, so it fails under the same
        /// conditions.
        /// </summary>
        public int idTipusLloc
        {
            get
            {
                return (int)tipusLlocEnum;
            }
        }
        public string nom { get; set; }
        /// <summary>
        /// Falls back from nom to the SIGPAC precinct id and then to the parent name;
        /// whitespace-only values count as missing, and nomPare is returned even when it is null.
        /// </summary>
        public string nomAMostrar
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(nom))
                {
                    return nom;
                }
                else if (!string.IsNullOrWhiteSpace(idRecinte))
                {
                    return idRecinte;
                }
                else
                {
                    return nomPare;
                }
            }
        }
        public DateTime dataModificacio { get; set; }
        public DateTime? dataBaixa { get; set; }
        public double? latitud { get; set; }
        public double? longitud { get; set; }
        public bool esPotCarregar { get; set; }
        public bool esPotDescarregar { get; set; }
        public long? idPlaDejeccions { get; set; }
        public string idPare { get; set; }
        public string nomPare { get; set; }
        public string idRecinte { get; set; }
        public bool esDeSIGPAC { get; set; }
        /// <summary>
        /// Kept only in memory, so it is false again after each load, unlike poligonPintatGeneral,
        /// which is stored.
        /// </summary>
        [Ignore]
        public bool poligonPintat { get; set; }
        public bool poligonPintatGeneral { get; set; }
        //Propietats només pel transport en marxa
        public int? tipusProducte { get; set; }
        public string tipusPuri { get; set; }
        /// <summary>
        /// Null when there is no product code; a code TipusProducte does not recognise throws from
        /// obteNomProducteSegonsCodi instead of giving null.
        /// </summary>
        [Ignore]
        public string nomTipusProducte
        {
            get
            {
                if (tipusProducte != null)
                {
                    return TipusProducte.obteNomProducteSegonsCodi(tipusProducte);
                }
                else
                {
                    return null;
                }
            }
        }
        public double? nitrogen { get; set; }
        public double? fosfor { get; set; }
        public double? potassi { get; set; }
        //Propietats pel html
        public bool esDelPla { get; set; }
        public string sup_dun { get; set; }
        public float? superficie { get; set; }
        /// <summary>
        /// Holds the result of calculaNitrogenPerTirar and is not recomputed by itself, so it stays
        /// 0 until that method runs.
        /// </summary>
        [Ignore]
        public double nitrogenPerTirarValor { get; set; }
        [Ignore]
        public string nitrogenPerTirarSTR
        {
            get
            {
                // Rounds half away from zero to two decimals, e.g. 1.125 becomes "1.13 KgN"; the
                // number uses the current culture's decimal separator.
                return Math.Round(nitrogenPerTirarValor, 2, MidpointRounding.AwayFromZero) + " KgN";
            }
        }
        [Ignore]
        public string hectareesSTR
        {
            get
            {
                if (superficie == null)
                {
                    return "N.D. ha";
                }
                // Rounds half away from zero, then swaps a comma separator for a dot, so 3.125
                // shows as "3.13 ha" even in a culture that writes "3,13".
                var superficieLocal = (float)Math.Round((double)superficie, 2, MidpointRounding.AwayFromZero);
                var toStringfinal = superficieLocal.ToString().Replace(',', '.');
                return toStringfinal + " ha";
            }
        }
        public long? idAgrupacio { get; set; }
        public string nomAgrupacio { get; set; }
        public bool? zv { get; set; }
        public string mun_catKMZ { get; set; }
        public string provKMZ { get; set; }
        public string poligon { get; set; }
        public string poligonoKMZ { get; set; }
        public string parcelaKMZ { get; set; }
        public string recinteKMZ { get; set; }
        public string us { get; set; }
        public double? east { get; set; }
        public double? north { get; set; }
        public double? west { get; set; }
        public double? south { get; set; }
        public EnumTipusLloc tipusLlocEnum
        {
            get
            {
                // Parses the second dash-separated part of idComposta, so "12-3" yields type 3; a
                // key with no dash throws IndexOutOfRangeException and a non-numeric part throws
                // FormatException.
                return (EnumTipusLloc)int.Parse(idComposta.Split('-')[1]);
            }
        }
        public decimal capacitatNTotal
        {
            get {
                // A missing surface counts as 0 ha, which gives a capacity of 0.
                float superficieLocal = superficie ?? 0;
                int kgNperHa;
                // Only an explicit false in zv selects 190 kg N per ha; null and true both use
                // 170. For 2.5 ha with zv null the result is 2.5 × 170 = 425.
                if (zv != null && zv == false)
                {
                    kgNperHa = 190;
                }
                else
                {
                    kgNperHa = 170;
                }
                return (decimal)Math.Round(superficieLocal * kgNperHa, 2);
            }
        }

        /// <summary>
        /// Without a vehicle nitrogen value it returns only the parent name (or the translated
        /// unknown label) and the site name on two lines. With one it builds a full summary whose
        /// available-capacity line shows whatever calculaNitrogenPerTirar last stored, or 0 if that
        /// method has not run.
        /// </summary>
        public string mostraInfo(string nitrogenVehicle = null)
        {
            if(string.IsNullOrEmpty(nitrogenVehicle))
            {
                return (string.IsNullOrEmpty(nomPare) ? App.traduirPerClau("Desconegut") : nomPare) + "\n" + nom;
            }
            else
            {
                var stringInfo = new StringBuilder();
                stringInfo.AppendLine("Finca: " + (string.IsNullOrEmpty(nomPare) ? App.traduirPerClau("Desconegut") : nomPare));
                stringInfo.AppendLine("Camp: " + nom);
                stringInfo.AppendLine("Superfície: " + this.hectareesSTR);
                stringInfo.AppendLine("Capacitat Total: " + capacitatNTotal + " kg N");
                stringInfo.AppendLine("Capacitat Disponible: " + this.nitrogenPerTirarSTR);
                stringInfo.AppendLine("Ús: " + this.us);
                stringInfo.AppendLine("Codi SIGPAC: " + this.idRecinte);
                stringInfo.AppendLine();
                stringInfo.AppendLine(App.traduirPerClau("Al_vehicle_2dots_sp") + nitrogenVehicle + " KgN");
                return stringInfo.ToString();
            }
        }


        /// <summary>
        /// Raw polygon JSON whose shape depends on the site type, as getGoogleMapsPolygon reads it.
        /// </summary>
        public string infoMaps { get; set; }
        /// <summary>
        /// Filled by Transport.publica with infoMaps cut into chunks; SQLite skips it.
        /// </summary>
        [Ignore]
        public List<string> infoMapsLlista { get; set; }
        [Ignore]
        public double distanciaActual
        {
            get
            {
                // A site with no coordinates has no distance, as when the phone has no location.
                if (App.localitzacio != null && latitud != null && longitud != null)
                {
                    // The library returns kilometres, so the factor of 1000 gives the metres that
                    // distanciaSTR expects.
                    return (GeolocatorUtils.CalculateDistance(App.localitzacio, new Plugin.Geolocator.Abstractions.Position(latitud.Value, longitud.Value), GeolocatorUtils.DistanceUnits.Kilometers)) * 1000; //Agafa la llatitud i longitud actual de l'última localització
                }
                else
                {
                    return 0;
                }

            }
        }
        [Ignore]
        public string distanciaSTR //Distancia final del lloc amb format metre, kilometre
        {
            get
            {
                Distance distance = Distance.FromMeters(distanciaActual);
                // Only distances strictly above 1000 m switch to kilometres: 1500 m shows "1.5
                // km", while exactly 1000 m shows "1000 m". distanciaActual is recomputed from
                // App.localitzacio on each of its two reads here.
                if (distanciaActual > 1000)
                {
                    return Math.Round(distance.Kilometers, 2) + " km";
                }
                else
                {
                    return Math.Round(distance.Meters, 2) + " m";
                }
            }
        }
        /// <summary>
        /// Set as a side effect of getGoogleMapsPolygon for sites that are not precincts.
        /// </summary>
        [Ignore]
        public List<Punt> puntsPoligon { get; set; }
        [Ignore]
        public string color { get; set; } //Color per pintar al mapa de polígons
        public Polygon getGoogleMapsPolygon()
        {
            // Precinct sites store a JSON array of PoligonSolveVia, and only the first entry's
            // outer ring is drawn; an empty array throws on the index.
            if (tipusLlocEnum == EnumTipusLloc.Recinte)
            {
                List<PoligonSolveVia> infoPoligon = JsonConvert.DeserializeObject<List<PoligonSolveVia>>(this.infoMaps);
                return infoPoligon[0].getGoogleMapsPolygon();
            }
            else
            {
                Polygon polygonMap = new Polygon();
                // Other sites may store either a flat list of points or a list of rings. The flat
                // form is tried first; if it fails to parse, the nested form is read and only its
                // first ring is kept. Each call parses infoMaps again and overwrites puntsPoligon.
                try
                {
                    this.puntsPoligon = JsonConvert.DeserializeObject<List<Punt>>(this.infoMaps);
                }
                catch (Exception e)
                {
                    var puntsPoligonLocal = JsonConvert.DeserializeObject<List<List<Punt>>>(this.infoMaps);
                    this.puntsPoligon = puntsPoligonLocal.First();
                }
                foreach (var puntPoligon in this.puntsPoligon)
                {
                    polygonMap.Positions.Add(puntPoligon.toGoogleMapsPosition());
                }
                return polygonMap;
            }
        }
        /// <summary>
        /// Even-odd ray casting over the vertices from getGoogleMapsPolygon, with latitude as x and
        /// longitude as y; each edge the ray crosses flips result, so an odd number of crossings
        /// means inside.
        /// </summary>
        public bool ContainsLocation(double lat, double lon)
        {
            IList<Xamarin.Forms.GoogleMaps.Position> poly = this.getGoogleMapsPolygon().Positions;
            bool result = false;
            //iterate each side of the polygon
            int num = 0;
            // count starts at the last vertex and afterwards trails one step behind, which pairs
            // each vertex with its predecessor and includes the closing edge from the last vertex
            // to the first.
            int count = poly.Count() - 1;
            foreach (Xamarin.Forms.GoogleMaps.Position point in poly)
            {
                //current point of side
                double p1x = point.Latitude;
                double p1y = point.Longitude;
                //next point of side
                double p2x = poly[count].Latitude;
                double p2y = poly[count].Longitude;
                //http://en.wikipedia.org/wiki/Even-odd_rule
                //http://en.wikipedia.org/wiki/Point_in_polygon#Ray_casting_algorithm

                //point must have bounds between p1 and p2 Ys
                //point.X must be less than the at which p1 and p2 intersect
                if ((p1x > lat) != (p2x > lat) &&
                    lon < (p2y - p1y) * (lat - p1x) / (p2x - p1x) + p1y)
                    result = !result;

                // count takes the index just processed and num advances, so four vertices give the
                // edges 0-3, 1-0, 2-1 and 3-2.
                count = num++;
            }
            return result;
        }
        /// <summary>
        /// Picks a colour by product code, from one palette when estaLluny is true and another when
        /// it is false. Every colour has alpha 64 of 255, so shapes stay translucent, and a null or
        /// unlisted code takes the default case.
        /// </summary>
        public Color obteColorVistaPC(bool estaLluny)
        {
            if (estaLluny)
            {
                switch (tipusProducte)
                {
                    case (int)TipusProducte.EnumTipusProducte.Puri:
                        return Color.FromRgba(237, 162, 155, 64);
                    case (int)TipusProducte.EnumTipusProducte.Fem:
                        return Color.FromRgba(230, 81, 0, 64);
                    case (int)TipusProducte.EnumTipusProducte.Gallinassa:
                        return Color.FromRgba(255, 82, 82, 64);
                    default:
                        return Color.FromRgba(194, 24, 91, 64);
                }
            }
            else
            {
                switch (tipusProducte)
                {
                    case (int)TipusProducte.EnumTipusProducte.Puri:
                        return Color.FromRgba(230, 238, 156, 64);
                    case (int)TipusProducte.EnumTipusProducte.Fem:
                        return Color.FromRgba(175, 180, 43, 64);
                    case (int)TipusProducte.EnumTipusProducte.Gallinassa:
                        return Color.FromRgba(124, 179, 66, 64);
                    default:
                        return Color.FromRgba(15, 157, 88, 64);
                }
            }
        }

        /// <summary>
        /// Builds a text with the name, the type and either the product (when esLLC is true) or the
        /// surface, then the parent location. It appends the names of the sites linked to this one
        /// through the same plan, queried by this site's composite id, and shows the result in an
        /// alert on the main page. With esLLC true the linked sites are unloading sites; otherwise
        /// they are loading sites.
        /// </summary>
        internal async Task mostraInfoMapaGeneral(bool esLLC)
        {
            // An unloading site with no surface shows "N.D.", as hectareesSTR does.
            var info = App.traduirPerClau("Nom_2dots_sp") + nom + App.traduirPerClau("lbreak_Tipus_Lloc_2dots_sp") + tipusLlocEnum + (esLLC ? App.traduirPerClau("lbreak_Tipus_Producte_2dots_sp") + nomTipusProducte : App.traduirPerClau("lbreak_Superfície_2dots_sp") + (superficie == null ? "N.D." : Math.Round((double)superficie, 2, MidpointRounding.AwayFromZero).ToString())) + App.traduirPerClau("lbreak_Ubicació_2dots_sp") + (string.IsNullOrEmpty(nomPare) ? App.traduirPerClau("Desconeguda") : nomPare) + "\n\n";
            if (esLLC)
            {
                List<Lloc> llocsDescarregaDelPla = await App.BBDD.GetLlocsDescarregaSegonsPDAsync(new List<string> { this.idComposta });
                // With no linked sites the join adds nothing after the translated "none" message;
                // otherwise the names are separated by commas.
                info += (llocsDescarregaDelPla.Count > 0 ? App.traduirPerClau("Llocs_Descàrrega_del_mateix_Pla_2dots_lbreak") : App.traduirPerClau("No_té_Llocs_Descàrrega_en_el_mateix_Pla_dot")) + String.Join(", ", llocsDescarregaDelPla.Select(x => x.nom));
                await Application.Current.MainPage.DisplayAlert(App.traduirPerClau("Informació_Lloc_Càrrega"), info, App.traduirPerClau("D_apos_acord"));
            }
            else
            {
                List<Lloc> llocsCarregaDelPla = await App.BBDD.GetLlocsCarregaSegonsPDAsync(new List<string> { this.idComposta });
                info += (llocsCarregaDelPla.Count > 0 ? App.traduirPerClau("Llocs_Càrrega_del_mateix_Pla_2dots_lbreak") : App.traduirPerClau("No_té_Llocs_Càrrega_en_el_mateix_Pla_dot")) + String.Join(", ", llocsCarregaDelPla.Select(x => x.nom));
                await Application.Current.MainPage.DisplayAlert(App.traduirPerClau("Informació_Lloc_Descàrrega"), info, App.traduirPerClau("D_apos_acord"));
            }
        }

        public void assignaPuntsClauPoligon()
        {
            // Caches the polygon's bounding box and centre: each edge lies half the span from the
            // centre, so a centre longitude of 2 with a 1° span gives west 1.5 and east 2.5.
            MapSpan mapSpanPoligon = MapSpan.FromPositions(this.getGoogleMapsPolygon().Positions); // Get the bounds of your polygon
            //longitud i latitud de la posició central
            double latitudAmplada = mapSpanPoligon.LatitudeDegrees / 2;
            double longitudAmplada = mapSpanPoligon.LongitudeDegrees / 2;
            west = mapSpanPoligon.Center.Longitude - longitudAmplada;
            east = mapSpanPoligon.Center.Longitude + longitudAmplada;
            north = mapSpanPoligon.Center.Latitude + latitudAmplada;
            south = mapSpanPoligon.Center.Latitude - latitudAmplada;

            // Edges past the antimeridian wrap by 360 degrees: west −181 becomes 179 and east 181
            // becomes −179.
            if (west < -180)
            {
                west = 180 + (180 + west);
            }
            if (east > 180)
            {
                east = (east - 180) - 180;
            }
            // latitud and longitud are overwritten with the centre, which is the point
            // distanciaActual measures from.
            latitud = mapSpanPoligon.Center.Latitude;
            longitud = mapSpanPoligon.Center.Longitude;
        }

        internal void calculaNitrogenPerTirar()
        {
            // Available nitrogen is the total capacity minus what is already applied, with a
            // missing nitrogen value taken as 0, e.g. 425 − 100 = 325; a negative result is kept
            // as it is.
            nitrogenPerTirarValor = (double)capacitatNTotal - (nitrogen ?? 0);
        }

        public object Clone()
        {
            // MemberwiseClone is shallow, so the copy shares the puntsPoligon and infoMapsLlista
            // lists with the original.
            return this.MemberwiseClone();
        }
    }

    public class TipusLloc
    {
        public int id { get; set; }
        public string nom { get; set; }
    }

    /// <summary>
    /// A point whose lat and lng property names match the point JSON stored in infoMaps.
    /// </summary>
    public class Punt
    {
        public Punt() { }
        public Punt(Xamarin.Forms.GoogleMaps.Position p)
        {
            this.lng = p.Longitude;
            this.lat = p.Latitude;
        }
        public double lat { get; set; }
        public double lng { get; set; }
        public Xamarin.Forms.GoogleMaps.Position toGoogleMapsPosition()
        {
            return new Xamarin.Forms.GoogleMaps.Position(lat, lng);
        }
    }

    /// <summary>
    /// Deserialisation goes through PoligonSolveViaConverter instead of the default member mapping.
    /// </summary>
    [JsonConverter(typeof(PoligonSolveViaConverter))]
    public class PoligonSolveVia
    {
        public List<string> Extern;
        public List<string> Intern;

        public Polygon getGoogleMapsPolygon()
        {
            Polygon newMapPolygon = new Polygon();
            // Only Extern[0] is read, and Intern is not used here. Literal \r\n sequences
            // (backslash characters, since the string is verbatim) become spaces, and the text is
            // split on spaces; each token is "lng,lat", so "2.1,41.3" yields latitude 41.3 and
            // longitude 2.1.
            foreach (string coord in Extern[0].Replace(@"\r\n", " ").Split(' '))
            {
                // Empty tokens from repeated spaces are skipped.
                if (coord != "")
                {
                    var lngLat = coord.Split(',');
                    // A token without a comma throws IndexOutOfRangeException and a non-number
                    // throws FormatException; either one reaches the caller.
                    try
                    {
                        double lat = double.Parse(lngLat[1].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                        double lng = double.Parse(lngLat[0].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                        Xamarin.Forms.GoogleMaps.Position newP = new Xamarin.Forms.GoogleMaps.Position(lat, lng);
                        newMapPolygon.Positions.Add(newP);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }
            return newMapPolygon;
        }
    }

    /// <summary>
    /// Links a loading site, by its composite id, id and type, to a plan id; the nullable
    /// properties let an empty instance exist with every id unset.
    /// </summary>
    public class PlaDejeccions_LlocCarrega
    {
        public PlaDejeccions_LlocCarrega() { }

        public PlaDejeccions_LlocCarrega(string _idComposta, long _idLloc, int _idTipusLloc, long _idPlaDejeccions)
        {
            this.idComposta = _idComposta;
            this.idLloc = _idLloc;
            this.idTipusLloc = _idTipusLloc;
            this.idPlaDejeccions = _idPlaDejeccions;
        }

        public string idComposta { get; set; }
        public long? idLloc { get; set; }
        public int? idTipusLloc { get; set; }
        public long? idPlaDejeccions { get; set; }

    }

    /// <summary>
    /// Same shape as PlaDejeccions_LlocCarrega, but for unloading sites.
    /// </summary>
    public class PlaDejeccions_LlocDescarrega
    {
        public PlaDejeccions_LlocDescarrega() { }

        public PlaDejeccions_LlocDescarrega(string _idComposta, long _idLloc, int _idTipusLloc, long _idPlaDejeccions)
        {
            this.idComposta = _idComposta;
            this.idLloc = _idLloc;
            this.idTipusLloc = _idTipusLloc;
            this.idPlaDejeccions = _idPlaDejeccions;
        }

        public string idComposta { get; set; }
        public long? idLloc { get; set; }
        public int? idTipusLloc { get; set; }
        public long? idPlaDejeccions { get; set; }

    }
}
