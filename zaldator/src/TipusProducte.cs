/*
 * Describes a product type by tipus and subtipus and maps numeric product codes to the display
 * names used by the site views.
 */
using Newtonsoft.Json;
using System;

namespace zaldator
{
    public partial class TipusProducte
    {
        public string tipus { get; set; }
        public string subtipus { get; set; }
        public float valorNxTn { get; set; }
        public float valorPxTn { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public string textMostrar {
            // The "Adob Mineral" and "Manual" types ask for a value to be entered by hand; any
            // other type shows its subtipus as the default.
            get
            {
                if (tipus == "Adob Mineral" || tipus == "Manual")
                {
                    return "Entrar valor manual";
                }
                else
                {
                    return "Valor predeterminat: " + subtipus;
                }
            }
        }

        /// <summary>
        /// A null code, or any code outside the four listed, throws, so callers must pass a valid
        /// code; Lloc.nomTipusProducte filters out only null.
        /// </summary>
        internal static string obteNomProducteSegonsCodi(int? tipusProducte)
        {
            if (tipusProducte != null)
            {
                switch (tipusProducte)
                {
                    case (int)EnumTipusProducte.Puri:
                        return "Purí";
                    case (int)EnumTipusProducte.Fem:
                        return "Fem";
                    case (int)EnumTipusProducte.Gallinassa:
                        return "Gallinassa";
                    case (int)EnumTipusProducte.AdobMineral:
                        return "Adob Mineral";
                    default:
                        break;
                }
            }
            throw new Exception("El Punt de càrrega escollit no té Tipus Producte");
        }
    }
}
