using System.Runtime;

namespace Visualization.App.Utils;

/// <summary>
/// LiteDB keeps its page buffers in large arrays on the large object heap, which a normal collection
/// never compacts. While enabled, a sentinel object's destructor runs after each full collection and
/// asks the next one to compact that heap; the app disables it when it shuts down.
/// </summary>
internal static class LiteDbMemoryHelper
{
    private static volatile bool _isEnabled;

    public static void Enable(bool enable)
    {
        bool wasEnabled = _isEnabled;
        _isEnabled = enable;
        if (enable && !wasEnabled)
        {
            _ = new GcSentinel();
        }
    }

    private sealed class GcSentinel
    {
        ~GcSentinel()
        {
            if (!_isEnabled)
            {
                return;
            }

            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.ReRegisterForFinalize(this);
        }
    }
}
