/*
 * A list of one day's transports, titled by that date, with a translated heading and a flag for
 * entries awaiting sync.
 */
using System;
using System.Collections.Generic;

namespace zaldator
{
    public class GroupingListTransportData : List<Transport>
    {
        public GroupingListTransportData(DateTime? _data)
        {
            // _data must have a value; reading .Value on a null date throws.
            titol = _data.Value.ToString("dd/MM/yyyy");
        }

        public string titol { get; private set; }

        public string titolFormatejat
        {
            get
            {
                return App.traduirPerClau("Transport_del_dia_2dots_sp") + titol;
            }
        }
        
        public bool hiHaDACC
        {
            get
            {
                // FindLastIndex returns -1 when nothing matches, so this is true once any
                // transport has the flag set.
                return FindLastIndex(x => x.carregaHaDeSincronitzarDARP) > -1;
            }
        }
    }
}
