namespace zaldator
{
    /// <summary>
    /// Working mode of the app and kind of a transport. Manual is 0.
    /// </summary>
    public enum TipusTransport
    {
        Manual = 0,
        AutoConductimetre,
        AutoSensorsCD,
        AutoAixeta,
        AutoCaudalimetre,
        Auto,
        ManualGPS,
        Autonom
    }
}
