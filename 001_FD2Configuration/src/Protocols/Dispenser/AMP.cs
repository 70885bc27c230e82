/*
 * Describes the AMP dispenser protocol, which has no channel settings and four free-text position
 * settings. The private constants are the dictionary keys shared by PositionFields and
 * ApplyPositionDefaults, and every default is an empty string.
 */
using FD2Configuration.Core;
using System.Collections.Generic;

namespace FD2Configuration.Protocols.Dispenser
{
    public sealed class AMP : IDispenserProtocol
    {
        public string Key => "AMP";
        public string MachineKey => "AMP";

        /// <summary>
        /// Renaming one of these constants changes the key under which that value is stored.
        /// </summary>
        private const string IPADDRESS = "IPADDRESS";
        private const string TERMINALSERIALNUMBER = "TERMINALSERIALNUMBER";
        private const string AUTHCODE = "AUTHCODE";
        private const string APIBASEURL = "APIBASEURL";

        /// <summary>
        /// Returns an empty sequence, because AMP declares no per-channel fields.
        /// </summary>
        public IEnumerable<FieldDefinition> ChannelFields()
        {
            yield break;
        }

        public IEnumerable<FieldDefinition> PositionFields()
        {
            yield return new FieldDefinition(IPADDRESS, "IP Address", FieldKind.Text, "", 100);
            yield return new FieldDefinition(TERMINALSERIALNUMBER, "Terminal Serial Number", FieldKind.Text, "", 110);
            yield return new FieldDefinition(AUTHCODE, "Auth Code", FieldKind.Text, "", 120);
            yield return new FieldDefinition(APIBASEURL, "API Base URL", FieldKind.Text, "", 130);
        }

        public void ApplyChannelDefaults(IDictionary<string, string> values)
        {
            // Presently nothing
        }

        public void ApplyPositionDefaults(IDictionary<string, string> values)
        {
            // A whitespace-only value is replaced by an empty string, and a non-blank value is
            // kept as it is.
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty(IPADDRESS))) values[IPADDRESS] = "";
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty(TERMINALSERIALNUMBER))) values[TERMINALSERIALNUMBER] = "";
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty(AUTHCODE))) values[AUTHCODE] = "";
            if (string.IsNullOrWhiteSpace(values.GetOrEmpty(APIBASEURL))) values[APIBASEURL] = "";
        }
    }
}
