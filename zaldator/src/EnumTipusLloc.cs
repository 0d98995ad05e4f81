namespace zaldator
{
    /// <summary>
    /// Kind of place, the second part of Lloc.idComposta.
    /// </summary>
    public enum EnumTipusLloc
    {
        Granja = 1,
        Recinte = 2
    }
}
