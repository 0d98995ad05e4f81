using Xamarin.Forms;

namespace zaldator
{
    /// <summary>
    /// Keys and settings shared by the whole app. The server address and the SMTP host and port
    /// can be changed before the App is created.
    /// </summary>
    public static class Constants
    {
        public const string CURR_VEHICLE_ID = "CurrVehicleId";
        public const string VALOR_TEXT_PETIT = "petit";

        public static App myApp => (App)Application.Current;

        public static string urlServidor = "https://agromap.example/api/";
        public static string hostSMTP = "agromap.example";
        public static int portSMTP = 25;
    }
}
