using Plugin.Connectivity;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using zaldator.Utils;

namespace zaldator
{
    /// <summary>
    /// Queue of what was made offline (taula = type name, idObjecte = its local id) and the
    /// sync with the server: sending the queue and downloading the haulier's data.
    /// </summary>
    public class Sincronitza
    {
        public const string UPLOAD = "UPLOAD";

        [PrimaryKey, AutoIncrement]
        public long id { get; set; }
        public string taula { get; set; }
        public string idObjecte { get; set; }
        public string metode { get; set; }
        /// <summary>"INSERT", "POST", "DELETE" or "MailPrimerTransport".</summary>
        public string servei { get; set; }
        public DateTime? data { get; set; }

        public Sincronitza() { }

        public Sincronitza(string taula, string idObjecte, string metode, string servei, DateTime? data = null)
        {
            this.taula = taula;
            this.idObjecte = idObjecte;
            this.metode = metode;
            this.servei = servei;
            this.data = data;
        }

        // Un sol enviament de la cua alhora
        static readonly SemaphoreSlim enviant = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Sends a closed transport, or leaves it queued when offline or when the server did not
        /// take it.
        /// </summary>
        public static async Task guardarTransport(long idTransport)
        {
            var s = new Sincronitza(typeof(Transport).ToString(), idTransport.ToString(), UPLOAD, "INSERT");
            if (!App.BBDD.checkIfSincronitzaExists(s))
            {
                await App.BBDD.SaveSincronitzaAsync(s).ConfigureAwait(false);
            }
            await enviaPendents().ConfigureAwait(false);
        }

        /// <summary>
        /// Sends every queued entry (vehicles first, transports last, so that what a transport
        /// refers to is on the server before it); an entry leaves the queue once the server took it.
        /// </summary>
        public static async Task enviaPendents()
        {
            if (!CrossConnectivity.Current.IsConnected || App.transportistaLoguejat == null)
            {
                return;
            }
            await enviant.WaitAsync().ConfigureAwait(false);
            bool transportsEnviats = false;
            try
            {
                await App.BBDD.afegeixTransportsGravatsLocalASincronitzar().ConfigureAwait(false);
                var cua = (await App.BBDD.GetSincronitzacionsAsync().ConfigureAwait(false))
                    .Where(s => s.metode == UPLOAD).OrderBy(ordre).ThenBy(s => s.id).ToList();
                foreach (var s in cua)
                {
                    bool enviat;
                    try
                    {
                        enviat = await envia(s).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        new cLogger(ex);
                        enviat = false;
                    }
                    if (enviat)
                    {
                        await App.BBDD.DeleteSincronitzaAsync(s).ConfigureAwait(false);
                        transportsEnviats |= ordre(s) == 2;
                    }
                }
            }
            finally
            {
                enviant.Release();
            }
            if (transportsEnviats)
            {
                // Els transports enviats tornen del servidor amb el seu id
                await baixaTransports(await DataSync.obteUltimaActualitzacio("Transport").ConfigureAwait(false), 0, true).ConfigureAwait(false);
            }
        }

        static int ordre(Sincronitza s)
        {
            if (s.taula == typeof(Vehicle).ToString()) return 0;
            if (s.taula == typeof(Transport).ToString() || s.taula == "Transport") return 2;
            return 1;
        }

        static async Task<bool> envia(Sincronitza s)
        {
            if (s.servei == "MailPrimerTransport")
            {
                return await App.TransportistaManager.enviaMailInfoPrimerTransportDia(App.transportistaLoguejat, s.data ?? DateTime.Now, App.versioActual).ConfigureAwait(false) == "OK";
            }
            if (s.taula == typeof(Vehicle).ToString())
            {
                return await enviaVehicle(s).ConfigureAwait(false);
            }
            if (s.taula == typeof(Transport).ToString() || s.taula == "Transport")
            {
                // Un transport que ja no és local (o ja no hi és) no té res per enviar
                Transport local = App.BBDD.GetTransportMontatAsync(long.Parse(s.idObjecte));
                if (local == null || local.esLocal == 0)
                {
                    return true;
                }
                var transport = new Transport();
                transport.obteBBDD(s.idObjecte);
                if (await transport.publica().ConfigureAwait(false) != "OK")
                {
                    return false;
                }
                await App.BBDD.eliminaDadesLocals(transport.id).ConfigureAwait(false);
                return true;
            }
            if (s.taula == typeof(cLogger).ToString() && App.BBDD.GetLogAsync(long.Parse(s.idObjecte)) == null)
            {
                return true;
            }
            var objecte = (ObjecteRAM)Activator.CreateInstance(typeof(Sincronitza).Assembly.GetType(s.taula));
            objecte.obteBBDD(s.idObjecte);
            return await objecte.publica().ConfigureAwait(false) == "OK";
        }

        /// <summary>
        /// A vehicle made offline gets its server id (here and in its transports); one deleted
        /// offline is deleted on the server.
        /// </summary>
        static async Task<bool> enviaVehicle(Sincronitza s)
        {
            long idLocal = long.Parse(s.idObjecte);
            if (s.servei == "DELETE")
            {
                await App.VehicleManager.DeleteVehicleAsync(new Vehicle { id = idLocal }).ConfigureAwait(false);
                return true;
            }
            Vehicle vehicle = await App.BBDD.GetVehicleAsync(idLocal).ConfigureAwait(false);
            if (vehicle == null)
            {
                // Esborrat abans d'arribar al servidor
                return true;
            }
            long idRemot = await App.VehicleManager.SaveVehicleAsync(vehicle).ConfigureAwait(false);
            if (idRemot > 0)
            {
                await App.BBDD.canviVLocalPerVRemotAsync(vehicle, idRemot).ConfigureAwait(false);
                await App.BBDD.canviaVehicleTransportsAsync(idLocal, idRemot).ConfigureAwait(false);
            }
            // -1: la unitat ja existia al servidor, no hi ha res més per enviar
            return true;
        }

        /// <summary>
        /// Sends what is queued, then downloads the haulier's data changed since the last sync
        /// (everything after InfoUsuariPage emptied DataSync). With true it lowers the counters
        /// the login raised as each part arrives; with false it raises updatesBBDD, which the
        /// caller lowers when done.
        /// </summary>
        public static async Task refrescaBBDD(bool baixaComptadors)
        {
            if (!baixaComptadors)
            {
                App.updatesBBDD++;
            }
            bool llcBaixat = false, lldBaixat = false;
            try
            {
                await enviaPendents().ConfigureAwait(false);
                long idT = App.transportistaLoguejat.id;

                var dsVehicles = await DataSync.obteUltimaActualitzacio("Vehicle").ConfigureAwait(false);
                var araVehicles = new DataSync("Vehicle");
                foreach (Vehicle v in await App.VehicleManager.GetVehiclesAsync(idT, dsVehicles.dataHora).ConfigureAwait(false))
                {
                    if (v.dataBaixa != null)
                    {
                        App.BBDD.DeleteVehicleAsync(v);
                    }
                    else
                    {
                        await App.BBDD.SaveVehicleRemotAsync(v).ConfigureAwait(false);
                    }
                }
                await App.BBDD.SaveDataSyncAsync(araVehicles).ConfigureAwait(false);

                // Plans de dejeccions, agrupacions, subtipus i concentracions: taules senceres
                var plans = await App.TransportistaManager.GetPlansDejeccionsAsync(idT).ConfigureAwait(false);
                await App.BBDD.esborraTaulaAsync<PlaDejeccions_LlocCarrega>().ConfigureAwait(false);
                await App.BBDD.esborraTaulaAsync<PlaDejeccions_LlocDescarrega>().ConfigureAwait(false);
                foreach (var p in plans.carrega)
                {
                    await App.BBDD.SavePDLloc(p.idComposta, p.idLloc ?? 0, p.idTipusLloc ?? 0, p.idPlaDejeccions ?? 0, true, false).ConfigureAwait(false);
                }
                foreach (var p in plans.descarrega)
                {
                    await App.BBDD.SavePDLloc(p.idComposta, p.idLloc ?? 0, p.idTipusLloc ?? 0, p.idPlaDejeccions ?? 0, false, true).ConfigureAwait(false);
                }

                var agrupacions = await App.DescarregaManager.GetAgrupacionsAsync(idT).ConfigureAwait(false);
                await App.BBDD.esborraTaulaAsync<AgrupacioRecinte>().ConfigureAwait(false);
                foreach (var a in agrupacions)
                {
                    await App.BBDD.SaveAgrupacioRecinte(a).ConfigureAwait(false);
                }

                var tipus = await App.CarregaManager.GetTipusProducteAsync().ConfigureAwait(false);
                await App.BBDD.esborraTaulaAsync<TipusProducte>().ConfigureAwait(false);
                foreach (var t in tipus)
                {
                    await App.BBDD.SaveTipusProducteAsync(t).ConfigureAwait(false);
                }

                var valors = await App.LecturaManager.GetValorsConcentracioAsync().ConfigureAwait(false);
                await App.BBDD.esborraTaulaAsync<ValorConcentracio>().ConfigureAwait(false);
                foreach (var v in valors)
                {
                    await App.BBDD.SaveValorConcentracioAsync(v).ConfigureAwait(false);
                }

                await baixaLlocs("LlocCarrega", App.CarregaManager.GetLlocsCarregaAsync, idT).ConfigureAwait(false);
                llcBaixat = baixaComptador(baixaComptadors, () => App.updatesLLC--, App.updatesLLC);
                await baixaLlocs("LlocDescarrega", App.DescarregaManager.GetLlocsDescarregaAsync, idT).ConfigureAwait(false);
                lldBaixat = baixaComptador(baixaComptadors, () => App.updatesLLD--, App.updatesLLD);

                var dsLectures = await DataSync.obteUltimaActualitzacio("Lectura").ConfigureAwait(false);
                var araLectures = new DataSync("Lectura");
                foreach (Lectura l in await App.LecturaManager.GetLecturesAsync(idT, dsLectures.dataHora).ConfigureAwait(false))
                {
                    await App.BBDD.SaveLecturaAsync(l).ConfigureAwait(false);
                }
                await App.BBDD.SaveDataSyncAsync(araLectures).ConfigureAwait(false);

                await baixaTransports(await DataSync.obteUltimaActualitzacio("Transport").ConfigureAwait(false), 0, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                new cLogger(ex);
            }
            finally
            {
                if (!llcBaixat) baixaComptador(baixaComptadors, () => App.updatesLLC--, App.updatesLLC);
                if (!lldBaixat) baixaComptador(baixaComptadors, () => App.updatesLLD--, App.updatesLLD);
                baixaComptador(baixaComptadors, () => App.updatesBBDD--, App.updatesBBDD);
            }
        }

        // Els comptadors no baixen de 0: qui crida amb true no sempre els ha pujat
        static bool baixaComptador(bool baixa, Action baixar, int valor)
        {
            if (baixa && valor > 0)
            {
                baixar();
            }
            return true;
        }

        static async Task baixaLlocs(string taula, Func<long, DateTime, Task<List<Lloc>>> obte, long idT)
        {
            var ds = await DataSync.obteUltimaActualitzacio(taula).ConfigureAwait(false);
            var ara = new DataSync(taula);
            foreach (Lloc ll in await obte(idT, ds.dataHora).ConfigureAwait(false))
            {
                await App.BBDD.SaveLlocAsync(ll).ConfigureAwait(false);
            }
            await App.BBDD.SaveDataSyncAsync(ara).ConfigureAwait(false);
        }

        /// <summary>Fetches the next page (20 a page) of the haulier's older closed transports.</summary>
        public static async Task sincronitzaTransports(int pagina)
        {
            try
            {
                await baixaTransports(new DataSync("Transport", new DateTime(1900, 1, 1)), pagina, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                new cLogger(ex);
            }
        }

        static async Task baixaTransports(DataSync desDe, int pagina, bool desaData)
        {
            var ara = new DataSync("Transport");
            foreach (Transport t in await App.TransportManager.GetTransportsAsync(App.transportistaLoguejat.id, desDe.dataHora, pagina).ConfigureAwait(false))
            {
                await App.BBDD.SaveTransportRemotaAsync(t).ConfigureAwait(false);
            }
            if (desaData)
            {
                await App.BBDD.SaveDataSyncAsync(ara).ConfigureAwait(false);
            }
        }
    }
}
