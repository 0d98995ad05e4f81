using System.Net.Http;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>Server call for log entries.</summary>
    public class LoggerManager : ServeiRest
    {
        /// <summary>"OK" when the server took the entry, otherwise "motiu-_-detall".</summary>
        public Task<string> SaveLoggerAsync(cLogger log)
        {
            return publica(HttpMethod.Post, "logs", log);
        }
    }
}
