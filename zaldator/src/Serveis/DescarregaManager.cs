using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>Server calls for unloads: DARP destination registration, fields and their groups.</summary>
    public class DescarregaManager : ServeiRest
    {
        /// <summary>The DARP destination id, or "motiu-_-detall" when the server did not take it.</summary>
        public Task<string> SaveDescarregaDARP(Utils.DadesDARP dades)
        {
            return publica(HttpMethod.Post, "darp/descarregues", dades);
        }

        /// <summary>Fields of the haulier changed since desDe.</summary>
        public Task<List<Lloc>> GetLlocsDescarregaAsync(long idTransportista, DateTime desDe)
        {
            return obte<List<Lloc>>("transportistes/" + idTransportista + "/llocsDescarrega?desDe=" + dataQuery(desDe));
        }

        public Task<List<AgrupacioRecinte>> GetAgrupacionsAsync(long idTransportista)
        {
            return obte<List<AgrupacioRecinte>>("transportistes/" + idTransportista + "/agrupacions");
        }
    }
}
