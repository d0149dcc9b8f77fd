using System;
using System.Threading;

using LibVLCSharp.Shared;

using Logging;

using Visualization.App.Model.Common.Initializing;

namespace Visualization.App.View.Helper.Vlc;

/// <summary>
/// Holds the one LibVLC instance that all video controls share. Each user takes a handle; the first
/// handle creates the instance and disposing the last one frees it. When native libvlc cannot be
/// loaded, <see cref="IsInitialized"/> stays false and <see cref="InitErrorMessage"/> says why.
/// </summary>
internal sealed class LibVlcManager
{
    /// <summary>
    /// The libvlc option that rescans the plugin folder and rewrites its plugins.dat cache.
    /// </summary>
    private const string RESET_PLUGINS_CACHE_OPTION = "--reset-plugins-cache";

    private readonly object _lock = new();
    private int _handleCount;

    public static LibVlcManager Instance { get; } = new();

    public LibVLC LibVlc { get; private set; }

    public bool IsInitialized => LibVlc != null;

    public string InitErrorMessage { get; private set; }

    private LibVlcManager()
    {
    }

    /// <summary>
    /// Counts one more user of <see cref="LibVlc"/>, creating it for the first; dispose the handle when done.
    /// </summary>
    public IDisposable GetHandle()
    {
        lock (_lock)
        {
            if (_handleCount++ == 0)
            {
                Initialize();
            }
        }

        return new Handle(this);
    }

    /// <summary>
    /// True when the command line asks for the plugin cache to be generated (--reset-vlc-plugins-cache).
    /// </summary>
    public static bool IsPluginCacheGenerationRequested(string[] args)
    {
        return CommandLine.ParseArguments(args)?.GenerateVlcPluginsCache ?? false;
    }

    /// <summary>
    /// Loads libvlc once with the cache reset option, which writes the plugin cache; false if that fails.
    /// The logger does not exist yet in this run, so a failure goes to the console.
    /// </summary>
    public static bool GeneratePluginCache()
    {
        try
        {
            Core.Initialize();
            using var libVlc = new LibVLC(RESET_PLUGINS_CACHE_OPTION);
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"VLC plugin cache generation failed: {ex.Message}");
            return false;
        }
    }

    private void Initialize()
    {
        try
        {
            Core.Initialize();
            LibVlc = new LibVLC();
            InitErrorMessage = null;
        }
        catch (Exception ex)
        {
            LibVlc = null;
            InitErrorMessage = ex.Message;
            Logger.Default().Error($"[{nameof(LibVlcManager)}] LibVLC could not be initialized.", ex);
        }
    }

    private void Release()
    {
        lock (_lock)
        {
            if (--_handleCount == 0)
            {
                LibVlc?.Dispose();
                LibVlc = null;
            }
        }
    }

    /// <summary>
    /// One user's share of the instance; disposing it more than once releases it once.
    /// </summary>
    private sealed class Handle : IDisposable
    {
        private LibVlcManager _owner;

        public Handle(LibVlcManager owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _owner, null)?.Release();
        }
    }
}
