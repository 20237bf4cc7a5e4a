namespace FenbeLio.Model.Settings
{
    /// <summary>
    /// The saved settings of one modem tile.
    /// </summary>
    public sealed class ModemSettings
    {
        public string Name { get; set; }
        public string CommandPort { get; set; }
        public string AudioPort { get; set; }
        public string LocalAbonentPhone { get; set; }
        public Codec Codec { get; set; }

        /// <summary>
        /// Copies another modem's values into this one, so the tile keeps the same object.
        /// </summary>
        public void Init(ModemSettings modem)
        {
            this.Name = modem.Name;
            this.CommandPort = modem.CommandPort;
            this.AudioPort = modem.AudioPort;
            this.LocalAbonentPhone = modem.LocalAbonentPhone;
            this.Codec = modem.Codec;
        }
    }
}
