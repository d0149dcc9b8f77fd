namespace Common.Resources;

/// <summary>
/// Constants shared by the parts.
/// </summary>
public static class Konstanten
{
    /// <summary>
    /// The encrypted default API key of REST controllers (Base64). The real value is not part of these sources; this
    /// empty placeholder stands in for it.
    /// </summary>
    public const string DefaultApiKey = "";
}
