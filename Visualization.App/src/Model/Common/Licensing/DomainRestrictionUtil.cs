/*
 * Decides whether a license may run on this machine, based on the computer's domain, the Windows
 * account name and the user's directory email. CheckDomainRestriction gathers fresh values through
 * the three Try helpers and merges them with a copy read from an AES-encrypted XML file in the app
 * data folder. It writes the merged result back when it differs from that copy, and runs its
 * checks on the merged values. Licenses whose user id lacks the fixed domain suffix pass without
 * those checks, though the cache file is still refreshed.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Visualization.App.Model.Common.ImportExport.Util;
using Common.Licensing;
using Common.Util;
using Communication.Common.Caching;
using Logging;

namespace Visualization.App.Model.Common.Licensing
{
  internal class DomainRestrictionUtil
  {
    /// <summary>
    /// The same key encrypts and decrypts the cache file, so changing it makes existing files
    /// unreadable: LoadCachedComputerInfoFile then logs an error and returns null.
    /// </summary>
    private const string COMPUTER_INFO_KEY = "PLACEHOLDER_COMPUTER_INFO_KEY_32";
    /// <summary>
    /// Resolved once when the type is initialised, so the path stays fixed for the life of the
    /// process.
    /// </summary>
    private static readonly string COMPUTER_INFO_FILE_PATH = Path.Combine(CacheDirectoryUtil.AppDataDir, "comp.tmp");
    /// <summary>
    /// Process-wide cache for the directory email, shared by every call of
    /// TryGetUserPrincipalEmail.
    /// </summary>
    private static string _cachedUserPrincipalEmail;

    /// <summary>
    /// A null license returns false before any machine data is gathered or the cache file is
    /// touched.
    /// </summary>
    public static bool CheckDomainRestriction(LicenseFile licenseFile)
    {
      if (licenseFile == null)
      {
        Logger.Default().Error("License was unexpected null.");
        return false;
      }

      ComputerInfo currentComputerInfo = GetComputerInfo();
      ComputerInfo cachedComputerInfo = LoadCachedComputerInfoFile();
      ComputerInfo mergedComputerInfo = currentComputerInfo.Merge(cachedComputerInfo);
      // The cache is rewritten only when the merged info differs from the loaded copy, as
      // ComputerInfo's != judges it, which avoids a file write on every check.
      if (cachedComputerInfo != mergedComputerInfo)
      {
        Logger.Default().Debug("[CheckDomainRestriction] Updating cached computer information.");
        SaveComputerInfoToFile(mergedComputerInfo);
      }

      string licenseUserId = licenseFile.User?.Id ?? string.Empty;
      bool hasExternalUser = licenseUserId.TrimEnd().EndsWith("@belsavia.example", StringComparison.OrdinalIgnoreCase);
      if (!hasExternalUser)
      {
        return true;
      }

      try
      {
        // The trimmed domain must match exactly, with case-sensitive comparison; a domain that was
        // never obtained becomes an empty string and fails here.
        if (!string.Equals(mergedComputerInfo.ComputerDomainName?.Trim() ?? string.Empty, "intranet.belsavia.example", StringComparison.Ordinal))
        {
          Logger.Default().Error("License restriction check 1 - not identical.");
          return false;
        }

        string windowsIdentityName = mergedComputerInfo.WindowsIdentityName ?? string.Empty;
        // Leading whitespace is skipped, but the account prefix must match with exact case, so
        // "intranet\\bob" fails.
        if (!windowsIdentityName.TrimStart().StartsWith("INTRANET\\", StringComparison.Ordinal))
        {
          Logger.Default().Error("License restriction check 2 - not identical.");
          return false;
        }

        string userPrincipalEmail = mergedComputerInfo.UserPrincipalEmail ?? string.Empty;
        // A blank email passes, so a machine whose directory has no address for the user is not
        // blocked by this check.
        bool domainIsBelsavia = string.IsNullOrWhiteSpace(userPrincipalEmail) ||
                                userPrincipalEmail.TrimEnd().EndsWith("@belsavia.example", StringComparison.OrdinalIgnoreCase);
        if (!domainIsBelsavia)
        {
          Logger.Default().Error("License restriction check 3 - not identical.");
          return false;
        }
      }
      catch (Exception e)
      {
        // Any unexpected exception during the three checks denies the license rather than letting
        // it through.
        Logger.Default().Fatal("Failed to perform license domain check.", e);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Each field keeps its default when its helper fails, so a partially filled object is normal
    /// here.
    /// </summary>
    private static ComputerInfo GetComputerInfo()
    {
      var currentComputerInfo = new ComputerInfo();

      if (TryGetComputerDomain(out string computerDomainName))
      {
        currentComputerInfo.ComputerDomainName = computerDomainName;
      }

      if (TryGetWindowsIdentity(out string windowsIdentityName))
      {
        currentComputerInfo.WindowsIdentityName = windowsIdentityName;
      }

      if (TryGetUserPrincipalEmail(out string userPrincipalEmail))
      {
        currentComputerInfo.UserPrincipalEmail = userPrincipalEmail;
      }

      return currentComputerInfo;
    }

    private static ComputerInfo LoadCachedComputerInfoFile()
    {
      try
      {
        // With no cache file yet, null is returned and the caller's merge works from current
        // values alone.
        if (!File.Exists(COMPUTER_INFO_FILE_PATH))
        {
          return null;
        }

        using FileStream fileStream = new FileStream(COMPUTER_INFO_FILE_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using StreamReader reader = new StreamReader(fileStream, Encoding.UTF8);
        string encryptedFileContent = reader.ReadToEnd();
        string xmlContent = AesOperation.DecryptString(COMPUTER_INFO_KEY, encryptedFileContent);
        // Any read, decrypt or parse failure lands in the catch and also yields null, so a corrupt
        // file behaves like a missing one.
        return XDocument.Parse(xmlContent).FromXDocument<ComputerInfo>();
      }
      catch (Exception e)
      {
        Logger.Default().Error("[LoadCachedComputerInfoFile] An error occurred.", e);
        return null;
      }
    }

    /// <summary>
    /// Serializes to XML, encrypts it with the shared key and replaces the whole file; errors are
    /// logged and swallowed so a failed write never blocks the check.
    /// </summary>
    private static void SaveComputerInfoToFile(ComputerInfo computerInfo)
    {
      if (computerInfo == null)
      {
        return;
      }

      try
      {
        using var textWriter = new Utf8StringWriter();
        var serializer = new XmlSerializer(typeof(ComputerInfo));
        serializer.Serialize(textWriter, computerInfo);
        textWriter.Flush();
        string xmlContent = textWriter.ToString();
        string encryptedContent = AesOperation.EncryptString(COMPUTER_INFO_KEY, xmlContent);
        File.WriteAllText(COMPUTER_INFO_FILE_PATH, encryptedContent, Encoding.UTF8);
      }
      catch (Exception e)
      {
        Logger.Default().Error("[SaveComputerInfoToFile] An error occurred.", e);
      }
    }

    /// <summary>
    /// The network-properties lookup is tried first; the Active Directory lookup runs only if that
    /// first call throws, not when it returns an empty name.
    /// </summary>
    private static bool TryGetComputerDomain(out string domainName)
    {
      try
      {
        IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
        domainName = properties.DomainName;
        return true;
      }
      catch (Exception e)
      {
        Logger.Default().Error("[TryGetComputerDomain] Failed to get computer domain. Trying fallback method.", e);
        domainName = null;
      }

      try
      {
        Domain domain = Domain.GetComputerDomain();
        domainName = domain.Name;
        return true;
      }
      catch (ActiveDirectoryObjectNotFoundException e)
      {
        // This happens when the local user has no domain
        Logger.Default().Warn("[TryGetComputerDomain] Failed to get computer domain: " + e.Message);
        // A missing domain is an expected state here, so it is logged as a warning and reported as
        // failure.
        domainName = null;
        return false;
      }
      catch (Exception e)
      {
        Logger.Default().Error("[TryGetComputerDomain] Failed to get computer domain.", e);
        domainName = null;
        return false;
      }
    }

    private static bool TryGetWindowsIdentity(out string windowsIdentity)
    {
      try
      {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        windowsIdentity = identity.Name;
        return true;
      }
      catch (SecurityException e)
      {
        Logger.Default().Warn("[TryGetWindowsIdentity] Failed to get windows identity: " + e.Message);
        windowsIdentity = null;
        return false;
      }
      catch (Exception e)
      {
        Logger.Default().Error("[TryGetWindowsIdentity] Failed to get windows identity.", e);
        windowsIdentity = null;
        return false;
      }
    }

    private static bool TryGetUserPrincipalEmail(out string userPrincipal)
    {
      try
      {
        // The directory is queried again only while the cached value is blank; once a non-empty
        // address is read, it is reused for the rest of the process.
        if (string.IsNullOrWhiteSpace(_cachedUserPrincipalEmail))
        {
          _cachedUserPrincipalEmail = UserPrincipal.Current.EmailAddress;
        }
        // A user without an address yields an empty string and a true result, which check 3 treats
        // as passing.
        userPrincipal = _cachedUserPrincipalEmail ?? string.Empty;
        return true;
      }
      catch (PrincipalServerDownException e)
      {
        // This happens when the local user has no domain
        Logger.Default().Warn("[TryGetUserPrincipalEmail] Failed to get user principal: " + e.Message);
        userPrincipal = null;
        return false;
      }
      catch (Exception e)
      {
        Logger.Default().Error("[TryGetUserPrincipalEmail] Failed to get user principal.", e);
        userPrincipal = null;
        return false;
      }
    }
  }
}
