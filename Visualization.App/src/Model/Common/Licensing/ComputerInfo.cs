namespace Visualization.App.Model.Common.Licensing
{
  /// <summary>
  /// Facts about this computer and its user that the licence domain check reads; cached in an
  /// encrypted file between runs. A value is null when it could not be read.
  /// </summary>
  public class ComputerInfo
  {
    public string ComputerDomainName { get; set; }

    public string WindowsIdentityName { get; set; }

    public string UserPrincipalEmail { get; set; }

    /// <summary>
    /// Current values win; a value missing here is taken from <paramref name="other"/>. Returns
    /// <paramref name="other"/> itself when the result would hold the same values.
    /// </summary>
    public ComputerInfo Merge(ComputerInfo other)
    {
      if (other == null)
      {
        return this;
      }

      var merged = new ComputerInfo
      {
        ComputerDomainName = ComputerDomainName ?? other.ComputerDomainName,
        WindowsIdentityName = WindowsIdentityName ?? other.WindowsIdentityName,
        UserPrincipalEmail = UserPrincipalEmail ?? other.UserPrincipalEmail,
      };

      bool isSameAsOther = merged.ComputerDomainName == other.ComputerDomainName
                           && merged.WindowsIdentityName == other.WindowsIdentityName
                           && merged.UserPrincipalEmail == other.UserPrincipalEmail;
      return isSameAsOther ? other : merged;
    }
  }
}
