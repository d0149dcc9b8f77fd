namespace Trend.Db.Dao.Core;

/// <summary>
/// The LiteDB store as the periodic-dispose decorator sees it: a trend store whose database file
/// can be closed and opened again.
/// </summary>
internal interface ILiteDbTrendDaoImpl : ITrendDao
{
    void ReopenDatabaseFile();
}
