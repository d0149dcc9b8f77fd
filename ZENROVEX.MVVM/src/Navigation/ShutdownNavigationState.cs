using System.Threading.Tasks;

namespace ZENROVEX.MVVM.Navigation
{
    /// <summary>
    /// Navigating here shuts the application down (see <see cref="NavigationController"/>).
    /// </summary>
    public class ShutdownNavigationState : INavigationState
    {
        /// <summary>
        /// Once shutting down there is nowhere else to go.
        /// </summary>
        public Task<bool> HandleNavigateAsync(INavigationState destination)
        {
            return Task.FromResult(false);
        }
    }
}
