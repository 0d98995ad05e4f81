using System.Collections.Generic;

namespace zaldator
{
    /// <summary>
    /// A group of places under their parent's name, for the grouped place lists.
    /// </summary>
    public class GroupingListLL : List<Lloc>
    {
        public GroupingListLL(string _titol)
        {
            titol = _titol;
        }

        public string titol { get; private set; }
    }
}
