namespace FenbeLio.Model
{
    /// <summary>
    /// State of a modem's ports: open and answering, gone, or not configured.
    /// </summary>
    public enum ModemStatus
    {
        Connected,
        Disconnected,
        Undefined
    }
}
