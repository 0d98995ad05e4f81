using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zaldator
{
    /// <summary>Server calls for readings and the concentration table.</summary>
    public class LecturaManager : ServeiRest
    {
        public Task<Lectura> GetLecturaAsync(long idLectura)
        {
            return obte<Lectura>("lectures/" + idLectura);
        }

        /// <summary>The haulier's newest reading.</summary>
        public Task<Lectura> GetUltimaLecturaTransportistaAsync(long idTransportista)
        {
            return obte<Lectura>("transportistes/" + idTransportista + "/ultimaLectura");
        }

        /// <summary>The newest reading of a load place taken since desDe.</summary>
        public Task<Lectura> GetUltimaLecturaAsync(long idLloc, int idTipusLloc, DateTime desDe)
        {
            return obte<Lectura>("llocs/" + idTipusLloc + "/" + idLloc + "/ultimaLectura?desDe=" + dataQuery(desDe));
        }

        /// <summary>Readings of the haulier's load places changed since desDe.</summary>
        public Task<List<Lectura>> GetLecturesAsync(long idTransportista, DateTime desDe)
        {
            return obte<List<Lectura>>("transportistes/" + idTransportista + "/lectures?desDe=" + dataQuery(desDe));
        }

        /// <summary>The whole concentration table.</summary>
        public Task<List<ValorConcentracio>> GetValorsConcentracioAsync()
        {
            return obte<List<ValorConcentracio>>("valorsConcentracio");
        }
    }
}
