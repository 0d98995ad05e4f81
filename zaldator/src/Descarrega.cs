/*
 * Represents one discharge row stored through SQLite-net and exchanged as JSON, keyed by place
 * type, place or SIGPAC enclosure, and transport. Nutrient amounts, concentrations and per-hectare
 * doses are plain stored values, and nothing here derives one from another. Display properties
 * read App.vehicleEscollit to show either the tonnes or the cubic-metre amount. Group membership
 * is judged from nomAgrupacio.
 */
using Newtonsoft.Json;
using SQLite;
using System;

namespace zaldator
{
    public class Descarrega :ICloneable
    {
    public Descarrega(){}

    /// <summary>
    /// superficie is the only nutrient-side value set here; _idRecinteSIGPAC matters when _idLloc
    /// is 0, since the key then uses it in place of the place id.
    /// </summary>
    public Descarrega(long _idLloc, int _idTipusLloc, float _sup, long _idTransport, string _idRecinteSIGPAC = null, string _idDescarregaAgrupada = null)
        {
            this.idLloc = _idLloc;
            this.idTipusLloc = _idTipusLloc;
            this.idTransport = _idTransport;
            this.superficie = _sup;
            this.idRecinteSIGPAC = _idRecinteSIGPAC;
            this.idDescarregaAgrupada = _idDescarregaAgrupada;
        }

       
        public long idLloc { get; set; }

        public int idTipusLloc { get; set; }

        public long idTransport { get; set; }

        public string nomPareLloc { get; set; }

        public DateTime? data { get; set; }

        public long? idCultiu { get; set; }

        public DateTime? dataCultiu { get; set; }


        /// <summary>
        /// Amounts exist in both tonnes and cubic metres; the display properties pick one by the
        /// vehicle's unitats and ignore the other.
        /// </summary>
        public float? aplicacioTones { get; set; }


        public float? aplicacioM3 { get; set; }

        public float? concentracioKgN_T { get; set; }

        public float? concentracioKgN_M3 { get; set; }

        public float? concentracioKgP_T { get; set; }
        public float? concentracioKgP_M3 { get; set; }

        public float? concentracioKgK_T { get; set; }
        public float? concentracioKgK_M3 { get; set; }
        public float? aplicacioKgN { get; set; }

        public float? aplicacioKgP { get; set; }

        public float? aplicacioKgK { get; set; }

        public float? superficie { get; set; }

        public float? aplicacioKgN_ha { get; set; }

        public float? aplicacioKgP_ha { get; set; }

        public float? aplicacioKgK_ha { get; set; }

        public int esLocal { get; set; }

        public string nomLloc { get; set; }

        public string nomAgrupacio { get; set; }

        public string idDescarregaAgrupada { get; set; }

        public long? idDestiDARP { get; set; }

        public bool haDeSincronitzarDARP { get; set; }

        public bool sincronitzadaDARP { get; set; }

        public string idRecinteSIGPAC { get; set; }

        public bool zv { get; set; }

        [Ignore]
        public Lloc llocDescarrega { get; set; }

        /// <summary>
        /// When idLloc is 0 the middle part is idRecinteSIGPAC, e.g. type 3, SIGPAC "A1", transport
        /// 9 gives "3-A1-9"; with both missing the middle part is empty, as in "3--9".
        /// </summary>
        [PrimaryKey]
        public string id { get { return (idTipusLloc + "-" + (idLloc == 0 ? idRecinteSIGPAC : idLloc.ToString()) + "-" + idTransport.ToString()); } }


        [Ignore]
        public string infoDescarrega {
        // Returns an empty string when no vehicle is selected; otherwise e.g. nomLloc "Camp",
        // aplicacioM3 12 and unitats "0" give "Camp - 12 m³", and a null amount leaves a blank
        // before the unit.
        get 
            {
                string res = "";
                if (App.vehicleEscollit == null) return res;
                string exp = "³";
                string u = int.Parse(App.vehicleEscollit.unitats) == 0 ? "m" + exp : "Tn";
                if (int.Parse(App.vehicleEscollit.unitats) == 0)
                {
                    res = nomLloc + " - " + aplicacioM3.ToString() + " " + u;
                }
                else res = nomLloc + " - " + aplicacioTones.ToString() + " " + u;

                // Any non-null nomAgrupacio, even an empty one, appends the suffix, while
                // estaEnAgrupacio treats an empty name as ungrouped.
                if (nomAgrupacio != null)
                    res += " - Agrupació: " + nomAgrupacio;

                return res;

            }
        }


        [JsonIgnore]
        [Ignore]
        public string quantitatLabel
        {
            get
            {
                string exp = "³";

                if (int.Parse(App.vehicleEscollit.unitats) != 0)
                {
                    return "Tn: ";
                }
                else return "m" + exp + ": ";
            }
        }

        [JsonIgnore]
        [Ignore]
        public float? quantitatText
        {
            get
            {
                if (int.Parse(App.vehicleEscollit.unitats) == 0)
                {
                    return aplicacioM3;
                }
                else return aplicacioTones;
            }
        }

        [JsonIgnore]
        [Ignore]
        public string quantitatTextAmbUnitats
        {
            get
            {
                string exp = "³";
                // No space before the unit, and " - " stands in for a missing amount, e.g. 8.5
                // tonnes shows "8.5Tn".
                return int.Parse(App.vehicleEscollit.unitats) == 0 ? (aplicacioM3.HasValue ? aplicacioM3.ToString() : " - ") + "m" + exp : (aplicacioTones.HasValue ? aplicacioTones.ToString() : " - ") + "Tn";
            }
        }


        [JsonIgnore]
        [Ignore]
        public string calculKgNText
        {
            get
            {
                // Shows the stored aplicacioKgN as is, without the multiplication and rounding
                // that Carrega uses.
                if (aplicacioKgN == null)
                    return "- KgN";              
                else
                {
                    return aplicacioKgN.ToString() + " KgN";
                }
            }
        }

        [JsonIgnore]
        [Ignore]
        public bool estaEnAgrupacio { get { return !string.IsNullOrEmpty(this.nomAgrupacio); } }

        /// <summary>
        /// Always uses idLloc, so a SIGPAC-only discharge gives "type-0" here even though its id
        /// uses the enclosure.
        /// </summary>
        [Ignore]
        public string idCompostaLloc { get { return idTipusLloc.ToString() + "-" + idLloc.ToString(); } }

        /// <summary>
        /// Shallow copy; llocDescarrega is shared with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
