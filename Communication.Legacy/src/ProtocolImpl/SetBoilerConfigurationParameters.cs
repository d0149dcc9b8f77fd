/*
 * Request to change one configuration code within a group by giving options to set and options to
 * clear, and the reply carrying the resulting entry.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct SetBoilerConfigurationCall
{
    public byte ConfigurationGroup;
    public uint ConfigurationCode;
    public uint OptionSet;
    public uint OptionClear;
}

internal struct SetBoilerConfigurationReply
{
    public BoilerConfigurationEntry BoilerConfigurationCode;
}
