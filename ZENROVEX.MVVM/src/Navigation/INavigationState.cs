using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// A place the navigation controller can go to. The current state is asked before it is left.
    /// </summary>
    public interface INavigationState
    {
        /// <summary>
        /// Whether this (current) state may be left for <paramref name="destination"/>.
        /// </summary>
        Task<bool> HandleNavigateAsync(INavigationState destination);
    }
}
