/*
 * Plain data holder pairing an id and nom with an optional idPlaDejeccions.
 */
namespace zaldator
{
    public class AgrupacioRecinte
    {
        public AgrupacioRecinte() { }

        public int id { get; set; }

        public string nom { get; set; }

        public int? idPlaDejeccions { get; set; }
    }
}
