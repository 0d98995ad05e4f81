/*
 * Keeps one shared set of four satellite Google Maps: a near and a general map for loading places,
 * and the same pair for unloading places. It also holds the place lists behind them and draws each
 * place as a clickable, coloured polygon. Construction builds the maps and calls carregaLlocs,
 * which reads both place lists, groups them by parent title for the list views, announces each
 * regrouping by message and paints the two general maps. As the position changes,
 * filtraLlocsPropers returns the unpainted places near it (for unloading, plus parcels fetched
 * from the server), greys the near map and recolours close polygons. The poligonPintat and
 * poligonPintatGeneral flags on each place keep a polygon from being added twice, and netejaInfo
 * drops the instance so that the next access rebuilds everything.
 */
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.GoogleMaps;

using Shiny.Beacons;
namespace zaldator.Utils
{
    /// <summary>
    /// Single shared instance reached through `instancia`; the private constructor means every map
    /// and list belongs to that one object.
    /// </summary>
    public sealed class MapaZaldator : NotifyPropertyChanged
    {
        /// <summary>
        /// Built when the type is first touched, so the app's main page must already exist: the
        /// constructor reads its width for every map.
        /// </summary>
        private static MapaZaldator _instancia = new MapaZaldator();

        /// <summary>
        /// Grouped lists bound by the pages. ordenaLlocs replaces each collection with a new one
        /// rather than clearing it, which is why it sends a message after regrouping.
        /// </summary>
        public ObservableCollection<GroupingListLL> llocsCarregaAmbPareTitol { get; set; } = new ObservableCollection<GroupingListLL>();
        /// <summary>
        /// Unloading places: the database ones plus any server parcels that obteLlocsSIGPACPropers
        /// appends and that carry a new idRecinte.
        /// </summary>
        public List<Lloc> llocsDescarrega { get; set; } = new List<Lloc>();
        public ObservableCollection<GroupingListLL> llocsDescarregaAmbPareTitol { get; set; } = new ObservableCollection<GroupingListLL>();
        public ObservableCollection<GroupingListLL> llocsDescarregaGeneralAmbPareTitol { get; set; } = new ObservableCollection<GroupingListLL>();
        public ObservableCollection<GroupingListLL> llocsCarregaGeneralAmbPareTitol { get; set; } = new ObservableCollection<GroupingListLL>();
        /// <summary>
        /// One request object reused across server calls, so its list of already painted parcel ids
        /// keeps growing for the life of the instance.
        /// </summary>
        public ObtencioRecintesSIGPAC peticioRecintes { get; set; } = new ObtencioRecintesSIGPAC();
        //------   FUNCIONS    --------------------------------------
        private MapaZaldator()
        {
            // The four maps share the same settings. Their width is fixed from the main page width
            // at construction and does not follow later resizes.
            mapaLLC = new Xamarin.Forms.GoogleMaps.Map
            {
                IsVisible = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 300,
                WidthRequest = Application.Current.MainPage.Width,
                MinimumHeightRequest = 300,
                MyLocationEnabled = true,
                MapType = MapType.Satellite
            };
            mapaLLC.UiSettings.MyLocationButtonEnabled = true;

            mapaLLC_General = new Xamarin.Forms.GoogleMaps.Map
            {
                IsVisible = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 300,
                WidthRequest = Application.Current.MainPage.Width,
                MinimumHeightRequest = 300,
                MyLocationEnabled = true,
                MapType = MapType.Satellite
            };
            mapaLLC_General.UiSettings.MyLocationButtonEnabled = true;

            mapaLLD = new Xamarin.Forms.GoogleMaps.Map
            {
                IsVisible = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 300,
                WidthRequest = Application.Current.MainPage.Width,
                MinimumHeightRequest = 300,
                MyLocationEnabled = true,
                MapType = MapType.Satellite
            };
            mapaLLD.UiSettings.MyLocationButtonEnabled = true;

            mapaLLD_General = new Xamarin.Forms.GoogleMaps.Map
            {
                IsVisible = true,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 300,
                WidthRequest = Application.Current.MainPage.Width,
                MinimumHeightRequest = 300,
                MyLocationEnabled = true,
                MapType = MapType.Satellite
            };
            mapaLLD_General.UiSettings.MyLocationButtonEnabled = true;

            // Loading happens at the end of the constructor because `carregaLlocs` paints onto the
            // maps and they must already exist. Its background token setup and the pages that its
            // messages reach read `instancia`: after `netejaInfo` they find this instance rather
            // than building another.
            _instancia = this;
            carregaLlocs();


        }


        /// <summary>
        /// Rebuilds the instance lazily after netejaInfo has set it to null; this reloads the
        /// places and makes new maps.
        /// </summary>
        public static MapaZaldator instancia
        {
            get
            {
                if (_instancia == null)
                {
                    _instancia = new MapaZaldator();
                }

                return _instancia;
            }
            set { _instancia = value; }
        }
      
      

        public Xamarin.Forms.GoogleMaps.Map mapaLLC { get; set; }
        public List<Lloc> llocsCarrega { get; set; }

        public Xamarin.Forms.GoogleMaps.Map mapaLLD { get; set; }
        /// <summary>
        /// Set by carregaLlocs. Until then, filtraLlocsPropers returns an empty list for unloading.
        /// </summary>
        private bool obtingutsLlocsPD { get; set; }

        public Xamarin.Forms.GoogleMaps.Map mapaLLC_General { get; set; }
        public Xamarin.Forms.GoogleMaps.Map mapaLLD_General { get; set; }



        /// <summary>
        /// Content of a place-selection page: the shared map, taken out of any earlier page, above
        /// the grouped list bound to the view model's llista.
        /// </summary>
        internal static StackLayout creaVistaMapaLlista(Map mapa, ListView lv, string llista, EventHandler mostraAmagaMapa)
        {
            // The template comes from the application resources, and every binding path names a
            // property of the page's binding context, not of this class.
            lv.GroupHeaderTemplate = (DataTemplate)Application.Current.Resources["plantillaHeaderInfoLlocs"];
            lv.SetBinding(ListView.ItemsSourceProperty, llista);
            lv.SetBinding(ListView.IsGroupingEnabledProperty, "groupingEnabled");
            lv.SetBinding(ListView.HasUnevenRowsProperty, "unevenRows");
            lv.SetBinding(VisualElement.IsVisibleProperty, "lvVisible");
            (mapa.Parent as Layout<View>)?.Children.Remove(mapa);
            mapa.SetBinding(VisualElement.IsVisibleProperty, "mapaVisible");
            // Height -1 means the map has not been laid out yet, so the show/hide handler is
            // attached once here and a map that is already in use is not given a second handler.
            if (mapa.Height == -1)
            {
                mapa.SizeChanged += mostraAmagaMapa;
                // A hidden map is never laid out, so a new one (after `netejaInfo`) is shown or
                // hidden now rather than at its first size.
                mostraAmagaMapa(mapa, EventArgs.Empty);
            }
            // Map first and list below it, both in one vertical stack.
            return new StackLayout { Children = { mapa, lv } };
        }

        internal void centraMapa()
        {
            try
            {
                // Without a known position, the default one is set first so that the next line has
                // coordinates.
                if (App.localitzacio == null)
                {
                    App.posarLocalitzacioPerDefecte();
                }

                 var positionMyLocation = new Position(App.localitzacio.Latitude, App.localitzacio.Longitude);

                // The radius is half the distance setting. That setting is an int, so the division
                // truncates: a setting of 1001 gives a radius of 500 m.
                mapaLLC.MoveToRegion(MapSpan.FromCenterAndRadius(positionMyLocation, Distance.FromMeters(App.distanciaMinimaLlocCarrega / 2)), true);
                // The general load map is sized from the unloading distance, and the two unloading
                // maps zoom in further, to a quarter of it.
                mapaLLC_General.MoveToRegion(MapSpan.FromCenterAndRadius(positionMyLocation, Distance.FromMeters(App.distanciaMinimaLlocDescarrega / 2)), true);

                mapaLLD.MoveToRegion(MapSpan.FromCenterAndRadius(positionMyLocation, Distance.FromMeters(App.distanciaMinimaLlocDescarrega / 4)), true);
                mapaLLD_General.MoveToRegion(MapSpan.FromCenterAndRadius(positionMyLocation, Distance.FromMeters(App.distanciaMinimaLlocDescarrega / 4)), true);
                // Raised so that bindings which read the map properties pick up the moved regions.
                OnPropertyChanged(nameof(mapaLLC));
                OnPropertyChanged(nameof(mapaLLC_General));
                OnPropertyChanged(nameof(mapaLLD));
                OnPropertyChanged(nameof(mapaLLD_General));

            }
            catch (Exception e)
            {
            
            }

        }

        /// <summary>
        /// Styles a polygon for its place and, the first time only, adds it to the right map with
        /// its click handler.
        /// </summary>
        private void pintaPolygonSegonsCriteri(Lloc ll, Xamarin.Forms.GoogleMaps.Polygon polygon, bool esCarrega, bool esGeneral)
        {
            try
            {
                if (esCarrega)
                {
                    // Load polygons take their fill from the place itself and always have a green
                    // outline.
                    polygon.FillColor = ll.obteColorVistaPC(false);
                    polygon.StrokeColor = Color.Green;
                }
                else
                {
                    // Nitrogen status is the percentage of total capacity still free after
                    // `nitrogenPerTirarValor` is taken off. For example, with capacity 200 and 60
                    // to spread, (200 - 60) / 200 * 100 = 70, which gives orange. A capacity of 0
                    // (no surface) can take nothing, so it counts as full.
                    decimal N = ll.capacitatNTotal == 0 ? 1 : (ll.capacitatNTotal - (decimal)ll.nitrogenPerTirarValor) / ll.capacitatNTotal;

                    // Below 50 the fill is green, at 100 or more red, and orange in between, all
                    // at alpha 64. A zero capacity gives exactly 100, so it is red.
                    N = N * 100;
                    if (N < 50)
                    {
                        polygon.FillColor = Color.FromRgba(0, 255, 0, 64);
                    }
                    else if (N >= 100)
                    {
                        polygon.FillColor = Color.FromRgba(255, 0, 0, 64);
                    }
                    else
                    {
                        polygon.FillColor = Color.FromRgba(255, 136, 0, 64);
                    }
                    // Database unloading places get esDelPla true in carregaLlocs and server
                    // parcels get false, so the outline tells plan places (green) from parcels
                    // (yellow).
                    if (ll.esDelPla)
                    {
                        polygon.StrokeColor = Color.Green;
                    }
                    else
                    {
                        polygon.StrokeColor = Color.Yellow;
                    }
                }
                // The place is stored in Tag; pintaLlocs finds existing polygons by reading
                // properties of this Tag, and the click messages carry the polygon with it.
                polygon.IsClickable = true;
                polygon.StrokeWidth = 3;
                polygon.Tag = ll;
                
                // Fewer than three points cannot form an area, so such a polygon is styled but
                // never added and its flag stays false.
                if(polygon.Positions.Count > 2)
                {
                    // The flag is checked again here because this runs later on the main thread. A
                    // second pintaLlocs call made before then builds another polygon, but only the
                    // first one to get here is added.
                    if ((!esGeneral && !ll.poligonPintat )|| (esGeneral && ! ll.poligonPintatGeneral))
                    {
                        if (esGeneral)
                        {
                            if (esCarrega)
                            {
                                mapaLLC_General.Polygons.Add(polygon);
                            }
                            else
                            {
                                mapaLLD_General.Polygons.Add(polygon);
                            }
                            ll.poligonPintatGeneral = true;
                            // The handler is attached only when the polygon is added, so a repaint
                            // of the same polygon does not attach a second handler.
                            polygon.Clicked += clicPoligonGeneral;
                        }
                        else
                        {
                            if (esCarrega)
                            {
                                mapaLLC.Polygons.Add(polygon);
                            }
                            else
                            {
                                mapaLLD.Polygons.Add(polygon);
                            }
                            ll.poligonPintat = true;
                            if (esCarrega)
                            {
                                polygon.Clicked += clicPoligonCarrega;
                            }
                            else
                            {
                                polygon.Clicked += clicPoligonDescarrega;
                            }
                        }
                       
                    }
                }
            }
            catch(Exception e)
            {
               
                // On failure the flag is cleared on the stored place, matched by idComposta for
                // loading and idRecinte for unloading, so that a later pintaLlocs builds the
                // polygon again. If no stored place matches, First throws out of this handler.
                if (esGeneral)
                {
                    if (esCarrega)
                    {
                        llocsCarrega.First(x => x.idComposta == ll.idComposta).poligonPintatGeneral = false;

                    }
                    else
                    {
                        llocsDescarrega.First(x => x.idRecinte == ll.idRecinte).poligonPintatGeneral = false;

                    }
                }
                else
                {
                    if (esCarrega)
                    {
                        llocsCarrega.First(x => x.idComposta == ll.idComposta).poligonPintat = false;

                    }
                    else
                    {
                        llocsDescarrega.First(x => x.idRecinte == ll.idRecinte).poligonPintat = false;

                    }
                }
            }

        }

      

        /// <summary>
        /// Paints places nearest first. Unpainted places get a new polygon; painted ones are looked
        /// up on the map so that only their colours are refreshed.
        /// </summary>
        public void pintaLlocs(List<Lloc> llocs, bool esCarrega, bool esGeneral = false)
        {
            foreach (Lloc ll in llocs.OrderBy(x => x.distanciaActual))
            {
                Xamarin.Forms.GoogleMaps.Polygon polygon = null;
                if ((!esGeneral && !ll.poligonPintat) ||( esGeneral && ! ll.poligonPintatGeneral))
                {
                    // Builds a new polygon from the place. Whether it reaches a map is decided
                    // later in pintaPolygonSegonsCriteri.
                    polygon = ll.getGoogleMapsPolygon();
                }
                else
                {
                    try
                    {
                        if (esGeneral)
                        {
                            if (esCarrega)
                            {
                                polygon = mapaLLC_General.Polygons.FirstOrDefault(x => x.Tag.GetType().GetProperty("idComposta").GetValue(x.Tag).ToString() == ll.idComposta);
                            }
                            else
                            {
                                // Tags are read by reflection. A tag whose idTipusLloc is "2"
                                // matches on idRecinte, and any other tag matches on idComposta.
                                // If a Tag lacks one of these properties the lookup throws, the
                                // catch leaves polygon null and the place is skipped.
                                polygon = mapaLLD_General.Polygons.FirstOrDefault(x => (x.Tag.GetType().GetProperty("idTipusLloc").GetValue(x.Tag).ToString() == "2" && x.Tag.GetType().GetProperty("idRecinte").GetValue(x.Tag).ToString() == ll.idRecinte) || (x.Tag.GetType().GetProperty("idTipusLloc").GetValue(x.Tag).ToString() != "2" && x.Tag.GetType().GetProperty("idComposta").GetValue(x.Tag).ToString() == ll.idComposta));
                            }
                        }
                        else
                        {
                            if (esCarrega)
                            {
                                polygon = mapaLLC.Polygons.FirstOrDefault(x => x.Tag.GetType().GetProperty("idComposta").GetValue(x.Tag).ToString() == ll.idComposta);
                            }
                            else
                            {
                                polygon = mapaLLD.Polygons.FirstOrDefault(x => (x.Tag.GetType().GetProperty("idTipusLloc").GetValue(x.Tag).ToString() == "2" && x.Tag.GetType().GetProperty("idRecinte").GetValue(x.Tag).ToString() == ll.idRecinte) || (x.Tag.GetType().GetProperty("idTipusLloc").GetValue(x.Tag).ToString() != "2" && x.Tag.GetType().GetProperty("idComposta").GetValue(x.Tag).ToString() == ll.idComposta));
                            }
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }


                if (polygon != null)
                {
                    
                    // Map changes are queued to the main thread, so the painted flags are set only
                    // when each queued action runs, after this loop has finished.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                           pintaPolygonSegonsCriteri(ll, polygon, esCarrega, esGeneral);
                    });
                }

                
            }

            Console.WriteLine("---------------------------- FINALITZO --------------------------------------");

        }

        public void carregaLlocs()
        {
           
            // Both counters are raised for the whole load and lowered again as the load side and
            // then the unload side finish.
            App.updatesLLC++;
            App.updatesLLD++;

            llocsCarrega = App.BBDD.GetLlocsAsync(true);
            llocsDescarrega = App.BBDD.GetLlocsAsync(false);

            llocsCarrega.ForEach(x =>
            {
                x.assignaPuntsClauPoligon();
            });

            llocsDescarrega.ForEach(x =>
            {
                // Every unloading place read here is marked as a plan place, which gives it a
                // green outline when painted.
                x.esDelPla = true;
                x.assignaPuntsClauPoligon();
            });

            // The ids of the known parcels go into the request, so obteLlocsSIGPACPropers sends
            // them along as already painted.
            peticioRecintes.idsRecintesJaPintatsArr.AddRange(llocsDescarrega.Select(x => x.idRecinte));


            // Runs off the calling thread and only when there is a connection and the SIGPAC link
            // has not already been set up.
            Task.Run(() =>
            {
                if (CrossConnectivity.Current.IsConnected && !App.hiHaConnexio_recintesSIGPAC)
                {
                    App.inicialitzaPeticionsRecintesSIGPAC();
                }
            });

            //ordenem i pintem els llocs carregats
            obtingutsLlocsPD = true;
            // Each side is grouped twice, as the near list and the general list, before it is
            // painted. Only the general maps are painted here; the near maps are filled by
            // filtraLlocsPropers.
            ordenaLlocs(true);
            ordenaLlocs(true, true);
            pintaLlocs(llocsCarrega, true, true);

            App.updatesLLC--;

            //ordenem i pintem els llocs descarregats
            ordenaLlocs(false);
            ordenaLlocs(false, true);
            // Server parcels are left out of the general unloading map.
            pintaLlocs(llocsDescarrega.Where(x => !x.esDeSIGPAC).ToList(), false, true);

            App.updatesLLD--;


        }



        /// <summary>
        /// Rebuilds one grouped list (load or unload, near or general), colours each place by
        /// distance and sends the message that makes its list view reload.
        /// </summary>
        internal void ordenaLlocs(bool esCarrega, bool esGeneral = false)
        {
            List<Lloc> llocsMesPropers;

            
            // The same threshold decides the green or red colour below.
            int distanciaMaxima = esCarrega ? App.distanciaMinimaLlocCarrega : App.distanciaMinimaLlocDescarrega;

            String nomMsg;
            if (esGeneral)
            {
                nomMsg = "UpdateLV_General";
            }
            else
            {
                nomMsg = esCarrega ? "UpdateLV_LLC" : "UpdateLV_LLD";

            }

            if (esGeneral)
            {
                if (esCarrega)
                {
                    llocsCarregaGeneralAmbPareTitol = new ObservableCollection<GroupingListLL>();
                    llocsMesPropers = llocsCarrega.OrderBy(x => x.distanciaActual).ToList();
                }
                else
                {
                    llocsDescarregaGeneralAmbPareTitol = new ObservableCollection<GroupingListLL>();
                    llocsMesPropers = llocsDescarrega.Where(x => !x.esDeSIGPAC).OrderBy(x => x.distanciaActual).ToList();
                }
            }
            else
            {
                if (esCarrega)
                {
                    llocsCarregaAmbPareTitol = new ObservableCollection<GroupingListLL>();
                    // The near lists keep only the 40 closest places, while the general lists keep
                    // all of them.
                    llocsMesPropers = llocsCarrega.OrderBy(x => x.distanciaActual).Take(40).ToList();
                }
                else
                {
                    llocsDescarregaAmbPareTitol = new ObservableCollection<GroupingListLL>();
                    llocsMesPropers = llocsDescarrega.Where(x => !x.esDeSIGPAC).OrderBy(x => x.distanciaActual).Take(40).ToList();
                }
            }
            // Places at or within the threshold get the green colour string and the rest get the
            // red one.
            for (int i = 0; i < llocsMesPropers.Count; i++)
            {
                if (llocsMesPropers[i].distanciaActual <= distanciaMaxima)
                { //Lloc dins de distànciaMaxima ==> verd
                    llocsMesPropers[i].color = "#00B450";
                }
                else
                { //Lloc fora de distànciaMaxima ==> vermell
                    llocsMesPropers[i].color = "#EC3535";
                }
                int llocProperActualIndex = -1;
                if (esGeneral)
                {
                    if (esCarrega)
                    {
                        llocProperActualIndex = llocsCarregaGeneralAmbPareTitol.IndexOf(x => x.titol == llocsMesPropers[i].nomPare);

                        // The first place always opens a group. A later place joins the group
                        // whose title equals its nomPare, or else opens a new one. Sorted places A
                        // (parent P), B (no idPare, nomPare null) and C (parent P) give the groups
                        // P: A, C and null: B.
                        if (i > 0 && llocProperActualIndex > -1)
                        {
                            llocsCarregaGeneralAmbPareTitol[llocProperActualIndex].Add(llocsMesPropers[i]);
                        }
                        else
                        {
                            // A place without idPare opens a group titled null, whatever its
                            // nomPare is.
                            var grupLlocs = new GroupingListLL(!string.IsNullOrWhiteSpace(llocsMesPropers[i].idPare) ? llocsMesPropers[i].nomPare : null)
                    {
                        llocsMesPropers[i]
                    };

                            llocsCarregaGeneralAmbPareTitol.Add(grupLlocs);
                        }
                    }
                    else
                    {
                        llocProperActualIndex = llocsDescarregaGeneralAmbPareTitol.IndexOf(x => x.titol == llocsMesPropers[i].nomPare);

                        if (i > 0 && llocProperActualIndex > -1)
                        {
                            llocsDescarregaGeneralAmbPareTitol[llocProperActualIndex].Add(llocsMesPropers[i]);
                        }
                        else
                        {
                            var grupLlocs = new GroupingListLL(!string.IsNullOrWhiteSpace(llocsMesPropers[i].idPare) ? llocsMesPropers[i].nomPare : null)
                    {
                        llocsMesPropers[i]
                    };

                            llocsDescarregaGeneralAmbPareTitol.Add(grupLlocs);
                        }
                    }
                } 
                else
                {
                    if (esCarrega)
                    {
                        llocProperActualIndex = llocsCarregaAmbPareTitol.IndexOf(x => x.titol == llocsMesPropers[i].nomPare);

                        if (i > 0 && llocProperActualIndex > -1)
                        {
                            llocsCarregaAmbPareTitol[llocProperActualIndex].Add(llocsMesPropers[i]);
                        }
                        else
                        {
                            var grupLlocs = new GroupingListLL(!string.IsNullOrWhiteSpace(llocsMesPropers[i].idPare) ? llocsMesPropers[i].nomPare : null)
                    {
                        llocsMesPropers[i]
                    };

                            llocsCarregaAmbPareTitol.Add(grupLlocs);
                        }
                    }
                    else
                    {
                        llocProperActualIndex = llocsDescarregaAmbPareTitol.IndexOf(x => x.titol == llocsMesPropers[i].nomPare);

                        if (i > 0 && llocProperActualIndex > -1)
                        {
                            llocsDescarregaAmbPareTitol[llocProperActualIndex].Add(llocsMesPropers[i]);
                        }
                        else
                        {
                            var grupLlocs = new GroupingListLL(!string.IsNullOrWhiteSpace(llocsMesPropers[i].idPare) ? llocsMesPropers[i].nomPare : null)
                    {
                        llocsMesPropers[i]
                    };

                            llocsDescarregaAmbPareTitol.Add(grupLlocs);
                        }
                    }
                }
                

                
            
                
            }
            // Both general lists send the same message, so its receiver reloads for either side.
            switch (nomMsg)
            {
                case "UpdateLV_LLC":
                    WeakReferenceMessenger.Default.Send(new UpLvLLCMessage("up"));
                    break;
                case "UpdateLV_LLD":
                    WeakReferenceMessenger.Default.Send(new UpLvLLDMessage("up"));
                    break;
                case "UpdateLV_General":
                    WeakReferenceMessenger.Default.Send(new UpLvGenMessage("up"));
                    break;

                default:
                    break;
            }

            
        }

        /// <summary>
        /// Replaces stored unloading places with fresh copies matched on id and idComposta, then
        /// refreshes the near list and the near unloading map.
        /// </summary>
        internal void actualitzaLlocsDescarrega(List<Lloc> llocsActualitzar)
        {
            foreach (Lloc ll in llocsActualitzar)
            {
                //Substituïm el lloc a la llista de llocsDescarrega
                var index = llocsDescarrega.FindIndex(x => x.id == ll.id && x.idComposta == ll.idComposta);
                // A place that is not already in the list gives index -1, and this assignment
                // throws.
                llocsDescarrega[index] = ll;


            }

            
            //Actualitzem el contingut del Picker
            ordenaLlocs(false);

            // Only the updated places are repainted. Ones already painted are found on the map and
            // recoloured.
            pintaLlocs(llocsActualitzar, false);

        }

        /// <summary>
        /// Greys every polygon on the near map for one side that is not already grey, and keeps it
        /// clickable.
        /// </summary>
        private void totsLlocsLluny(bool esCarrega)
        {
            Xamarin.Forms.GoogleMaps.Map mapa = esCarrega ? mapaLLC : mapaLLD;
            // Queued to the main thread. filtraLlocsPropers calls pintaLlocs after this, so the
            // close polygons are recoloured after they have been greyed.
            Device.BeginInvokeOnMainThread(() =>
            {
                mapa.Polygons.Where(x => x.StrokeColor != Color.Gray || x.FillColor != Color.FromRgba(150, 150, 150, 64)).ForEach(polygon =>
                {
                    polygon.FillColor = Color.FromRgba(150, 150, 150, 64);
                    polygon.StrokeColor = Color.Gray;
                    polygon.IsClickable = true;
                    polygon.StrokeWidth = 3;
                });
            });
        }

        public async Task<List<Lloc>> filtraLlocsPropers(bool esCarrega) //és la càrrega dels llocs que ja han pintat per anar afrgan i desafegan dels que es van allunyant (a més de la funció actualitzaLlocsDescarrega, que l'utilitzem quan cridem a la Base de dades) 
        {

            // Before carregaLlocs has run there are no unloading places to check.
            if (!esCarrega && !obtingutsLlocsPD)
            {
                return new List<Lloc>();
            }

            // With no known position yet, the default one is used, as centraMapa does.
            if (App.localitzacio == null)
            {
                App.posarLocalitzacioPerDefecte();
            }

            // The region radius is the full distance setting, unlike centraMapa, which uses a
            // fraction of it.
            var regio = MapSpan.FromCenterAndRadius(new Position(App.localitzacio.Latitude, App.localitzacio.Longitude), (esCarrega) ? Distance.FromMeters(App.distanciaMinimaLlocCarrega) : Distance.FromMeters(App.distanciaMinimaLlocDescarrega));

            //Obtenim llargaria i amplaria de l'area que ens interessa. Més tard només mostrarem els llocs situats dins d'aquesta area
            double LatitudeDegreesHalfRegion = regio.LatitudeDegrees / 2;
            double LongitudeDegreesHalfRegion = regio.LongitudeDegrees / 2;
            double west = regio.Center.Longitude - LongitudeDegreesHalfRegion;
            double east = regio.Center.Longitude + LongitudeDegreesHalfRegion;
            double north = regio.Center.Latitude + LatitudeDegreesHalfRegion;
            double south = regio.Center.Latitude - LatitudeDegreesHalfRegion;

            // The longitude wraps past the date line: a west edge of -181 becomes 179, and an east
            // edge of 181 becomes -179.
            if (west < -180)
            {
                west = 180 + (180 + west);
            }
            if (east > 180)
            {
                east = east - 180 - 180;
            }
            Bounds limit = new Bounds(new Position(south, west), new Position(north, east));

            //Al llarg de la funció crearem aquesta llista de llocs que apareixeran (els que no apareixen no pateixen cap canvi)
            List<Lloc> llocsList = esCarrega ? llocsCarrega : llocsDescarrega;

            // Keeps only places that are not yet on the near map and that have coordinates, and
            // counts one as near when its centre or any of its four corners lies inside the box.
            var llocsPropers = llocsList.ToList().Where(x => !x.poligonPintat).ToList().FindAll(x =>
            {

                if (x.latitud.HasValue && x.west != null)
                {
                    if (limit.Contains(new Position(x.north.Value, x.east.Value)) || limit.Contains(new Position(x.south.Value, x.east.Value)) || limit.Contains(new Position(x.north.Value, x.west.Value)) || limit.Contains(new Position(x.south.Value, x.west.Value)) || limit.Contains(new Position(x.latitud.Value, x.longitud.Value)))
                    {//Lloc de l'area actual (que estem veient al mapa)
                        return true;
                    }

                }
                return false;
            });
             
            if (!esCarrega)
            {
                // Parcels from the server are also appended to llocsDescarrega, so they are part
                // of the stored list from now on.
                List<Lloc> llocsSIGPACPropers = await obteLlocsSIGPACPropers(limit);
                llocsPropers.AddRange(llocsSIGPACPropers);
            }

            // The whole near map goes grey first. Then the already painted places within the
            // distance threshold get their criteria colours back.
            totsLlocsLluny(esCarrega);
            int distanciaMaxima = esCarrega ? App.distanciaMinimaLlocCarrega : App.distanciaMinimaLlocDescarrega;
            var llocsPropersAmbPoligon = llocsList.Where(x => x.distanciaActual <= distanciaMaxima && x.poligonPintat).ToList();
            pintaLlocs(llocsPropersAmbPoligon, esCarrega);

            // Only places that were not painted before are returned. Painted ones have already
            // been handled by the repaint above.
            return llocsPropers;
        }

        /// <summary>
        /// Forwards the clicked polygon by message. Its Tag holds the place.
        /// </summary>
        private void clicPoligonDescarrega(object sender, EventArgs e)
        {
            Xamarin.Forms.GoogleMaps.Polygon polygon = (Xamarin.Forms.GoogleMaps.Polygon)sender;
            WeakReferenceMessenger.Default.Send(new clicPoligonLLDMessage("clicPoligonLLD", polygon));
        }
        

        /// <summary>
        /// Asks the server for parcels inside the box and returns only those with an idRecinte not
        /// already stored. Any failure or unsuccessful status gives an empty list.
        /// </summary>
        private async Task<List<Lloc>> obteLlocsSIGPACPropers(Bounds limit)
        {
           
            string url = Constants.urlServidor.TrimEnd('/') + "/AP_finques/obtenirRecintesSegonsCentre_AppMovil";
            Uri uri = new Uri(url);
            var llocsPropersSIGPAC = new List<Lloc>();
            try
            {
                // The request carries the box corners and the comma-joined ids of parcels already
                // known.
                peticioRecintes.puntNE = new Punt(limit.NorthEast);
                peticioRecintes.puntSW = new Punt(limit.SouthWest);
                peticioRecintes.idsRecintesJaPintats = string.Join(",", peticioRecintes.idsRecintesJaPintatsArr);
                
                var contingut = new StringContent(JsonConvert.SerializeObject(peticioRecintes, Formatting.None), Encoding.UTF8, "application/json");
                HttpClient http = new HttpClient();
                // Responses are buffered up to 30,000,000 bytes, and a call may wait up to five
                // minutes.
                http.MaxResponseContentBufferSize = 30000000;
                http.DefaultRequestHeaders.Authorization = null;


                //PETICIÓ POST - enviem dades
                http.Timeout = new TimeSpan(0, 5, 0);

                HttpResponseMessage response = await http.PostAsync(uri, contingut);
                

                if (response.IsSuccessStatusCode)
                {

                    var llocs = JsonConvert.DeserializeObject<List<Lloc>>(await response.Content.ReadAsStringAsync());


                    // Each parcel becomes an unloading-only place with zero nutrients, is named
                    // after its idRecinte and gets a composite id in the same fixed form.
                    foreach (Lloc ll in llocs)
                    {
                        ll.esDelPla = false;
                        ll.esDeSIGPAC = true;
                        ll.nom = ll.idRecinte;
                        ll.idComposta = "0-2-" + "False-" + "True-" + ll.idRecinte;
                        ll.nitrogen = 0;
                        ll.fosfor = 0;
                        ll.potassi = 0;
                        ll.calculaNitrogenPerTirar();
                        ll.esPotDescarregar = true;
                        ll.esPotCarregar = false;

                        ll.getGoogleMapsPolygon();
                        ll.assignaPuntsClauPoligon();

                        // A parcel already stored is not added or returned again. Its id is still
                        // recorded, so later requests list it among the painted ones.
                        if (llocsDescarrega.FindIndex(x => x.idRecinte == ll.idRecinte) == -1)
                        {
                            llocsDescarrega.Add(ll);
                            llocsPropersSIGPAC.Add(ll);
                        }
                        peticioRecintes.idsRecintesJaPintatsArr.Add(ll.idRecinte);
                        
                    }

                    return llocsPropersSIGPAC;

                }

                return new List<Lloc>();

            }
            catch (Exception)
            {
                
                return new List<Lloc>();
            }
        }

        /// <summary>
        /// Sends the clicked load polygon by message.
        /// </summary>
        private void clicPoligonCarrega(object sender, EventArgs e)
        {
            Xamarin.Forms.GoogleMaps.Polygon polygon = (Xamarin.Forms.GoogleMaps.Polygon)sender;
            WeakReferenceMessenger.Default.Send(new clicPoligonLLCMessage("clicPoligonLLC", polygon));
        }

        /// <summary>
        /// Sends a clicked polygon from either general map, since both use this handler.
        /// </summary>
        private void clicPoligonGeneral(object sender, EventArgs e)
        {
            Xamarin.Forms.GoogleMaps.Polygon polygon = (Xamarin.Forms.GoogleMaps.Polygon)sender;
            WeakReferenceMessenger.Default.Send(new clicPoligonGeneralMessage("clicPoligonGeneral", polygon));
        }

   

        /// <summary>
        /// The next `instancia` access builds new maps and reloads the places. Pages still holding
        /// the old maps keep showing them until they are rebuilt through creaVistaMapaLlista.
        /// </summary>
        internal static void netejaInfo()
        {
            MapaZaldator._instancia = null;
        }
    }
}
