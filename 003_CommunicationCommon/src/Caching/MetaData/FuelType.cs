namespace Communication.Common.Caching.MetaData
{
    public enum FuelType
    {
        Pellets6 = 0,
        PelletsGreater6 = 1,
        WoodChipsG30 = 2,
        WoodChipsG50 = 3,
        WoodChipsG100 = 4,
        Firewood = 5,
        Sawdust = 6,
        Miscanthus = 7,
        /// <summary>
        /// Int32.MaxValue keeps it apart from the concrete fuel types 0 to 7.
        /// </summary>
        Various = Int32.MaxValue
    }
}
