using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>Server calls for loads: DARP origin registration, load places and product subtypes.</summary>
    public class CarregaManager : ServeiRest
    {
        /// <summary>The DARP origin id, or "motiu-_-detall" when the server did not take it.</summary>
        public Task<string> SaveCarregaDARP(Utils.DadesDARP dades)
        {
            return publica(HttpMethod.Post, "darp/carregues", dades);
        }

        /// <summary>Load places of the haulier changed since desDe.</summary>
        public Task<List<Lloc>> GetLlocsCarregaAsync(long idTransportista, DateTime desDe)
        {
            return obte<List<Lloc>>("transportistes/" + idTransportista + "/llocsCarrega?desDe=" + dataQuery(desDe));
        }

        public Task<List<TipusProducte>> GetTipusProducteAsync()
        {
            return obte<List<TipusProducte>>("tipusProducte");
        }
    }
}
