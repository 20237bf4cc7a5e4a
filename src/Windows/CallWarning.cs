namespace FenbeLio.Windows
{
    /// <summary>
    /// How the parties are told that the call is recorded: a spoken warning, a 1400 Hz tone every
    /// 15 s, or that tone during the first minute only.
    /// </summary>
    public enum CallWarning
    {
        Voice,
        Tone,
        Tone1Min
    }
}
