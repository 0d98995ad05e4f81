/*
 * Single settings row keyed by versio. Each read of instancia fetches it from App.BBDD and blocks
 * on the task, and edits persist only through guardaBBDD.
 */
using SQLite;

namespace zaldator
{
    public class InfoApp
    {
        [PrimaryKey]
        public string versio { get; set; }

        public string modeFuncionamentApp { get; set; }

        public bool enviaDARP { get; set; } = true;
        public bool seleccioAutomatica { get; set; } = true;
        public string direccioMACBT { get; set; }


        public static InfoApp instancia
        {
            get
            {
                return App.BBDD.getInfoApp().Result;
            }
        }

        internal void guardaBBDD()
        {
            App.BBDD.guardaInfoApp(this);
        }
    }
}
