using System.Collections.Generic;

namespace FenbeLio.Model.Settings
{
    /// <summary>
    /// The modem list as it is stored, XML-serialised, in the user settings file.
    /// </summary>
    public sealed class ModemListSettings : List<ModemSettings>
    {
    }
}
