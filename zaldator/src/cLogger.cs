/*
 * Builds log entries and records them on the server or, when the device is offline, in the local
 * SQLite table with a queued upload. Each constructor fills fields from its arguments or from the
 * app's current state and then calls guardarLog itself, so creating an instance is what records
 * it. The two level-checked constructors leave the object empty and unsaved when the level exceeds
 * the logged-in haulier's nivellLog. obteBBDD reloads a stored entry by id, and publica sends it
 * and deletes the local row once the server answers "OK".
 */
using Newtonsoft.Json;
using Plugin.Connectivity;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace zaldator
{
    public class cLogger : ObjecteRAM
    {
        /// <summary>
        /// Log levels; an entry is kept when the haulier's nivellLog reaches its level.
        /// </summary>
        public enum TipusEntrada
        {
            /// <summary>
            /// The only level; the exception and cloud-error constructors always use it, and it is
            /// compared against nivellLog.
            /// </summary>
            Estandar = 1
        }

        /// <summary>
        /// SQLite assigns this when the entry is saved locally. The same id is queued for upload
        /// and later used to delete the local row.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public long id { get; set; }
        public string accio { get; set; }
        public string descripcio { get; set; }

        public string objecteRel { get; set; }
        /// <summary>
        /// Ignored columns are not written to the local table, so this list and stackTraceErrorList
        /// are only carried when the object is sent directly.
        /// </summary>
        [Ignore]
        public List<string> objecteRelList { get; set; }
        public DateTime dataCreacio { get; set; }
        public string query { get; set; }
        public int nivell { get; set; }
        public long? idTransportista { get; set; }
        public string sistemaOperatiu { get; set; } = Device.RuntimePlatform;
        public string motiuError { get; set; }
        public string stackTraceError { get; set; }
        public string versioApp { get; set; } = App.versioActual;
        /// <summary>
        /// Set to 1 when the entry was stored locally because there was no connection.
        /// </summary>
        public int esLocal { get; set; }
        [Ignore]
        public List<string> stackTraceErrorList { get; set; }
        public cLogger() { }

        /// <summary>
        /// When the level check fails, no field is set and nothing is saved, leaving accio null.
        /// </summary>
        public cLogger(string _accio, DateTime _dataCreacio, int _nivell, long _idTransportista)
        {
                if (App.transportistaLoguejat.nivellLog >=  _nivell)
                {
                    accio = _accio;
                    dataCreacio = _dataCreacio;
                    nivell = _nivell;
                    idTransportista = _idTransportista;
                    guardarLog();
                }
        }

        public cLogger(string _accio, string _descripcio, object _objecteRel, DateTime _dataCreacio, int _nivell, long? _idTransportista, string _motiuError = null, string _stackTrace = null)
        {
            // "COMPROVACIO" entries skip the level check, and this branch does not store
            // motiuError or the stack trace.
            if(_descripcio == "COMPROVACIO")
            {
                accio = _accio;
                descripcio = _descripcio;
                // Removing every backslash after serialising drops JSON escapes, so an escaped
                // quote \" in a value becomes a bare ".
                objecteRel = JsonConvert.SerializeObject(_objecteRel).Replace(@"\", "");
                dataCreacio = _dataCreacio;
                nivell = _nivell;
                idTransportista = _idTransportista;
                guardarLog();
            }


            // El nivell només correspon al nivell ha guardar per el transportista loguejat
            else if (App.transportistaLoguejat.nivellLog >= _nivell)
            {
                accio = _accio;
                descripcio = _descripcio;
                objecteRel = JsonConvert.SerializeObject(_objecteRel).Replace(@"\", "");
                dataCreacio = _dataCreacio;
                nivell = _nivell;
                idTransportista = _idTransportista;
                motiuError = _motiuError;
                stackTraceError = _stackTrace;
                guardarLog();
            }
        }

        /// <summary>
        /// Always saved, whatever the haulier's level. The message and trace come from the inner
        /// exception when there is one, looking only one level down.
        /// </summary>
        public cLogger(Exception ex)
        {
            accio = "Error";
            descripcio = "Alguna cosa ha anat malament";
            objecteRelList = construirObjecteRelList();
            dataCreacio = DateTime.Now;
            nivell = (int)TipusEntrada.Estandar;
            if(App.transportistaLoguejat != null)
            {
                idTransportista = App.transportistaLoguejat.id;
            }
            else
            {
                idTransportista = null;
            }
            motiuError = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            string _stackTraceError = ex.InnerException == null ? ex.StackTrace : ex.InnerException.StackTrace;
            // An exception that was never thrown has no stack trace.
            stackTraceErrorList = _stackTraceError == null ? null : partirMissatge(_stackTraceError);
            guardarLog();
        }

        // Constructor de Cloud Error
        public cLogger(string resultat)
        {
            // The text is split on "-_-" with empty parts dropped. For example, "Timeout-_-at X"
            // gives ["Timeout", "at X"]: the first part becomes motiuError, and a second part
            // becomes the trace only when there are exactly two parts.
            List<string> cloudError = resultat.Split(new string[] { "-_-" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            accio = "Error";
            descripcio = "Alguna cosa ha anat malament";
            objecteRelList = construirObjecteRelList();
            dataCreacio = DateTime.Now;
            nivell = (int)TipusEntrada.Estandar;
            idTransportista = App.transportistaLoguejat?.id;
            motiuError = cloudError[0];
            if (cloudError.Count() == 2)
            {
                stackTraceErrorList = partirMissatge(cloudError[1]);
            }
            guardarLog();
        }

        /// <summary>
        /// Async void: constructors call this without waiting, so the constructor returns before
        /// the entry is stored or sent.
        /// </summary>
        public async void guardarLog()
        {
            //Això és per guardar el log a la BBDD en local en cas que no disposi de connexió, el registre s'haurà d'exportar per la sincronització.

            if (CrossConnectivity.Current.IsConnected == false)
            {
                esLocal = 1;
                // The id must be assigned before the queue record is built, because that record
                // stores the id as text.
                id = await App.BBDD.guardarLog(this).ConfigureAwait(false);
                // The type name and id let the later upload find this row again.
                Sincronitza aSincronitzar = new Sincronitza(this.GetType().ToString(), id.ToString(), Sincronitza.UPLOAD, "INSERT");
                App.BBDD.SaveSincronitzaAsync(aSincronitzar).Wait();
            }
            else
            {
                try
                {
                    // Any exception while sending is caught and ignored, and no local copy is kept
                    // in that case.
                    await App.LoggerManager.SaveLoggerAsync(this).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Snapshots the app's current selections as labelled sections, each split into
        /// 600-character pieces. These are followed by single entries for the last four objects and
        /// a closing " ///" marker.
        /// </summary>
        private List<string> construirObjecteRelList()
        {
            string json = "";
            List<string> LogList = new List<string> { "Transportista: " };
            json = JsonConvert.SerializeObject(App.transportistaLoguejat).Replace(@"\", "");
            LogList.AddRange(partirMissatge(json));
            LogList.Add(" /// CarregaEscollida: ");
            json = JsonConvert.SerializeObject(App.carregaEscollida).Replace(@"\", "");
            LogList.AddRange(partirMissatge(json));
            LogList.Add(" /// LecturaEscollida: ");
            json = JsonConvert.SerializeObject(App.lecturaEscollida).Replace(@"\", "");
            LogList.AddRange(partirMissatge(json));
            LogList.Add(" /// TransportActual: ");
            json = JsonConvert.SerializeObject(App.transportActual).Replace(@"\", "");
            LogList.AddRange(partirMissatge(json));
            LogList.Add(" /// VehicleEscollit: ");
            json = JsonConvert.SerializeObject(App.vehicleEscollit).Replace(@"\", "");
            LogList.AddRange(partirMissatge(json));
            LogList.Add(" /// CarregaEscollida: " + JsonConvert.SerializeObject(App.carregaEscollida).Replace(@"\", ""));
            LogList.Add(" /// LecturaEscollida: " + JsonConvert.SerializeObject(App.lecturaEscollida).Replace(@"\", ""));
            LogList.Add(" /// TransportActual: " + JsonConvert.SerializeObject(App.transportActual).Replace(@"\", ""));
            LogList.Add(" /// VehicleEscollit: " + JsonConvert.SerializeObject(App.vehicleEscollit).Replace(@"\", ""));
            LogList.Add(" ///");
            return LogList;
        }

        // El missatge es parteix en troncons de 600 caràcters
        private List<string> partirMissatge(string missatge)
        {
            List<string> partitionedMessages = new List<string>();
            if(missatge.Count() <= 600)
            {
                partitionedMessages.Add(missatge);
            }
            else
            {
                for (int i = 0; i < missatge.Count(); i = i + 600)
                {
                    if(missatge.Count() >= (i + 600))
                    {
                        partitionedMessages.Add(missatge.Substring(i, 600));
                    }
                    else
                    {
                        partitionedMessages.Add(missatge.Substring(i, missatge.Count() - i));
                    }
                }
            }
            return partitionedMessages;
        }

        /// <summary>
        /// An entry with a null accio, such as one skipped by the level check or not found by
        /// obteBBDD, returns "OK" without sending anything. Any non-"OK" answer is returned
        /// unchanged, and exceptions become "ERROR".
        /// </summary>
        public async Task<string> publica()
        {
            string sRetorn = "";

            if (accio == null)
            {
                sRetorn = "OK";
            }
            else
            {
                try
                {
                    // A long objecteRel is moved into objecteRelList in 600-character pieces and
                    // the single field is cleared; for example, 1300 characters become three
                    // items.
                    if (objecteRel != null && objecteRel.Length > 600)
                    {
                        objecteRelList = partirMissatge(objecteRel);
                        objecteRel = null;
                    }
                    sRetorn = await App.LoggerManager.SaveLoggerAsync(this);
                    if (sRetorn == "OK")
                    {
                        // The local copy is removed only after the server confirms, so an entry
                        // that fails to send stays stored.
                        App.BBDD.eliminaLogLocal(this.id).Wait();
                    }
                    else
                    {
                        return sRetorn;
                    }
                }
                catch (Exception)
                {
                    return "ERROR";
                }
            }

            return sRetorn;
        }
        /// <summary>
        /// long.Parse throws when id is not numeric. When no row is found, accio stays null, so
        /// publica answers "OK". versioApp and sistemaOperatiu are not copied and keep the values
        /// set by their initialisers.
        /// </summary>
        public void obteBBDD(string id)
        {
           var vLog = App.BBDD.GetLogAsync(long.Parse(id));
            if (vLog == null)
            {
                return;
            }
            this.id = vLog.id;
            accio = vLog.accio;
            descripcio = vLog.descripcio;
            objecteRel = vLog.objecteRel;
            dataCreacio = vLog.dataCreacio;
            nivell = vLog.nivell;
            idTransportista = vLog.idTransportista;
            query = vLog.query;
            motiuError = vLog.motiuError;
            stackTraceError = vLog.stackTraceError;
        }
    }
}
