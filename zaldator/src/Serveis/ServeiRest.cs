using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>
    /// Base of the REST managers: one HttpClient for the server at Constants.urlServidor and the
    /// Basic credentials that every request carries.
    /// </summary>
    public class ServeiRest
    {
        static readonly HttpClient http = new HttpClient();
        static string credencialsFixades;

        /// <summary>
        /// Sets the credentials sent from now on; null clears them, and then the logged-in
        /// haulier's are sent (if any).
        /// </summary>
        public static void estableixCredencials(string email, string password)
        {
            credencialsFixades = email == null ? null : base64(email, password);
        }

        /// <summary>The Basic credentials (base64 of "email:password") that requests carry now.</summary>
        public static string credencials
        {
            get
            {
                var t = App.transportistaLoguejat;
                return credencialsFixades ?? (t?.email == null ? null : base64(t.email, t.password));
            }
        }

        static string base64(string email, string password)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + password));
        }

        protected static Task<HttpResponseMessage> envia(HttpMethod metode, string ruta, object cos = null)
        {
            var peticio = new HttpRequestMessage(metode, Constants.urlServidor.TrimEnd('/') + "/" + ruta);
            string cred = credencials;
            if (cred != null)
            {
                peticio.Headers.Authorization = new AuthenticationHeaderValue("Basic", cred);
            }
            if (cos != null)
            {
                peticio.Content = new StringContent(JsonConvert.SerializeObject(cos), Encoding.UTF8, "application/json");
            }
            return http.SendAsync(peticio);
        }

        /// <summary>
        /// GET of a JSON object: the default (null) when the server has none (404); throws on any
        /// other answer that is not 2xx.
        /// </summary>
        protected static async Task<T> obte<T>(string ruta)
        {
            var resposta = await envia(HttpMethod.Get, ruta).ConfigureAwait(false);
            if (resposta.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return default(T);
            }
            resposta.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await resposta.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Sends an object and returns the server's text: "OK" or an id when taken, otherwise
        /// "motiu-_-detall".
        /// </summary>
        protected static async Task<string> publica(HttpMethod metode, string ruta, object cos)
        {
            var resposta = await envia(metode, ruta, cos).ConfigureAwait(false);
            string text = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);
            return resposta.IsSuccessStatusCode ? text : (int)resposta.StatusCode + " " + resposta.ReasonPhrase + "-_-" + text;
        }

        protected static string dataQuery(DateTime data)
        {
            return Uri.EscapeDataString(data.ToString("yyyy-MM-ddTHH:mm:ss"));
        }
    }
}
