/*
 * Represents one load row stored through SQLite-net and serialized with Newtonsoft.Json, keyed by
 * place type, place and transport. Its unit-dependent display properties read the globally
 * selected App.vehicleEscollit to choose between tonnes and cubic metres. They are kept out of
 * both the table and the JSON.
 */
using Newtonsoft.Json;
using SQLite;
using System;

namespace zaldator
{
    public class Carrega : ICloneable
    {

        public Carrega()
        { }

        /// <summary>
        /// Sets dataHora from App.obtenirDataHoraInici rather than taking it as an argument;
        /// esLocal and the DARP fields keep their defaults.
        /// </summary>
        public Carrega(long _idlloc, int _idTipusLloc,  long _idTransport, long _idLectura, float? _quantitat)
        {
            idLloc = _idlloc;
            idTipusLloc = _idTipusLloc;
            idTransport = _idTransport;
            idLectura = _idLectura;
            dataHora = App.obtenirDataHoraInici();
            quantitatCarregada = _quantitat;

        }

        public long idTransport { get; set; }

        public long idLloc { get; set; }

        public int idTipusLloc { get; set; }



        public long? idLectura { get; set; }

        public DateTime? dataHora { get; set; }

        public float? quantitatCarregada { get; set; }

        public int esLocal { get; set; }

        public double? valorNTotal { get; set; }

        public string subtipusProducte { get; set; }

        public long? idOrigenDARP { get; set; }

        public bool haDeSincronitzarDARP { get; set; }

        public bool sincronitzadaDARP { get; set; }

        /// <summary>
        /// Composite key "type-place-transport", e.g. idTipusLloc 2, idLloc 15, idTransport 7 gives
        /// "2-15-7"; changing any of the three changes the row's identity.
        /// </summary>
        [PrimaryKey]
        public string id { get { return (idTipusLloc + "-" + idLloc.ToString() + "-" + idTransport.ToString()); } }

        /// <summary>
        /// [Ignore] only keeps these out of the SQLite table; without [JsonIgnore] they still go
        /// into the JSON.
        /// </summary>
        [Ignore]
        public string nomLloc { get; set; }

        [Ignore]
        public string nomPareLloc { get; set; }
        [Ignore]
        public string infoCarrega { get; set; }
        [Ignore]
        public string nomTipusProducte { get; set; }

        [JsonIgnore]
        [Ignore]
        public string quantitatLabel
        {
            get
            {
                string exp = "³";

                // unitats of the selected vehicle is parsed as an integer: 0 means cubic metres,
                // any other value means tonnes.
                if (int.Parse(App.vehicleEscollit.unitats) != 0)
                {
                    return "Tn: ";
                }
                else return "m" + exp + ": ";
            }
            }

        [JsonIgnore]
        [Ignore]
        public string qtatAmbUnitats
        {
            get
            {
                string exp = "³";
                return (quantitatCarregada.HasValue ? quantitatCarregada.ToString() : "-") + (int.Parse(App.vehicleEscollit.unitats) == 0 ? "m" + exp : "Tn");
            }
        }

        [JsonIgnore]
        [Ignore]
        public string calculKgNText
        {
            get
            {
                // Multiplies the N value per unit by the loaded quantity and rounds to two
                // decimals, e.g. 3.456 × 2 = 6.912 gives "6.91 KgN"; the decimal separator follows
                // the current culture.
                if (valorNTotal == null || quantitatCarregada == null)
                    return "- KgN";
                else
                {
                    var value = valorNTotal * quantitatCarregada;
                    return Math.Round((decimal)value.Value, 2).ToString() + " KgN";
                }
            }
        }

        [Ignore]
        public Lectura lectura { get; set; }

        [Ignore]
        public Lloc llocCarrega { get; set; }

        [Ignore]
        public string idCompostaLloc { get { return idTipusLloc.ToString() + "-" + idLloc.ToString(); } }


        /// <summary>
        /// Shallow copy: the lectura and llocCarrega references are shared with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
