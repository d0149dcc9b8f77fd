/*
 * Turns a numeric boiler product code into a BoilerType enum value plus an optional display name,
 * and renders that pair as a readable model label. FromLtc5000ProductCode shifts the raw code by a
 * fixed offset to find the matching enum member. When no member matches, it keeps the raw number
 * as text, and ToString then prefers that text over the enum-based label. Instances cannot be
 * changed once constructed.
 */
namespace Communication.Common.Data
{
    public class BoilerTypeInfo
    {
        /// <summary>
        /// Maps a raw code to an enum member by adding BOILER_TYPE_ENUM_OFFSET_LTC5000. For
        /// example, code 5 becomes enum value 1005 and is returned as that member if BoilerType
        /// defines 1005.
        /// </summary>
        public static BoilerTypeInfo FromLtc5000ProductCode(int productCodeInt)
        {
            // Negative codes are rejected before the offset is applied and yield Unknown with an
            // empty full name, so ToString returns an empty string for them.
            if (productCodeInt < 0)
            {
                return new BoilerTypeInfo(BoilerType.Unknown);
            }

            var offsetProductCode = productCodeInt + BOILER_TYPE_ENUM_OFFSET_LTC5000;

            // IsDefined checks the exact numeric value, so any gap in the enum's numbering falls
            // through to the Unknown branch below.
            if (System.Enum.IsDefined(typeof(BoilerType), offsetProductCode))
            {
                return new BoilerTypeInfo((BoilerType)offsetProductCode);
            }

            // Unmatched codes keep the raw number as FullTypeName. For code 5 with no member 1005,
            // the result is Unknown plus "5", and ToString shows "5" instead of an empty string.
            return new BoilerTypeInfo(BoilerType.Unknown, productCodeInt.ToString());
        }

        /// <summary>
        /// Added to every non-negative code before the enum lookup, so code 0 maps to enum value
        /// 1000; changing it remaps every code that FromLtc5000ProductCode resolves.
        /// </summary>
        internal const int BOILER_TYPE_ENUM_OFFSET_LTC5000 = 1000;

        public BoilerTypeInfo(BoilerType baseType, string fullType = "")
        {
            BaseType     = baseType;
            // A null fullType is stored as an empty string, so callers reading FullTypeName never
            // see null.
            FullTypeName = fullType ?? string.Empty;
        }

        public BoilerType BaseType { get; }
        public string FullTypeName { get; }
        public override string ToString()
        {
            // A non-blank FullTypeName wins over the enum label. Whitespace-only text counts as
            // blank, so new BoilerTypeInfo(BoilerType.P2, " ") still prints "P2".
            if(!string.IsNullOrWhiteSpace(FullTypeName))
            {
                return FullTypeName;
            }

            // Labels are fixed per member, and sized variants spell out the model family and size,
            // so S3_20 becomes "S3 Turbo 20" and P5_105 becomes "P5 Pellet 105".
            switch (BaseType)
            {
                // Unknown renders as an empty string rather than as its member name, matching what
                // FromLtc5000ProductCode produces for negative codes.
                case BoilerType.Unknown:
                    return string.Empty;
                case BoilerType.F2:
                    return "F2";
                case BoilerType.TMC:
                    return "TMC";
                case BoilerType.P2:
                    return "P2";
                case BoilerType.P4:
                    return "P4";
                case BoilerType.S1:
                    return "S1";
                case BoilerType.S3:
                    return "S3";
                case BoilerType.S4:
                    return "S4";
                case BoilerType.FHG:
                    return "FHG";
                case BoilerType.TX:
                    return "TX";
                case BoilerType.T4:
                    return "T4";
                case BoilerType.SPDual:
                    return "SP Dual";
                case BoilerType.SPDualCompact:
                    return "SP Dual Compact";
                case BoilerType.P1:
                    return "P1";
                case BoilerType.TI:
                    return "TI";
                case BoilerType.LM750_1000:
                    return "LM 750-1000";
                case BoilerType.TM150_250:
                    return "TM 150-250";
                case BoilerType.TM320_500:
                    return "TM 320-500";
                case BoilerType.T4NxG:
                    return "T4 NxG";
                case BoilerType.LTC5000:
                    return "LTC5000";
                case BoilerType.S1_15:
                    return "S1 Turbo 15";
                case BoilerType.S1_20:
                    return "S1 Turbo 20";
                case BoilerType.S3_18:
                    return "S3 Turbo 18";
                case BoilerType.S3_20:
                    return "S3 Turbo 20";
                case BoilerType.S3_30:
                    return "S3 Turbo 30";
                case BoilerType.S3_40:
                    return "S3 Turbo 40";
                case BoilerType.S3_45:
                    return "S3 Turbo 45";
                case BoilerType.S4_22:
                    return "S4 Turbo 22";
                case BoilerType.S4_28:
                    return "S4 Turbo 28";
                case BoilerType.S4_34:
                    return "S4 Turbo 34";
                case BoilerType.S4_40:
                    return "S4 Turbo 40";
                case BoilerType.S4_50:
                    return "S4 Turbo 50";
                case BoilerType.S4_60:
                    return "S4 Turbo 60";
                case BoilerType.S4_15:
                    return "S4 Turbo 15";
                case BoilerType.PE1_7:
                    return "PE1 7";
                case BoilerType.PE1_10:
                    return "PE1 10";
                case BoilerType.PE1_15:
                    return "PE1 15";
                case BoilerType.PE1_20:
                    return "PE1 20";
                case BoilerType.PE1_25:
                    return "PE1 25";
                case BoilerType.PE1_30:
                    return "PE1 30";
                case BoilerType.PE1_35:
                    return "PE1 35";
                case BoilerType.P5_12:
                    return "P5 Pellet 12";
                case BoilerType.P5_15:
                    return "P5 Pellet 15";
                case BoilerType.P5_18:
                    return "P5 Pellet 18";
                case BoilerType.P5_20:
                    return "P5 Pellet 20";
                case BoilerType.P5_25:
                    return "P5 Pellet 25";
                case BoilerType.P5_30:
                    return "P5 Pellet 30";
                case BoilerType.P5_32:
                    return "P5 Pellet 32";
                case BoilerType.P5_35:
                    return "P5 Pellet 35";
                case BoilerType.P5_40:
                    return "P5 Pellet 40";
                case BoilerType.P5_70:
                    return "P5 Pellet 70";
                case BoilerType.P5_80:
                    return "P5 Pellet 80";
                case BoilerType.P5_90:
                    return "P5 Pellet 90";
                case BoilerType.P5_100:
                    return "P5 Pellet 100";
                case BoilerType.P5_105:
                    return "P5 Pellet 105";
                case BoilerType.HUR2:
                    return "Hydraulikumfeld Regelung";
                case BoilerType.P5_45:
                    return "P5 Pellet 45";
                case BoilerType.P5_50:
                    return "P5 Pellet 50";
                case BoilerType.P5_55:
                    return "P5 Pellet 55";
                case BoilerType.P5_60:
                    return "P5 Pellet 60";
                case BoilerType.S2_15:
                    return "S2 Turbo 15";
                case BoilerType.S2_20:
                    return "S2 Turbo 20";
                case BoilerType.S5_22:
                    return "S5 Turbo 22";
                case BoilerType.S5_30:
                    return "S5 Turbo 30";
                case BoilerType.S5_34:
                    return "S5 Turbo 34";
                case BoilerType.S5_40:
                    return "S5 Turbo 40";
                case BoilerType.S5_48:
                    return "S5 Turbo 48";
                case BoilerType.S5_Dual_22:
                    return "S5 Dual 22";
                case BoilerType.S5_Dual_30:
                    return "S5 Dual 30";
                case BoilerType.S5_Dual_34:
                    return "S5 Dual 34";
                case BoilerType.S5_Dual_40:
                    return "S5 Dual 40";
                case BoilerType.S5_Dual_48:
                    return "S5 Dual 48";
                case BoilerType.S2_Dual_15:
                    return "S2 Dual compact 15";
                case BoilerType.S2_Dual_20:
                    return "S2 Dual compact 20";
                // Members without a case here fall back to their C# identifier, so a newly added
                // BoilerType member prints its enum name until a case is written for it.
                default:
                    return BaseType.ToString();
            }
        }
    }
}
