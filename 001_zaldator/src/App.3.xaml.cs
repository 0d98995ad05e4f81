using zaldator.Vistes;
using ApliPur.Vistes;
using System;
using Plugin.Connectivity;

using Xamarin.Forms;
using ApliPur.Beacons;
using ApliPur.RestDataService;
using Shiny;
using System.IO;
using ApliPur.BBDD;
using ApliPur.Models;
using ApliPur.Notifications;
using ApliPur.ServeiFotos;
using ApliPur.Vistes;
using System.Threading;
using ApliPur.utilsApp;

namespace zaldator
{
    public partial class App : Xamarin.Forms.Application
    {

        public App()
        {
            InitializeComponent();

            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("es-ES");
            
            // Without a saved language file the app starts in es-ES. The file must hold a culture
            // name that CultureInfo accepts; any other text makes the constructor throw here.
            if (File.Exists(Path.Combine(localPath, idiomaFile)))
            {
                culture = new System.Globalization.CultureInfo(File.ReadAllText(Path.Combine(localPath, idiomaFile)));
            }
                
            // The saved culture must be applied before ResourcesController is built, so every text
            // read from Traduccions afterwards comes out in that language.
            Traduccions.Traduccions.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;

            ResourcesController = new ResourcesController();
            ResourcesController.UpdateValueLabels();

            TraspasServeiRest.handler.GetLastClima( Constants.procedent.Kompaan, "C05", "2022", "9", null, null);
        }

        protected override void OnResume()
        {
            checkConnectivityChanged();
            AppCentreWrapper.TrackEvent(AppCentreWrapper.Log_ReanudaApp);
        }

        private void checkConnectivityChanged()
        {
            // The state is read once and the same value is used both for the listener and for the
            // transition test below, so the two can never disagree.
            bool hiHaConnexio = CrossConnectivity.Current.IsConnected;
            syncListener.updateConnectivity(hiHaConnexio);

            if (hiHaConnexio)
            {
                // Certification and the subscriptions only run on a change from no connection to a
                // connection. A resume while already connected does nothing, so duplicate
                // subscriptions are never added.
                if (!hiHaConnexioAnterior)
                {

                    #pragma warning disable CS4014
                    syncListener.CertificarYDesCertificar();
                    #pragma warning restore CS4014

                    // Each handler unsubscribes itself before restarting the controller, so each
                    // result message causes at most one restart per reconnection.
                    MessagingCenter.Subscribe<TraspasDades.Exception_Defecte>(this, Constants.Log_Error_Traspas_Verificat, (sender) =>
                    {
                        MessagingCenter.Unsubscribe<TraspasDades.Exception_Defecte>(this, Constants.Log_Error_Traspas_Verificat);
                        StartController();
                    });

                    MessagingCenter.Subscribe<BoolExcepcio>(this, Constants.Log_Sincro_No_Verificada, (sender) =>
                    {
                        MessagingCenter.Unsubscribe<BoolExcepcio>(this, Constants.Log_Sincro_No_Verificada);
                        StartController();
                    });

                }
            }

            // This must be stored on every call, including offline ones, or the next reconnection
            // would not count as a transition.
            hiHaConnexioAnterior = hiHaConnexio;
        }

        protected override void OnSleep()
        {
            Constants.LogError("App", "OnSleep", "",true, false,null);
            AppCentreWrapper.TrackEvent(AppCentreWrapper.Log_Tanca_App);
        }

        protected override void OnStart()
        {
            // The controller is started before the central tasks, so those tasks find it already
            // running.
            StartController();

            AppCentralTasks.StartTask();
            AppCentreWrapper.TrackEvent(AppCentreWrapper.Log_Inicia_App);
        }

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
            span.SetBinding(Span.TextProperty, path);
            return span;
        }
    }
}
