using CommunityToolkit.Mvvm.Messaging;
using zaldator.Utils;
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Globalization;
using Plugin.Connectivity;

namespace zaldator
{
	public partial class LoginPage : ContentPage
	{
		#region Constructor

		public LoginPage()
		{
			// Inicialitza components
			InitializeComponent();
			// In debug mode the fields are prefilled with fixed credentials.
			this.emailUsuari.Text = App.modeDebug ? "usuari@domini.example" : "";
			this.pass.Text = App.modeDebug ? "<password>" : "";
		}

		#endregion


		#region Events

		public async void doLogin(System.Object sender, EventArgs e)
		{
            try
            {
				var email = this.emailUsuari.Text;
				var contrasenya = this.pass.Text;

				var transportista = new Transportista()
				{
					email = email,
					password = contrasenya
				};

				// Sets the auth header from the typed credentials, which GetOneAsync uses; it is
				// reset with nulls once sign-in succeeds.
				App.generarAuthHeaderPeticions(transportista.email, transportista.password);

                #pragma warning disable CS4014 // Como esta llamada no se espera, la ejecución del método actual continuará antes de que se complete la llamada

                // Not awaited, so errors inside comprovarCredencials do not reach this catch; it
                // handles them itself.
                this.comprovarCredencials(transportista);
                
                #pragma warning restore CS4014 // Como esta llamada no se espera, la ejecución del método actual continuará antes de que se complete la llamada
      
			}
			catch (Exception ex)
			{
				await this.DisplayAlert("Error Entrant", "No s'ha indicat el correu electrònic o la contrassenya\n" + ex.Message, "D'acord");
			}
		}


		private async Task comprovarCredencials(Transportista transportista)
		{
            Transportista transpLoguejat = null;
            try
            {
                if (!CrossConnectivity.Current.IsConnected)
                {
                    // UI updates go through the main thread because this method can resume off it.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.error.Text = "Connectat a Internet per poder fer login";
                        this.error.IsVisible = true;
                    });
                    return;
                }

                Device.BeginInvokeOnMainThread(() => this.loading.IsRunning = true);

                transpLoguejat = await App.TransportistaManager.GetOneAsync(transportista.email, transportista.password);

                // An id of zero or less means the credentials were rejected; a null result throws
                // and goes to the catch.
                if (transpLoguejat.id > 0)
                {
                    // Desa la info de l'usuari a BBDD. The same haulier logging in again keeps his
                    // local data; another one's data is emptied first, as the catch below does.
                    Transportista anterior = Transportista.estaLoguejat();
                    if (anterior?.id == transpLoguejat.id)
                        await App.BBDD.UpdateTransportistaAsync(transpLoguejat);
                    else
                    {
                        if (anterior != null)
                            App.BBDD.buidarBBDD();
                        await App.BBDD.SaveTransportistaAsync(transpLoguejat);
                    }

                    App.transportistaLoguejat = transpLoguejat;

                    App.generarAuthHeaderPeticions(null, null);

                    // Registra l'acces del dispositiu
                    App.TransportistaManager.registreAccesDispositiu();


                    // Obté els paràmetres de configuració de la Telecontrol
                    InfoApp infoApp = InfoApp.instancia;
                    // modeFuncionamentApp must be a TipusTransport member name; null falls back to
                    // Manual, any other unknown name throws.
                    App.modeFuncionamentApp = infoApp.modeFuncionamentApp != null ? (TipusTransport)Enum.Parse(typeof(TipusTransport), infoApp.modeFuncionamentApp) : TipusTransport.Manual;


                    // Refresca la BBDD al iniciar sessió
                    App.BBDD.creaBBDD();
                    // These counters are raised after the database is recreated, before the
                    // background refresh starts.
                    App.updatesBBDD++;
                    App.updatesLLC++;
                    App.updatesLLD++;

                    // The background sync runs first and GPS starts only after it; navigation
                    // below does not wait for either.
                    Task.Run(async () =>
                    {
                        await Sincronitza.refrescaBBDD(true);
                        // La llista es torna a llegir amb el que s'ha baixat
                        WeakReferenceMessenger.Default.Send(new ActualitzaTransportsMessage("actualitzaTransports"));

                        (App.Current as App).arrencaGPS();
                            
                    }).ConfigureAwait(continueOnCapturedContext: false);

                    // Nearby-vehicle monitoring runs only in Manual mode with DARP sending on,
                    // and only once the Bluetooth "always" permission check passes.
                    if (App.modeFuncionamentApp.Equals(TipusTransport.Manual) && InfoApp.instancia.enviaDARP)
                    {
                        if (await (Application.Current as App).comprovaPermisBTAlways())
                        {
                            // Arranca control de vehicles a prop
                            App.iniciaMonitoritzacioVehicleAProp();
                        }

                    }

                    // Portem al CamioPage
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        //Asigno idioma a la cuenta
                        if (!string.IsNullOrEmpty(App.transportistaLoguejat.llenguatge))
                            ((App)Application.Current).canviaIdioma(new CultureInfo(App.transportistaLoguejat.llenguatge));

                        // Replaces the whole navigation root, so the login page cannot be reached
                        // with Back.
                        Application.Current.MainPage = new NavigationPage(new LlistatTransportsPage());

                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        this.loading.IsRunning = false;
                        this.error.Text = "Mail i/o contrasenya incorrectes";
                        this.error.IsVisible = true;
                    });
                }
            }
            catch (Exception ex)
            {
                // A "Constraint" error after a valid sign-in is taken as a different user's data
                // already being stored: the database is emptied and the login runs again.
                if ((ex as SQLite.SQLiteException)?.Result == SQLite.SQLite3.Result.Constraint && transpLoguejat.id > 0)
                {
                    // S'ha intentat canviar s'usuari
                    // Eliminem la BBDD i tornem a lanzar les validacions d'usuari
                    App.BBDD.buidarBBDD();
                    await this.comprovarCredencials(transportista);
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        this.loading.IsRunning = false;
                        await this.DisplayAlert("Error Entrant", "No s'ha indicat el correu electrònic o la contrassenya\n" + ex.Message, "D'acord");
                    });
                }
            }
		}
		#endregion

	}
}
