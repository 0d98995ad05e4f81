using System;
using Xamarin.Forms;

namespace zaldator
{
    /// <summary>
    /// S'obre des de NouVehiclePage amb el vehicle ja desat al servidor. El vehicle no té camps
    /// d'horari, així que la pàgina el mostra i torna enrere.
    /// </summary>
    public partial class VehicleHoraris : ContentPage
    {
        public Vehicle vehicle { get; set; }

        public VehicleHoraris(Vehicle _vehicle)
        {
            this.vehicle = _vehicle;
            this.BindingContext = _vehicle;

            InitializeComponent();
        }

        private async void tornar(object sender, EventArgs e)
        {
            await this.Navigation.PopAsync();
        }
    }
}
