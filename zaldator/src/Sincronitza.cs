using Plugin.Connectivity;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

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

        // Els statics corren fora del fil de la pantalla: hi ha qui els espera amb Wait()

        /// <summary>
        /// Sends a closed transport, or leaves it queued when offline or when the server did not
        /// take it.
        /// </summary>
        public static Task guardarTransport(long idTransport)
        {
            return Task.Run(async () =>
            {
                var s = new Sincronitza(typeof(Transport).ToString(), idTransport.ToString(), UPLOAD, "INSERT");
                if (!App.BBDD.checkIfSincronitzaExists(s))
                {
                    await App.BBDD.SaveSincronitzaAsync(s);
                }
                await enviaCua();
            });
        }

        /// <summary>
        /// Sends every queued entry (vehicles first, transports last, so that what a transport
        /// refers to is on the server before it); an entry leaves the queue once the server took
        /// it. Nothing happens offline or before a login.
        /// </summary>
        public static Task enviaPendents()
        {
            return Task.Run(enviaCua);
        }

        static async Task enviaCua()
        {
            // Checked once it is this call's turn: the connection may have gone while an earlier
            // sending ran.
            await enviant.WaitAsync();
            try
            {
                if (!CrossConnectivity.Current.IsConnected || App.transportistaLoguejat == null)
                {
                    return;
                }
                await App.BBDD.afegeixTransportsGravatsLocalASincronitzar();
                var cua = (await App.BBDD.GetSincronitzacionsAsync())
                    .Where(s => s.metode == UPLOAD).OrderBy(ordre).ThenBy(s => s.id).ToList();
                bool transportsEnviats = false;
                foreach (var s in cua)
                {
                    bool enviat;
                    try
                    {
                        enviat = await envia(s);
                    }
                    catch (Exception ex)
                    {
                        new cLogger(ex);
                        enviat = false;
                    }
                    if (enviat)
                    {
                        await App.BBDD.DeleteSincronitzaAsync(s);
                        transportsEnviats |= ordre(s) == 2;
                    }
                }
                if (transportsEnviats)
                {
                    // Els transports enviats tornen del servidor amb el seu id
                    await baixaTransports(await DataSync.obteUltimaActualitzacio("Transport"), 0, true);
                }
            }
            catch (Exception ex)
            {
                new cLogger(ex);
            }
            finally
            {
                enviant.Release();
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
                return await App.TransportistaManager.enviaMailInfoPrimerTransportDia(App.transportistaLoguejat, s.data ?? DateTime.Now, App.versioActual) == "OK";
            }
            if (s.taula == typeof(Vehicle).ToString())
            {
                return await enviaVehicle(s);
            }
            if (ordre(s) == 2)
            {
                // Un transport que ja no és local (o ja no hi és) no té res per enviar
                Transport local = App.BBDD.GetTransportMontatAsync(long.Parse(s.idObjecte));
                if (local == null || local.esLocal == 0)
                {
                    return true;
                }
                var transport = new Transport();
                transport.obteBBDD(s.idObjecte);
                if (await transport.publica() != "OK")
                {
                    return false;
                }
                // La còpia local se'n va: el servidor la torna amb el seu id
                await App.BBDD.eliminaDadesLocals(transport.id);
                return true;
            }
            if (s.taula == typeof(cLogger).ToString() && App.BBDD.GetLogAsync(long.Parse(s.idObjecte)) == null)
            {
                return true;
            }
            var objecte = (ObjecteRAM)Activator.CreateInstance(typeof(Sincronitza).Assembly.GetType(s.taula));
            objecte.obteBBDD(s.idObjecte);
            return await objecte.publica() == "OK";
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
                await App.VehicleManager.DeleteVehicleAsync(new Vehicle { id = idLocal });
                return true;
            }
            Vehicle vehicle = await App.BBDD.GetVehicleAsync(idLocal);
            if (vehicle == null)
            {
                // Esborrat abans d'arribar al servidor
                return true;
            }
            long idRemot = await App.VehicleManager.SaveVehicleAsync(vehicle);
            if (idRemot > 0)
            {
                await App.BBDD.canviVLocalPerVRemotAsync(vehicle, idRemot);
                await App.BBDD.canviaVehicleTransportsAsync(idLocal, idRemot);
            }
            // -1: la unitat ja era al servidor, no queda res per enviar
            return true;
        }

        /// <summary>
        /// Sends what is queued, then downloads the haulier's data changed since the last sync
        /// (everything once InfoUsuariPage emptied DataSync). With true it lowers the counters
        /// that the login raised, each when its part has arrived; with false it raises
        /// updatesBBDD, which the caller lowers when done.
        /// </summary>
        public static Task refrescaBBDD(bool baixaComptadors)
        {
            return Task.Run(async () =>
            {
                if (!baixaComptadors)
                {
                    App.updatesBBDD++;
                }
                bool llcBaixat = false, lldBaixat = false;
                try
                {
                    await enviaCua();
                    long idT = App.transportistaLoguejat.id;

                    var dsVehicles = await DataSync.obteUltimaActualitzacio("Vehicle");
                    var araVehicles = new DataSync("Vehicle");
                    foreach (Vehicle v in await App.VehicleManager.GetVehiclesAsync(idT, dsVehicles.dataHora))
                    {
                        if (v.dataBaixa != null)
                        {
                            await App.BBDD.DeleteVehicleAsync(v);
                        }
                        else
                        {
                            await App.BBDD.SaveVehicleRemotAsync(v);
                        }
                    }
                    await App.BBDD.SaveDataSyncAsync(araVehicles);

                    // Plans de dejeccions, agrupacions, subtipus i concentracions: taules senceres
                    var plans = await App.TransportistaManager.GetPlansDejeccionsAsync(idT);
                    await App.BBDD.esborraTaulaAsync<PlaDejeccions_LlocCarrega>();
                    await App.BBDD.esborraTaulaAsync<PlaDejeccions_LlocDescarrega>();
                    foreach (var p in plans.carrega)
                    {
                        await App.BBDD.SavePDLloc(p.idComposta, p.idLloc ?? 0, p.idTipusLloc ?? 0, p.idPlaDejeccions ?? 0, true, false);
                    }
                    foreach (var p in plans.descarrega)
                    {
                        await App.BBDD.SavePDLloc(p.idComposta, p.idLloc ?? 0, p.idTipusLloc ?? 0, p.idPlaDejeccions ?? 0, false, true);
                    }

                    var agrupacions = await App.DescarregaManager.GetAgrupacionsAsync(idT);
                    await App.BBDD.esborraTaulaAsync<AgrupacioRecinte>();
                    foreach (var a in agrupacions)
                    {
                        await App.BBDD.SaveAgrupacioRecinte(a);
                    }

                    var tipus = await App.CarregaManager.GetTipusProducteAsync();
                    await App.BBDD.esborraTaulaAsync<TipusProducte>();
                    foreach (var t in tipus)
                    {
                        await App.BBDD.SaveTipusProducteAsync(t);
                    }

                    var valors = await App.LecturaManager.GetValorsConcentracioAsync();
                    await App.BBDD.esborraTaulaAsync<ValorConcentracio>();
                    foreach (var v in valors)
                    {
                        await App.BBDD.SaveValorConcentracioAsync(v);
                    }

                    await baixaLlocs("LlocCarrega", App.CarregaManager.GetLlocsCarregaAsync, idT);
                    if (baixaComptadors)
                    {
                        llcBaixat = true;
                        if (App.updatesLLC > 0) App.updatesLLC--;
                    }
                    await baixaLlocs("LlocDescarrega", App.DescarregaManager.GetLlocsDescarregaAsync, idT);
                    if (baixaComptadors)
                    {
                        lldBaixat = true;
                        if (App.updatesLLD > 0) App.updatesLLD--;
                    }
                    // The next map or place list is built from the places just stored.
                    Utils.MapaZaldator.netejaInfo();

                    var dsLectures = await DataSync.obteUltimaActualitzacio("Lectura");
                    var araLectures = new DataSync("Lectura");
                    foreach (Lectura l in await App.LecturaManager.GetLecturesAsync(idT, dsLectures.dataHora))
                    {
                        await App.BBDD.SaveLecturaAsync(l);
                    }
                    await App.BBDD.SaveDataSyncAsync(araLectures);

                    await baixaTransports(await DataSync.obteUltimaActualitzacio("Transport"), 0, true);
                }
                catch (Exception ex)
                {
                    new cLogger(ex);
                }
                finally
                {
                    // Els comptadors no baixen de 0: qui crida amb true no sempre els ha pujat
                    if (baixaComptadors)
                    {
                        if (!llcBaixat && App.updatesLLC > 0) App.updatesLLC--;
                        if (!lldBaixat && App.updatesLLD > 0) App.updatesLLD--;
                        if (App.updatesBBDD > 0) App.updatesBBDD--;
                    }
                }
            });
        }

        static async Task baixaLlocs(string taula, Func<long, DateTime, Task<List<Lloc>>> obte, long idT)
        {
            var ds = await DataSync.obteUltimaActualitzacio(taula);
            var ara = new DataSync(taula);
            foreach (Lloc ll in await obte(idT, ds.dataHora))
            {
                await App.BBDD.SaveLlocAsync(ll);
            }
            await App.BBDD.SaveDataSyncAsync(ara);
        }

        /// <summary>Fetches a page (20 a page, 0 the newest) of the haulier's closed transports.</summary>
        public static Task sincronitzaTransports(int pagina)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await baixaTransports(new DataSync("Transport", new DateTime(1900, 1, 1)), pagina, false);
                }
                catch (Exception ex)
                {
                    new cLogger(ex);
                }
            });
        }

        // Transports tancats canviats des de desDe; desaData guarda l'hora d'aquesta baixada
        static async Task baixaTransports(DataSync desDe, int pagina, bool desaData)
        {
            var ara = new DataSync("Transport");
            foreach (Transport t in await App.TransportManager.GetTransportsAsync(App.transportistaLoguejat.id, desDe.dataHora, pagina))
            {
                await App.BBDD.SaveTransportRemotaAsync(t);
            }
            if (desaData)
            {
                await App.BBDD.SaveDataSyncAsync(ara);
            }
        }
    }
}
