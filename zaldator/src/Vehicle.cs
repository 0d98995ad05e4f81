/*
 * Holds a vehicle record stored in SQLite and builds the display text that list rows and detail
 * views show from its fields. Several display properties are chained: tePLC and teAmpladaDeBrac
 * test whether plcText and ampladaBracText are empty, and customRowHeight uses those two flags to
 * size a row. Capacity text joins volum to a unit suffix chosen by unitats, with no space between
 * them. obteBBDD loads a stored vehicle by its id and copies it into this instance.
 */
using zaldator;
using SQLite;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace zaldator
{
    /// <summary>
    /// Vehicle; unitats "1" means tonnes and any other value means cubic metres.
    /// </summary>
    public class Vehicle : ObjecteRAM
    {
        public Vehicle()
        {
            // Starting at "0" means a new vehicle shows its capacity in m³ until unitats is set to
            // "1".
            this.unitats = "0";
        }

        [PrimaryKey]
        public long id { get; set; }
        public string matricula { get; set; }
        public float volum { get; set; }
        public string nom { get; set; }
        public string unitats { get; set; }
        public long? idTransportista { get; set; }
        public string beaconID { get; set; }
        public DateTime dataModificacio { get; set; }
        public DateTime? dataBaixa { get; set; }
        public int esLocal { get; set; }
        public decimal? ampladaBrac { get; set; }
        public string idPLC { get; set; }
        public int? radiRoda { get; set; }
        public int? puntsRoda { get; set; }
        public int margeMinimCalibracio { get; set; }
        public int margeMaximCalibracio { get; set; }
        public int tipusCarretó { get; set; }
        public string alias { get; set; }
        public bool actiu { get; set; }
        // Other names of volum: what NouVehiclePage writes is the vehicle's capacity
        [Ignore, Newtonsoft.Json.JsonIgnore]
        public double volumAmbPunyo { get => volum; set => volum = (float)value; }
        [Ignore, Newtonsoft.Json.JsonIgnore]
        public double volumAmbPunyoAux { get => volum; set => volum = (float)value; }
        public double? nivellGasoil { get; set; }
        public bool girAutomatic { get; set; }
        public string memoMatricula { get; set; }

        public string nomBoto
        {
            get
            {
                // A null nom joins as an empty string, giving just "Vehicle: ".
                return "Vehicle: " + nom;
            }
        }
        public string beaconIdStr
        {
            get
            {
                // For an id of "ABCDEF", Substring(2, 3) gives "Beacon: CDE"; a null, empty or
                // whitespace id takes the else branch.
                if (!string.IsNullOrWhiteSpace(beaconID))
                {
                    // Shows three characters, ending one before the last, so the id must have at
                    // least four characters.
                    return "Beacon: " + beaconID.Substring(beaconID.Length - 4, 3);
                }
                else
                {
                    return "Beacon: -";
                }
            }
        }
        public bool teBeacon
        {
            get
            {
                // Uses the same test as beaconIdStr, so the flag and the text always agree.
                return !string.IsNullOrWhiteSpace(beaconID);
            }
        }
        public string volumStr
        {
            get
            {
                return "Capacitat: " + this.volumText;
            }
        }
        public string matriculaStr
        {
            get
            {
                // Unlike infoVehicle, the plate is not trimmed here, and a null or empty plate
                // shows "-".
                return "Matrícula: " + (string.IsNullOrEmpty(matricula)? "-" : matricula);
            }
        }
        public string infoVehicle
        {
            get
            {
                // (char)179 is the superscript three, so a volum of 12.5 with unitats "1" ends in
                // "Volum: 12.5Tn", and with any other unitats ends in "Volum: 12.5m³"; the number
                // follows the current culture's decimal separator.
                return "Nom: " + this.nom + "\nMatrícula: " + (string.IsNullOrEmpty(matricula)? "Sense matrícula" : matricula.Trim()) + "\nVolum: " + this.volum + (this.unitats == "1"? "Tn" : "m" + (char)179);
            }
        }

        public string volumText
        {
            get
            {
                // Same suffix rule as infoVehicle, so 8 with unitats "0" gives "8m³".
                return this.volum + (this.unitats == "1" ? "Tn" : "m" + (char)179);
            }
        }
        public string ampladaBracText
        {
            get
            {
                if (ampladaBrac == null)
                {
                    return "";
                }
                else
                {
                    // The decimal is written in the current culture, so 2.5 may show as "2,5m"
                    // under a comma-decimal culture.
                    return "Amplada del braç: " + ampladaBrac.ToString() + "m";
                }
            }
        }
        public bool teAmpladaDeBrac
        {
            get
            {
                // True exactly when ampladaBrac has a value, since a non-null width always
                // produces non-empty text.
                return ampladaBracText != "";
            }
        }
        public string ampladaBracText2
        {
            get
            {
                if (ampladaBrac == null)
                {
                    // Unlike ampladaBracText, a missing width gives a message here instead of an
                    // empty string.
                    return "Amplada del braç no entrada";
                }
                else
                {
                    return "Amplada braç: " + ampladaBrac.ToString() + "m";
                }
            }
        }
        public string plcText
        {
            get
            {
                if (string.IsNullOrEmpty(idPLC))
                {
                    return "";
                }
                else
                {
                    return "PLC Assignat: " + idPLC;
                }
            }
        }
        public bool tePLC
        {
            get
            {
                // idPLC is tested with IsNullOrEmpty, so a whitespace-only id still counts as an
                // assigned PLC and keeps its row.
                return plcText != "";
            }
        }
        /// <summary>
        /// Starts from a 150 base and drops 22 for each hidden row (PLC, arm width), giving 150,
        /// 128 or 106.
        /// </summary>
        public int customRowHeight
        {
            get
            {
                int customRowHeight = 150;

                if (!tePLC)
                {
                    customRowHeight -= 22;
                }
                if (!teAmpladaDeBrac)
                {
                    customRowHeight -= 22;
                }
                return customRowHeight;
            }
        }
        public async Task<string> publica()
        {
            // No data is sent and nothing is awaited; callers always get "OK".
            return "OK";
        }
        public async void obteBBDD(string id)
        {
            // Blocking cannot deadlock: GetVehicleAsync does not resume on the caller's thread. Every
            // stored column is copied.
            Vehicle registreRecuperat = App.BBDD.GetVehicleAsync(Int64.Parse(id)).Result;
            // Fields are overwritten one by one, so an exception partway through would leave this
            // instance partly updated.
            this.id = registreRecuperat.id;
            this.matricula = registreRecuperat.matricula;
            this.volum = registreRecuperat.volum;
            this.nom = registreRecuperat.nom;
            this.unitats = registreRecuperat.unitats;
            this.idTransportista = registreRecuperat.idTransportista;
            this.beaconID = registreRecuperat.beaconID;
            this.esLocal = registreRecuperat.esLocal;
            this.ampladaBrac = registreRecuperat.ampladaBrac;
            this.idPLC = registreRecuperat.idPLC;
            this.dataModificacio = registreRecuperat.dataModificacio;
            this.dataBaixa = registreRecuperat.dataBaixa;
            this.radiRoda = registreRecuperat.radiRoda;
            this.puntsRoda = registreRecuperat.puntsRoda;
            this.margeMinimCalibracio = registreRecuperat.margeMinimCalibracio;
            this.margeMaximCalibracio = registreRecuperat.margeMaximCalibracio;
            this.tipusCarretó = registreRecuperat.tipusCarretó;
            this.alias = registreRecuperat.alias;
            this.actiu = registreRecuperat.actiu;
            this.nivellGasoil = registreRecuperat.nivellGasoil;
            this.girAutomatic = registreRecuperat.girAutomatic;
            this.memoMatricula = registreRecuperat.memoMatricula;
        }
    }
}
