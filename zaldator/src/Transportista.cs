/*
 * Holds the carrier account kept in the local database and its session helpers: estaLoguejat
 * returns the stored carrier from App.BBDD, and tancarSessio empties that database.
 */
using System;
using SQLite;

namespace zaldator
{
    public class Transportista
    {
        public Transportista()
        {
            // nom, email and password start as empty strings, while the other strings start as
            // null.
            this.nom = "";
            this.email = "";
            this.password = "";
        }
        [PrimaryKey]
        public long id { get; set; }
        public string nom { get; set; }
        public string nif { get; set; }
        public string email { get; set; }
        public string password { get; set; }
        public string usuariAP { get; set; }
        public float? preuHora { get; set; }
        public float? preuViatge { get; set; }
        public int nivellLog { get; set; }
        public DateTime? dataBaixa { get; set; }
        public string llenguatge { get; set; }

        public static Transportista estaLoguejat()
        {
            return App.BBDD.GetTransportista();
        }

        public void tancarSessio()
        {
            App.BBDD.buidarBBDD();
        }
    }
}
