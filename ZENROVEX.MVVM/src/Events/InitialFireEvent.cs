namespace ZENROVEX.MVVM.Events
{
    /// <summary>
    /// An event that hands its current value to each new subscriber. Only the retired
    /// IStateManager names it; nothing subscribes.
    /// </summary>
    public class InitialFireEvent<T>
    {
    }
}
