namespace Communication.Common.Data
{
    /// <summary>
    /// Languages of controller texts and of the app. The parts name the same language by its
    /// English name, by its upper-case code or by its Pascal-case code; these are aliases.
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// No language chosen; the controller's or app's default applies.
        /// </summary>
        Default = 0,
        German,
        English,
        French,
        Italian,
        Slovenian,
        Czech,
        Polish,
        Swedish,
        Spanish,
        Hungarian,
        Finnish,
        Danish,
        Dutch,
        Russian,
        Serbian,
        Croatian,
        Slovak,

        Undefined = Default,
        Unknown = Default,
        UsEnglish = Default,

        DE = German,
        EN = English,
        FR = French,
        IT = Italian,
        SL = Slovenian,
        CS = Czech,
        PL = Polish,
        SV = Swedish,
        ES = Spanish,
        HU = Hungarian,
        FI = Finnish,
        DA = Danish,
        NL = Dutch,
        RU = Russian,
        SR = Serbian,
        HR = Croatian,
        SK = Slovak,

        De = German,
        En = English,
        Fr = French,
        It = Italian,
        Sl = Slovenian,
        Cs = Czech,
        Pl = Polish,
        Sv = Swedish,
        Es = Spanish,
        Hu = Hungarian,
        Fi = Finnish,
        Da = Danish,
        Nl = Dutch,
        Ru = Russian,
        Sr = Serbian,
        Hr = Croatian,
        Sk = Slovak
    }
}
