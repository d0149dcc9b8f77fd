namespace Common;

/// <summary>
/// Where a source tab's data comes from: a live controller connection or an imported file. The
/// other spellings the parts use are aliases of these two.
/// </summary>
public enum DataSourceType
{
    Live,
    Imported,

    Connection = Live,
    CONNECTION = Live,
    TcpConnection = Live,
    Online = Live,
    OnlineSource = Live,
    ActiveSource = Live,
    Local = Live,

    Import = Imported,
    ImportedSource = Imported,
    CHAINED_FILE = Imported,
    DataSourceTypeFile = Imported,
}
