namespace Trend.Db.Dao.Core;

/// <summary>
/// Live writing step: the next chunk either starts a new value page or is appended to the one just
/// started.
/// </summary>
internal enum PageState
{
    PageStart,
    PageUpdate
}
