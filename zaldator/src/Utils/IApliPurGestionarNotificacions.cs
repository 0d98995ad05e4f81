namespace zaldator.Utils
{
    /// <summary>
    /// The launcher's notification badge, resolved through Shiny.
    /// </summary>
    public interface IApliPurGestionarNotificacions
    {
        void EsborrarBadge();
    }
}
