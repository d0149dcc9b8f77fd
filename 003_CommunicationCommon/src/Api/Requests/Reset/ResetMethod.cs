namespace Communication.Common.Api.Requests.Reset
{
    public enum ResetMethod
    {
        UseDefaultMaterials = 0, 
        UseBoilerDefaultValues = 1, 
        EepromReset = 2, 
        FactoryReset = 3
    }
}
