/*
 * Holds one reading and the nutrient figures derived from it, stored through SQLite-net.
 * calculaValors turns lectura1 into CE and resolves tipusPuri from a list index or name. It then
 * looks up the matching ValorConcentracio in App.BBDD and either fills the nitrogen, phosphorus,
 * potassium, economic and application figures or clears them. assignaTipusPuriSegonsValorIData
 * instead picks tipusPuri from the reading's values and date.
 */
using System;
using System.Collections.Generic;
using SQLite;
using System.Threading.Tasks;

namespace zaldator
{
    public class Lectura
    {
        public Lectura()
        {
            // Default "0" is read by convertIndexToTipusPuri as index 0 of the list and by
            // esPurinsManual as purins.
            tipusPuri = "0";
        }

        [PrimaryKey]
        public long id { get; set; }

        public float? lectura1 { get; set; }

        public float? lectura2 { get; set; }
        public float? lectura3 { get; set; }

        public int CE { get; set; }

        public double P205 { get; set; }

        public DateTime? dataHora { get; set; }
        [Ignore]
        public string dataHoraToString => dataHora?.ToString("dd/MM/yyyy HH:mm");

        public double? valorFosfor { get; set; }

        public double? valorPotassi { get; set; }

        public double? valorNitrogenTotal { get; set; }

        public double? valorNitrogenAmoniacal { get; set; }

        public double? valorEconomicFertilitzant { get; set; }

        public double? aplicacioZV { get; set; }

        public double? aplicacioZNV { get; set; }

        public string tipusPuri { get; set; }

        public long? idTransportista { get; set; }

        public long? idLloc { get; set; }

        public int? idTipusLloc { get; set; }

        public int esLocal { get; set; }

        /// <summary>
        /// Not stored in the table and not set by this class.
        /// </summary>
        [Ignore]
        public double? cubesHAZV { get; set; }

        [Ignore]
        public double? cubesHAZNV { get; set; }

        [Ignore]
        public double? dosiAplicacioZV { get; set; }

        [Ignore]
        public double? dosiAplicacioZNV { get; set; }

        [Ignore]
        public double? costAdobZV { get; set; }

        [Ignore]
        public double? costAdobZNV { get; set; }

        [Ignore]
        public double? kgnCarregats { get; set; }

        [Ignore]
        public double? valorEconomicTotal { get; set; }


        public async Task publica()
        {
            await App.BBDD.SaveLecturaAsync(this);
        }

        /// <summary>
        /// lectura1 must have a value before this runs, because .Value throws on null.
        /// </summary>
        public void calculaValors(List<string> llista)
        {
            // Math.Round on decimal rounds halves to even, so 12.5 gives 12 and 13.5 gives 14.
            CE = (int)Math.Round((decimal)lectura1.Value);
            // "No Definit" is kept as is; anything else is replaced by a list entry or "Error".
            tipusPuri = tipusPuri == "No Definit" ? tipusPuri : convertIndexToTipusPuri(llista);

            // Skipping the lookup for "No Definit" sends control to the else branch, which keeps
            // any existing valorNitrogenTotal.
            ValorConcentracio valor = tipusPuri == "No Definit" ? null : App.BBDD.GetConcentracioAsync(this.CE, tipusPuri);


            if (valor != null)
            {
                P205 = valor.P205;
                valorNitrogenTotal = Math.Round(valor.Ntotal, 2);
                valorNitrogenAmoniacal = Math.Round(valor.Namoniacal, 2);
                valorFosfor = Math.Round(P205, 2);
                valorPotassi = Math.Round(valor.K20, 2);
                calculaValorEconomicFertilitzant(this.tipusPuri, "Purí");
                // Constants are divided by the nitrogen total, e.g. a total of 4 gives 42.5 and
                // 47.5; a null total gives null and a zero total gives infinity.
                aplicacioZV = 170 / this.valorNitrogenTotal;
                aplicacioZNV = 190 / this.valorNitrogenTotal;
            }
            else
            {   if(tipusPuri == "No Definit")
                {
                    // The economic value falls to the "No Definit" case, and the application
                    // figures reuse whatever valorNitrogenTotal already holds.
                    calculaValorEconomicFertilitzant(tipusPuri, "Purí");
                    aplicacioZV = 170 / this.valorNitrogenTotal;
                    aplicacioZNV = 190 / this.valorNitrogenTotal;
                }
                else
                {
                    // A known type without a matching concentration, or "Error", clears every
                    // derived figure; CE and P205 keep their values.
                    valorNitrogenTotal = null;
                    valorNitrogenAmoniacal = null;
                    valorFosfor = null;
                    valorPotassi = null;
                    valorEconomicFertilitzant = null;
                    aplicacioZV = null;
                    aplicacioZNV = null;
                }
            }           
        }

        /// <summary>
        /// Only "Vaca de llet" depends on tipus ("Fem" gives 32, anything else 18); any subtipus
        /// not listed falls to the default of 18, the same as "Manual" and "No Definit".
        /// </summary>
        public void calculaValorEconomicFertilitzant(string subtipus = "No Definit", string tipus = "Purí")
        {

            switch (subtipus)
            {
                case "Boví de cria":
                    valorEconomicFertilitzant = 44;
                    break;

                case "Vaca de carn":
                    valorEconomicFertilitzant = 16;
                    break;

                case "Vaca de llet":
                    valorEconomicFertilitzant = tipus == "Fem" ? 32 : 18;
                    break;
                case "Vedell d'engreix":
                    valorEconomicFertilitzant = 44;
                    break;

                case "Gallina ponedora":
                    valorEconomicFertilitzant = 62;
                    break;
                case "Pollastre d'engreix":
                    valorEconomicFertilitzant = 112;
                    break;

                case "Boví vedells":
                    valorEconomicFertilitzant = 18;
                    break;
                case "Porcí cicle tancat":
                    valorEconomicFertilitzant = 14;
                    break;
                case "Porcí engreix":
                    valorEconomicFertilitzant = 23;
                    break;

                case "Porcí garrins":
                    valorEconomicFertilitzant = 14;
                    break;

                case "Porcí reproductora":
                    valorEconomicFertilitzant = 12;
                    break;

                case "Boví llet fracció líquida":
                case "Porcí fracció líquida":
                    valorEconomicFertilitzant = 15;
                    break;

                case "Manual":
                case "No Definit":
                    valorEconomicFertilitzant = 18;
                    break;

                default:
                    valorEconomicFertilitzant = 18;
                    break;

            }

        }

        internal void assignaTipusPuriSegonsValorIData()
        {

            // With no lectura1 the current tipusPuri is left unchanged; a failed lookup sets "No
            // Definit", which calculaValors later keeps.
            if(this.lectura1 != null)
            {
                ValorConcentracio val = App.BBDD.obteValorConcentracioSegonsValorsIDataLectura(this);
                this.tipusPuri = val == null ? "No Definit" : val.tipusPuri;
            }          
        }

        private string convertIndexToTipusPuri(List<string> llista)
        {
            // "0" maps to index 0 and a non-zero integer string to that index, e.g. "2" returns
            // llista[2]; a string that doesn't parse ends at -1 and is matched by name, with an
            // unknown name returning "Error". A numeric index must lie inside the list.
            int res = tipusPuri == "0" ? 0 : -1;
            if (res == -1)
            {
                int.TryParse(tipusPuri, out res);
                res = res == 0 ? -1 : res;
            }

            if (res != -1)
                return llista[res];

            else
            {
                var found = llista.Find(x => x == tipusPuri);
                if (String.IsNullOrEmpty(found)) return "Error";
                else return found;
            }
        }

        public string construccioLectures()
        {
            // Empty string when lectura1 is null.
            return lectura1.ToString();
        }

        public bool esPurinsManual
        {
            get
            {
                // True for a purins type (or the unset "0") that has a nitrogen total but no
                // lectura1.
                return (tipusPuri == "Purins" || tipusPuri == "0") && (!lectura1.HasValue && this.valorNitrogenTotal.HasValue);
            }
        }

        public bool noEsPurinsManual
        {
            get
            {
                return !esPurinsManual;
            }
        }
    }
}
