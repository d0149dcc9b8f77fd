/*
 * Fuel kinds numbered 0 to 7, plus Various at Int32.MaxValue and aliases for the short names the
 * operator data uses; for example, parsing CHIPS_50 gives WoodChipsG50 (3).
 */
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
        Various = Int32.MaxValue,

        // The short names the operator data uses
        PEL6 = Pellets6,
        PELG = PelletsGreater6,
        CHIPS_30 = WoodChipsG30,
        CHIPS_50 = WoodChipsG50,
        CHIPS_100 = WoodChipsG100,
        FIREWOOD = Firewood,
        SAW = Sawdust,
        MIS = Miscanthus,
        USE_VARIABLE = Various
    }
}
