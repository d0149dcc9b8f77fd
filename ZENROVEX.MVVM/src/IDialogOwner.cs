namespace ZENROVEX.MVVM
{
    /// <summary>
    /// The window owner behind the dialogs; darkens its background while a modal dialog asks for it.
    /// </summary>
    public interface IDialogOwner
    {
        void DarkenBackground(bool doDarken);
    }
}
