using Newtonsoft.Json;
using System.Collections.Generic;

namespace zaldator.Utils
{
    /// <summary>
    /// Request body for parcels inside the box between the south-west and north-east corners.
    /// </summary>
    public class ObtencioRecintesSIGPAC
    {

        /// <summary>
        /// The logged-in haulier's credentials, from the start: a map rebuilt after a download
        /// asks for parcels at once.
        /// </summary>
        public string token { get; set; } = ServeiRest.credencials;
        public Punt puntSW { get; set; }
        public Punt puntNE { get; set; }
        /// <summary>
        /// Kept out of the serialized JSON; only the string form below is sent.
        /// </summary>
        [JsonIgnore]
        public List<string> idsRecintesJaPintatsArr { get; set; } = new List<string>();

        /// <summary>
        /// Starts empty rather than null, so serialization always emits a string.
        /// </summary>
        public string idsRecintesJaPintats { get; set; } = "";
    }
}
