/*
 * Shows the vehicles stored on the phone and lets the user pick, delete or create one. Picking a
 * vehicle saves its id to the app properties, sets it as the chosen vehicle and resets its volume,
 * sends a selection message, and closes the page. The page registers for refresh messages when it
 * is built. Each refresh reloads the list, and a message from the creation page also repeats the
 * selection message. The registration ends on the back button, or in OnDisappearing once the page
 * leaves the stack.
 */
using zaldator.Utils;
using System;
using System.Linq;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Plugin.Connectivity;

namespace zaldator
{
    public partial class LlistatVehiclesPage : ContentPage
    {
        #region Variables

        public string pantallaAnterior { get; set; }

        #endregion

        public LlistatVehiclesPage(string _pantallaAnterior)
        {

            this.pantallaAnterior = _pantallaAnterior;

            InitializeComponent();

            // The list fills only when the database read finishes, after the constructor has
            // returned.
            this.obtenirVehicles();

            this.subscripcioMessageCenter();
        }


        private async void obtenirVehicles()
        {
            this.llistaVehicles.ItemsSource = await App.BBDD.GetVehiclesAsync();
        }

        private async void escollirVehicle(System.Object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                // A negative index means no item is selected, so nothing happens.
                if (e.SelectedItemIndex >= 0)
                {
                    var vehicle = (Vehicle)e.SelectedItem;
                    // Saved to the persisted properties so the chosen vehicle is kept after the
                    // app restarts.
                    Xamarin.Forms.Application.Current.Properties[Constants.CURR_VEHICLE_ID] = vehicle.id;
                    await Xamarin.Forms.Application.Current.SavePropertiesAsync();

                    // The App state is set before the message, whose receivers read App.vehicleEscollit.
                    App.vehicleEscollit = vehicle;
                    App.reiniciaVolum(vehicle);

                    WeakReferenceMessenger.Default.Send(
                        new VehicleSeleccionatMessage("vehicleSeleccionat")
                        );

                    await this.Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                // Any failure while saving, resetting or navigating is shown here, and the page
                // stays open.
                await this.DisplayAlert("Error Escollint Vehicle", ex.Message, "D'acord");
            }
        }

        private async void nouVehicle(System.Object sender, EventArgs e)
        {
            // The type's full name is passed as the previous-screen string.
            await this.Navigation.PushAsync(new NouVehiclePage(this.GetType().ToString()));
        }

        private async void tornar(System.Object sender, System.EventArgs e)
        {
            // The page unregisters before it is popped, so refresh messages no longer reach it.
            this.desubscripcioMessagingCenter();

            await this.Navigation.PopAsync();
        }


        public async void OnDeleteVehicle(System.Object sender, EventArgs e)
        {
            var menuItem = (MenuItem)sender;
            var vehicle = (Vehicle)menuItem.CommandParameter;

            // The local row is removed first. When online, the server copy is deleted right away.
            // When offline, an UPLOAD "DELETE" record holding the type name and id is kept for a
            // later sync.
            await App.BBDD.DeleteVehicleAsync(vehicle);

            if (CrossConnectivity.Current.IsConnected)
            {
                await App.VehicleManager.DeleteVehicleAsync(vehicle);
            }
            else
            {
                Sincronitza sincronitza = new Sincronitza(vehicle.GetType().ToString(), vehicle.id.ToString(), Sincronitza.UPLOAD, "DELETE");
                await App.BBDD.SaveSincronitzaAsync(sincronitza);
            }

            // This page's own registration receives the message and reloads the list.
            WeakReferenceMessenger.Default.Send(
                new RefrescaVehiclesMessage("refrescaVehicles")
                );
        }


        #region Messaging Center

        private void subscripcioMessageCenter()
        {
            #region Subscrpiti al Messaging Center

            // The handler runs for every RefrescaVehiclesMessage while this page is registered.
            WeakReferenceMessenger.Default.Register<RefrescaVehiclesMessage>(this, (r, m) =>
            {
                //Action para actualizar listado de vehiculos
                this.obtenirVehicles();
                // "refrescaAmbNou" is sent after creating a vehicle; it also re-sends the
                // selection message when a vehicle is chosen.
                if (m.Value == "refrescaAmbNou" && App.vehicleEscollit.id > 0)
                {
                    WeakReferenceMessenger.Default.Send(
                        new VehicleSeleccionatMessage("vehicleSeleccionat")
                        );
                }
            });

            #endregion
        }

        public void desubscripcioMessagingCenter()
        {
            #region Unsubscribe MessagingCenter

            WeakReferenceMessenger.Default.Unregister<RefrescaVehiclesMessage>(this);

            #endregion
        }

        protected override void OnDisappearing()
        {
            // Unregisters when this page has left the stack or the last page on it is of this type,
            // so pushing NouVehiclePage keeps the subscription alive to receive its refresh message.
            if (!this.Navigation.NavigationStack.Contains(this) || this.Navigation.NavigationStack.Last().GetType() == this.GetType())
            {
                this.desubscripcioMessagingCenter();
            }
            base.OnDisappearing();
        }

        #endregion

    }
}
