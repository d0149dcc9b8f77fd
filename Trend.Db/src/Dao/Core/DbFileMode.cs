namespace Trend.Db.Dao.Core;

/// <summary>
/// How the database file is opened: Open needs an existing file, Create replaces one, CreateNew
/// refuses one, Temporary is a fresh throw-away file (deleted on dispose by its connection string).
/// </summary>
public enum DbFileMode
{
    Open,
    Create,
    CreateNew,
    Temporary
}
