using System.Linq;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>
    /// Comprovacions d'un vehicle creat sense connexió (NouVehiclePage).
    /// </summary>
    public class VehicleSyncHelper
    {
        public string origen { get; set; }

        public VehicleSyncHelper(string _origen)
        {
            this.origen = _origen;
        }

        /// <summary>
        /// True si la unitat (alias) del vehicle ja és a la BBDD local. Només es mira la BBDD
        /// local: l'única crida és sense connexió i passa remot = false.
        /// </summary>
        public async Task<bool> checkIfVehicleExists(Vehicle vehicle, bool remot)
        {
            var vehicles = await App.BBDD.GetVehiclesAsync();
            return vehicles.Any(v => v.alias == vehicle.alias);
        }
    }
}
