using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;
using Xamarin.Forms.GoogleMaps;
using zaldator.Utils;
using CommunityToolkit.Mvvm.Messaging;

namespace zaldator
{
    public partial class PaginaMapaGeneral : ContentPage
    {

        private ToolbarItem botoCanviarVista { get; set; }
        public string vistaActual { get; set; }

        public bool sonLlocsDeCarrega { get; set; }


        public bool lvVisible { get; set; }
        private bool accioBotoEnCurs { get; set; }


        public Map mapa { get; set; }

        public bool mapaVisible { get; set; } = true;

        private List<Lloc> llistaGeneralSource { get; set; } = new List<Lloc>();

        public PaginaMapaGeneral(bool _sonLlocsDeCarrega)
        {
            sonLlocsDeCarrega = _sonLlocsDeCarrega;

            vistaActual = "AS";

            BindingContext = this;
            InitializeComponent();

            inicialitzarMapa();
        }

        private void inicialitzarMapa()
        {
            // Iniciem el mapa i lviewer
            llistaGeneral.HasUnevenRows = false;
            llistaGeneral.IsGroupingEnabled = false;
            // Grouping is switched off while the source is swapped and back on afterwards, so the
            // list rebuilds with the grouped source.
            llistaGeneral.ItemsSource = sonLlocsDeCarrega ? MapaZaldator.instancia.llocsCarregaGeneralAmbPareTitol : MapaZaldator.instancia.llocsDescarregaGeneralAmbPareTitol;
            llistaGeneral.HasUnevenRows = true;
            llistaGeneral.IsGroupingEnabled = true;
            MapaZaldator.instancia.centraMapa();
            // Carreguem el mapa des del fil secundari i ens assegurem que es la vista multiple
            _ = Task.Run(async () =>
            {
                // Load and unload sites use separate shared map instances, picked by the flag
                // given to the constructor.
                mapa = sonLlocsDeCarrega ? MapaZaldator.instancia.mapaLLC_General : MapaZaldator.instancia.mapaLLD_General;
                OnPropertyChanged(nameof(mapa));
                Device.BeginInvokeOnMainThread(() =>
                {
                    lvVisible = true;
                    OnPropertyChanged(nameof(lvVisible));
                    // Without a connection the view stays as a list; the map is added when the
                    // view is switched online.
                    if (CrossConnectivity.Current.IsConnected) // 08-09-2021 Conectividad
                    {
                        vistaActual = "Multiple";
                        // The map's visibility follows mapaVisible, which canviarVista toggles.
                        mapa.SetBinding(IsVisibleProperty, nameof(mapaVisible));
                        // El mapa és compartit: surt de la pàgina on era abans
                        (mapa.Parent as Layout<View>)?.Children.Remove(mapa);
                        layout.Children.Insert(0, mapa);
                    }
                    else
                    {
                        vistaActual = "Llista";
                    }
                    // The switch button is added only after the first view is set, so it cannot be
                    // pressed before vistaActual is valid.
                    botoCanviarVista = new ToolbarItem(App.traduirPerClau("Canvi"), "", canviarVista, ToolbarItemOrder.Primary, 0);
                    ToolbarItems.Add(botoCanviarVista);
                });
            });
        }

        private async void canviarVista()
        {
            // The cycle is Multiple to Mapa to Llista and back to Multiple; the "AS" start value
            // matches no case and changes nothing.
            if (!CrossConnectivity.Current.IsConnected) // Si no tenim connexió WiFi, forçarem sempre una vista llistat i no passarem per aquí
                return;
            // Segons la última vista seleccionada visualitzarem una nova vista
            switch (vistaActual)
            {
                case "Mapa":
                    lvVisible = true;
                    mapaVisible = false;
                    vistaActual = "Llista";
                    break;
                case "Llista":
                    // A page opened offline does not hold the map yet
                    if (mapa.Parent != layout)
                    {
                        mapa.SetBinding(IsVisibleProperty, nameof(mapaVisible));
                        (mapa.Parent as Layout<View>)?.Children.Remove(mapa);
                        layout.Children.Insert(0, mapa);
                    }
                    lvVisible = true;
                    mapaVisible = true;
                    vistaActual = "Multiple";
                    break;
                case "Multiple":
                    lvVisible = false;
                    vistaActual = "Mapa";
                    break;
            }
            OnPropertyChanged(nameof(mapa));
            OnPropertyChanged(nameof(lvVisible));
            OnPropertyChanged(nameof(mapaVisible));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Registering on appear and unregistering on disappear keeps hidden pages from
            // reacting to polygon taps.
            WeakReferenceMessenger.Default.Register<clicPoligonGeneralMessage>(this, async (r, m) =>
            {
                Lloc lloc = m.poligon.Tag as Lloc;
                await lloc.mostraInfoMapaGeneral(sonLlocsDeCarrega);
            });
            // MapaZaldator.ordenaLlocs substitueix les llistes generals i ho avisa amb aquest missatge
            WeakReferenceMessenger.Default.Register<UpLvGenMessage>(this, (r, m) =>
            {
                Device.BeginInvokeOnMainThread(() => llistaGeneral.ItemsSource = sonLlocsDeCarrega ? MapaZaldator.instancia.llocsCarregaGeneralAmbPareTitol : MapaZaldator.instancia.llocsDescarregaGeneralAmbPareTitol);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            WeakReferenceMessenger.Default.Unregister<clicPoligonGeneralMessage>(this);
            WeakReferenceMessenger.Default.Unregister<UpLvGenMessage>(this);
        }

        private async void detallSeleccionat(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;
            // Es desselecciona perquè tornar a tocar el mateix lloc en torni a mostrar la info
            llistaGeneral.SelectedItem = null;
            await ((Lloc)e.SelectedItem).mostraInfoMapaGeneral(sonLlocsDeCarrega);
        }

    }
}
