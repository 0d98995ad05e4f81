/*
 * Holds counts of locally stored places, vehicles, last readings and transports. obteDadesLocals
 * fills one instance by querying App.BBDD synchronously.
 */
namespace zaldator
{
    public class NumeroDadesApp
    {
        public NumeroDadesApp()
        {
        }

        public int nLlocs { get; set; }
        public int nVehicles { get; set; }
        public int nUltimesLectures { get; set; }
        public int nTransports { get; set; }

        internal static NumeroDadesApp obteDadesLocals()
        {
            // Only transports whose esLocal is 0 are counted.
            int vNumTrans = App.BBDD.obtenirTransports().FindAll(x => x.esLocal == 0).Count;
            // .Result blocks the calling thread until the vehicle query completes.
            int vNumVehi = App.BBDD.GetVehiclesAsync().Result.Count;
            int vNumLect = App.BBDD.GetLectures().Count;
            int vNumLlocs = App.BBDD.totalLlocsApp();
            return new NumeroDadesApp { nTransports = vNumTrans, nVehicles = vNumVehi, nUltimesLectures = vNumLect, nLlocs = vNumLlocs }; 
        }

        
    }
}
