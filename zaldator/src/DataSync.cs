/*
 * Keeps one row per table name, keyed on that name, holding when the table was last synchronised.
 * novaActualitzacio saves the instance through App.BBDD. obteUltimaActualitzacio reads the row
 * back, uses a fixed early date when none exists, and returns the time converted to Europe/Madrid.
 */
using SQLite;
using System;
using System.Threading.Tasks;

namespace zaldator
{
    public class DataSync
    {
        public DataSync() { }

        public DataSync(string _taula)
        {
            taula = _taula;
            dataHora = DateTime.Now;
        }

        public DataSync(string _taula, DateTime _dataHora)
        {
            taula = _taula;
            dataHora = _dataHora;
        }

        [PrimaryKey]
        public string taula { get; set; }
        public DateTime dataHora { get; set; }

        /// <summary>
        /// Async void: control returns to the caller before the save finishes, and the caller
        /// cannot await it.
        /// </summary>
        public async void novaActualitzacio()
        {
            await App.BBDD.SaveDataSyncAsync(this);
        }

        public static async Task<DataSync> obteUltimaActualitzacio(string taula)
        {
           
            DataSync dSync = App.BBDD.GetDataSyncAsync(taula).Result;
            if (dSync == null)
            {
                dSync = new DataSync(taula, new DateTime(1900, 1, 1));
            }
            // The conversion is applied to the returned object only; the stored row keeps its
            // original value.
            dSync.dataHora = TimeZoneInfo.ConvertTime(dSync.dataHora, TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid"));
            return dSync;
        }
    }
}
