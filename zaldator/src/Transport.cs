/*
 * Represents one transport with its vehicle, loads and unloads, stored in SQLite and handed to
 * App.TransportManager for saving. Its state is encoded by tancat and esLocal together, and the
 * derived flags read them for the views. publica first splits the polygon text of any new
 * unloading site, then sends the transport and reduces the outcome to "OK" or "ERROR" with cLogger
 * entries. obteBBDD refills an instance from the assembled database record. Most list and display
 * members carry Ignore, so only the scalar columns reach the table.
 */
using zaldator;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace zaldator
{
    public class Transport : ObjecteRAM
    {
        [PrimaryKey]
        public long id { get; set; }
        public DateTime? dataHoraInici { get; set; }
        public DateTime? dataHoraFi { get; set; }
        public long? idVehicle { get; set; }
        public int? idTransportista { get; set; }
        public bool tancat { get; set; }
        public int esLocal { get; set; }
        [Ignore]
        public DateTime? dataBaixa { get; set; }
        [Ignore]
        public string horaIniciFormatada { get; set; }
        [Ignore]
        public string duracio { get; set; }
        [Ignore]
        public float quantitat { get; set; }
        [Ignore]
        public string unitats { get; set; }
        [Ignore]
        public string origens { get; set; }
        [Ignore]
        public string destins { get; set; }
        [Ignore]
        public float mitjanaN { get; set; }
        [JsonIgnore]
        [Ignore]
        public bool transportTancatSync
        {
            // esLocal 0 with tancat means closed and synced, esLocal 1 with tancat means closed
            // but not synced, and esLocal 1 without tancat means in progress; esLocal 0 without
            // tancat matches none of the three.
            get
            {
                return (esLocal == 0 && tancat);
            }
        }
        [JsonIgnore]
        [Ignore]
        public bool transportTancatNoSync
        {
            get
            {
                return (esLocal == 1 && tancat);
            }
        }
        [JsonIgnore]
        [Ignore]
        public bool transportEnCurs
        {
            get
            {
                return (esLocal == 1 && tancat == false);
            }
        }
        [JsonIgnore]
        [Ignore]
        public bool teVehicleAssignat
        {
            // vehicle starts as a new Vehicle, so a fresh Transport counts as having one until
            // vehicle is set to null.
            get
            {
                return vehicle != null;
            }
        }
        [JsonIgnore]
        [Ignore]
        public bool noTeVehicleAssignat
        {
            get
            {
                return vehicle == null;
            }
        }
        [JsonIgnore]
        [Ignore]
        public string quantitatText
        {
            get
            {
                return quantitat + " " + unitats;
            }
        }
        [JsonIgnore]
        [Ignore]
        public string mitjanaNUnitatsText
        {
            get
            {
                return "   KgN/" + unitats + ": ";
            }
        }

        [Ignore]
        public bool carregaHaDeSincronitzarDARP
        {
            get
            {
                // Only the first load decides the sync state. The Count check comes first, so an
                // empty list gives false instead of an index error, and the two flags below are
                // false whenever this one is.
                return this.carregues.Count > 0 && carregues[0].haDeSincronitzarDARP;
            }
        }
        [Ignore]
        public bool carregaSincronitzadaDARP
        {
            get
            {
                return (this.carregaHaDeSincronitzarDARP && this.carregues[0].sincronitzadaDARP);
            }
        }
        [Ignore]
        public bool carregaNoSincronitzadaDARP
        {
            get
            {
                return (this.carregaHaDeSincronitzarDARP && this.carregues[0].sincronitzadaDARP == false);
            }
        }
        [Ignore]
        public bool descarregaHaDeSincronitzarDARP
        {
            get
            {
                // Same rule as the load flags, applied to the first unload.
                return this.descarregues.Count > 0 && descarregues[0].haDeSincronitzarDARP;
            }
        }
        [Ignore]
        public bool descarregaSincronitzadaDARP
        {
            get
            {
                return (this.descarregaHaDeSincronitzarDARP && this.descarregues[0].sincronitzadaDARP);
            }
        }
        [Ignore]
        public bool descarregaNoSincronitzadaDARP
        {
            get
            {
                return (this.descarregaHaDeSincronitzarDARP && this.descarregues[0].sincronitzadaDARP == false);
            }
        }

        /// <summary>
        /// carregues and carreguesObs are separate collections, so filling one does not fill the
        /// other.
        /// </summary>
        [Ignore]
        public List<Carrega> carregues { get; set; } = new List<Carrega>();
        [Ignore]
        public ObservableCollection<Carrega> carreguesObs { get; set; } = new ObservableCollection<Carrega>();
        [Ignore]
        public List<Descarrega> descarregues { get; set; } = new List<Descarrega>();
        [Ignore]
        public ObservableCollection<Descarrega> descarreguesObs { get; set; } = new ObservableCollection<Descarrega>();
        [Ignore]
        public Vehicle vehicle { get; set; } = new Vehicle();

        public TipusTransport tipusTransport { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool finalitzatTransportManual { get; set; }
        [Ignore]
        public long idTransportExtern { get; set; }
        [Ignore]
        [JsonIgnore]
        public Lectura lecturaTransport { get; set; }
        [Ignore]
        [JsonIgnore]
        public string horaInici => dataHoraInici?.ToString("HH:mm");
        /// <summary>
        /// Reads the logged-in carrier rather than idTransportista, so it shows the current user's
        /// name for any transport.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string conductor => App.transportistaLoguejat?.nom;
        [Ignore]
        [JsonIgnore]
        public string estatTransport => tancat ? "Tancat" : "En curs";
        [Ignore]
        [JsonIgnore]
        public string codiReferencia => id.ToString();

        public Transport()
        {
        }

        /// <summary>
        /// A copy of the transport with its vehicle, loads and unloads; the id is copied only when
        /// ambId is true.
        /// </summary>
        public Transport(Transport origen, bool ambId)
        {
            id = ambId ? origen.id : 0;
            dataHoraInici = origen.dataHoraInici;
            dataHoraFi = origen.dataHoraFi;
            idVehicle = origen.idVehicle;
            idTransportista = origen.idTransportista;
            tancat = origen.tancat;
            esLocal = origen.esLocal;
            tipusTransport = origen.tipusTransport;
            // vehicle and the load and unload objects are shared with origen; only the two lists
            // are new, so adding to the copy's list leaves origen unchanged, while editing an item
            // changes both. The observable collections and display fields keep their defaults.
            vehicle = origen.vehicle;
            carregues = new List<Carrega>(origen.carregues);
            descarregues = new List<Descarrega>(origen.descarregues);
        }

        /// <summary>
        /// Returns "OK" only when SaveTransportAsync answers exactly "OK"; any other answer, or an
        /// exception, is logged and gives "ERROR".
        /// </summary>
        public async Task<string> publica()
        {
            string resposta;
            string respostaSTR = "";
            string motiuError = "";
            string stackTrace = "";
            try
            {
                //Si és crearem els sync de les descarregues per fer servir amb PHP
                foreach (var item in this.descarregues)
                {
                    // Only unloading sites with id 0 get their infoMaps split, into chunks of at
                    // most 5000 characters: 12000 characters become 5000, 5000 and 2000. A null
                    // infoMaps throws here and ends in the catch as "ERROR".
                    if (item.llocDescarrega != null && item.llocDescarrega.id == 0)
                    {
                        item.llocDescarrega.infoMapsLlista = new List<string>();
                        for (int i = 0; i < item.llocDescarrega.infoMaps.Length; i += 5000)
                        {
                            int length = (i + 5000 > item.llocDescarrega.infoMaps.Length) ? item.llocDescarrega.infoMaps.Length - i : 5000;
                            item.llocDescarrega.infoMapsLlista.Add(item.llocDescarrega.infoMaps.Substring(i, length));
                        }
                    }
                }
                new cLogger("Inici Crear Sincronització Transport", DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                respostaSTR = await App.TransportManager.SaveTransportAsync(this);
                if (respostaSTR == "OK")
                {
                    new cLogger("Fi Sincronització Transport", "El transport tancat ja està sincronitzat", this, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id);
                    resposta = respostaSTR; //El transport ja s'ha sincronitzat i no és necessari el posteriorment s'ha de fer Put amb la resposta del servidor per si hi ha hagut usuaris nous o es necessita omplir camp id de transport
                }
                else
                {
                    // A failure answer that carries the "-_-" delimiter splits into a reason and a
                    // stack trace, e.g. "Timeout-_-at X" gives "Timeout" and "at X"; without the
                    // delimiter both stay empty. Text after a second delimiter is dropped.
                    if (respostaSTR.Contains("-_-"))
                    { //Si la resposta té el delimitador, és que és un missatge complet
                        var caractersSeparats = respostaSTR.Split(new string[] { "-_-" },  StringSplitOptions.None);
                        var caractersSeparatsLlista = new List<string>(caractersSeparats);
                        motiuError = caractersSeparatsLlista[0];
                        stackTrace = caractersSeparatsLlista[1];
                    }
                    new cLogger("Error a Fi Crear Sincronització Transport - APP", "El transport tancat, al tornar Internet s'ha de sincronitzar", this, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id, motiuError, stackTrace);
                    resposta = "ERROR";
                }
            }
            catch (Exception e)
            {
                new cLogger("Error a Fi Crear Sincronització Transport - APP", "El transport tancat, al tornar Internet s'ha de sincronitzar", this, DateTime.Now, (int)cLogger.TipusEntrada.Estandar, App.transportistaLoguejat.id, e.Message, e.StackTrace);
                resposta = "ERROR";
            }
            return resposta;
        }

        /// <summary>
        /// id must parse as a long, or Int64.Parse throws. Fields come from the stored record, and
        /// vehicle and the lists are taken by reference, not copied. An idTransportista of 0 is
        /// replaced by the logged-in carrier's id, while null is kept.
        /// </summary>
        public void obteBBDD(string id)
        {
            Transport registreRecuperat = App.BBDD.GetTransportMontatAsync(Int64.Parse(id));
            this.id = registreRecuperat.id;
            this.dataHoraInici = registreRecuperat.dataHoraInici;
            this.dataHoraFi = registreRecuperat.dataHoraFi;
            this.idVehicle = registreRecuperat.idVehicle;
            this.tancat = registreRecuperat.tancat;
            this.esLocal = registreRecuperat.esLocal;
            this.tipusTransport = registreRecuperat.tipusTransport;
            this.idTransportista = registreRecuperat.idTransportista == 0 ? (int)App.transportistaLoguejat.id : registreRecuperat.idTransportista;
            this.vehicle = registreRecuperat.vehicle;
            this.carregues = registreRecuperat.carregues; 
            this.descarregues = registreRecuperat.descarregues;
        }
    }
}
