namespace zaldator.ViewModels
{
    /// <summary>
    /// Steps of an automatic transport, from waiting for a load to the closed transport.
    /// </summary>
    public enum EstatTransport
    {
        PendentCarrega = 0,
        CarregaEnCurs,
        CarregaFeta,
        DescarregaEnCurs,
        DescarregaAturada,
        TransportAcabat
    }
}
