using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>
    /// An object that the sync queue can read back from the local database by id and send to the
    /// server; the queue stores its type name and id.
    /// </summary>
    public interface ObjecteRAM
    {
        Task<string> publica();
        void obteBBDD(string id);
    }
}
