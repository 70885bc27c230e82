/*
 * Defines the VR350 tank gauge protocol as five serial-link fields with defaults, matching INCON
 * and VR250. Fields describes them, and ApplyDefaults changes the caller's dictionary so each of
 * those keys holds a non-blank value.
 */
using FD2Configuration.Core;
using System.Collections.Generic;

namespace FD2Configuration.Protocols.Atg
{
    public sealed class VR350 : IAtgProtocol
    {
        public string Key => "VR350";
        public string MachineKey => "VR350";

        /// <summary>
        /// These field defaults duplicate the literals in ApplyDefaults, so changing one without
        /// the other leaves new rows and repaired rows with different values.
        /// </summary>
        public IEnumerable<FieldDefinition> Fields()
            => new List<FieldDefinition>
            {
                new FieldDefinition(ColumnNames.Id, "ID", FieldKind.Integer, "1", 0),
                new FieldDefinition(ColumnNames.Baud, "Baud", FieldKind.Integer, "9600", 1),
                new FieldDefinition(ColumnNames.DataBits, "Data Bits", FieldKind.Integer, "8", 2),
                new FieldDefinition(ColumnNames.StopBits, "Stop Bits", FieldKind.Text, "1", 3),
                new FieldDefinition(ColumnNames.Parity, "Parity", FieldKind.Combo, new List<string>{ "None", "Odd", "Even" }, "None", 4),
            };

        public void ApplyDefaults(IDictionary<string, string> values)
        {
            // A value that is already present and non-blank, such as Baud 19200, is left
            // untouched. Each rule runs on its own, so one blank key never affects another.
            if (!values.ContainsKey(ColumnNames.Id) || string.IsNullOrWhiteSpace(values[ColumnNames.Id])) values[ColumnNames.Id] = "1";
            if (!values.ContainsKey(ColumnNames.Baud) || string.IsNullOrWhiteSpace(values[ColumnNames.Baud])) values[ColumnNames.Baud] = "9600";
            if (!values.ContainsKey(ColumnNames.DataBits) || string.IsNullOrWhiteSpace(values[ColumnNames.DataBits])) values[ColumnNames.DataBits] = "8";
            if (!values.ContainsKey(ColumnNames.StopBits) || string.IsNullOrWhiteSpace(values[ColumnNames.StopBits])) values[ColumnNames.StopBits] = "1";
            if (!values.ContainsKey(ColumnNames.Parity) || string.IsNullOrWhiteSpace(values[ColumnNames.Parity])) values[ColumnNames.Parity] = "None";
        }
    }
}
