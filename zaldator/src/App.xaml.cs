/*
 * Starts the application and holds the session state that all pages share. The constructor fills
 * the app resources with styles and list templates, applies the saved culture, builds the
 * span-size styles, and opens the local database and its managers. OnStart then shows the login
 * page. Static fields carry the logged-in haulier, the chosen vehicle, the current transport, the
 * last position and whether the driver is at the vehicle. GPS events and beacon ranging keep those
 * fields current, and TancarSessio stops both and resets the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApliPur.utilsApp;
using CommunityToolkit.Mvvm.Messaging;
using Plugin.Connectivity;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Shiny.Beacons;
using Xamarin.Essentials;
using Xamarin.Forms;
using zaldator.Utils;
using zaldator.ViewModels;

namespace zaldator
{
    /// <summary>
    /// Classe que conté l'inici de l'aplicació, amb els estils per a tota, els singletons que cal iniciar al principi, i el primer element.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Folder that holds both the language file and the database file; every path here is built
        /// with Path.Combine from it.
        /// </summary>
        public static string localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// File name inside localPath that stores the chosen culture name: canviaIdioma writes it
        /// and the constructor reads it at the next launch.
        /// </summary>
        public static string idiomaFile = "idioma.txt";
        public static string versioActual = "1.0.0";
        public static string nomTablet = "";

        /// <summary>
        /// Assigned once in the constructor; obtenirDataHoraInici and
        /// iniciaMonitoritzacioVehicleAProp read it, so they need the App to have been built first.
        /// </summary>
        public static ApliPurDB BBDD { get; set; }
        public static TransportistaManager TransportistaManager { get; set; }
        public static TransportManager TransportManager { get; set; }
        public static VehicleManager VehicleManager { get; set; }
        public static LecturaManager LecturaManager { get; set; }
        public static CarregaManager CarregaManager { get; set; }
        public static DescarregaManager DescarregaManager { get; set; }
        public static LoggerManager LoggerManager { get; set; }
        public static ServeiWeb servei { get; set; }

        /// <summary>
        /// Null until login. checkConnectivityChanged uses null to skip sending the queue, and
        /// TancarSessio calls tancarSessio on it before setting it back to null.
        /// </summary>
        public static Transportista transportistaLoguejat { get; set; }
        public static TipusTransport modeFuncionamentApp { get; set; } = TipusTransport.Manual;
        /// <summary>
        /// When true, obtenirDataHoraInici takes the day from the current transport instead of
        /// today.
        /// </summary>
        public static bool modeDebug { get; set; }
        /// <summary>
        /// Starts as an empty Vehicle rather than null, and TancarSessio resets it the same way, so
        /// afegeixRegioBeacon can read its beaconID at any time.
        /// </summary>
        public static Vehicle vehicleEscollit { get; set; } = new Vehicle();
        /// <summary>
        /// Null until a transport is chosen; obtenirDataHoraInici falls back to the plain current
        /// time while it is null, and logout clears it.
        /// </summary>
        public static Transport transportActual { get; set; }
        public static Carrega carregaEscollida { get; set; }
        public static Lectura lecturaEscollida { get; set; }
        /// <summary>
        /// Cleared by reiniciaVolum whenever a vehicle is chosen.
        /// </summary>
        public static bool volumDesactualitzat;
        public static int segSeguentCheckBigStat;

        /// <summary>
        /// One geolocator shared by the whole app: arrencaGPS starts it and TancarSessio stops it.
        /// </summary>
        public static IGeolocator locator { get; } = CrossGeolocator.Current;
        /// <summary>
        /// Overwritten by every position event once arrencaGPS has run; posarLocalitzacioPerDefecte
        /// puts a fixed fallback here.
        /// </summary>
        public static Position localitzacio { get; set; }
        // Metres from a place within which the driver may load or unload there.
        public static int distanciaMinimaLlocCarrega = 500;
        /// <summary>
        /// Unloading allows a wider radius than loading, 2000 metres against 500.
        /// </summary>
        public static int distanciaMinimaLlocDescarrega = 2000;
        public static int mesosUltimaLectura = 6;

        /// <summary>
        /// Set by afegeixRegioBeacon for each ranged beacon and cleared whenever ranging stops.
        /// </summary>
        public static bool estaAlVehicle { get; set; }
        public static bool hiHaConnexio_recintesSIGPAC;
        /// <summary>
        /// Live ranging subscriptions; disposing one ends its callbacks, and
        /// aturaMonitoritzacioVehicleAProp empties the list.
        /// </summary>
        static List<IDisposable> monitoritzacionsBeacons = new List<IDisposable>();

        /// <summary>
        /// Built on first read and then reused, so every page that opens the load-place selection
        /// shares one view model and its state.
        /// </summary>
        public static SeleccionarLlocCarregaVM vmLlocCarrega => _vmLlocCarrega ?? (_vmLlocCarrega = new SeleccionarLlocCarregaVM());
        static SeleccionarLlocCarregaVM _vmLlocCarrega;
        public static SeleccionarLlocDescarregaVM vmLlocDescarrega => _vmLlocDescarrega ?? (_vmLlocDescarrega = new SeleccionarLlocDescarregaVM());
        static SeleccionarLlocDescarregaVM _vmLlocDescarrega;

        // Each change of a refresh counter tells the transport list to repaint its status line.
        static int _updatesBBDD, _updatesLLC, _updatesLLD;
        /// <summary>
        /// The value is stored before the message goes out, so a receiver that reads the property
        /// gets the new count; the name in the message tells it which counter changed.
        /// </summary>
        public static int updatesBBDD { get => _updatesBBDD; set { _updatesBBDD = value; WeakReferenceMessenger.Default.Send(new ActualitzaTextActualitzaMessage("updatesBBDD")); } }
        public static int updatesLLC { get => _updatesLLC; set { _updatesLLC = value; WeakReferenceMessenger.Default.Send(new ActualitzaTextActualitzaMessage("updatesLLC")); } }
        public static int updatesLLD { get => _updatesLLD; set { _updatesLLD = value; WeakReferenceMessenger.Default.Send(new ActualitzaTextActualitzaMessage("updatesLLD")); } }

        public ResourcesController ResourcesController { get; set; }
        /// <summary>
        /// Written by bucleComprovaPermisos: true only when always-on location and Bluetooth are
        /// both granted.
        /// </summary>
        public bool totsPermisosOk { get; set; }
        /// <summary>
        /// Starts false, so the first resume that finds a connection, with a haulier logged in,
        /// counts as a reconnection and sends the queue.
        /// </summary>
        bool hiHaConnexioAnterior;


        public App()
        {
            // The resources must exist before ResourcesController is built, because its styles
            // read the keyValueLabel keys and the textSize entries.
            InitializeComponent();

            CultureInfo culture = new CultureInfo("es-ES");
            
            // Without a saved language file the app starts in es-ES. The file must hold a culture
            // name that CultureInfo accepts; any other text makes the constructor throw here.
            if (File.Exists(Path.Combine(localPath, idiomaFile)))
            {
                culture = new CultureInfo(File.ReadAllText(Path.Combine(localPath, idiomaFile)));
            }
                
            // The saved culture must be applied before ResourcesController is built, so every text
            // read from Traduccions afterwards comes out in that language.
            Traduccions.Traduccions.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;

            ResourcesController = new ResourcesController();
            ResourcesController.UpdateValueLabels();

            // The database file sits in localPath beside the language file; the managers below are
            // created after it.
            BBDD = new ApliPurDB(Path.Combine(localPath, "zaldator.db3"));
            TransportistaManager = new TransportistaManager();
            TransportManager = new TransportManager();
            VehicleManager = new VehicleManager();
            LecturaManager = new LecturaManager();
            CarregaManager = new CarregaManager();
            DescarregaManager = new DescarregaManager();
            LoggerManager = new LoggerManager();
            servei = new ServeiWeb();
        }

        protected override void OnStart()
        {
            // Every start shows the login page, whatever the static session fields still hold.
            MainPage = new LoginPage();
            // The badge is cleared only on start; OnResume sends the queue but leaves the badge.
            Shiny.ShinyHost.Resolve<Utils.IApliPurGestionarNotificacions>().EsborrarBadge();
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
            // Connectivity is checked only on resume, so hiHaConnexioAnterior changes only here.
            checkConnectivityChanged();
        }

        private void checkConnectivityChanged()
        {
            // Read once per call; no connectivity event is subscribed.
            bool hiHaConnexio = CrossConnectivity.Current.IsConnected;

            if (hiHaConnexio)
            {
                // The queue is only sent on a change from no connection to a connection, and only
                // once somebody has logged in.
                if (!hiHaConnexioAnterior && transportistaLoguejat != null)
                {
                    // The send is not awaited, so OnResume returns at once and any exception in
                    // the task does not reach this method.
                    _ = Sincronitza.enviaPendents();
                }
            }

            // This must be stored on every call, including offline ones, or the next reconnection
            // would not count as a transition.
            hiHaConnexioAnterior = hiHaConnexio;
        }

        /// <summary>
        /// The NavigationPage style has no key, so it applies to every NavigationPage. The other
        /// entries are looked up by key string, so renaming a key breaks those lookups.
        /// </summary>
        void InitializeComponent()
        {
            Color pageBackgroundColor = Color.Yellow;
            Color headingTextColor = Color.Black;
            Color normalTextColor = Color.Blue;

            Color marroFoscZaldator = new Color(.4, .3137254902, .2313725490);
            Color marroClarZaldator = new Color(.8901960784, .8156862742, .6470588235);
            Color taronjaZaldator = new Color(.9607843137, .5725490451, .3215686381);
            Color taronjaPalidZaldator = new Color(.9607843137, .6862745285, .5254902244);
            Color taronjaMoltPalidZaldator = new Color(.9803921569, .8980392218, .8509804040);
            Color verdZaldator = new Color(.06666667014, .6470588446, .2117647082);
            Color vermellZaldator = new Color(.8980392218, .1450980455, .1450980455);

            var butonsStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = taronjaZaldator
                    },
                    new Setter
                    {
                        Property = Button.TextColorProperty,
                        Value = Color.White
                    }
                }
            };

            var activityIndicatorStyle = new Style(typeof(ActivityIndicator))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = taronjaZaldator
                    }
                }
            };

            var gridStyle = new Style(typeof(Grid))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Grid.RowSpacingProperty,
                        Value = 0d
                    },
                    new Setter
                    {
                        Property = Layout.PaddingProperty,
                        Value = new Thickness(8, 4)
                    }
                }
            };

            var navigationPageStyle = new Style(typeof(NavigationPage))
            {
                Setters = {
                    new Setter {
                        Property = NavigationPage.BarBackgroundColorProperty,
                        Value = marroFoscZaldator
                    },
                    new Setter {
                        Property = NavigationPage.BarTextColorProperty,
                        Value = Color.White
                    }
                }
            };

            var valueLabelListViewStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Small")
                    }
                }
            };

            var valueSpanListViewStyle = new Style(typeof(Span))
            {
                Setters = {
                    new Setter {
                        Property = Span.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Small")
                    }
                }
            };

            var keySpanListViewStyle = new Style(typeof(Span))
            {
                Setters = {
                    new Setter {
                        Property = Span.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Bold,Small")
                    }
                }
            };

            var layoutViewCellStyle = new Style(typeof(StackLayout))
            {
                Setters = {
                    new Setter {
                        Property = View.VerticalOptionsProperty,
                        Value = LayoutOptions.CenterAndExpand
                    },
                    new Setter {
                        Property = StackLayout.OrientationProperty,
                        Value = StackOrientation.Horizontal
                    }
                }
            };

            var claveLabelStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(51, 51, 51)
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = Label.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Bold")
                    }
                }
            };

            var valorLabelStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(90, 90, 90)
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.EndAndExpand
                    }
                }
            };

            var mensajeLabelErrorStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(238, 0, 0)
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.Center
                    }
                }
            };

            var labelNegretaCentradaStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.HorizontalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = Label.FontAttributesProperty,
                        Value = Xamarin.Forms.FontAttributes.Bold
                    },
                    new Setter {
                        Property = Label.FontSizeProperty,
                        Value = 14d
                    }
                }
            };

            var buttonGreyStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Button.TextColorProperty,
                        Value = Color.FromRgb(90, 90, 90)
                    },
                    new Setter
                    {
                        Property = Button.BackgroundColorProperty,
                        Value = Color.FromRgb(204, 204, 204)
                    }
                }
            };

            var layoutTaulaLecturaStyle = new Style(typeof(StackLayout))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Layout.PaddingProperty,
                        Value = new Thickness(15, 0, 50, 0)
                    }
                }
            };

            var textLlistaStyle = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(255, 255, 255)
                    }
                }
            };

            var capcaleraTaulaConductimetreStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.FontSizeProperty,
                        Value = 18d
                    },
                    new Setter {
                        Property = Label.FontAttributesProperty,
                        Value = Xamarin.Forms.FontAttributes.Bold
                    },
                    new Setter {
                        Property = View.VerticalOptionsProperty,
                        Value = LayoutOptions.CenterAndExpand
                    },
                    new Setter {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.CenterAndExpand
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = Label.HorizontalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    }
                }
            };

            var dadesTaulaConductimetreStyle = new Style(typeof(Label))
            {
                BasedOn = capcaleraTaulaConductimetreStyle,
                Setters = {
                    new Setter {
                        Property = Label.FontAttributesProperty,
                        Value = Xamarin.Forms.FontAttributes.None
                    }
                }
            };

            var titolConductimetreStyle = new Style(typeof(Label))
            {
                BasedOn = dadesTaulaConductimetreStyle,
                Setters = {
                    new Setter {
                        Property = Label.FontSizeProperty,
                        Value = 24d
                    }
                }
            };

            var butonEscollirStyle = new Style(typeof(Button))
            {
                BasedOn = butonsStyle,
                Setters = {
                    new Setter {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.FillAndExpand
                    }
                }
            };

            var butonAmbIconaStyle = new Style(typeof(Button))
            {
                BasedOn = butonsStyle,
                Setters = {
                    new Setter {
                        Property = Button.ContentLayoutProperty,
                        Value = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8)
                    }
                }
            };

            var titolLabelStyle = new Style(typeof(Label))
            {
                BasedOn = labelNegretaCentradaStyle,
                Setters = {
                    new Setter {
                        Property = Label.FontSizeProperty,
                        Value = 18d
                    }
                }
            };

            var labelConformatStyle = new Style(typeof(Label))
            {
                BasedOn = claveLabelStyle,
                Setters = {
                    new Setter {
                        Property = Label.TextColorProperty,
                        Value = marroFoscZaldator
                    }
                }
            };

            var entryAcceptaDecimalsStyle = new Style(typeof(Entry))
            {
                Setters = {
                    new Setter {
                        Property = InputView.KeyboardProperty,
                        Value = Keyboard.Numeric
                    }
                }
            };

            DataTemplate plantillaInfoLLCTemplate = PlantillaLlocsCarrega;

            DataTemplate plantillaInfoLLDTemplate = CrearPlantillaLlocsDescarrega();

            // The group header of the place lists shows the group's title.
            DataTemplate plantillaHeaderInfoLlocsTemplate = new DataTemplate(() =>
            {
                var cella = new TextCell();
                cella.SetBinding(TextCell.TextProperty, "titol");
                return cella;
            });


            Resources = new ResourceDictionary
            {
                { "PageBackgroundColor", pageBackgroundColor },
                { "HeadingTextColor", headingTextColor },
                { "NormalTextColor", normalTextColor },
                { "MarroFoscZaldator", marroFoscZaldator },
                { "MarroClarZaldator", marroClarZaldator },
                { "TaronjaZaldator", taronjaZaldator },
                { "TaronjaPalidZaldator", taronjaPalidZaldator },
                { "TaronjaMoltPalidZaldator", taronjaMoltPalidZaldator },
                { "VerdZaldator", verdZaldator },
                { "VermellZaldator", vermellZaldator },
                { "TextColor1", taronjaZaldator },
                { "LiniaNegra", Color.Black },
                { "textSizeSmall", "14" },
                { "textSizeBig", "18" },
                { "keyValueLabelVistaLocation", Constants.VALOR_TEXT_PETIT },
                { "keyValueLabelVistaLocationZoom", Constants.VALOR_TEXT_PETIT },
                { "keyValueLabelMesureDetailsZoom", Constants.VALOR_TEXT_PETIT },
                { "keyValueLabelMesureDetails", Constants.VALOR_TEXT_PETIT },
                { "keyValueLabelPeticioServeiInsercio", Constants.VALOR_TEXT_PETIT },
                { "keyValueLabelConfig", Constants.VALOR_TEXT_PETIT },

                { "Butons1", butonsStyle },
                { "ButonEscollir", butonEscollirStyle },
                { "ButonAmbIcona", butonAmbIconaStyle },
                { "TitolLabel", titolLabelStyle },
                { "LabelConformat", labelConformatStyle },
                { "EntryAcceptaDecimals", entryAcceptaDecimalsStyle },

                { "ActivityIndicator1", activityIndicatorStyle },

                { "estilGridLlistats", gridStyle},

                { navigationPageStyle },

                { "valueLabelListView", valueLabelListViewStyle },
                { "valueSpanListView", valueSpanListViewStyle },
                { "keySpanListView", keySpanListViewStyle },

                { "layoutViewCell",  layoutViewCellStyle },

                {"clau", claveLabelStyle },

                {"valor", valorLabelStyle },

                { "ErrorLabel", mensajeLabelErrorStyle },

                { "labelNegretaCentrada", labelNegretaCentradaStyle },

                { "GreyBtn", buttonGreyStyle },

                { "LayoutTaulaLectura", layoutTaulaLecturaStyle },

                { "TextLlista", textLlistaStyle },

                { "capcaleraTaulaConductimetre", capcaleraTaulaConductimetreStyle },

                { "dadesTaulaConductimetre", dadesTaulaConductimetreStyle },

                { "titolConductimetre", titolConductimetreStyle },

                { "plantillaInfoLLC", plantillaInfoLLCTemplate },

                { "plantillaInfoLLD", plantillaInfoLLDTemplate },

                { "plantillaHeaderInfoLlocs", plantillaHeaderInfoLlocsTemplate }
            };
        }

        /// <summary>
        /// The factory runs once per cell the list creates, so each row gets its own controls and
        /// bindings. Application.Current must already hold the style resources by then, or the
        /// casts below throw.
        /// </summary>
        public static readonly DataTemplate PlantillaLlocsCarrega = new DataTemplate(() =>
        {
            // The star widths split the row 1:7, so the icon column takes an eighth of the width
            // and the text column the rest.
            var col1 = new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1*") };
            var col2 = new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("7*") };

            // The three equal star rows share the cell height, about 21.7 units each of the 65 set
            // below.
            var row1 = new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") };
            var row2 = new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") };
            var row3 = new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") };
            var icona = new Image
            {
                Margin = new Thickness(4, 4),
                Source = "iconaLocation.png"
            };
            Grid.SetRow(icona, 0);
            Grid.SetColumn(icona, 0);
            // Spanning all three rows keeps the icon in the left column beside every text line.
            Grid.SetRowSpan(icona, 3);

            // Only the place line wraps, since place names can be long. The product and distance
            // lines stay on one line.
            var llocLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            Grid.SetRow(llocLabel, 0);
            Grid.SetColumn(llocLabel, 1);

            var producteLabel = new Label { LineBreakMode = LineBreakMode.NoWrap };
            Grid.SetRow(producteLabel, 1);
            Grid.SetColumn(producteLabel, 1);

            var distanciaLabel = new Label { LineBreakMode = LineBreakMode.NoWrap };
            Grid.SetRow(distanciaLabel, 2);
            Grid.SetColumn(distanciaLabel, 1);

            // The children's row, column and span were set through attached properties before
            // being added here, so the grid places them when it lays out.
            Grid grid = new Grid
            {
                Style = (Style)Application.Current.Resources["estilGridLlistats"],
                ColumnDefinitions =
                {
                    col1,
                    col2
                },
                RowDefinitions =
                {
                    row1,
                    row2,
                    row3
                },
                Children =
                {
                    icona,
                    llocLabel,
                    producteLabel,
                    distanciaLabel
                }
            };
            // The background binds to the item's "color" property, so each row takes its item's
            // colour.
            grid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("color"));

            var llocValor = new Span
            {
                Style = (Style)Application.Current.Resources["valueSpanListView"]
            };
            // The bindings name item properties: nomAMostrar, nomTipusProducte and distanciaSTR on
            // the spans, and color on the grid.
            llocValor.SetBinding(Span.TextProperty, new Binding("nomAMostrar"));
            // Each line is a fixed translated key span followed by a bound value span, so the
            // label and the value can be styled apart.
            llocLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span
                    {
                        // The translated text is read each time a cell is built, using the
                        // Traduccions culture of that moment, so rows created after a language
                        // change show the new language.
                        Text = Traduccions.Traduccions.Lloc_càrrega_2dots_sp,
                        Style = (Style)Application.Current.Resources["keySpanListView"]
                    },
                    llocValor
                }
            };

            var producteValor = new Span
            {
                Style = (Style)Application.Current.Resources["valueSpanListView"]
            };
            producteValor.SetBinding(Span.TextProperty, new Binding("nomTipusProducte"));
            producteLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span
                    {
                        Text = Traduccions.Traduccions.Producte_2dots_sp,
                        Style = (Style)Application.Current.Resources["keySpanListView"]
                    },
                    producteValor
                }
            };

            var distanciaValor = new Span
            {
                Style = (Style)Application.Current.Resources["valueSpanListView"]
            };
            // distanciaSTR is shown exactly as the item gives it; no converter or format string is
            // applied.
            distanciaValor.SetBinding(Span.TextProperty, new Binding("distanciaSTR"));
            distanciaLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span
                    {
                        Text = Traduccions.Traduccions.Distància_2dots_sp,
                        Style = (Style)Application.Current.Resources["keySpanListView"]
                    },
                    distanciaValor
                }
            };

            // The fixed height only applies when the list view does not size rows from their
            // content.
            return new ViewCell
            {
                Height = 65,
                View = grid
            };
        });

        /// <summary>
        /// Called from InitializeComponent before Resources is assigned. This works because the
        /// styles are looked up only inside the factory, when a cell is created, and from this
        /// App's Resources instead of Application.Current.
        /// </summary>
        internal DataTemplate CrearPlantillaLlocsDescarrega()
        {
            // Each row binds by property name, so the list items must expose color, nomAMostrar,
            // distanciaSTR, hectareesSTR and nitrogenPerTirarSTR. A missing property leaves its
            // span empty and does not throw.
            return new DataTemplate(() =>
            {
                // The columns split the width 1:7, so the icon gets an eighth of the row and the
                // text gets the rest.
                Grid grid = new Grid
                {
                    Style = (Style)Resources["estilGridLlistats"],
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) }
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Star },
                        new RowDefinition { Height = GridLength.Star },
                        new RowDefinition { Height = GridLength.Star }
                    }
                };
                // The string overload binds the background to each item's color property, as the
                // load template does with a Binding object.
                grid.SetBinding(VisualElement.BackgroundColorProperty, "color");

                Image icona = new Image
                {
                    Margin = new Thickness(4, 4),
                    Source = "iconaLocation.png"
                };
                Grid.SetRow(icona, 0);
                Grid.SetColumn(icona, 0);
                // The icon spans all three text rows, so the text lines stay aligned in the wide
                // column.
                Grid.SetRowSpan(icona, 3);
                grid.Children.Add(icona);

                // Here the place line does not wrap, unlike in the load template.
                Label labelLloc = new Label
                {
                    LineBreakMode = LineBreakMode.NoWrap,
                    FormattedText = new FormattedString
                    {
                        Spans =
                        {
                            crearSpanText(Traduccions.Traduccions.Lloc_descàrrega_2dots_sp),
                            crearSpanValor("nomAMostrar")
                        }
                    }
                };
                Grid.SetRow(labelLloc, 0);
                Grid.SetColumn(labelLloc, 1);
                grid.Children.Add(labelLloc);

                // Four spans share the second row (key, distance, key, hectares), so both values
                // appear on one line.
                Label labelDistancia = new Label
                {
                    LineBreakMode = LineBreakMode.NoWrap,
                    FormattedText = new FormattedString
                    {
                        Spans =
                        {
                            crearSpanText(Traduccions.Traduccions.Distància_2dots_sp),
                            crearSpanValor("distanciaSTR"),
                            crearSpanText(Traduccions.Traduccions.sp_sp_sp_sp_Ha_2dots_sp),
                            crearSpanValor("hectareesSTR")
                        }
                    }
                };
                Grid.SetRow(labelDistancia, 1);
                Grid.SetColumn(labelDistancia, 1);
                grid.Children.Add(labelDistancia);

                Label labelNitrogen = new Label
                {
                    LineBreakMode = LineBreakMode.NoWrap,
                    FormattedText = new FormattedString
                    {
                        Spans =
                        {
                            crearSpanText(Traduccions.Traduccions.KgN_per_tirar_2dots_sp),
                            crearSpanValor("nitrogenPerTirarSTR")
                        }
                    }
                };
                Grid.SetRow(labelNitrogen, 2);
                Grid.SetColumn(labelNitrogen, 1);
                grid.Children.Add(labelNitrogen);

                // The cell height is fixed at 65 for three NoWrap lines, so long values are cut
                // off instead of growing the row.
                return new ViewCell
                {
                    Height = 65,
                    View = grid
                };
            });
        }

        /// <summary>
        /// Key spans carry fixed text and the keySpanListView style from this App's Resources; the
        /// key must exist there for the cast to succeed.
        /// </summary>
        private Span crearSpanText(string text)
        {
            return new Span
            {
                Text = text,
                Style = (Style)Resources["keySpanListView"]
            };
        }

        /// <summary>
        /// The text comes only from the binding path on each item; the style gives value spans
        /// their own look, apart from the key spans.
        /// </summary>
        private Span crearSpanValor(string path)
        {
            Span span = new Span
            {
                Style = (Style)Resources["valueSpanListView"]
            };
            // The path is resolved against the span's BindingContext, which comes from the cell's
            // item, so each row shows its own value.
            span.SetBinding(Span.TextProperty, path);
            return span;
        }

        /// <summary>
        /// Looks the key up with the current Traduccions culture; when there is no entry, the key
        /// itself comes back. For example, traduirPerClau("Falten_permisos") yields the translated
        /// text, or "Falten_permisos" if no translation exists.
        /// </summary>
        public static string traduirPerClau(string clau)
        {
            return Traduccions.Traduccions.ResourceManager.GetString(clau, Traduccions.Traduccions.Culture) ?? clau;
        }

        public static DateTime? obtenirDataHoraInici()
        {
            // In modeDebug, the day of the current transport (the date picked on the list) at the
            // current time, as LlistatTransportsPage.obtenirDataHoraIniciTransport does
            DateTime dtn = DateTime.Now;
            // The transport's day is used only in debug mode and only with a transport chosen;
            // otherwise the result is simply now.
            if (modeDebug && transportActual != null)
            {
                DateTime data = BBDD.obtenirDataTransport(transportActual.id);
                // The date comes from the transport and the time of day from now: a transport on
                // day D, with now at 10:15:30, gives D at 10:15:30. Milliseconds are dropped.
                return new DateTime(data.Year, data.Month, data.Day, dtn.Hour, dtn.Minute, dtn.Second);
            }
            return dtn;
        }

        public static void generarAuthHeaderPeticions(string email, string password)
        {
            // inicialitzaPeticionsRecintesSIGPAC copies ServeiRest.credencials, so this must run
            // before it.
            ServeiRest.estableixCredencials(email, password);
        }

        public static void treureAccionsTI()
        {
        }

        public static double calculaVolumNomes(double volum)
        {
            return volum;
        }

        /// <summary>
        /// A newly chosen vehicle brings its own volume, so the stale-volume flag is cleared.
        /// </summary>
        public static void reiniciaVolum(Vehicle v)
        {
            volumDesactualitzat = false;
        }

        public static void posarLocalitzacioPerDefecte()
        {
            // A fixed latitude and longitude in degrees, for when no GPS position is known.
            localitzacio = new Position(41.6176, 0.6200);
        }

        /// <summary>
        /// The parcel requests carry the logged-in haulier's credentials as their token.
        /// </summary>
        public static void inicialitzaPeticionsRecintesSIGPAC()
        {
            // Reuses the credentials set by generarAuthHeaderPeticions, so it must run after them.
            MapaZaldator.instancia.peticioRecintes.token = ServeiRest.credencials;
            hiHaConnexio_recintesSIGPAC = true;
        }

        public static async Task<bool> comprovaPermisos(Page pagina, string tipus = null)
        {
            // The status is checked first. Because of the short-circuit, the permission dialog
            // appears only when always-on location is not yet granted.
            bool correcte = await Permissions.CheckStatusAsync<Permissions.LocationAlways>() == PermissionStatus.Granted
                || await Permissions.RequestAsync<Permissions.LocationAlways>() == PermissionStatus.Granted;
            // With no tipus, Bluetooth permission is also required; any non-null tipus checks
            // location only.
            if (correcte && tipus == null)
            {
                correcte = DependencyService.Get<IFuncions>().tePermisBluetooth();
            }
            if (!correcte)
            {
                // One alert covers both missing location and missing Bluetooth; false is returned
                // after the user closes it.
                await pagina.DisplayAlert(traduirPerClau("Estat_Permisos_Zaldator"), traduirPerClau("Falten_permisos"), "OK");
            }
            return correcte;
        }

        public async Task<bool> comprovaPermisBTAlways()
        {
            // Uses the current MainPage to show any alert and passes no tipus, so Bluetooth is
            // checked as well.
            return await comprovaPermisos(MainPage);
        }

        /// <summary>
        /// async void, so callers cannot await it or catch its exceptions; the result arrives only
        /// through the message. Unlike comprovaPermisos, it only checks: it never asks for
        /// permission or shows an alert.
        /// </summary>
        public async void bucleComprovaPermisos()
        {
            totsPermisosOk = await Permissions.CheckStatusAsync<Permissions.LocationAlways>() == PermissionStatus.Granted
                && DependencyService.Get<IFuncions>().tePermisBluetooth();
            WeakReferenceMessenger.Default.Send(new ActualitzaRestriccionsPermissosMessage("permisos", totsPermisosOk));
        }

        public async void arrencaGPS()
        {
            // Returns early so a second call adds no second PositionChanged handler and does not
            // restart listening.
            if (locator.IsListening)
            {
                return;
            }
            locator.PositionChanged += (s, e) => localitzacio = e.Position;
            // If the one-off fix comes back null, the previous position is kept.
            localitzacio = await locator.GetPositionAsync() ?? localitzacio;
            // Position events come at most every 5 seconds, and only after a move of 10 metres.
            await locator.StartListeningAsync(TimeSpan.FromSeconds(5), 10);
        }

        /// <summary>
        /// Ranges the beacons of the haulier's vehicles; each one ranged reaches afegeixRegioBeacon.
        /// </summary>
        public static async void iniciaMonitoritzacioVehicleAProp()
        {
            // Stopping first disposes the old subscriptions, so repeated calls do not range the
            // same beacon twice.
            aturaMonitoritzacioVehicleAProp();
            IBeaconRangingManager gestor = Shiny.ShinyHost.Resolve<IBeaconRangingManager>();
            // Beacon IDs that do not parse as GUIDs are skipped, and exact duplicates collapse, so
            // two vehicles with the same beacon string share one subscription.
            foreach (string uuid in (await BBDD.GetVehiclesAsync()).Select(x => x.beaconID).Where(x => Guid.TryParse(x, out _)).Distinct())
            {
                // The UUID string serves both as the region identifier and as the parsed UUID;
                // each region gets its own observer.
                monitoritzacionsBeacons.Add(gestor.WhenBeaconRanged(new BeaconRegion(uuid, Guid.Parse(uuid))).Subscribe(new ObservadorBeacons()));
            }
        }

        public static void aturaMonitoritzacioVehicleAProp()
        {
            monitoritzacionsBeacons.ForEach(x => x.Dispose());
            monitoritzacionsBeacons.Clear();
            // With ranging stopped, no beacon can confirm presence any more, so the flag goes
            // false.
            estaAlVehicle = false;
        }

        public static void afegeixRegioBeacon(string uuid)
        {
            // The comparison ignores case, so a ranged "ABCD…" matches a stored "abcd…". A beacon
            // from another vehicle sets the flag to false rather than leaving it as it was.
            estaAlVehicle = vehicleEscollit != null && string.Equals(vehicleEscollit.beaconID, uuid, StringComparison.OrdinalIgnoreCase);
        }

        class ObservadorBeacons : IObserver<Beacon>
        {
            /// <summary>
            /// Each ranged beacon is handed to BeaconShiny.accioBeaconRanged; errors and completion
            /// do nothing.
            /// </summary>
            public void OnNext(Beacon beacon) => BeaconShiny.accioBeaconRanged(beacon);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        /// <summary>
        /// Beacons and GPS stop first; then the haulier is logged out, the session fields are
        /// reset, and the login page replaces the current one.
        /// </summary>
        public void TancarSessio(Page pagina)
        {
            aturaMonitoritzacioVehicleAProp();
            // Not awaited, so the page switches without waiting for GPS to stop.
            _ = locator.StopListeningAsync();
            // Needs a logged-in haulier; with none, this call throws before any field is reset.
            transportistaLoguejat.tancarSessio();
            transportistaLoguejat = null;
            transportActual = null;
            // Reset to an empty Vehicle, matching the initial value, so code that reads beaconID
            // does not meet null.
            vehicleEscollit = new Vehicle();
            MainPage = new LoginPage();
        }

        /// <summary>
        /// Unlike the constructor, this also sets the defaults for new threads and saves the choice
        /// for the next launch.
        /// </summary>
        public void canviaIdioma(CultureInfo c)
        {
            Traduccions.Traduccions.Culture = c;
            Thread.CurrentThread.CurrentUICulture = c;
            Thread.CurrentThread.CurrentCulture = c;
            CultureInfo.DefaultThreadCurrentCulture = c;
            CultureInfo.DefaultThreadCurrentUICulture = c;
            // Stores c.Name, for example "es-ES", which the constructor's CultureInfo call accepts
            // at the next start.
            File.WriteAllText(Path.Combine(localPath, idiomaFile), c.Name);
        }
    }
}
