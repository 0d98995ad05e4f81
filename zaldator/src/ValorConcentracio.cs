using System;
using SQLite;

namespace zaldator
{
    /// <summary>
    /// Nutrient values of a slurry type for one conductivity (CE), from the concentration table.
    /// </summary>
    public class ValorConcentracio
    {
        [PrimaryKey]
        public long id { get; set; }
        public int CE { get; set; }
        public string tipusPuri { get; set; }
        public double Ntotal { get; set; }
        public double Namoniacal { get; set; }
        public double P205 { get; set; }
        public double K20 { get; set; }
        public DateTime dataCreacio { get; set; }
    }
}
