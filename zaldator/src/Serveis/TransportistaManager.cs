using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace zaldator
{
    /// <summary>
    /// Server calls about the haulier: login, device access, language, data counts, the
    /// first-transport mail and the manure plans of the haulier's places.
    /// </summary>
    public class TransportistaManager : ServeiRest
    {
        /// <summary>
        /// Login with the credentials set by App.generarAuthHeaderPeticions; an empty haulier
        /// (id 0) when they are rejected.
        /// </summary>
        public async Task<Transportista> GetOneAsync(string email, string password)
        {
            var resposta = await envia(HttpMethod.Get, "transportistes/login").ConfigureAwait(false);
            if (resposta.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new Transportista();
            }
            resposta.EnsureSuccessStatusCode();
            var t = Newtonsoft.Json.JsonConvert.DeserializeObject<Transportista>(await resposta.Content.ReadAsStringAsync().ConfigureAwait(false));
            // La contrasenya es queda al telèfon per signar les peticions de la sessió
            t.password = password;
            return t;
        }

        public Task<string> registreAccesDispositiu()
        {
            var t = App.transportistaLoguejat;
            return publica(HttpMethod.Post, "transportistes/" + t.id + "/accessos",
                new { plataforma = Device.RuntimePlatform, versio = App.versioActual, data = DateTime.Now });
        }

        public Task<string> canviaLlenguatge(Transportista t)
        {
            return publica(HttpMethod.Put, "transportistes/" + t.id + "/llenguatge", new { t.llenguatge });
        }

        public Task<NumeroDadesApp> comprovaDadesApp(long idTransportista)
        {
            return obte<NumeroDadesApp>("transportistes/" + idTransportista + "/numeroDades");
        }

        public Task<string> enviaMailInfoPrimerTransportDia(Transportista t, DateTime data, string versio)
        {
            return publica(HttpMethod.Post, "transportistes/" + t.id + "/mailPrimerTransport", new { data, versio });
        }

        /// <summary>Manure plan memberships of the haulier's places.</summary>
        public Task<PlansDejeccions> GetPlansDejeccionsAsync(long idTransportista)
        {
            return obte<PlansDejeccions>("transportistes/" + idTransportista + "/plansDejeccions");
        }

        /// <summary>
        /// True while something made on the phone is still waiting to be sent: a queued entry or a
        /// closed transport not yet uploaded.
        /// </summary>
        public async Task<bool> ComprovaPendentsActualitzarAlMenysUnaCosa()
        {
            return (await App.BBDD.GetSincronitzacionsAsync().ConfigureAwait(false)).Count > 0
                || (await App.BBDD.GetTransportsTancatsLocals().ConfigureAwait(false)).Count > 0;
        }
    }

    /// <summary>Answer of transportistes/{id}/plansDejeccions.</summary>
    public class PlansDejeccions
    {
        public List<PlaDejeccions_LlocCarrega> carrega { get; set; } = new List<PlaDejeccions_LlocCarrega>();
        public List<PlaDejeccions_LlocDescarrega> descarrega { get; set; } = new List<PlaDejeccions_LlocDescarrega>();
    }
}
