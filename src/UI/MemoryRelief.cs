/*
 * Lets the runtime reclaim the large pixel buffers that a capture or a save leaves behind. Calls
 * made close together are merged into one collection a moment later, off the UI thread.
 */
using System.Runtime;

namespace BravaNo.UI;

public static class MemoryRelief
{
    private static int _scheduled;

    /// <summary>Queues one full collection, with the large-object heap compacted, two seconds on.</summary>
    public static void Schedule()
    {
        if (Interlocked.Exchange(ref _scheduled, 1) == 1) return;
        Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
        {
            Interlocked.Exchange(ref _scheduled, 0);
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        });
    }
}
