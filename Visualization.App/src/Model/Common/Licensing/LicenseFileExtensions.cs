/*
 * Turns a parsed license into a check result and a feature list for the Visualization4
 * application. CheckLicense runs its tests in a fixed order and returns the first failure:
 * presence, validity flag, date window, Visu4 flag, domain restriction via DomainRestrictionUtil,
 * then the MaxVersion bound. MaxVersion strings are parsed into a Version whose missing parts are
 * int.MaxValue, so a bound covers every later build of the named version. The same bound both
 * lifts the date expiry and gates the feature list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Common.Licensing;
using Logging;

namespace Visualization.App.Model.Common.Licensing
{
  internal static class LicenseFileExtensions
  {
    /// <summary>
    /// Used only when demo mode is on and no software section exists; it leaves out reset,
    /// request-last, service, counter, force and keep-logon features.
    /// </summary>
    private static List<LicensedFeatures> GetDemoModeFeatures()
    {
      return new List<LicensedFeatures>
      {
        LicensedFeatures.MultiSession,
        LicensedFeatures.Trending,
        LicensedFeatures.TrendingFull,
        LicensedFeatures.Scheme,
        LicensedFeatures.NotificationMail,
        LicensedFeatures.SystemConfigurationGet,
        LicensedFeatures.SystemConfigurationFdbApiSend,
        LicensedFeatures.OpcuAsRead,
        LicensedFeatures.OpcuAsWrite,
        LicensedFeatures.FaultAcknowledge
      };
    }

    private static bool CanBeUsedForThisApplicationVersion(this LicenseFile license)
    {
      if (license == null)
        return false;

      LicenseFileVisualization4 software = license.Visualization4;
      if (software == null)
        return false;

      return CanBeUsedForThisApplicationVersion(software);
    }

    internal static bool CanBeUsedForThisApplicationVersion(this LicenseFileVisualization4 license)
    {
      if (license == null)
        return false;

      string maxVersionString = license.MaxVersion?.Trim();
      // A blank MaxVersion means no upper bound, so any application version is accepted.
      if (string.IsNullOrWhiteSpace(maxVersionString))
        return true;

      Version maxVersion;
      Version appVersion;
      try
      {
        maxVersion = ParseVersionString(maxVersionString);
        // The running entry assembly's version is the one compared; without an entry assembly, the
        // license is rejected.
        appVersion = Assembly.GetEntryAssembly()?.GetName().Version;
        if (appVersion == null)
        {
          Logger.Default().Fatal("License restriction app version was null.");
          return false;
        }
      }
      catch (Exception e)
      {
        Logger.Default().Fatal("Failed to check app version restriction.", e);
        return false;
      }

      return appVersion <= maxVersion;
    }

    /// <summary>
    /// The check of a login licence before the connect. No hardware watchdog is attached to this application, so no
    /// event goes to one and no watchdog result arises: the licence gets the full check of the software licence.
    /// </summary>
    public static LicenseResult CheckLicense(this LicenseFile license, bool isValid, DateTime date, bool sendEventToWatchdog)
    {
      // Always runs both the domain and the app-version checks.
      return license.CheckLicense(isValid, date, true, true);
    }

    public static LicenseResult CheckLicense(this LicenseFile license, bool isValid, DateTime date, bool doCheckDomainRestriction, bool doCheckAppVersionRestriction)
    {
      if (license == null)
        return LicenseResult.License_NotExisting;
      if (license.Validity == null || !isValid)
        return LicenseResult.License_Invalid;
      // Both ends of the window are inclusive, so a check on the expiry date itself still passes.
      if (date < license.Validity.DateOfIssue || date > license.Validity.DateOfExpiry)
      {
        // if there is an installed app version upper bound restriction, an expired date is ignored
        if (string.IsNullOrWhiteSpace(license.Visualization4?.MaxVersion) ||
            !license.Visualization4.TryParseVersionRestriction(out _))
        {
          // Only whether MaxVersion parses matters here; the bound is compared later, and only if
          // doCheckAppVersionRestriction is set.
          return LicenseResult.License_Expired;
        }
      }
      if (license.Visualization4 == null || !license.Visualization4.Visu4)
        return LicenseResult.License_NotCompatible;
      // Runs after the compatibility check, and DomainRestrictionUtil may rewrite its cache file
      // as a side effect.
      if (doCheckDomainRestriction && !DomainRestrictionUtil.CheckDomainRestriction(license))
      {
        return LicenseResult.License_DomainRestricted;
      }
      if (doCheckAppVersionRestriction && !license.CanBeUsedForThisApplicationVersion())
        return LicenseResult.License_VersionRestricted;

      return LicenseResult.Valid;
    }

    internal static List<LicensedFeatures> GetLicensedFeatures(this LicenseFileVisualization4 softwareLicense, bool isDemoMode = false)
    {
      var list = new List<LicensedFeatures>();
      if (!isDemoMode && (softwareLicense == null))
      {
        return list;
      }
      // Demo mode only supplies the fixed list when there is no software section; a present
      // section always uses its own flags.
      if (isDemoMode && (softwareLicense == null))
      {
        return GetDemoModeFeatures();
      }

      // A license beyond its version bound grants no features at all.
      if (!softwareLicense.CanBeUsedForThisApplicationVersion())
      {
        return list;
      }


      if (softwareLicense.MultiSession)
        list.Add(LicensedFeatures.MultiSession);
      if (softwareLicense.Trending)
        list.Add(LicensedFeatures.Trending);
      if (softwareLicense.TrendingFull)
        list.Add(LicensedFeatures.TrendingFull);
      if (softwareLicense.Scheme)
        list.Add(LicensedFeatures.Scheme);
      if (softwareLicense.NotificationMail)
        list.Add(LicensedFeatures.NotificationMail);
      if (softwareLicense.SystemConfigurationGet)
        list.Add(LicensedFeatures.SystemConfigurationGet);
      if (softwareLicense.SystemConfigurationReSet)
        list.Add(LicensedFeatures.SystemConfigurationReSet);
      if (softwareLicense.SystemConfigurationFdbApiSend)
        list.Add(LicensedFeatures.SystemConfigurationFdbApiSend);
      if (softwareLicense.SystemConfigurationFdbApiRequestLast)
        list.Add(LicensedFeatures.SystemConfigurationFdbApiRequestLast);
      if (softwareLicense.OpcuAsRead)
        list.Add(LicensedFeatures.OpcuAsRead);
      if (softwareLicense.OpcuAsWrite)
        list.Add(LicensedFeatures.OpcuAsWrite);
      if (softwareLicense.ServiceAccess)
        list.Add(LicensedFeatures.ServiceAccess);
      if (softwareLicense.FaultAcknowledge)
        list.Add(LicensedFeatures.FaultAcknowledge);
      if (softwareLicense.ReSetCounters)
        list.Add(LicensedFeatures.ReSetCounters);
      if (softwareLicense.ForceIOs)
        list.Add(LicensedFeatures.ForceIOs);
      if (softwareLicense.KeepLogon)
        list.Add(LicensedFeatures.KeepLogon);
      // Trims spare capacity, since the list is returned and kept by the caller.
      list.TrimExcess();
      return list;
    }

    private static bool TryParseVersionRestriction(this LicenseFileVisualization4 license, out Version maxVersion)
    {
      try
      {
        // A null MaxVersion makes Split throw inside ParseVersionString; the catch turns that into
        // false.
        string maxVersionString = license.MaxVersion?.Trim();
        maxVersion = ParseVersionString(maxVersionString);
        return true;
      }
      catch
      {
        maxVersion = null;
        return false;
      }
    }

    private static Version ParseVersionString(string maxVersionString)
    {
      // Defaults to int.MaxValue so that an omitted segment places no limit at its level.
      int major = int.MaxValue;
      int minor = int.MaxValue;
      int revision = int.MaxValue;
      // Every segment is parsed, so a fourth one must still be a valid integer even though it is
      // ignored; an empty segment, as in "4.", throws FormatException.
      string[] versionSegments = maxVersionString.Split('.');
      for (int i = 0; i < versionSegments.Length; i++)
      {
        int segment = int.Parse(versionSegments[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);

        switch (i)
        {
          case 0:
            major = segment;
            break;
          case 1:
            minor = segment;
            break;
          case 2:
            revision = segment;
            break;
        }
      }

      // The third segment fills the build position, and the last position is always int.MaxValue,
      // so "4.2.1" yields 4.2.1.2147483647.
      return new Version(major, minor, revision, int.MaxValue);
    }
  }
}
