using zaldator.Utils;
using System;
using Xamarin.Forms;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using Plugin.Connectivity;

namespace zaldator
{
    public partial class NouVehiclePage : ContentPage
    {
        #region Variables

        private bool _isBusy;

        #endregion

        #region Propietats

        public Vehicle vehicle { get; set; }
        public string pantallaAnterior { get; set; }

        public bool isBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;

                this.botoCrearVehicle.IsVisible = !value;

                OnPropertyChanged();
            }
        }

        #endregion

        public NouVehiclePage(string _pantallaAnterior)
        {
            vehicle = new Vehicle();
            this.pantallaAnterior = _pantallaAnterior;
            this.BindingContext = this;

            InitializeComponent();

            //Habilita solo entrada de numeros en el entry del Volumen para los idiomas donde la coma es decimal
            //Para separadores de miles no se habilitan los puntos
            if (Device.RuntimePlatform == "iOS")
                this.entryVolum.Keyboard = Keyboard.Numeric;
        }


        private async void crearVehicle(System.Object sender, EventArgs e)
        {
            this.isBusy = true;
            try
            {
                this.vehicle.matricula = this.vehicle.matricula.Replace(" ", String.Empty);

                // Parsed with the current culture before the culture check below runs; an empty
                // plate or a string that float.Parse rejects is reported by the catch.
                this.vehicle.volumAmbPunyoAux = float.Parse(this.entryVolum.Text);

                #region Control Volum segons idioma
                //Recupero los decimales según la cultura, se hace don doble split para quedarse solo con los decimales
                var culturaInfo = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
                // Probe of the culture's decimal handling: the fixed number is printed in the current
                // culture, and the part after the decimal separator is kept.
                var decimals = Double.Parse("11111.11", CultureInfo.InvariantCulture).ToString(culturaInfo).Split(new[] { culturaInfo.NumberDecimalSeparator }, StringSplitOptions.None)[1];
                // Drops anything after a space in the printed decimal part, so only the fractional
                // digits are counted.
                decimals = decimals.Split(' ')[0];

                // More than three digits after the separator means the probe did not round-trip as two
                // decimals, so the separator is forced to "." or "," below.
                if (decimals.Length > 3)
                {
                    //Si la cultura del idioma del dispositivo se corresponde con la cultura del sistema
                    if (CultureInfo.CurrentCulture.NumberFormat == NumberFormatInfo.CurrentInfo)
                    {
                        culturaInfo.NumberDecimalSeparator = ".";
                        // Only on this branch is the volume parsed again from the text; otherwise it
                        // keeps the value parsed above.
                        this.vehicle.volumAmbPunyo = double.Parse(this.entryVolum.Text.Replace(",", "."));
                    }
                    else //Si la cultura del idioma del dispositivo no se corresponde con la cultura del sistema
                    {
                        culturaInfo.NumberDecimalSeparator = ",";
                        this.vehicle.volumAmbPunyo = double.Parse(this.entryVolum.Text.Replace(".", ","));
                    }
                }
                else
                    culturaInfo.NumberDecimalSeparator = ".";
                #endregion

                // The selected unit is both the alias and, negated, a provisional id; a
                // non-numeric item or no selection throws and is reported by the catch. Example:
                // unit 7 gives id -7.
                this.vehicle.alias = unitatsVehicle.SelectedItem.ToString(); // Per al mode FIJO
                int numUnitat = int.Parse(this.vehicle.alias);
                this.vehicle.id = -numUnitat;

                this.vehicle.actiu = true;

                // Comprovem si el vehicle existeix a BBDD
                if (CrossConnectivity.Current.IsConnected)
                {
                    // A negative id returned by the manager is treated as "unit already exists"; a
                    // non-negative one is the server id.
                    long id = await App.VehicleManager.SaveVehicleAsync(this.vehicle);
                    bool anarAHoraris;

                    // Si no s'ha inserit a BBDD, anem ara a servidor
                    if (id < 0)
                    {
                        await this.DisplayAlert("Error Vehicle", "La unitat indicada ja existeix", "D'acord");
                        // Nothing was created: the page stays open with the button shown again.
                        this.isBusy = false;
                        return;
                    }
                    else
                    {
                        // The list page reads the phone's vehicles: the new one is kept there
                        // under its server id.
                        await App.BBDD.canviVLocalPerVRemotAsync(this.vehicle, id);
                        // Hem d'inserir a servidor per poder assignar l'horari d'activitat

                        anarAHoraris = await this.DisplayAlert("Vehicle creat", "Vehicle creat correctament, vols indicar l'horari d'activitat ara?", "Sí", "No");
                        if (anarAHoraris)
                        {
                            // Anem a la pantalla d'assignar horaris
                            this.vehicle.id = id;
                            await Application.Current.MainPage.Navigation.PushAsync(new VehicleHoraris(this.vehicle));
                        }
                        else
                        {
                            // Tornem a llistat de camions
                            await this.DisplayAlert("Seleccionar Vehicle", "Un cop desada la linea realitza l'alta per donar servei amb la unitat", "D'acord");
                        }
                    }

                    // The list page is refreshed through the messenger when it is on the stack.
                    // Unless the hours page has just been opened on top, this page is then closed.
                    var pag = Navigation.NavigationStack.FirstOrDefault(p => p.GetType().Equals(typeof(LlistatVehiclesPage)));
                    if (pag != null)
                    {
                        // "refrescaAmbNou" makes the list page also send VehicleSeleccionatMessage
                        // after reloading.
                        WeakReferenceMessenger.Default.Send(new RefrescaVehiclesMessage("refrescaAmbNou"));
                        if (!anarAHoraris)
                            await Navigation.PopAsync();
                    }
                    else if (!anarAHoraris)
                    {
                        // Anteriorment estavem a VehicleHorarisPerContenidors o AssignarPlantaCompostatge
                        await Application.Current.MainPage.Navigation.PopAsync();
                    }
                }
                else
                {
                    //Check if already exists
                    VehicleSyncHelper vSyncHelper = new VehicleSyncHelper("ConnectivityChanged");
                    // Offline duplicate check of the unit; on a duplicate the button is shown
                    // again and the page stays open.
                    if (await vSyncHelper.checkIfVehicleExists(this.vehicle, false))
                    {
                        await this.DisplayAlert("Error Vehicle", "La unitat indicada ja existeix", "D'acord");
                        this.isBusy = false;
                    }
                    else
                    {
                        //Insert Temporal Vehicle
                        Vehicle vehicleAux = new Vehicle()
                        {
                            alias = vehicle.alias,
                            matricula = vehicle.matricula,
                            volumAmbPunyo = App.calculaVolumNomes(double.Parse(entryVolum.Text, culturaInfo)),
                            volumAmbPunyoAux = double.Parse(entryVolum.Text, culturaInfo),
                            nivellGasoil = vehicle.nivellGasoil,
                            girAutomatic = true,
                            memoMatricula = vehicle.matricula,
                            actiu = true
                        };

                        // Saved locally first so the database assigns the id that the queued
                        // upload entry refers to.
                        long vehicleId = await App.BBDD.SaveVehicleAsync(vehicleAux);

                        //Update Temporal Vehicle ID
                        vehicleAux.id = vehicleId;

                        // Hem d'inserir a servidor per poder assignar l'horari d'activitat
                        await this.DisplayAlert("Vehicle creat", "Vehicle creat correctament, per poder assignar l'horari d'activitat arrenca novament l'app amb connexió", "D'acord");

                        // Queues a POST for this vehicle id, to be sent when connectivity returns.
                        Sincronitza sincronitza = new Sincronitza(vehicleAux.GetType().ToString(), vehicleAux.id.ToString(),
                            Sincronitza.UPLOAD, "POST");
                        await App.BBDD.SaveSincronitzaAsync(sincronitza);

                        // Saved a second time after the id was set on the object.
                        await App.BBDD.SaveVehicleAsync(vehicleAux);


                        var pag = Navigation.NavigationStack.FirstOrDefault(p => p.GetType().Equals(typeof(LlistatVehiclesPage)));
                        if (pag != null)
                        {
                            WeakReferenceMessenger.Default.Send(new RefrescaVehiclesMessage("refrescaAmbNou"));
                            // Offline, the page is also popped after the refresh.
                            await Navigation.PopAsync();
                        }
                        else
                        {
                            // Anteriorment estavem a VehicleHorarisPerContenidors o AssignarPlantaCompostatge
                            App.volumDesactualitzat = true;
                            await Application.Current.MainPage.Navigation.PopAsync();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Error Vehicle", ex.Message, "D'acord");
                this.isBusy = false;
            }
        }
    }
}
