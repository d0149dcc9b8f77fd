/*
 * Single-byte language codes, plus payloads that set the control panel language and the language
 * of requested texts.
 */
namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// German is 0, so a default-initialized LanguageIndex field means German.
/// </summary>
internal enum LanguageIndex : byte
{
    German = 0,
    English = 1,
    French = 2,
    Italian = 3,
    Slovenian = 4,
    Czech = 5,
    Polish = 6,
    Swedish = 7,
    Spanish = 8,
    Hungarian = 9,
    Finnish = 10,
    Danish = 11,
    Dutch = 12,
    Russian = 13,
    Serbian = 14,
    Croatian = 15,
    Slovak = 16
}

internal struct SetControllerLanguageCall
{
    public LanguageIndex Language;
}

internal struct SetControllerLanguageReply
{
    public LanguageIndex Language;
    public bool WasSuccessful;
}

internal struct SetRequestedTextsLanguageCall
{
    public LanguageIndex Index;
}

internal struct SetRequestedTextsLanguageReply
{
    public LanguageIndex Language;
}
