/*
 * Plain holder of string fields plus the integer CodiSoci, with no storage attributes or
 * behaviour; every value is set and read by callers.
 */
using System.Xml.Serialization;

namespace zaldator
{
    public class Granja
    {
        public string Codi { get; set; }

        public string CodiAlt { get; set; }
        public string Direccio { get; set; }

        public string Nom { get; set; }

        public string Poblacio { get; set; }

        public string CodiPostal { get; set; }

        public string Lots { get; set; }

        public int CodiSoci { get; set; }

        public string MarcaOficial { get; set; }

        public string NomSoci { get; set; }

        public string Telefon { get; set; }

    }
}
