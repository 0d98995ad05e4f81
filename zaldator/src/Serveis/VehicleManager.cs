using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>Server calls for the haulier's vehicles.</summary>
    public class VehicleManager : ServeiRest
    {
        /// <summary>The server id of the new vehicle, or -1 when the haulier already has that unit.</summary>
        public async Task<long> SaveVehicleAsync(Vehicle vehicle)
        {
            if (vehicle.idTransportista == null && App.transportistaLoguejat != null)
            {
                vehicle.idTransportista = App.transportistaLoguejat.id;
            }
            string resposta = await publica(HttpMethod.Post, "vehicles", vehicle).ConfigureAwait(false);
            if (!long.TryParse(resposta, out long id))
            {
                throw new HttpRequestException(resposta);
            }
            return id;
        }

        public async Task DeleteVehicleAsync(Vehicle vehicle)
        {
            (await envia(HttpMethod.Delete, "vehicles/" + vehicle.id).ConfigureAwait(false)).EnsureSuccessStatusCode();
        }

        /// <summary>Vehicles of the haulier changed since desDe, the ones removed included (dataBaixa set).</summary>
        public Task<List<Vehicle>> GetVehiclesAsync(long idTransportista, DateTime desDe)
        {
            return obte<List<Vehicle>>("transportistes/" + idTransportista + "/vehicles?desDe=" + dataQuery(desDe));
        }
    }
}
