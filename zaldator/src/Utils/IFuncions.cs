namespace zaldator
{
    /// <summary>
    /// Device functions that only the platform head can give.
    /// </summary>
    public interface IFuncions
    {
        bool tePermisBluetooth();
        void obreAppSettings();
    }
}
