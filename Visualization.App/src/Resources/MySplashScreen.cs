/*
 * Wraps the WPF splash screen so both constructors show one fixed bundled image.
 */
using System.Reflection;
using System.Windows.Resources;
using System.Windows;
using Visualization.App.Annotations;

namespace Visualization.App.Resources;

internal sealed class MySplashScreen : SplashScreen
{
    private const string SPLASH_SCREEN_IMG = @"Resources\Images\SplashScreen.png";

    public MySplashScreen([NotNull] Assembly resourceAssembly) : base(resourceAssembly, SPLASH_SCREEN_IMG) { }

    /// <summary>
    /// Without an assembly, the base class loads the image from the entry assembly.
    /// </summary>
    public MySplashScreen() : base(SPLASH_SCREEN_IMG) { }
}
