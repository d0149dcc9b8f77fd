namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// How the user authenticates in the authentication and change-user dialogs.
    /// </summary>
    public enum AuthenticationMode
    {
        UserCode,
        UserAndPassword,
        LicenseFile,
        ApplicationLicense,
        PermissionChange,
    }
}
