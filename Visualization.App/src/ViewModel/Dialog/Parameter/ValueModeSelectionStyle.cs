namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// Which value modes a parameter edit dialog offers (and so which toggle style it shows).
    /// </summary>
    public enum ValueModeSelectionStyle
    {
        Automatic,
        ManualAutomatic,
        DirectionalAutomatic,
        DirectionalAutomaticManual,
    }
}
