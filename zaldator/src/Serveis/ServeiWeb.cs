using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>Check of the web service before sending data that is not queued.</summary>
    public class ServeiWeb : ServeiRest
    {
        /// <summary>
        /// The server's answer to the check: 0 or more when the app may send, -50/-100/-200 for
        /// the registration problems NovaLecturaPage explains.
        /// </summary>
        public async Task<long> GetVerificaConnexioWebService()
        {
            return await obte<long>("verificaConnexio").ConfigureAwait(false);
        }
    }
}
