/*
 * Describes the Conexxus card-reader protocol: ReaderFields yields three field definitions (a
 * WAYNE/BENNETT model combo, a port text field and a YES/NO quick-chip combo), and ApplyDefaults
 * fills blank Port and QUICKCHIP values to match.
 */
using FD2Configuration.Core;

namespace FD2Configuration.Protocols.Reader
{
    public sealed class Conexxus : IReaderProtocol
    {
        public string Key => "CONEXXUS";
        public string MachineKey => "CONEXXUS";

        public IEnumerable<FieldDefinition> ReaderFields()
        {
            yield return new FieldDefinition("MODEL", "Model", FieldKind.Combo, new[] { "WAYNE", "BENNETT" }, "WAYNE", 110);
            yield return new FieldDefinition("Port", "Port", FieldKind.Text, Defaults.ReaderPort, 120);
            yield return new FieldDefinition("QUICKCHIP", "QUICKCHIP", FieldKind.Combo, new[] { "YES", "NO" }, "YES", 130);
        }
        /// <summary>
        /// MODEL is not defaulted here, so a blank model stays blank after this call even though
        /// its field definition lists WAYNE as the default.
        /// </summary>
        public void ApplyDefaults(IDictionary<string, string> values)
        {
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty("Port"))) values["Port"] = Defaults.ReaderPort;
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty("QUICKCHIP"))) values["QUICKCHIP"] = "YES";
        }
    }
}
