namespace Visualization.App.Model.SystemSchema.PageData;

/// <summary>
/// Kind of the value a schema value item shows, as stored in the schema file.
/// </summary>
internal enum ValueType
{
    NotSet,
    Unknown,
    Boolean,
    Digital,
    Float,
    Integer,
}
