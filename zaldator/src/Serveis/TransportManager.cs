using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>Server calls for transports: upload of a closed one and download of the haulier's.</summary>
    public class TransportManager : ServeiRest
    {
        /// <summary>"OK" when the server took it, otherwise "motiu-_-detall".</summary>
        public Task<string> SaveTransportAsync(Transport transport)
        {
            return publica(HttpMethod.Post, "transports", transport);
        }

        /// <summary>
        /// Closed transports of the haulier changed since desDe, newest first, 20 a page (page 0 is
        /// the newest).
        /// </summary>
        public Task<List<Transport>> GetTransportsAsync(long idTransportista, DateTime desDe, int pagina)
        {
            return obte<List<Transport>>("transportistes/" + idTransportista + "/transports?desDe=" + dataQuery(desDe) + "&pagina=" + pagina);
        }
    }
}
