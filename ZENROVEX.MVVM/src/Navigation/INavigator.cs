namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// The navigator of the retired IStateManager; nothing uses it any more.
    /// </summary>
    public interface INavigator
    {
    }
}
