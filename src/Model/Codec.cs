namespace FenbeLio.Model
{
    /// <summary>
    /// Audio format of a modem's voice port.
    /// </summary>
    public enum Codec
    {
        Signed_16_bit_PCM,
        U_Law
    }
}
