namespace Communication.Common.Api.Requests.Reset
{
    public enum ResetMethod
    {
        UseDefaultMaterials = 0, 
        UseBoilerDefaultValues = 1, 
        EepromReset = 2, 
        FactoryReset = 3,

        // Names the legacy client and the app use for the methods above
        MaterialDefaultValues = UseDefaultMaterials,
        BoilerDefaultValues = UseBoilerDefaultValues,
        Material = UseDefaultMaterials,
        Boiler = UseBoilerDefaultValues,
        Eeprom = EepromReset,
        All = FactoryReset
    }
}
