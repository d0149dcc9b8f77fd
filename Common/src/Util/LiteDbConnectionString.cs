using System.IO;
using System.Text;
using Logging;

namespace Common.Util;

/// <summary>
/// Renders LiteDB connection settings through ToString. The parameterless constructor leaves
/// IsReadOnly false, while the other constructor defaults it to true.
/// </summary>
public sealed class LiteDbConnectionString
{
    private bool _isTemporary;
    public LiteDbConnectionString() { }

    public LiteDbConnectionString(string fileName, bool isReadOnly = true, bool isShared = false, string? pwd = null)
    {
        FileName = fileName;
        IsReadOnly = isReadOnly;
        IsShared = isShared;
        Password = pwd;
    }

    public bool IsReadOnly { get; set; }
    public bool IsMemory { get; set; }

    public bool IsTemporary
    {
        get => _isTemporary;
        // Each true assignment replaces FileName with a fresh temporary path, so a name set
        // earlier is lost. Setting false keeps whatever FileName holds.
        set
        {
            _isTemporary = value;
            if (_isTemporary)
                this.FileName = GetTemporaryFilePath();
        }
    }

    public bool IsShared { get; set; }
    public string? FileName { get; set; }
    public string? Password { get; set; }
    public long InitialSizeKb { get; set; }

    /// <summary>
    /// Attempts to upgrade the database if upgrading is possible.
    /// Does not upgrade the db if there would be a potential data loss (e.g. removing an entire table). If this behavior
    /// is undesired, one can use any other DB management tool to upgrade the DB properly. Once such a tool upgrades the
    /// db, the upgrade process is no longer needed (this flag can be set to false afterwards). Why not using any of such
    /// tools automatically from the app code?
    /// Because those tools may require additional dependencies and the might be need to be bundled with the app binaries.
    /// </summary>
    public bool DoUpgrade { get; set; }

    /// <summary>
    /// Only builds a unique "&lt;tempDir&gt;\&lt;guid&gt;.temp" path and makes sure the directory
    /// exists. The file itself is not created. If the permission-aware creation fails, a plain
    /// CreateDirectory is tried.
    /// </summary>
    public static string GetTemporaryFilePath()
    {
        var tempDir = DirectoryUtil.GetTemporaryFileDirectory();

        if (!Directory.Exists(tempDir))
        {
            if (!DirectoryUtil.TryCreateDirectoryWithPermissions(tempDir)
                && !Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);
        }

        string tempFile = Path.Combine(tempDir, Guid.NewGuid() + ".temp");
        return tempFile;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("filename=");
        // IsMemory takes precedence, so any FileName is ignored. Without memory mode, a blank name
        // throws.
        if (this.IsMemory)
        {
            sb.Append(":memory:; ");
        }
        else if (!string.IsNullOrWhiteSpace(FileName))
        {
            sb.Append($"\"{FileName}\"; ");
        }
        else
        {
            throw new InvalidOperationException("Cannot create a file database without a file name.");
        }

        // With FileName "a.db" and all other defaults, the result is: filename="a.db";
        // connection=direct; readonly=true; upgrade=false; collation=en-US/None
        sb.Append($"connection={(IsShared ? "shared" : "direct")}; ");
        if (!string.IsNullOrWhiteSpace(Password))
            sb.Append($"password={Password}; ");
        // Zero or negative sizes omit the key, leaving LiteDB's default.
        if (InitialSizeKb > 0L)
            sb.Append($"initial size={InitialSizeKb} KB; ");
        sb.Append($"readonly={(IsReadOnly ? "true" : "false")}; ");
        sb.Append($"upgrade={(DoUpgrade ? "true" : "false")}; ");
        // Comparison is case-sensitive, whatever culture the machine uses.
        sb.Append("collation=en-US/None"); // LiteDB default is en-Us/IgnoreCase
        return sb.ToString();
    }
}
