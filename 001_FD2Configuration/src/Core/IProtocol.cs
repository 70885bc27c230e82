namespace FD2Configuration.Core
{
    using System.Collections.Generic;

    /// <summary>
    /// Core side view of a protocol handler.
    /// </summary>
    public interface IProtocol
    {
        /// <summary>Lookup key.</summary>
        string Key { get; }

        string MachineKey { get; }
    }

    public interface IDispenserProtocol : IProtocol
    {
        /// <summary>Fields rendered per channel.</summary>
        IEnumerable<FieldDefinition> ChannelFields();

        /// <summary>Fields rendered per dispenser position.</summary>
        IEnumerable<FieldDefinition> PositionFields();

        /// <summary>Populates defaults into the channel field value bag.</summary>
        void ApplyChannelDefaults(IDictionary<string, string> values);

        /// <summary>Populates defaults into the position field value bag.</summary>
        void ApplyPositionDefaults(IDictionary<string, string> values);
    }

    public interface IPosProtocol : IProtocol
    {
        /// <summary>Populates defaults into the field value bag.</summary>
        void ApplyDefaults(IDictionary<string, string> values);
    }

    public interface IReaderProtocol : IProtocol
    {
        /// <summary>Fields rendered for a reader connection.</summary>
        IEnumerable<FieldDefinition> ReaderFields();

        /// <summary>Populates defaults into the field value bag.</summary>
        void ApplyDefaults(IDictionary<string, string> values);
    }

    public interface IAtgProtocol
    {
        /// <summary>Lookup key.</summary>
        string Key { get; }

        string MachineKey { get; }

        /// <summary>Fields rendered per ATG connection.</summary>
        IEnumerable<FieldDefinition> Fields();

        /// <summary>Populates defaults into the field value bag.</summary>
        void ApplyDefaults(IDictionary<string, string> values);
    }

    public interface IPriceSignProtocol
    {
        /// <summary>Lookup key.</summary>
        string Key { get; }

        /// <summary>Fields rendered per price-sign channel.</summary>
        IEnumerable<FieldDefinition> ChannelFields();

        /// <summary>Populates defaults into the field value bag.</summary>
        void ApplyDefaults(IDictionary<string, string> values);
    }

    public interface ICarWashProtocol
    {
        string Key { get; }

        System.Collections.Generic.IEnumerable<FieldDefinition> ChannelFields();

        void ApplyDefaults(System.Collections.Generic.IDictionary<string, string> values);
    }
}
