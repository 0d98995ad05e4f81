/*
 * Keeps a transport app's local SQLite data behind one asynchronous sqlite-net connection: it
 * creates the tables and saves, reads and deletes transports, their loadings (Carrega), unloadings
 * (Descarrega), readings, vehicles, places and sync records. Saves choose insert or update by
 * looking the row up first, either by id or by place id, place type, transport and, for
 * unloadings, SIGPAC enclosure. New ids for readings, transports, vehicles and DARP records come
 * from the table's MAX(id). Readers build a full transport by loading its row, then attaching its
 * vehicle, loadings and unloadings, and filling place names from Lloc with "Desconegut" as the
 * fallback. Received transports go in through delete-then-insert helpers, closed local transports
 * are queued for upload as Sincronitza rows, and many methods block on .Result or .Wait() before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;

namespace zaldator
{
    public class ApliPurDB
    {
        /// <summary>
        /// The one connection that every method here uses. It is set only in the constructor, and
        /// creaBBDD builds the schema on it before other calls query it.
        /// </summary>
        readonly SQLiteAsyncConnection bbdd;
        /// <summary>
        /// Opening with ReadWrite | Create makes the file at dbPath if it is not there. creaBBDD
        /// then runs on each construction, so an existing file has its tables checked and gets one
        /// more default InfoApp row. Exceptions from opening or creating are caught and dropped
        /// here.
        /// </summary>
        public ApliPurDB(string dbPath)
        {
            try
            {
                // Without FullMutex each call holds the connection's lock, so an insert reads its
                // own new id and not one of an insert running at the same moment.
                bbdd = new SQLiteAsyncConnection(dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create);
                // Table creation runs here, so the tables exist before any other method sends its
                // first query.
                creaBBDD();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Each CreateTableAsync is waited on in turn. sqlite-net creates a missing table and adds
        /// any columns a mapped type has gained, and it keeps the rows already stored. This method
        /// is called from the constructor and from buidarBBDD.
        /// </summary>
        public void creaBBDD()
        {
            try
            {
                // The Wait calls make the method synchronous, so a caller can query as soon as
                // creaBBDD returns.
                bbdd.CreateTableAsync<Sincronitza>().Wait();
                bbdd.CreateTableAsync<DataSync>().Wait();
                bbdd.CreateTableAsync<Transportista>().Wait();
                bbdd.CreateTableAsync<Vehicle>().Wait();
                bbdd.CreateTableAsync<Transport>().Wait();
                bbdd.CreateTableAsync<AgrupacioRecinte>().Wait();
                bbdd.CreateTableAsync<Lloc>().Wait();
                bbdd.CreateTableAsync<Descarrega>().Wait();
                bbdd.CreateTableAsync<Carrega>().Wait();
                bbdd.CreateTableAsync<ValorConcentracio>().Wait();
                bbdd.CreateTableAsync<PlaDejeccions_LlocCarrega>().Wait();
                bbdd.CreateTableAsync<PlaDejeccions_LlocDescarrega>().Wait();
                bbdd.CreateTableAsync<Lectura>().Wait();
                bbdd.CreateTableAsync<cLogger>().Wait();
                bbdd.CreateTableAsync<InfoApp>().Wait();
                bbdd.CreateTableAsync<TipusProducte>().Wait();
                bbdd.CreateTableAsync<Utils.DadesDARP>().Wait();

                //Insertem per defecte sqlite vol null
                InfoApp infoApp = new InfoApp { versio = App.versioActual, modeFuncionamentApp = TipusTransport.Manual.ToString(), enviaDARP=false, seleccioAutomatica=false};
                // The default settings row has mode Manual, DARP sending off and automatic
                // selection off. Each call adds such a row. getInfoApp reads the first row
                // returned, and guardaInfoApp's UPDATE has no WHERE, so it rewrites them all
                // alike.
                bbdd.InsertAsync(infoApp);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Returns closed transports whose start lies in [inici, fi], both ends included, newest
        /// first. Every Transport row is fetched in descending start order and filtered in memory.
        /// For example, with inici 08:00 and fi 18:00 of one day, a closed transport started at
        /// 10:00 that day is kept, while one still open or with no start time is dropped. Each kept
        /// transport then gets its vehicle, loadings and unloadings attached.
        /// </summary>
        internal List<Transport> obtenirTransportsIntervalDeTemps(DateTime inici, DateTime fi)
        {
            string sSQL = "SELECT * FROM Transport ORDER BY dataHoraInici DESC";
            List<Transport> cTs = bbdd.QueryAsync<Transport>(sSQL).Result;
            // FindAll keeps the list's order, so the descending order from the SQL survives the
            // filter.
            cTs = cTs.FindAll(x => x.dataHoraInici != null && x.dataHoraInici.Value >= inici && x.dataHoraInici.Value <= fi && x.tancat == true);
            foreach (Transport cT in cTs)
            {
                try
                {
                    cT.vehicle = this.GetVehicleTransport(cT.idVehicle);
                    cT.carregues = this.GetCarreguesTransportAsync(cT.id);
                    cT.descarregues = this.GetDescarreguesTransportAsync(cT.id);
                }
                catch (Exception ex)
                {
                    // A transport whose vehicle or child lookup throws stays in the result with
                    // whatever was attached before the failure.
                    continue;
                }
            }
            return cTs;
        }

        //exec de procediment SQL general
        public void execSQL(string sql)
        {
            // Runs the statement text as given and blocks until it completes. An exception from
            // the statement reaches the caller wrapped in an AggregateException by Wait.
            bbdd.ExecuteAsync(sql).Wait();
        }



        /// <summary>
        /// Esborra totes les taules de la base de dades
        /// </summary>
        public void esborraBBDD()
        {
            // Removes the rows of every table that creaBBDD creates, but the tables themselves
            // stay. InfoApp is emptied too, so getInfoApp finds nothing until creaBBDD inserts its
            // default row again. If one delete throws, the deletes after it are skipped and the
            // exception is swallowed.
            try
            {
                bbdd.DeleteAllAsync<AgrupacioRecinte>().Wait();
                bbdd.DeleteAllAsync<Lloc>().Wait();
                bbdd.DeleteAllAsync<Transport>().Wait();
                bbdd.DeleteAllAsync<Vehicle>().Wait();
                bbdd.DeleteAllAsync<Sincronitza>().Wait();
                bbdd.DeleteAllAsync<DataSync>().Wait();
                bbdd.DeleteAllAsync<Lectura>().Wait();
                bbdd.DeleteAllAsync<Carrega>().Wait();
                bbdd.DeleteAllAsync<Descarrega>().Wait();
                bbdd.DeleteAllAsync<ValorConcentracio>().Wait();
                bbdd.DeleteAllAsync<PlaDejeccions_LlocDescarrega>().Wait();
                bbdd.DeleteAllAsync<PlaDejeccions_LlocCarrega>().Wait();
                bbdd.DeleteAllAsync<cLogger>().Wait();
                bbdd.DeleteAllAsync<TipusProducte>().Wait();
                bbdd.DeleteAllAsync<Transportista>().Wait();
                bbdd.DeleteAllAsync<Utils.DadesDARP>().Wait();
                bbdd.DeleteAllAsync<InfoApp>().Wait();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Returns the store to its freshly created state. Rows are cleared, then creaBBDD puts
        /// back one default InfoApp row, so the saved mode and DARP flags go back to their
        /// defaults.
        /// </summary>
        public void buidarBBDD()
        {
            esborraBBDD();

            //Creem lesb aule sde nou
            creaBBDD();
        }

        /// <summary>
        /// Picks the concentration row that matches a reading's nutrient values. Null values on the
        /// reading count as 0. A row matches when its N total, P2O5 and K2O equal the reading's
        /// after rounding to two decimals, and a reading without potassium matches none. A single
        /// match is returned as it is. With several matches, the one created closest before the
        /// reading's time wins, and null is returned when no candidate was created before it.
        /// </summary>
        internal ValorConcentracio obteValorConcentracioSegonsValorsIDataLectura(Lectura lectura)
        {
            //Obtenim les concentracions segons valors
            double valorNitrogen = lectura.valorNitrogenTotal != null ? lectura.valorNitrogenTotal.Value : 0;
            double valorFosfor = lectura.valorFosfor != null ? lectura.valorFosfor.Value : 0;
            double valorPotassi = lectura.valorPotassi != null ? lectura.valorPotassi.Value : 0;

            List<ValorConcentracio> valorConcentracions = null;
            try
            {
                // The whole table is read, and the rounded comparison runs in memory on the
                // returned list.
                List<ValorConcentracio> concentracions = bbdd.Table<ValorConcentracio>().ToListAsync().Result;

                // Rounding to two decimals lets values that differ past the second decimal still
                // match: 4.362 and 4.358 both become 4.36.
                valorConcentracions = concentracions.FindAll(x => Math.Round(x.Ntotal, 2) == Math.Round(valorNitrogen, 2)
                                                                               && Math.Round(x.P205, 2) == Math.Round(valorFosfor, 2)
                                                                               && lectura.valorPotassi != null && Math.Round(x.K20, 2) == Math.Round(valorPotassi, 2)
                                                                               );
            }
            catch (Exception ex) { }
            // positio is the index of the best candidate so far and mesProperDataTrobada is its
            // gap in ticks to the reading. Both start as null, which means no candidate yet.
            int? positio = null;
            long? mesProperDataTrobada = null;
            if (valorConcentracions.Count() == 1)
            {
                return valorConcentracions[0];
            }

            for (int i = 0; i < valorConcentracions.Count(); i++)
            {
                long? diferenciaEnTicks = lectura.dataHora.Value.Ticks - valorConcentracions[i].dataCreacio.Ticks;
                // Only rows created strictly before the reading qualify, and the smallest positive
                // gap wins. Example: a reading at 10:00 with candidates created at 08:00, 09:30
                // and 11:00 gives gaps of 2 h, 30 min and −1 h, so the 09:30 row is chosen. A row
                // created at the very tick of the reading is skipped.
                if (diferenciaEnTicks > 0 && ((mesProperDataTrobada != null && diferenciaEnTicks < mesProperDataTrobada) || mesProperDataTrobada == null))
                {
                    mesProperDataTrobada = diferenciaEnTicks;
                    positio = i;
                }
            }
            // Reached with no index when there were no candidates, or when every candidate was
            // created at or after the reading.
            if (positio == null)
            {
                return null;
            }
            if (valorConcentracions.Count() > 0 && positio.HasValue)
            {
                return valorConcentracions[positio.Value];
            }
            else
                return null;
        }

        /// <summary>
        /// Flattens the list parts of a log into its string columns, then inserts it. The parts are
        /// joined with no separator, so ["ab", "cd"] becomes "abcd". An empty or null list leaves
        /// the string column as the caller set it. The returned id is log.id as it stands after the
        /// insert attempt; if the insert fails, the error is swallowed and the id comes back
        /// unchanged.
        /// </summary>
        public async Task<long> guardarLog(cLogger log)
        {
            if (log.objecteRelList != null && log.objecteRelList.Count() > 0)
            {
                log.objecteRel = "";
                for (int i = 0; i < log.objecteRelList.Count; i++)
                {
                    log.objecteRel += log.objecteRelList[i];
                }
            }
            if (log.stackTraceErrorList != null && log.stackTraceErrorList.Count() > 0)
            {
                log.stackTraceError = "";
                for (int i = 0; i < log.stackTraceErrorList.Count; i++)
                {
                    log.stackTraceError += log.stackTraceErrorList[i];
                }
            }
            try
            {
                await bbdd.InsertAsync(log);
            }
            catch (Exception ex) { }
            return log.id;
        }

        /// <summary>
        /// InsertAsync's result is the number of rows added, not the new id.
        /// </summary>
        public Task<int> SaveTransportistaAsync(Transportista transportista)
        {
            return bbdd.InsertAsync(transportista);
        }

        /// <summary>
        /// UpdateAsync finds the row by the type's primary key and returns how many rows changed,
        /// which is 0 when no row has that key.
        /// </summary>
        public Task<int> UpdateTransportistaAsync(Transportista transportista)
        {
            return bbdd.UpdateAsync(transportista);
        }
        /// <summary>
        /// Upserts an unloading, keyed by place id, place type, transport and SIGPAC enclosure. The
        /// existence check blocks on .Result. The insert or the UPDATE is then returned as a task
        /// for the caller to await.
        /// </summary>
        public Task SaveDescarregaAsync(Descarrega descarrega)
        {
            if (bbdd.Table<Descarrega>().Where(d => d.idLloc == descarrega.idLloc && d.idTipusLloc == descarrega.idTipusLloc && d.idTransport == descarrega.idTransport && d.idRecinteSIGPAC == descarrega.idRecinteSIGPAC).FirstOrDefaultAsync().Result == null)
            {
                return bbdd.InsertAsync(descarrega);
            }
            else
            {
                // The UPDATE rewrites the listed value columns of the matching row. Its WHERE uses
                // "idRecinteSIGPAC IS ?", so an unloading without an enclosure matches a stored
                // row whose enclosure is also NULL, which "= ?" would not do.
                return bbdd.ExecuteScalarAsync<Descarrega>("UPDATE Descarrega SET " +
                  "nomPareLloc = ?, " +
                  "data = ?, " +
                  "idCultiu = ?," +
                  "dataCultiu = ?, " +
                  "aplicacioTones = ?, " +
                  "aplicacioM3 = ?, " +
                  "concentracioKgN_T = ?, " +
                  "concentracioKgN_M3 = ?, " +
                  "concentracioKgP_T = ?, " +
                  "concentracioKgP_M3 = ?, " +
                  "concentracioKgK_T = ?, " +
                  "concentracioKgK_M3 = ?, " +
                  "aplicacioKgN = ?, " +
                  "aplicacioKgP = ?, " +
                  "aplicacioKgK = ?, " +
                  "superficie = ?, " +
                  "aplicacioKgN_ha = ?, " +
                  "aplicacioKgP_ha = ?, " +
                  "aplicacioKgK_ha = ?, " +
                  "esLocal = ?, " +
                  "nomLloc = ?, " +
                  "nomAgrupacio = ?, " +
                  "idDescarregaAgrupada = ?, " +
                  "idDestiDARP = ?, " +
                  "haDeSincronitzarDARP = ?, " +
                  "sincronitzadaDARP = ?, " +
                    "idRecinteSIGPAC = ? " +
                  "WHERE idLloc = ? AND idTipusLloc = ? AND idTransport = ? AND idRecinteSIGPAC IS ?",
                  descarrega.nomPareLloc, descarrega.data, descarrega.idCultiu, descarrega.dataCultiu,
                  descarrega.aplicacioTones, descarrega.aplicacioM3, descarrega.concentracioKgN_T,
                  descarrega.concentracioKgN_M3, descarrega.concentracioKgP_T, descarrega.concentracioKgP_M3,
                  descarrega.concentracioKgK_T, descarrega.concentracioKgK_M3, descarrega.aplicacioKgN,
                  descarrega.aplicacioKgP, descarrega.aplicacioKgK, descarrega.superficie,
                  descarrega.aplicacioKgN_ha, descarrega.aplicacioKgP_ha, descarrega.aplicacioKgK_ha,
                  descarrega.esLocal, descarrega.nomLloc, descarrega.nomAgrupacio,
                  descarrega.idDescarregaAgrupada, descarrega.idDestiDARP,
                  descarrega.haDeSincronitzarDARP, descarrega.sincronitzadaDARP,
                  descarrega.idRecinteSIGPAC, descarrega.idLloc, descarrega.idTipusLloc, descarrega.idTransport, descarrega.idRecinteSIGPAC);

            }

        }

        /// <summary>
        /// Closes the open transport once everything loaded has been unloaded. The loaded
        /// quantities are summed and each unloading's amount is subtracted: in cubic metres when
        /// the vehicle's unitats is "0", otherwise in tonnes. A balance of zero with at least one
        /// loading and one unloading closes the transport. Example: loadings of 10 and 5 and
        /// unloadings of 8 and 7 leave 0, so tancarTransportAsync runs with the vehicle's id and,
        /// as the end time, the time of the last unloading in the list.
        /// </summary>
        private async Task comprovaArreglaTransportEnCurs(Transport tEnCurs)
        {
            // The caller passes the bare row from FindAsync. The parameter is replaced with the
            // copy built by GetTransportMontatAsync, which carries the loadings and unloadings
            // that the balance needs.
            tEnCurs = this.GetTransportMontatAsync(tEnCurs.id);

            if (tEnCurs == null) return;
            Vehicle vehicleComprovacio = tEnCurs.vehicle;
            // GetTransportMontatAsync attaches the vehicle only when its esLocal is 1, so a
            // missing vehicle, or one with id 0, is looked up again directly by idVehicle.
            if (vehicleComprovacio == null || vehicleComprovacio.id == 0)
            {
                vehicleComprovacio = GetVehicleTransport(tEnCurs.idVehicle);
            }
            // Without its vehicle (deleted) the units are unknown: the transport stays open.
            if (vehicleComprovacio == null) return;
            float carregat = 0;

            foreach (Carrega c in tEnCurs.carregues)
            {
                carregat = carregat + c.quantitatCarregada.Value;
            }
            foreach (Descarrega d in tEnCurs.descarregues)
            {
                if (vehicleComprovacio.unitats == "0")
                {
                    carregat = carregat - d.aplicacioM3.Value;
                }
                else
                {
                    carregat = carregat - d.aplicacioTones.Value;
                }
            }
            // A transport with nothing loaded and nothing unloaded also has a balance of 0.
            // Requiring both lists to be non-empty keeps it from being closed.
            if (carregat == 0 && tEnCurs.carregues.Count > 0 && tEnCurs.descarregues.Count > 0)
            {
                //tancem el transport
                await tancarTransportAsync(tEnCurs.id, vehicleComprovacio.id, tEnCurs.descarregues.Last<Descarrega>().data.Value.Ticks);
            }
        }

        /// <summary>
        /// Returns closed transports whose esLocal is 1.
        /// </summary>
        internal async Task<List<Transport>> GetTransportsTancatsLocals()
        {
            return await bbdd.Table<Transport>().Where(x => x.esLocal == 1 && x.tancat == true).ToListAsync();
        }


        /// <summary>
        /// Queues upload records for closed transports with esLocal 1 that are not yet queued. If
        /// the open local transport is Manual, comprovaArreglaTransportEnCurs checks it first, so a
        /// balanced one is closed and picked up in the same pass.
        /// </summary>
        internal async Task afegeixTransportsGravatsLocalASincronitzar()
        {
            // FindAsync with a predicate returns the first matching transport, or null when none
            // matches.
            Transport transportEnCurs = await bbdd.FindAsync<Transport>(x => x.esLocal == 1 && !x.tancat);
            if (transportEnCurs != null && transportEnCurs.tipusTransport == TipusTransport.Manual)
            {
                await comprovaArreglaTransportEnCurs(transportEnCurs);
            }
            List<Transport> transportsLocals = await bbdd.Table<Transport>().Where(x => x.esLocal == 1 && x.tancat == true).ToListAsync();
            if (transportsLocals.Count > 0)
            {
                // A queued entry may carry the table name as the full type name
                // "zaldator.Transport", which is what GetType().ToString() gives below, or as
                // plain "Transport". Both forms are matched.
                List<Sincronitza> transportsGuardatsPerSincronitzar = await bbdd.Table<Sincronitza>().Where(x => (x.taula == "zaldator.Transport" || x.taula == "Transport") && x.metode == Sincronitza.UPLOAD).ToListAsync();
                //Miro que no estigui a Sincronitza
                foreach (Sincronitza s in transportsGuardatsPerSincronitzar)
                {
                    // Removing each transport that is already queued leaves only the new ones. For
                    // an entry whose id is not in the list, FirstOrDefault returns null and
                    // List.Remove(null) just returns false. idObjecte must parse as a long.
                    transportsLocals.Remove(transportsLocals.FirstOrDefault(x => x.id == long.Parse(s.idObjecte)));
                }
                foreach (Transport tSincronitza in transportsLocals)
                {
                    // Each new entry records the type name, the id as text, the upload method and
                    // "INSERT". It is saved through App.BBDD.
                    Sincronitza sincronitza = new Sincronitza(tSincronitza.GetType().ToString(), tSincronitza.id.ToString(), Sincronitza.UPLOAD, "INSERT");
                    await App.BBDD.SaveSincronitzaAsync(sincronitza);
                }
            }
        }
        /// <summary>
        /// Upserts a loading, keyed by place id, place type and transport, with no enclosure. This
        /// method therefore keeps one loading per place for each transport.
        /// </summary>
        public Task SaveCarregaAsync(Carrega carrega)
        {
            if (bbdd.Table<Carrega>().Where(c => c.idLloc == carrega.idLloc && c.idTipusLloc == carrega.idTipusLloc && c.idTransport == carrega.idTransport).FirstOrDefaultAsync().Result == null)
            {
                return bbdd.InsertAsync(carrega);
            }
            else
            {
                // The UPDATE rewrites the reading, time, quantity, nitrogen, product subtype and
                // DARP fields of the matched row. Its key columns stay as they are.
                return bbdd.ExecuteScalarAsync<Carrega>("UPDATE Carrega SET idLectura = ?, dataHora = ?, quantitatCarregada = ?," +
                    "esLocal = ?, valorNTotal = ?, subtipusProducte = ?, idOrigenDARP = ?,haDeSincronitzarDARP = ?, sincronitzadaDARP = ? " +
                    "WHERE idLloc = ? AND idTipusLloc = ? AND idTransport = ?",
                    carrega.idLectura, carrega.dataHora, carrega.quantitatCarregada,
                    carrega.esLocal, carrega.valorNTotal, carrega.subtipusProducte, carrega.idOrigenDARP, carrega.haDeSincronitzarDARP, carrega.sincronitzadaDARP,
                    carrega.idLloc, carrega.idTipusLloc, carrega.idTransport);

            }
        }

        internal Task SaveAgrupacioRecinte(AgrupacioRecinte agrupacio)
        {
            return bbdd.InsertAsync(agrupacio);
        }

        //Transport
        internal DateTime obtenirDataTransport(long idTransportActual)
        {
            // An unknown transport id gives the current time rather than an error.
            Transport trobat = bbdd.Table<Transport>().Where(t => t.id.Equals(idTransportActual)).FirstOrDefaultAsync().Result;
            return trobat == null ? DateTime.Now : trobat.dataHoraInici.Value;
        }

        public List<string> obteTipusDePuri()
        {
            // Returns the distinct purin type names, computed in memory over the whole table in
            // first-seen order.
            return bbdd.Table<ValorConcentracio>().ToListAsync().Result.Select(x => x.tipusPuri).Distinct().ToList();
        }

        public async Task<long> SaveLecturaAsync(Lectura lectura)
        {
            // A reading with an id is written with InsertOrReplace, which overwrites a row with
            // that primary key. A reading with id 0 gets MAX(id)+1: that is 1 on an empty table,
            // since coalesce turns the NULL MAX into 0, and 8 when the highest id is 7. Returns
            // the id the row was stored under.
            if (lectura.id != 0)
            {
                await bbdd.InsertOrReplaceAsync(lectura);                
            }
            else
            {
                lectura.id = await bbdd.ExecuteScalarAsync<long>("SELECT coalesce(MAX(id),0) FROM Lectura;").ContinueWith(l => l.Result + 1).ConfigureAwait(false);
                await bbdd.InsertAsync(lectura);
            }
            return lectura.id;
        }

        /// <summary>
        /// The row is matched on the type's primary key, and an existing one is replaced whole.
        /// </summary>
        public async Task SaveTipusProducteAsync(TipusProducte tipus)
        {
            await bbdd.InsertOrReplaceAsync(tipus);
        }

        public async Task SaveValorConcentracioAsync(ValorConcentracio valor)
        {
            await bbdd.InsertOrReplaceAsync(valor);
        }

        //Transport
        public async Task<long> SaveTransportAsync(Transport transport)
        {
            // A transport with an id is updated in place and must already exist, since UpdateAsync
            // adds no row. An id of 0 marks a new transport, which gets MAX(id)+1, e.g. 13 after
            // 12. If the insert throws, the error is swallowed and the newly assigned id is still
            // returned.
            if (transport.id != 0)
            {
                await bbdd.UpdateAsync(transport).ConfigureAwait(false);
                return transport.id;
            }
            else
            {
                transport.id = await bbdd.ExecuteScalarAsync<long>("SELECT coalesce(MAX(id),0) FROM Transport;").ContinueWith(t => t.Result + 1).ConfigureAwait(false);
                
                try
                {
                    await bbdd.InsertAsync(transport);
                }
                catch (Exception ex) { }
                return transport.id;
            }
        }

        //Vehicle
        public async Task<long> SaveVehicleAsync(Vehicle vehicle)
        {
            // New vehicles get MAX(id)+2, not +1: with a highest id of 5 the new vehicle gets 7,
            // and an empty table gives 2. An existing id is updated and returned as it is.
            if (vehicle.id != 0)
            {
                return await bbdd.UpdateAsync(vehicle).ContinueWith(v => vehicle.id);
            }
            else
            {
                vehicle.id = await bbdd.ExecuteScalarAsync<long>("SELECT coalesce(MAX(id),0) FROM Vehicle;").ContinueWith(v => v.Result + 2).ConfigureAwait(false);
                await bbdd.InsertAsync(vehicle);
                return vehicle.id;
            }
        }

        /// <summary>
        /// Replaces a vehicle's local row with one under the server's id. The local row is deleted,
        /// the object's id is switched, and InsertOrReplace writes it, overwriting any row that
        /// already has idVRemot. Transports that point at the old id are not touched here;
        /// canviaVehicleTransportsAsync moves them.
        /// </summary>
        public async Task<long> canviVLocalPerVRemotAsync(Vehicle vehicle, long idVRemot)
        {
            await bbdd.ExecuteScalarAsync<long>("DELETE FROM Vehicle where id =" + vehicle.id.ToString()).ConfigureAwait(false);
            vehicle.id = idVRemot;
            await bbdd.InsertOrReplaceAsync(vehicle);
            return vehicle.id;
        }

        public async Task<long> SaveVehicleRemotAsync(Vehicle vehicle)
        {            
            // Stores a vehicle from the server. If no row has its id, it is inserted, keeping a
            // positive id as it is; otherwise the existing row is updated. Returns the id the
            // vehicle ended up with.
            if(await bbdd.Table<Vehicle>().Where(v =>v.id == vehicle.id).FirstOrDefaultAsync() == null)
            {
                if(vehicle.id > 0)
                {
                    return await bbdd.InsertAsync(vehicle).ContinueWith(v => vehicle.id);
                }
                else
                {
                    // When the remote vehicle has no positive id, a free id is worked out and
                    // assigned before it is inserted. With an empty table MAX is NULL and the id
                    // becomes 1.
                    long? idMax = await bbdd.ExecuteScalarAsync<long?>("SELECT MAX(id) FROM Vehicle;").ContinueWith(t =>(t.Result==null? 1 : t.Result + 1)).ConfigureAwait(false);
                    vehicle.id = idMax.Value;
                    await bbdd.InsertAsync(vehicle);
                    return vehicle.id;
                }
            }
            else
            {
                return await bbdd.UpdateAsync(vehicle).ContinueWith(v => vehicle.id);
            }
        }

        //FUNCIÓ que guarda totes les dades remotes (un transport complert )
        internal async Task SaveTransportRemotaAsync(Transport transport)
        {
            // Writes a transport received together with its children. It is marked closed, and the
            // readings of its loadings are collected once per idLectura. Then the transport, its
            // loadings, readings and unloadings are stored by the delete-then-insert helpers. For
            // loadings with idLectura 4, 4 and 9, two readings are written. The helpers block and
            // the method awaits nothing, so the writes finish before it returns.
            // transport.carregues and transport.descarregues must not be null.
            List<Carrega> carreguesRemotes = new List<Carrega>();
            List<Descarrega> descarreguesRemotes = new List<Descarrega>();
            List<Lectura> lecturesRemotes = new List<Lectura>();

            //Posem que tota la informació saber el transport esta tancat ja que esta a dins de remot.
            transport.tancat = true;

            carreguesRemotes.AddRange(transport.carregues);
            foreach (Carrega carrega in transport.carregues)
            {
                // The check runs against the readings already collected, so a second loading with
                // the same idLectura adds nothing.
                if (!lecturesRemotes.Exists(l => l.id == carrega.idLectura))
                {
                    lecturesRemotes.Add(carrega.lectura);
                }
            }

            descarreguesRemotes.AddRange(transport.descarregues);            

            // The transport is written first, then its loadings, readings and unloadings.
            guardaOModificaTransport(transport);

            foreach (Carrega carrega in carreguesRemotes)
            {
                guardaOModificaCarrega(carrega);
            }
            foreach (Lectura lectura in lecturesRemotes)
            {
                guardaOModificaLectura(lectura);
            }
            foreach (Descarrega descarrega in descarreguesRemotes)
            {
                guardaOModificaDescarrega(descarrega);
            }



        }
        /// <summary>
        /// Existing rows are replaced by a delete followed by an insert.
        /// </summary>
        private void guardaOModificaTransport(Transport transport) {
           // The lookup and the delete both use the id, and InsertAsync writes every mapped
           // column, so the stored row takes every value from the object passed in.
           List<Transport> transports = bbdd.QueryAsync<Transport>("SELECT * FROM Transport WHERE id = " + transport.id.ToString()).Result;
            if (transports.Count > 0)
            {
                bbdd.QueryAsync<Transport>("DELETE FROM Transport WHERE id = " + transport.id.ToString()).Wait();
            }
            bbdd.InsertAsync(transport).Wait();

        }
        /// <summary>
        /// Uses the same key as SaveCarregaAsync: transport, place id and place type. Matching
        /// loadings are deleted before the new one is inserted, so after the call one row holds
        /// that key.
        /// </summary>
        private void guardaOModificaCarrega(Carrega carrega)
        {
            List<Carrega> carregues = bbdd.QueryAsync<Carrega>("SELECT * FROM Carrega WHERE idTransport = " + carrega.idTransport.ToString()
                                                                                                + " AND idLloc = " + carrega.idLloc.ToString()
                                                                                                + " AND idTipusLloc = " + carrega.idTipusLloc.ToString()
                                                                                                ).Result;
            if (carregues.Count > 0)
            {
                bbdd.QueryAsync<Carrega>("DELETE FROM Carrega WHERE idTransport = "+ carrega.idTransport.ToString() 
                                                                                                + " AND idLloc = " + carrega.idLloc.ToString()
                                                                                                + " AND idTipusLloc = " + carrega.idTipusLloc.ToString()
                                                                                                ).Wait();
            }
            bbdd.InsertAsync(carrega).Wait();
        }

        /// <summary>
        /// Readings are keyed by their id alone.
        /// </summary>
        private void guardaOModificaLectura(Lectura lectura)
        {
            List<Lectura> lecturas = bbdd.QueryAsync<Lectura>("SELECT * FROM Lectura WHERE id = " + lectura.id.ToString()).Result;
            if (lecturas.Count > 0)
            {
                bbdd.QueryAsync<Carrega>("DELETE FROM Lectura WHERE id = " + lectura.id.ToString()).Wait();
            }
            bbdd.InsertAsync(lectura).Wait();
        }

        /// <summary>
        /// Keyed as in SaveDescarregaAsync, with "IS ?" on the enclosure so that a NULL enclosure
        /// matches stored NULLs. A row for the same place and transport with a different enclosure
        /// is left alone.
        /// </summary>
        private void guardaOModificaDescarrega(Descarrega descarrega)
        {
            List<Descarrega> Descarregues = bbdd.QueryAsync<Descarrega>("SELECT * FROM Descarrega WHERE idTransport = " + descarrega.idTransport.ToString()
                                                                                                + " AND idLloc = " + descarrega.idLloc.ToString()
                                                                                                + " AND idtipusLloc = " + descarrega.idTipusLloc.ToString()
                                                                                                + " AND idRecinteSIGPAC IS ?", descarrega.idRecinteSIGPAC).Result;
            if (Descarregues.Count > 0)
            {
                bbdd.QueryAsync<Descarrega>("DELETE FROM Descarrega WHERE idTransport = " + descarrega.idTransport.ToString()
                                                                                                + " AND idLloc = " + descarrega.idLloc.ToString()
                                                                                                + " AND idtipusLloc = " + descarrega.idTipusLloc.ToString()
                                                                                                + " AND idRecinteSIGPAC IS ?", descarrega.idRecinteSIGPAC).Wait();
            }
            bbdd.InsertAsync(descarrega).Wait();
        }
        //Sincronitza
        public Task<int> SaveSincronitzaAsync(Sincronitza sincronitza)
        {
            // Adds one queue entry. checkIfSincronitzaExists is the lookup for an entry with the
            // same object and table.
            return bbdd.InsertAsync(sincronitza);
        }

        public bool checkIfSincronitzaExists(Sincronitza sync)
        {
            // Returns true when any entry has the same idObjecte and taula, whatever its metode.
            List<Sincronitza> syncList = bbdd.QueryAsync<Sincronitza>("SELECT * FROM Sincronitza WHERE idObjecte = ? AND taula = ?", sync.idObjecte, sync.taula).Result;
            return !(syncList.Count == 0);
        }

        //Lloc
        public async Task<int> SaveLlocAsync(Lloc lloc)
        {
            // Upserts a place, keyed by idComposta. A new idComposta is inserted; a known one goes
            // to UpdateAsync, which matches on the type's primary key. Returns the number of rows
            // affected.
            if (await bbdd.Table<Lloc>().Where(ll => ll.idComposta == lloc.idComposta).FirstOrDefaultAsync() == null)
            {
                return await bbdd.InsertAsync(lloc);
            }
            else
            {
                return await bbdd.UpdateAsync(lloc);
            }
        }

        public async Task<bool> CheckIfConcentracioExists()
        {
            // Asks sqlite_master for a table named exactly 'valor'. When no row matches,
            // ExecuteScalar gives null, which compares unequal to "valor" and yields false.
            return await bbdd.ExecuteScalarAsync<string>("SELECT name FROM sqlite_master where type = 'table' AND name = 'valor'") == "valor";
        }

        public Task<int> DeleteVehicleAsync(Vehicle vehicle)
        {
            // Only the vehicle row goes. Transports keep their idVehicle, and
            // GetTransportMontatAsync then finds no vehicle to attach to them.
            return bbdd.ExecuteAsync("DELETE FROM Vehicle WHERE id = " + vehicle.id.ToString());
        }

        /// <summary>
        /// Before removing a transport, takes back from each unloading's place the nitrogen that
        /// unloading applied, rounded to two decimals: a place at 120.5 with an unloading of 30.257
        /// kg ends at 90.24. The unloadings are read before any delete, since the amounts come from
        /// them. Then the transport's unloadings, loadings and transport row are deleted, and the
        /// number of Transport rows removed is returned.
        /// </summary>
        public async Task<int> DeleteTransportIniciatAsync(Transport transport)
        {

            //si eliminem una mesura (si esborra un transport)
            //descarreguem els nitrogens del que afegim a la mesura.
            List<Descarrega> descarregues = GetDescarreguesTransportAsync(transport.id);
            foreach (Descarrega d in descarregues)
            {
                // obtenirLloc matches by id, type and enclosure. An unloading whose place is gone
                // is skipped, so nothing is taken back for it.
                Lloc llocDescarrega = obtenirLloc(d);
                if (llocDescarrega != null)
                {
                    llocDescarrega.nitrogen = llocDescarrega.nitrogen - d.aplicacioKgN;
                    llocDescarrega.nitrogen = Math.Round(llocDescarrega.nitrogen.Value, 2);
                    await SaveLlocAsync(llocDescarrega);

                }
            }
            //Les sentències sql stan preparades per prevenir una injecció de sql. Els camps substituits per ? son els que podem rebre des de l'exterior
            //https://docs.microsoft.com/en-us/dotnet/standard/data/sqlite/parameterized-commands
            bbdd.ExecuteAsync("DELETE FROM Descarrega WHERE idTransport = ?;", transport.id).Wait();
            // Child rows are deleted before the transport row, all selected by idTransport.
            bbdd.ExecuteAsync("DELETE FROM Carrega WHERE idTransport = ?;", transport.id).Wait();
            return bbdd.ExecuteAsync("DELETE FROM Transport WHERE id = ?;", transport.id).Result;
        }

        /// <summary>
        /// DeleteAsync removes the row with the object's primary key and returns the count removed.
        /// </summary>
        public Task<int> DeleteSincronitzaAsync(Sincronitza sincronitzacio)
        {
            return bbdd.DeleteAsync(sincronitzacio);
        }

        public Task<int> DeleteLlocAsync(Lloc lloc)
        {
            return bbdd.DeleteAsync(lloc);
        }

        public Task DeleteCarregaAsync(Carrega carrega)
        {
            // Removes the loading identified by transport, place id and place type, the same key
            // the save methods use. The task's result is an empty list.
            return bbdd.QueryAsync<Carrega>("DELETE FROM Carrega WHERE idTransport = " + carrega.idTransport.ToString()
                                                                                                + " AND idLloc = " + carrega.idLloc.ToString()
                                                                                                + " AND idTipusLloc = " + carrega.idTipusLloc.ToString()
                                                                                                );
        }

        public Task<int> DeleteDescarregaAsync(Descarrega descarrega)
        {
            // The same row as the save methods: place, type, transport and SIGPAC enclosure.
            return bbdd.ExecuteAsync("DELETE FROM Descarrega WHERE idTransport = ? AND idLloc = ? AND idTipusLloc = ? AND idRecinteSIGPAC IS ?",
                                                                                            descarrega.idTransport, descarrega.idLloc, descarrega.idTipusLloc, descarrega.idRecinteSIGPAC);
        }

        internal List<AgrupacioRecinte> getAgrupacionsRecintesAsync()
        {
            return bbdd.Table<AgrupacioRecinte>().ToListAsync().Result;
        }

        internal bool TransportJaHaEstatGuardatISincronitzat(Transport transport)
        {
            // Returns true when a stored row with this id has esLocal 0.
            return bbdd.QueryAsync<Transport>("SELECT * FROM Transport WHERE id = " + transport.id.ToString() + " AND esLocal = " +0).Result.Count >0;
        }

        public List<Transport> obtenirTransports()
        {
            // Works like obtenirTransportsIntervalDeTemps without the date and closed filters:
            // every transport, newest first, with its children attached. A failed lookup leaves
            // the transport in the list with whatever was attached before the failure.
            List<Transport> transports = bbdd.QueryAsync<Transport>("SELECT * FROM Transport ORDER BY dataHoraInici DESC").Result;

            foreach (Transport transport in transports)
            {
                try
                {
                    transport.vehicle = this.GetVehicleTransport(transport.idVehicle);
                    transport.carregues = this.GetCarreguesTransportAsync(transport.id);
                    transport.descarregues = this.GetDescarreguesTransportAsync(transport.id);
                }
                catch (Exception ex)
                    { }
            }
            return transports;
        }

        /// <summary>
        /// Retorna els subtipus d'un producte segons el tipus
        /// </summary>
        public List<TipusProducte> getSubTipusProductesSegonsTipus(string tipusProductePrincipal)
        {
            // Subtypes are the rows whose tipus equals the given main type.
            return bbdd.Table<TipusProducte>().Where(tp => tp.tipus == tipusProductePrincipal).ToListAsync().Result;
        }

        public Task<int> tancarTransportAsync(long id, long idVehicle, long dataFi)
        {
            // dataHoraFi is written as a tick count, which is how sqlite-net stores DateTime by
            // default. idVehicle is also overwritten with the given id.
            string sql = "UPDATE Transport SET tancat=1, idVehicle=" + idVehicle.ToString() +", dataHoraFi=" + dataFi.ToString() +
                " WHERE id=" + id.ToString();
            return bbdd.ExecuteAsync(sql);
        }

        public Task<int> DeleteTransportistaAsync(Transportista transportista)
        {
            return bbdd.DeleteAsync(transportista);
        }

        public async Task<InfoApp> getInfoApp()
        {
            InfoApp infoApp ;
            try
            {
                // Returns the first InfoApp row, or null when the table is empty or the read
                // throws. The read blocks even though the method is async.
                infoApp = bbdd.Table<InfoApp>().FirstOrDefaultAsync().Result;
            }
            catch (Exception ex)
            {
                infoApp = null;
            }
            return infoApp;
         }

        public Transportista GetTransportista()
        {
            // Only the first Transportista row is read.
            return bbdd.Table<Transportista>().FirstOrDefaultAsync().Result;
        }

        //getSincronitzacions es per a saber si en algun moment de l'execució hi ha hagut una sincronització de dades
        public Task<List<Sincronitza>> GetSincronitzacionsAsync()
        {
            // Returns the whole upload and download queue.
            return bbdd.Table<Sincronitza>().ToListAsync();
        }

        //ThereIsTransportStarted es per a saber si hi ha algun transport iniciat per poder dir que no es pot iniciar un altre que no sigui aquest
        //separar visualització de transports que no estan tancats del check per saber si hi ha un transport iniciat
        public Task<Transport> ThereIsTransportStarted()
        {
            // Returns the first transport whose tancat is 0, or null when there is none. Its
            // children are not attached.
            return bbdd.Table<Transport>().Where(t => t.tancat.Equals(0)).FirstOrDefaultAsync();
        }

        public Lectura GetUltimaLecturaPuntCarregaAsync(long idLloc, int idTipusLloc)
        {
            // Returns the newest reading at a place, ordered by dataHora descending, or null if
            // the place has none.
            return bbdd.Table<Lectura>().Where(l => l.idLloc.Equals(idLloc) && l.idTipusLloc.Equals(idTipusLloc)).OrderByDescending(l => l.dataHora).FirstOrDefaultAsync().Result;
        }

        /// <summary>
        /// Retorna els Vehicles
        /// </summary>
        public Task<List<Vehicle>> GetVehiclesAsync()
        {
            // Returns every vehicle row as stored.
            return bbdd.Table<Vehicle>().ToListAsync();
        }

        /// <summary>
        /// Retorna un Vehicle
        /// </summary>
        public async Task<Vehicle> GetVehicleAsync(long? idVehicle)
        {
            return await bbdd.Table<Vehicle>().Where(v => v.id == idVehicle).FirstOrDefaultAsync().ConfigureAwait(false);
        }

        internal List<Lloc> getLlocsDescarregaAgrupats(long? idAgrupacio)
        {
            // Returns the places of a group that accept unloading.
            return bbdd.Table<Lloc>().Where(ll => ll.idAgrupacio == idAgrupacio && ll.esPotDescarregar == true).ToListAsync().Result;
        }

        public List<Descarrega> GetDescarreguesTransportAsync(long idTransport)
        {
            // Loads a transport's unloadings and names their places. The places come from one
            // query limited to places that accept unloading: those whose id is among the
            // unloadings' place ids, or whose idRecinte is among their non-null enclosures. Each
            // unloading then finds its place in that list.
            List<Descarrega> llistaDescarrega = bbdd.QueryAsync<Descarrega>("SELECT * FROM Descarrega WHERE idTransport = " + idTransport.ToString()).Result;
            string placeholdersRecintesSIGPAC = "";
            List<object> idsRecintesSIGPAC = new List<object>();
            for (int i = 0; i < llistaDescarrega.Count; i++)
            {
                // Builds one "?" per unloading that has an enclosure, with commas only between
                // them, and collects the values in the same order. For enclosures 5, null and 8,
                // the text is "?,?" and the parameters are 5 and 8. With no enclosures the text
                // stays empty and the OR part is left out.
                if (placeholdersRecintesSIGPAC != "" && llistaDescarrega[i].idRecinteSIGPAC != null)
                {
                    placeholdersRecintesSIGPAC = placeholdersRecintesSIGPAC + ",";
                }
                placeholdersRecintesSIGPAC = placeholdersRecintesSIGPAC + (llistaDescarrega[i].idRecinteSIGPAC == null ? "" : "?");
                if (llistaDescarrega[i].idRecinteSIGPAC != null) idsRecintesSIGPAC.Add(llistaDescarrega[i].idRecinteSIGPAC);
            }
            // The place ids go straight into the text, joined by commas: ids 3 and 9 give "id
            // IN(3,9)".
            string sqlRecinte = "SELECT * FROM Lloc WHERE esPotDescarregar = 1 AND (id IN(" + string.Join(",", llistaDescarrega.Select(x => x.idLloc)) + ")";
            // The OR is inside parentheses, so the esPotDescarregar = 1 test holds for both parts
            // of the condition.
            sqlRecinte = sqlRecinte + (placeholdersRecintesSIGPAC !="" ? " OR idRecinte IN(" + placeholdersRecintesSIGPAC + ")" : "") + ")";

            List<Lloc> llocsDescarregues = bbdd.QueryAsync<Lloc>(sqlRecinte, idsRecintesSIGPAC.ToArray()).Result;
            foreach (Descarrega descarrega in llistaDescarrega)
            {
                // A site matches by id and type, and a SIGPAC enclosure also by its enclosure (as
                // obtenirLloc does): a plan field's unloading has no idRecinteSIGPAC.
                Lloc lld = llocsDescarregues.Find(lld => lld.id == descarrega.idLloc && lld.idTipusLloc == descarrega.idTipusLloc && (descarrega.idRecinteSIGPAC == null || lld.idRecinte == descarrega.idRecinteSIGPAC));
                if (lld == null)
                {
                    // With no match only nomPareLloc is set; nomLloc keeps whatever the stored
                    // unloading had.
                    descarrega.nomPareLloc = "Desconegut";
                }
                else
                {
                    descarrega.llocDescarrega = lld;
                    descarrega.nomLloc = lld.nom;
                    //Posem nomPare, si el lloc es filla ho posarem, sino posem el pare
                    descarrega.nomPareLloc = string.IsNullOrWhiteSpace(lld.nomPare) ? "Desconegut" : lld.nomPare;
                }
            }

            return llistaDescarrega;
        }

        
        internal List<Descarrega> getDescarreguesAgrupadesTransport(string idDescarregaAgrupada, long idTransport)
        {
            // Returns the unloadings of one transport that share an idDescarregaAgrupada.
            return bbdd.Table<Descarrega>().Where(d => d.idDescarregaAgrupada == idDescarregaAgrupada && d.idTransport == idTransport).ToListAsync().Result;
        }

        public async Task DeleteCarreguesTransportAsync(long idTransport)
        {
            // Deletes all of the transport's loadings whatever their esLocal. QueryAsync runs the
            // statement, and its empty result is dropped.
            await bbdd.QueryAsync<Carrega>("DELETE FROM Carrega WHERE idTransport = " + idTransport.ToString());
        }

        public async Task DeleteDescarreguesTransportAsync(long idTransport)
        {
            await bbdd.QueryAsync<Descarrega>("DELETE FROM Descarrega WHERE idTransport = " + idTransport.ToString());
        }

        public List<Carrega> GetCarreguesTransportAsync(long idTransport)
        {

            // Loads a transport's loadings and fills in their place and product names. The
            // loadable places are fetched in one query by the loadings' place ids, then matched by
            // id and place type. A loading without a match gets "Desconegut" for place, parent and
            // product name, and no llocCarrega.
            List<Carrega> llistaCarrega = bbdd.QueryAsync<Carrega>("SELECT * FROM Carrega c WHERE idTransport = " + idTransport.ToString()).Result;
            List<Lloc> llocsCarregues = bbdd.QueryAsync<Lloc>("SELECT * FROM Lloc WHERE esPotCarregar = 1 AND id IN(" + string.Join(",", llistaCarrega.Select(x => x.idLloc)) + ")").Result;

            foreach (Carrega carrega in llistaCarrega)
            {
                Lloc llc = llocsCarregues.Find(llc => llc.id == carrega.idLloc && llc.idTipusLloc == carrega.idTipusLloc);

                if (llc == null)
                {
                    carrega.nomLloc = "Desconegut";
                    carrega.nomPareLloc = "Desconegut";
                    carrega.nomTipusProducte = "Desconegut";
                    continue;
                }

                carrega.llocCarrega = llc;
                carrega.nomLloc = llc.nom;
                //Posem nomPare, si el lloc es filla ho posarem, sino posem el pare
                carrega.nomPareLloc = string.IsNullOrWhiteSpace(llc.nomPare) ? "Desconegut" : llc.nomPare;

                // The product name is looked up from the place's tipusProducte code.
                carrega.nomTipusProducte = TipusProducte.obteNomProducteSegonsCodi(llc.tipusProducte);
            }

            return llistaCarrega;
        }

        public Carrega GetCarregaAsync(string idCarrega)
        {
            // idCarrega has the form "tipus-lloc-transport": "2-15-40" means place type 2, place
            // 15 and transport 40, and the parts go to the query in that order. Every loadable
            // place is read to find the one for this loading. With no loading for that key,
            // indexing the empty list throws ArgumentOutOfRangeException.
            string[] chain = idCarrega.Split('-');
            List<Carrega> llistaCarrega = bbdd.QueryAsync<Carrega>("SELECT * FROM Carrega c WHERE idTipusLloc = ? AND idLloc = ? AND idTransport = ?", chain[0], chain[1], chain[2]).Result;
            List<Lloc> llocs = bbdd.QueryAsync<Lloc>("SELECT * FROM Lloc WHERE esPotCarregar = 1").Result;

            foreach (Carrega carrega in llistaCarrega)
            {
                Lloc llc = llocs.Find(llc => llc.id == carrega.idLloc && llc.idTipusLloc == carrega.idTipusLloc);
                if (llc == null)
                {
                    carrega.nomLloc = "Desconegut";
                    carrega.nomPareLloc = "Desconegut";
                    carrega.nomTipusProducte = "Desconegut";
                    continue;
                }

                carrega.llocCarrega = llc;
                carrega.nomLloc = llc.nom;
                //Posem nomPare, si el lloc es filla ho posarem, sino posem el pare
                carrega.nomPareLloc = string.IsNullOrWhiteSpace(llc.nomPare) ? "Desconegut" : llc.nomPare;

                carrega.nomTipusProducte = TipusProducte.obteNomProducteSegonsCodi(llc.tipusProducte);
            }

            return llistaCarrega[0];
        }

        public Descarrega GetDescarregaAsync(string idDescarrega)
        {
            // Uses the same "tipus-lloc-transport" key as GetCarregaAsync, without the enclosure,
            // so when a place holds several unloadings of one transport the first one returned is
            // used. The place must match id, type and idRecinte exactly; otherwise both names
            // become "Desconegut".
            string[] chain = idDescarrega.Split('-');
            List<Descarrega> llistaDescarrega = bbdd.QueryAsync<Descarrega>("SELECT * FROM Descarrega d WHERE idTipusLloc = ? AND idLloc = ? AND idTransport = ?", chain[0], chain[1], chain[2]).Result;
            List<Lloc> llocs = bbdd.QueryAsync<Lloc>("SELECT * FROM Lloc WHERE esPotDescarregar = 1").Result;

            foreach (Descarrega descarrega in llistaDescarrega)
            {
                Lloc lld = llocs.Find(lld => lld.id == descarrega.idLloc && lld.idTipusLloc == descarrega.idTipusLloc && lld.idRecinte == descarrega.idRecinteSIGPAC);
                if (lld == null)
                {
                    descarrega.nomLloc = "Desconegut";
                    descarrega.nomPareLloc = "Desconegut";
                    continue;
                }

                descarrega.llocDescarrega = lld;
                descarrega.nomLloc = lld.nom;
                //Posem nomPare, si el lloc es filla ho posarem, sino posem el pare
                descarrega.nomPareLloc = string.IsNullOrWhiteSpace(lld.nomPare) ? "Desconegut" : lld.nomPare;
            }

            return llistaDescarrega[0];
        }

        public Transport obtenirUltimTransportDelDia()
        {
            // Picks the working day's closed transport with the latest start, then attaches its
            // vehicle, its loadings and each loading's reading. The unloadings are not attached.
            // Returns null when the day has no closed transport.
            Transport ultimT = GetTransportsTancatsDelDiaAsync().Result.OrderByDescending(t => t.dataHoraInici).FirstOrDefault();

            if (ultimT != null)
            {
                Vehicle v = GetVehicleTransport(ultimT.idVehicle);
                ultimT.vehicle = v;
                ultimT.carregues = GetCarreguesTransportAsync(ultimT.id);

                foreach (Carrega c in ultimT.carregues)
                {
                    Lectura l = GetLecturaCarrega(c.idLectura).Result;
                    c.lectura = l;
                }
            }

            return ultimT;
        }

        public cLogger GetLogAsync(long idLog)
        {
            return bbdd.Table<cLogger>().Where(l => l.id == idLog).FirstOrDefaultAsync().Result;
        }

        public Transport GetTransportMontatAsync(long idTransport)
        {
            // Builds a transport with its parts, or returns null when the id is unknown. Nothing
            // is attached when idVehicle is null. Otherwise the loadings and unloadings are
            // attached, and a loading's reading only when it exists and has esLocal 1.
            Transport t = bbdd.Table<Transport>().Where(t => t.id == idTransport).FirstOrDefaultAsync().Result;
            if (t != null)
            {
                if (t.idVehicle.HasValue)
                {
                    Vehicle v = GetVehicleTransport(t.idVehicle);
                    // The vehicle and readings are attached only when they exist and their esLocal
                    // is 1: a deleted vehicle leaves the transport without one.
                    if (v != null && v.esLocal == 1)
                    {
                        t.vehicle = v;
                    }
                    t.carregues = GetCarreguesTransportAsync(t.id);
                    foreach (Carrega c in t.carregues)
                    {
                        Lectura l = GetLecturaCarrega(c.idLectura).Result;
                        if (l != null && l.esLocal == 1)
                        {
                            c.lectura = l;
                        }
                    }
                    t.descarregues = GetDescarreguesTransportAsync(t.id);
                }
            }
            return t;
        }
        public async Task<List<Transport>> GetTransportsTancatsDelDiaAsync()
        {
            // The day comes from App.obtenirDataHoraInici, not from the clock. A start at 14:30 on
            // some day gives a window from that day's 00:00 up to, but not including, the next
            // day's 00:00. Only closed transports are returned.
            var avui = App.obtenirDataHoraInici().Value.Date;
            var dema = App.obtenirDataHoraInici().Value.AddDays(1).Date;

            return await bbdd.Table<Transport>().Where(t => t.dataHoraInici >= avui && t.dataHoraInici < dema && t.tancat == true).ToListAsync().ConfigureAwait(false);

        }

        public Lectura GetLecturaTransport(long? idTransport)
        {
            // Uses the first loading found for the transport. When its loadings point at different
            // readings, only that loading's reading is returned.
            Carrega cTrobada = bbdd.Table<Carrega>().Where(c => c.idTransport == idTransport).FirstOrDefaultAsync().Result;
            // A transport with no loading has no reading.
            if (cTrobada == null) return null;
            return bbdd.Table<Lectura>().Where(l => l.id == cTrobada.idLectura).FirstOrDefaultAsync().Result;
        }

        public async Task<Lloc> GetLlocCarregaAsync(long? idLloc, int? idTipusLloc)
        {
            // idTipusLloc must have a value. It is cast to the enum, and the filter on
            // tipusLlocEnum runs in memory over every Lloc row.
            EnumTipusLloc enumTL = (EnumTipusLloc)idTipusLloc.Value;
            return (await bbdd.Table<Lloc>().ToListAsync()).FirstOrDefault(x => x.id == idLloc && x.tipusLlocEnum == enumTL && x.esPotCarregar == true);
        }

        public async Task<Lectura> GetLecturaCarrega(long? idLectura)
        {
            return await bbdd.Table<Lectura>().Where(l => l.id == idLectura).FirstOrDefaultAsync().ConfigureAwait(false);
        }

        public Vehicle GetVehicleTransport(long? idVehicle)
        {
            // Blocking lookup by id; returns null when no vehicle has it.
            return bbdd.Table<Vehicle>().Where(v => v.id == idVehicle).FirstOrDefaultAsync().Result;
        }

        public ValorConcentracio GetConcentracioAsync(int CE, string tipusPuri)
        {
            // Returns the first concentration row for the given CE value and purin type, or null.
            return bbdd.Table<ValorConcentracio>().Where(v => v.CE == CE && v.tipusPuri == tipusPuri)
                                                  .FirstOrDefaultAsync().Result;
        }
 
        /// <summary>
        /// The unload's place: Lloc.idComposta is "id-tipus-…", not the unload's "tipus-id", so it
        /// is matched by id and type, and a SIGPAC enclosure also by its enclosure.
        /// </summary>
        public Lloc obtenirLloc(Descarrega d)
        {
            long idLloc = d.idLloc;
            // The id and the unloading flag are tested in SQL; type and enclosure are tested in
            // memory on the returned list. An unloading with no enclosure matches any place with
            // its id and type.
            return bbdd.Table<Lloc>().Where(x => x.id == idLloc && x.esPotDescarregar == true).ToListAsync().Result
                .FirstOrDefault(x => x.idTipusLloc == d.idTipusLloc && (d.idRecinteSIGPAC == null || x.idRecinte == d.idRecinteSIGPAC));
        }

        internal List<Lloc> obteLlocsByIdsCompostes(List<string> idsCompostesActualitzar)
        {
            // Fetches the places whose idComposta is in the given list. calculaNitrogenPerTirar
            // runs on each place found before the list is returned.
            List<Lloc> llocs = bbdd.Table<Lloc>().Where(x => idsCompostesActualitzar.Contains(x.idComposta)).ToListAsync().Result;
            foreach (var lloc in llocs){
                lloc.calculaNitrogenPerTirar();
            }
            return llocs;
        }

        public List<Lloc> GetLlocsAsync(bool obteLlocsCarrega)
        {
            // With true, returns the places that accept loading, as stored. With false, returns
            // the places that accept unloading, each with calculaNitrogenPerTirar run on it first.
            if (obteLlocsCarrega)
            {
                return bbdd.Table<Lloc>().Where(x => x.esPotCarregar == true).ToListAsync().Result;

            }
            else
            {
                List<Lloc> llocs_descarregar = bbdd.Table<Lloc>().Where(x => x.esPotDescarregar == true).ToListAsync().Result;
               
                foreach (Lloc l in llocs_descarregar)
                {
                    l.calculaNitrogenPerTirar();
                }
                return llocs_descarregar;

            }

        }
        public int totalLlocsApp()
        {
            // Counts by loading every place row and taking the list's length.
            return bbdd.Table<Lloc>().ToListAsync().Result.Count;
         }    
        public async Task<List<Carrega>> GetCarreguesAsync()
        {
            return await bbdd.Table<Carrega>().ToListAsync();
        }
        public async Task<List<Descarrega>> GetDescarreguesAsync()
        {
            return await bbdd.Table<Descarrega>().ToListAsync();
        }

        public List<ValorConcentracio> GetValorsConcentracio()
        {
            return bbdd.Table<ValorConcentracio>().ToListAsync().Result;
        }
        
        public List<TipusProducte> GetTipusProducte()
        {
            return bbdd.Table<TipusProducte>().ToListAsync().Result;
        }

        public List<Lectura> GetLectures()
        {
            return bbdd.Table<Lectura>().ToListAsync().Result;
        }

        //  <summary>
        //  Retorna els Llocs que pertenen al pla de dejeccions
        //  </summary>
        public async Task<List<Lloc>> GetLlocsCarregaSegonsPDAsync(List<string> lloc_ids)
        {

            // From the composite ids of unloading places, returns the distinct loading places
            // linked to the same plan. An unloading link matches one of the ids, a loading link
            // shares its idPlaDejeccions, and the place is found through that loading link's
            // idComposta. One "?" is made per id, so ["a","b"] gives "in (?,?)".
            string sqlQuery = "select distinct ll.* " +
                " from PlaDejeccions_LlocCarrega pdllc " +
                " inner join PlaDejeccions_LlocDescarrega pdlld on pdlld.idComposta in (" + string.Join(",", lloc_ids.Select(x => "?")) + ") AND pdllc.idPlaDejeccions = pdlld.idPlaDejeccions" +
                " inner join Lloc ll on pdllc.idComposta = ll.idComposta";

            List<Lloc> llocs = await bbdd.QueryAsync<Lloc>(sqlQuery, lloc_ids.ToArray()).ConfigureAwait(false);

            return llocs;
        }

        //  <summary>
        //  Retorna els Llocs que pertenen al pla de dejeccions
        //  </summary>
        public async Task<List<Lloc>> GetLlocsDescarregaSegonsPDAsync(List<string> lloc_ids)
        {
            // Mirrors GetLlocsCarregaSegonsPDAsync: from loading places' composite ids, returns
            // the distinct unloading places that share a plan with them.
            string sqlQuery = "select distinct ll.* " +
                " from PlaDejeccions_LlocDescarrega pdlld " +
                " inner join PlaDejeccions_LlocCarrega pdllc on pdllc.idComposta in (" + string.Join(",", lloc_ids.Select(x => "?")) + ") AND pdlld.idPlaDejeccions = pdllc.idPlaDejeccions" +
                " inner join Lloc ll on pdlld.idComposta = ll.idComposta";

            List<Lloc> llocs = await bbdd.QueryAsync<Lloc>(sqlQuery, lloc_ids.ToArray()).ConfigureAwait(false);

            return llocs;
        }

        public async Task SavePDLloc(string idComposta, long idLloc, int idTipusLloc, long idPlaDejeccions, bool esPotCarregar, bool esPotDescarregar)
        {
            // Writes the plan links for one place: a loading link when esPotCarregar is set, an
            // unloading link when esPotDescarregar is set, both when both are set, and none when
            // neither is.
            if (esPotCarregar)
            {
                PlaDejeccions_LlocCarrega pdLlocCarrega = new PlaDejeccions_LlocCarrega(idComposta, idLloc, idTipusLloc, idPlaDejeccions);
                await bbdd.InsertAsync(pdLlocCarrega);
            }

            if (esPotDescarregar)
            {
                PlaDejeccions_LlocDescarrega pdLlocDescarrega = new PlaDejeccions_LlocDescarrega(idComposta, idLloc, idTipusLloc, idPlaDejeccions);
                await bbdd.InsertAsync(pdLlocDescarrega);
            }

        }

        public async Task<int> SaveDataSyncAsync(DataSync dataSync)
        {
            // Keeps one DataSync row per table name. A row is inserted when none has that taula;
            // otherwise the existing one is updated through the primary key.
            if (await bbdd.Table<DataSync>().Where(ds => ds.taula == dataSync.taula).FirstOrDefaultAsync() == null)
            {
                return await bbdd.InsertAsync(dataSync);
            }
            else
            {
                return await bbdd.UpdateAsync(dataSync);
            }
        }

        public async Task<DataSync> GetDataSyncAsync(string taula)
        {
            // Returns null when the table has no sync row.
            DataSync ds = await bbdd.Table<DataSync>()
                .Where(ds => ds.taula == taula).FirstOrDefaultAsync().ConfigureAwait(false);
            return ds;
        }

        //elimina les dades locals del transport
        public async Task eliminaDadesLocals(long idTransport)
        {
            // Removes a transport's data that has esLocal 1. The readings of its loadings go
            // first, because they are found through the loadings; then the loadings, the
            // unloadings and the transport row. Rows with any other esLocal remain, and an unknown
            // transport id does nothing.
            Transport transportLocal = GetTransportMontatAsync(idTransport);
            if (transportLocal == null) return;

            List<Carrega> carregues = GetCarreguesTransportAsync(transportLocal.id);
            foreach (Carrega carrega in carregues)
            {
                // A loading without a reading has nothing to remove.
                if (carrega.idLectura != null)
                {
                    await bbdd.QueryAsync<Lectura>("DELETE FROM Lectura where id=" + carrega.idLectura.ToString() + " AND esLocal=1").ConfigureAwait(false);
                }
            }
            await bbdd.QueryAsync<Carrega>("DELETE FROM Carrega where idTransport=" + transportLocal.id.ToString() + " AND esLocal=1").ConfigureAwait(false);
            await bbdd.QueryAsync<Descarrega>("DELETE FROM Descarrega where idTransport=" + transportLocal.id.ToString() + " AND esLocal=1").ConfigureAwait(false);
            await bbdd.QueryAsync<Transport>("DELETE FROM Transport where id=" + transportLocal.id.ToString() + " AND esLocal=1").ConfigureAwait(false);

        }
        public async Task eliminaLogLocal(long idLog)
        {
            // Deletes the log only when its esLocal is 1.
            await bbdd.QueryAsync<cLogger>("DELETE FROM cLogger where id=" + idLog.ToString() + " AND esLocal=1").ConfigureAwait(false);
        }
        #region DARP
        public Utils.DadesDARP GetDadesDARP(long idDD)
        {
            // Builds a DARP record with its linked data: the vehicle, the loading found from the
            // "tipus-lloc-transport" text in idCarrega, and the logged-in transportista from App.
            // Then it adds the reading for a loading record, or the unloading for an unloading
            // record. The loading is attached in both cases. An unknown idDD leaves dd null, and
            // the next line throws.
            Utils.DadesDARP dd = bbdd.Table<Utils.DadesDARP>().Where(darp => darp.id == idDD).FirstOrDefaultAsync().Result;
            dd.vehicle = GetVehicleTransport(dd.idVehicle);
            dd.carrega = GetCarregaAsync(dd.idCarrega);
            dd.transportista = App.transportistaLoguejat;
            if (dd.esCarrega)
            {
                dd.lectura = GetLecturaCarrega(dd.idLectura).Result;
            }
            else
            {
                dd.descarrega = GetDescarregaAsync(dd.idDescarrega);
            }

            return dd;
        }

        public async Task<long> SaveDadesDARPAsync(Utils.DadesDARP dd)
        {
            // Uses the same id scheme as SaveLecturaAsync. A record with an id is inserted or
            // replaced; one with id 0 gets MAX(id)+1 from DadesDARP, which is 1 on an empty table,
            // before the insert.
            if (dd.id != 0)
            {
                await bbdd.InsertOrReplaceAsync(dd);                
            }
            else
            {
                dd.id = await bbdd.ExecuteScalarAsync<long>("SELECT coalesce(MAX(id),0) FROM DadesDARP;").ContinueWith(l => l.Result + 1).ConfigureAwait(false);
                await bbdd.InsertAsync(dd);
            }
            return dd.id;
        }
        #endregion


        //Nueva funcion para guardar la informacion de la aplicacion en Local.
        //Se tiene que llamar sólo o cuando se inice la aplicacion, si ha cambiado respecto
        //a la actualmente guardada.
        //De momento este proceso si se guardan transportes no se habilita la opcion de cambiar el tipo de tratamiento
        //ya que la idea es no borrar la BBDD sino actualizarla.
        internal void guardaInfoApp(InfoApp infoApp)
        {
            
            // The UPDATE has no WHERE, so every InfoApp row receives the values. Version and mode
            // go in as parameters, while the two flags are written into the text as true or false.
            // The returned task is not awaited here, so the update may finish after the method
            // returns.
            string sSQL = "UPDATE InfoApp SET " +
                            "versio=?, " +
                            "modeFuncionamentApp=?, "+
                            "enviaDARP=" + (infoApp.enviaDARP ? "true" : "false") + ", "+
                            "seleccioAutomatica=" + (infoApp.seleccioAutomatica ? "true" : "false") ;
            bbdd.ExecuteAsync(sSQL, infoApp.versio, infoApp.modeFuncionamentApp);
        }

        #region Sincronitza (baixades)
        // Taules que es baixen senceres: es buiden abans
        internal Task esborraTaulaAsync<T>() where T : new()
        {
            // Removes every row of T's table and keeps the table.
            return bbdd.DeleteAllAsync<T>();
        }

        // Un vehicle fet sense connexió rep l'id del servidor: els seus transports també
        internal Task canviaVehicleTransportsAsync(long idLocal, long idRemot)
        {
            // Repoints every transport whose idVehicle is idLocal to idRemot, so the transports
            // follow the vehicle that canviVLocalPerVRemotAsync renumbers.
            return bbdd.ExecuteAsync("UPDATE Transport SET idVehicle = ? WHERE idVehicle = ?", idRemot, idLocal);
        }
        #endregion
    }
}
