/*
 * Builds export file names, sub-directory names and full export paths from a user-set naming
 * pattern whose placeholders are wrapped in '$'. GetSuggestedFileName reads the pattern from
 * settings and fetches protocol metadata for live sources. It expands the pattern through
 * FillPattern and GetReplacement, adds the suffix and extension, and then replaces characters that
 * are invalid in file names. GetSuggestedFilePath joins the sanitized source-name sub-directory
 * and that file name under the target directory, shortening the name while the path is too long.
 * Settings, metadata, source names and connections are all looked up through the SimpleIoc default
 * container.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Globalization;
using Communication.Common.Caching.MetaData;
using Communication.Common.Data;
using Communication.Manager;
using Logging;
using GalaSoft.MvvmLight.Ioc;
using Common.Util;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.Model.Settings;

namespace Visualization.App.Model.Common.ImportExport.Util
{
  /// <summary>
  /// Naming utils for all exports
  /// </summary>
  internal static class ExportFileNamingUtil
  {
    /// <summary>
    /// Format for $DT$; time parts are separated by hyphens, so the expanded date holds no colon.
    /// </summary>
    private const string DEFAULT_DATE_FORMAT = "yyyy-MM-dd HH-mm-ss";
    /// <summary>
    /// Opens and closes every placeholder; FillPattern toggles between literal text and placeholder
    /// text on each occurrence.
    /// </summary>
    private const char PLACEHOLDER_CHARACTER = '$';
    /// <summary>
    /// Upper bound, in characters, for the sub-directory returned by GetSuggestedSubDirectory.
    /// </summary>
    private const int MAX_SUB_DIR_LENGTH = 40;

    /// <summary>
    /// Besides this exact token, GetReplacement also accepts the form $DT:[format]$ with a custom
    /// date format.
    /// </summary>
    private const string PLACEHOLDER_DEFAULT_DATE = "$DT$";
    private const string PLACEHOLDER_CUSTOMER_NAME = "$CUST_NAME$";
    private const string PLACEHOLDER_CUSTOMER_ID = "$CUST_NR$";
    private const string PLACEHOLDER_CUSTOMER_ADDRESS_COUNTRY = "$ADR_COUNTRY$";
    private const string PLACEHOLDER_CUSTOMER_ADDRESS_ZIP = "$ADR_ZIP$";
    private const string PLACEHOLDER_CUSTOMER_ADDRESS_CITY = "$ADR_CITY$";
    private const string PLACEHOLDER_CUSTOMER_ADDRESS_STREET = "$ADR_STREET$";
    private const string PLACEHOLDER_SOURCE_NAME = "$CONN_NAME$";
    private const string PLACEHOLDER_BOILER_TYPE = "$BOILER_TYPE$";
    private const string PLACEHOLDER_BOILER_ID = "$BOILER_NR$";
    private const string PLACEHOLDER_BOILER_MANUFACTURER_ID = "$BOILER_PNR$";
    private const string PLACEHOLDER_ORDER_ID = "$ORDER_NR$";

    /// <summary>
    /// Gets the suggested file name (including file extension) for an export based on the user-defined naming pattern.
    /// </summary>
    /// <param name="sourceInfo">Source info</param>
    /// <param name="fileExtension">Desired file extension (without or with dot)</param>
    /// <param name="timestamp">Use this timestamp instead of the current time for filling in date placeholders. <c>null</c> to use current time.</param>
    /// <param name="suffix">Optional: Suffix to append to the file name before the extension (primary intention: Add range info)</param>
    /// <returns></returns>
    public static string GetSuggestedFileName(AbstractDataSourceInfo sourceInfo, string fileExtension, DateTime? timestamp = null, string suffix = null)
    {
      // The pattern may be empty; FillPattern then falls back to a built-in default pattern.
      string namingPattern = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.ExportFileNamePattern;

      // Metadata is only looked up for live sources; for any other source it stays null, so every
      // metadata placeholder expands to an empty string.
      IProtocolMetaData metaData = null;
      if (sourceInfo is LiveDataSourceInfo liveInfo)
        metaData = SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>().GetMetaData(liveInfo.CacheKey);

      string fileName = FillPattern(namingPattern, sourceInfo, metaData, timestamp);

      // The suffix is added after pattern expansion, so a '$' in it is never read as a
      // placeholder, but it still goes through character sanitizing below.
      if (!String.IsNullOrWhiteSpace(suffix))
        fileName += suffix;

      if (string.IsNullOrWhiteSpace(fileExtension))
      {
        Logger.Default().Warn("Did not provide any file extension for file export. Using CSV as fallback.");
        fileExtension = ".csv";
      }

      string result = fileName;

      // Accepts the extension with or without its dot: "csv" and ".csv" both yield ".csv".
      if (!fileExtension.StartsWith('.'))
        result += ".";

      result += fileExtension;

      // Sanitizing runs on the complete name, so invalid characters coming from placeholder
      // values, such as a path separator in a customer field, also become '_'.
      char[] invalidChars = Path.GetInvalidFileNameChars();
      foreach (char invalidChar in invalidChars)
      {
        result = result.Replace(invalidChar, '_');
      }

      return result;
    }

    /// <summary>
    /// Gets a suggestion of the sub-directory where the export file should be stored.
    /// </summary>
    /// <param name="sourceInfo"></param>
    /// <returns></returns>
    public static string GetSuggestedSubDirectory(AbstractDataSourceInfo sourceInfo)
    {
      // An empty result means "no sub-directory"; GetSuggestedFilePath then puts the file directly
      // under the target directory.
      if (sourceInfo == null)
        return String.Empty;

      string sourceName = SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(sourceInfo)?.Name;
      if (sourceName == null)
        return String.Empty;

      // Spaces become hyphens, e.g. "Test Source" turns into "Test-Source".
      sourceName = sourceName.Replace(' ', '-');

      // ':' is added explicitly so it is replaced even on platforms whose invalid-character lists
      // do not contain it.
      char[] invalidChars = Path.GetInvalidPathChars().Union(Path.GetInvalidFileNameChars()).Union(new char[] { ':' }).ToArray();
      foreach (char invalidChar in invalidChars)
      {
        sourceName = sourceName.Replace(invalidChar, '_');
      }

      // Truncates to at most 40 characters after replacement; shorter names are returned
      // unchanged.
      return new string(sourceName.Take(MAX_SUB_DIR_LENGTH).ToArray());
    }

    /// <summary>
    /// Gets the suggested file path (including file name) for an export based on the user-defined naming pattern.
    /// </summary>
    /// <param name="sourceInfo">Source info</param>
    /// <param name="targetDirectory">Target directory root (sub dir might be appended)</param>
    /// <param name="fileExtension">Desired file extension (without or with dot)</param>
    /// <param name="timestamp">Use this timestamp instead of the current time for filling in date placeholders. <c>null</c> to use current time.</param>
    /// <param name="suffix">Optional: Suffix to append to the file name before the extension (primary intention: Add range info)</param>
    /// <returns></returns>
    public static string GetSuggestedFilePath(AbstractDataSourceInfo sourceInfo, string targetDirectory, string fileExtension, DateTime? timestamp = null, string suffix = null)
    {
      string subDir = GetSuggestedSubDirectory(sourceInfo);
      string fileName = GetSuggestedFileName(sourceInfo, fileExtension, timestamp, suffix);

      // Retries until the full path resolves, shortening only the file name each round; the
      // sub-directory and target directory are never shortened.
      string fullPath = String.Empty;
      bool wasTooLong;
      do
      {
        try
        {
          wasTooLong = false;
          string filePath = !String.IsNullOrWhiteSpace(subDir) ? Path.Combine(subDir, fileName) : fileName;
          if (!String.IsNullOrWhiteSpace(targetDirectory))
            filePath = Path.Combine(targetDirectory, filePath);

          // Relative paths are resolved against the current working directory; an overlong path
          // ends up in the catch below.
          fullPath = Path.GetFullPath(filePath);
        }
        catch (PathTooLongException)
        {
          wasTooLong = true;

          // File name is too long -> Strip end of file name
          string pureFileName = Path.GetFileNameWithoutExtension(fileName);
          string extension = Path.GetExtension(fileName);
          // Each round removes five characters before the extension, e.g. "abcdefghij.csv" becomes
          // "abcde.csv"; once five or fewer remain, the loop gives up with an exception.
          if (pureFileName.Length > 5)
          {
            pureFileName = pureFileName.Substring(0, pureFileName.Length - 5);
            fileName = pureFileName + extension;
          }
          else
          {
            throw new Exception("Path is too long and cannot shorten file name!");
          }
        }
      } while (wasTooLong);

      return FileUtils.NextAvailableFilename(fullPath);
    }

    private static string FillPattern(string namingPattern, AbstractDataSourceInfo sourceInfo, IProtocolMetaData metaData, DateTime? customTimeStamp)
    {
      // Default pattern "$DT$_$BOILER_NR$_$CONN_NAME$": date, boiler id and source name.
      if (String.IsNullOrWhiteSpace(namingPattern))
      {
        StringBuilder sb = new StringBuilder();
        sb.Append(PLACEHOLDER_DEFAULT_DATE);
        sb.Append("_");
        sb.Append(PLACEHOLDER_BOILER_ID);
        sb.Append("_");
        sb.Append(PLACEHOLDER_SOURCE_NAME);
        namingPattern = sb.ToString();
      }

      StringBuilder resultSB = new StringBuilder();
      StringBuilder patternSB = new StringBuilder();
      // True between an opening '$' and its closing '$'; patternSB meanwhile collects the
      // placeholder text including both delimiters.
      bool isPlaceholder = false;

      foreach (char chr in namingPattern)
      {
        if (chr == PLACEHOLDER_CHARACTER)
        {
          patternSB.Append(chr);

          // A second '$' completes the token, e.g. in "Log_$CUST_NR$" the text "$CUST_NR$" is
          // handed to GetReplacement while "Log_" was copied literally.
          if (isPlaceholder)
          {
            isPlaceholder = false;

            // End of detected placeholder, complete it
            string placeholder = patternSB.ToString();
            patternSB.Clear();
            string placeholderReplacement = GetReplacement(placeholder, sourceInfo, metaData, customTimeStamp);
            // GetReplacement returns null for unrecognized tokens, which keeps them literally,
            // e.g. "$FOO$" stays "$FOO$" when metadata exists.
            resultSB.Append(placeholderReplacement ?? placeholder);
          }
          else
          {
            isPlaceholder = true;
          }
        }
        else if (isPlaceholder)
        {
          // Collect characters for placeholder
          patternSB.Append(chr);
        }
        else
        {
          // Regular character
          resultSB.Append(chr);
        }
      }

      // An unmatched opening '$' leaves its text here; it is appended as-is, so "a$b" yields
      // "a$b".
      if (patternSB.Length > 0)
        resultSB.Append(patternSB);

      return resultSB.ToString();
    }


    private static string GetReplacement(in string placeholder, AbstractDataSourceInfo sourceInfo, IProtocolMetaData metaData, DateTime? customTimeStamp)
    {
      if (String.IsNullOrWhiteSpace(placeholder))
        return String.Empty;

      // All placeholder comparisons ignore case, so "$dt$" works too.
      if (placeholder.Equals(PLACEHOLDER_DEFAULT_DATE, StringComparison.InvariantCultureIgnoreCase))
      {
        DateTime dateToUse = customTimeStamp ?? DateTime.Now;
        try
        {
          return dateToUse.ToString(DEFAULT_DATE_FORMAT, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
          Logger.Default().Error("Failed to format default date string", ex);
          return dateToUse.ToString(CultureInfo.InvariantCulture);
        }
      }
      else if (placeholder.StartsWith(PLACEHOLDER_DEFAULT_DATE.Substring(0, PLACEHOLDER_DEFAULT_DATE.Length - 1) + ":[", StringComparison.InvariantCultureIgnoreCase) &&
              placeholder.EndsWith("]" + PLACEHOLDER_CHARACTER, StringComparison.InvariantCultureIgnoreCase))
      {
        DateTime dateToUse = customTimeStamp ?? DateTime.Now;
        try
        {
          // "$DT:[" is five characters and "]$" two, so this extracts the format; e.g.
          // "$DT:[yyyyMMdd]$" (15 chars) gives Substring(5, 8) = "yyyyMMdd". The format itself
          // cannot hold '$', since that would end the placeholder early.
          string format = placeholder.Substring(5, placeholder.Length - 7);
          return dateToUse.ToString(format, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
          // An invalid custom format makes ToString throw, so the default format is used instead.
          Logger.Default().Error("Failed to format custom date string", ex);
          return dateToUse.ToString(DEFAULT_DATE_FORMAT, CultureInfo.InvariantCulture);
        }
      }

      // The source name needs only sourceInfo, so it is resolved before the metadata check and
      // also works for non-live sources.
      if (sourceInfo != null && placeholder.Equals(PLACEHOLDER_SOURCE_NAME, StringComparison.InvariantCultureIgnoreCase))
        return SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(sourceInfo)?.Name ?? String.Empty;


      // Without metadata every remaining placeholder, known or not, becomes empty; unknown tokens
      // only stay literal when metadata is present.
      if (metaData == null)
        return String.Empty;

      if (placeholder.Equals(PLACEHOLDER_CUSTOMER_NAME, StringComparison.InvariantCultureIgnoreCase))
      {
        string lastName = metaData.CustomerLastName;
        string firstName = metaData.CustomerFirstName;

        // Last name and first name are joined without a separator; if only one is set, that one
        // alone is used.
        if (!String.IsNullOrWhiteSpace(lastName) && !String.IsNullOrWhiteSpace(firstName))
          return lastName + firstName;
        else if (!String.IsNullOrWhiteSpace(lastName))
          return lastName;
        else if (!String.IsNullOrWhiteSpace(firstName))
          return firstName;
        else
          return String.Empty;
      }
      else if (placeholder.Equals(PLACEHOLDER_CUSTOMER_ID, StringComparison.InvariantCultureIgnoreCase))
      {
        if (metaData.CustomerId.HasValue)
          return metaData.CustomerId.Value.ToString(CultureInfo.InvariantCulture);
        else
          return String.Empty;
      }
      else if (placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_COUNTRY, StringComparison.InvariantCultureIgnoreCase))
      {
        string customerCountry = metaData.CustomerCountry;
        if (String.IsNullOrWhiteSpace(customerCountry))
          return String.Empty;
        else
          return customerCountry;
      }
      else if (placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_ZIP, StringComparison.InvariantCultureIgnoreCase))
      {
        string customerZipCode = metaData.CustomerZipCode;
        if (String.IsNullOrWhiteSpace(customerZipCode))
          return String.Empty;
        else
          return customerZipCode;
      }
      else if (placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_CITY, StringComparison.InvariantCultureIgnoreCase))
      {
        string customerCity = metaData.CustomerCity;
        if (String.IsNullOrWhiteSpace(customerCity))
          return String.Empty;
        else
          return customerCity;
      }
      else if (placeholder.Equals(PLACEHOLDER_CUSTOMER_ADDRESS_STREET, StringComparison.InvariantCultureIgnoreCase))
      {
        string customerStreet = metaData.CustomerStreet;
        if (String.IsNullOrWhiteSpace(customerStreet))
          return String.Empty;
        else
          return customerStreet;
      }
      else if (placeholder.Equals(PLACEHOLDER_BOILER_TYPE, StringComparison.InvariantCultureIgnoreCase))
      {
        // Boiler type is taken from the live connection found by SourceId rather than from
        // metadata; a missing connection or an Unknown base type yields an empty string.
        if (sourceInfo is LiveDataSourceInfo liveInfo)
        {
          string sourceId = liveInfo.SourceId;
          BoilerTypeInfo boilerType = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceId)?.ConnectionInfo.BoilerType;

          if (boilerType is not null && boilerType.BaseType != BoilerType.Unknown)
            return boilerType.ToString();
        }

        return String.Empty;
      }
      else if (placeholder.Equals(PLACEHOLDER_BOILER_ID, StringComparison.InvariantCultureIgnoreCase))
      {
        return metaData.BoilerId.ToString(CultureInfo.InvariantCulture);
      }
      else if (placeholder.Equals(PLACEHOLDER_BOILER_MANUFACTURER_ID, StringComparison.InvariantCultureIgnoreCase))
      {
        return metaData.ManufacturerId.ToString(CultureInfo.InvariantCulture);
      }
      else if (placeholder.Equals(PLACEHOLDER_ORDER_ID, StringComparison.InvariantCultureIgnoreCase))
      {
        if (metaData.OrderId.HasValue)
          return metaData.OrderId.Value.ToString(CultureInfo.InvariantCulture);
        else
          return String.Empty;
      }

      // Null tells FillPattern the token is not a known placeholder, so it keeps the original
      // text.
      return null;
    }
  }
}
