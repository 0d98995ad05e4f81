/*
 * Nests the product-type codes, numbered 1 to 4, inside TipusProducte.
 */
namespace zaldator
{
    public partial class TipusProducte
    {
        public enum EnumTipusProducte
        {
            Puri = 1,
            Fem = 2,
            Gallinassa = 3,
            AdobMineral = 4
        }
    }
}
